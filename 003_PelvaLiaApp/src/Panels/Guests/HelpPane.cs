/*
 * Builds two pieces of guest UI in code: a settings stack whose controls write straight into a
 * GuestSettingsViewModel, and a modal guest-detail dialog. The dialog works on a clone of the slot
 * found by id, and its fields, social-handle rows, logo picker and conflict buttons all change
 * that clone. Only when Save is chosen does it copy the clone's Invitee and SelfReport onto the
 * live slot through vm.EditSlot, so Cancel leaves the live slot as it was.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Media;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Guests;
using PelvaLia.Core.ViewModels.Help;
using PelvaLia.Core.ViewModels.Shell;
using Windows.UI;

namespace PelvaLia.App.Panels.Guests;

/// <summary>Connection-settings block for the Guests tray surface, without registering one of
/// its own — joining a site is part of the producing job (Guests), not its own destination.</summary>
public static class GuestSettingsSection
{
    /// <summary>
    /// A new GuestSettingsViewModel is made on each call. Every control reads its starting value
    /// from it and pushes each change back through a setter lambda, so there is no separate save
    /// step.
    /// </summary>
    public static UIElement Create(Studio studio)
    {
        var vm = new GuestSettingsViewModel(studio);
        var stack = new StackPanel { Spacing = 8 }; // @loc-ignore
        stack.Children.Add(Kit.Label(GuestSettingsViewModel.SectionTitle, 13, bold: true));
        stack.Children.Add(Kit.Row(GuestSettingsViewModel.ServerLabel,
            Kit.Field("", vm.Server, v => vm.Server = v), 110));
        stack.Children.Add(Kit.Caption(GuestSettingsViewModel.ServerCaption));
        // The key box starts empty rather than showing a stored key, and each change passes the
        // whole current password to SetKey.
        var key = new PasswordBox { PlaceholderText = GuestSettingsViewModel.KeyPrompt };
        key.PasswordChanged += (_, _) => vm.SetKey(key.Password);
        stack.Children.Add(Kit.Row(GuestSettingsViewModel.KeyLabel, key, 110));
        stack.Children.Add(Kit.Caption(GuestSettingsViewModel.KeyCaption));
        stack.Children.Add(Kit.Row(GuestSettingsViewModel.RoomLabel,
            Kit.Field("service", vm.Room, v => vm.Room = v), 110)); // @loc-ignore
        stack.Children.Add(Kit.Toggle(GuestSettingsViewModel.NdiLabel,
            vm.SendEachGuestOverNdi, v => vm.SendEachGuestOverNdi = v));
        stack.Children.Add(Kit.Toggle(GuestSettingsViewModel.ProjectorLabel,
            vm.ShowOnProjectors, v => vm.ShowOnProjectors = v));
        return stack;
    }
}

/// <summary>The operator-authored guest-detail editor, opened from a guest's own row.</summary>
internal static class GuestSlotEditor
{
    /// <summary>
    /// Returns without showing anything when root is null or slotId matches no slot.
    /// </summary>
    public static async Task Show(XamlRoot root, GuestsPanelViewModel vm, Guid slotId)
    {
        if (root == null) return;
        var slot = vm.SlotById(slotId)?.Clone();
        if (slot == null) return;
        var i = slot.Invitee;
        var stack = new StackPanel { Spacing = 8, MinWidth = 320 };
        stack.Children.Add(Kit.Row(L10n.Get("Name"), Kit.Field(L10n.Get("Name"), i.Name, v => i.Name = v, 220), 90));
        stack.Children.Add(  // @loc-ignore
            Kit.Row(L10n.Get("Title"), Kit.Field(L10n.Get("Title"), i.Title, v => i.Title = v, 220), 90));
        stack.Children.Add(  // @loc-ignore
            Kit.Row(L10n.Get("Organization"), Kit.Field(L10n.Get("Organization"), i.Organization, v => i.Organization = v, 220), 90));
        stack.Children.Add(  // @loc-ignore
            Kit.Row(L10n.Get("Email"), Kit.Field(L10n.Get("Email"), i.Email, v => i.Email = v, 220), 90));

        // Social handles.
        var handles = new StackPanel { Spacing = 4 };
        // Clears and recreates every handle row from a snapshot of the list. The Add and Remove
        // buttons call it after changing the list, so the rows stay in step with it.
        void Rebuild()
        {
            handles.Children.Clear();
            foreach (var h in i.SocialHandles.ToList())
            {
                var row = Kit.HStack(6, // @loc-ignore
                    Kit.Field(L10n.Get("Platform"), h.Platform, v => h.Platform = v, 110),
                    Kit.Field(L10n.Get("Handle"), h.Handle, v => h.Handle = v, 130),
                    Kit.IconButton("", L10n.Get("Remove"), () => { i.SocialHandles.Remove(h); Rebuild(); })); // @loc-ignore
                handles.Children.Add(row);
            }
        }
        Rebuild();
        stack.Children.Add(Kit.Label(L10n.Get("Social"), 11, false, 0.8));
        stack.Children.Add(handles);
        // Adds an empty handle and rebuilds, so its new row appears at once.
        stack.Children.Add(Kit.TextButton(L10n.Get("Add"), () => { i.SocialHandles.Add(new GuestSocialHandle()); Rebuild(); }));

        // Logo.
        var logoName = Kit.Label(i.LogoFileName ?? "", 11, false, 0.7);
        stack.Children.Add(Kit.HStack(8, // @loc-ignore
            Kit.TextButton(L10n.Get("Choose a logo for this guest"), async () =>
            {
                var path = await Kit.PickFile(Kit.ImageTypes);
                // A null path means the picker was cancelled. A null import result leaves the
                // current logo name unchanged.
                if (path == null) return;
                var imported = vm.Service.ImportLogo(path);
                if (imported != null) { i.LogoFileName = imported; logoName.Text = imported; }
            }),
            logoName));

        stack.Children.Add(Kit.Row(L10n.Get("Notes"), Kit.Field(L10n.Get("Notes"), i.Notes, v => i.Notes = v, 220, multiline: true), 90));

        // One row per conflict, and both buttons act on the clone, not on the live slot.
        foreach (var conflict in slot.Conflicts)
            stack.Children.Add(Kit.HStack(6, // @loc-ignore
                Kit.Label(conflict.Label, 11, true),
                Kit.TextButton(L10n.Get("Use theirs: %@", conflict.GuestValue), () => slot.AcceptGuestValue(conflict.Field)),
                Kit.TextButton(L10n.Get("Keep yours: %@", conflict.OperatorValue), () => slot.KeepOperatorValue(conflict.Field))));

        var dlg = new ContentDialog { XamlRoot = root, Title = L10n.Get("Guest Details") };
        dlg.Content = new ScrollViewer { Content = stack, MaxHeight = 520 }; // @loc-ignore
        dlg.PrimaryButtonText = L10n.Get("Save");
        dlg.CloseButtonText = L10n.Get("Cancel");
        dlg.DefaultButton = ContentDialogButton.Primary;
        // Close, or any result other than Primary, drops every edit made in the dialog.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // Copies just Invitee and SelfReport from the clone onto the live slot.
        vm.EditSlot(slotId, live =>
        {
            live.Invitee = slot.Invitee;
            live.SelfReport = slot.SelfReport;
        });
    }
}
