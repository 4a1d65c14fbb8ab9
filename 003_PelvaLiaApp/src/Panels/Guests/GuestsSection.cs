/*
 * Builds the guests section of a panel: Rebuild decides whether the section shows, then fills Host
 * with a header of on-screen and waiting counts plus connect and add-slot actions, a hint while
 * disconnected, a sideways-scrolling row of tiles and any error text. Tile makes one tile per slot
 * from the GuestSlotItem values at build time, choosing video or a placeholder and adding badges,
 * notes, buttons and a right-click menu. Every action goes to the guests view model in Vm (or its
 * Service); the section holds no fields of its own.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Guests;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Guests;

// More level: each guest as a small video tile in the row.
public sealed class GuestsSection : GuestsViewBase
{
    public GuestsSection(ShellViewModel shell) : base(shell, false) { }

    protected override void Rebuild()
    {
        // The section shows only at control level More and when either the remoteGuests or sports
        // module is unlocked. When hidden it returns before building anything, so no tiles or
        // buttons exist.
        var show = Shell.Level.IsVisible(ControlLevel.More)
                    && (Shell.ModuleUnlocked("remoteGuests") || Shell.ModuleUnlocked("sports"));
        Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show) return;

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // A slot on air counts only as on screen; waiting means connected but not on air. For
        // example, one slot on air and two connected off air give "Guests  1 on screen  ·  2
        // waiting".
        int onScreen = Vm.Slots.Count(s => s.IsOnAir);
        int waiting = Vm.Slots.Count(s => s.IsConnected && !s.IsOnAir);
        // Each count part is empty when its count is zero, and the dot separator shows only when
        // both counts are nonzero, so with no guests the label is just the title.
        header.Children.Add(Kit.Label(
            $"{L10n.Get("Guests")}  {(onScreen > 0 ? L10n.Get("%lld on screen", onScreen) : "")}{(onScreen > 0 && waiting > 0 ? "  ·  " : "")}{(waiting > 0 ? L10n.Get("%lld waiting", waiting) : "")}",
            11, bold: true, opacity: 0.9));
        // The first button flips with Vm.IsConnected: Disconnect when connected, an accented
        // Connect when not.
        var actions = Kit.HStack(6,
            Vm.IsConnected
                ? Small(L10n.Get("Disconnect"), () => Vm.DisconnectAsync())
                : Small(L10n.Get("Connect"), () => Vm.ConnectAsync(), accent: true),
            Kit.IconButton("", L10n.Get("Add a numbered guest slot, then invite someone into it"),
                           () => Vm.AddSlot()));
        // The actions sit in the Auto column, so the label in the star column takes the remaining
        // width.
        Grid.SetColumn(actions, 1);
        header.Children.Add(actions);
        Host.Children.Add(header);

        // The hint goes between the header and the tile row, and only while disconnected.
        if (!Vm.IsConnected)
            Host.Children.Add(Kit.Caption(L10n.Get("Not connected to the guest server — tiles will stay empty until you connect."), 10, 0.6));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var slot in Vm.Slots) row.Children.Add(Tile(slot));
        // Vertical scrolling is disabled, so a long row scrolls sideways instead of growing
        // taller.
        Host.Children.Add(new ScrollViewer
        {
            Content = row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Enabled
        });

        // The error caption is added last, only when Vm.Error is non-null.
        if (Vm.Error is { } err) Host.Children.Add(Kit.Caption(err, 10, 0.9));
    }

    private UIElement Tile(GuestSlotItem s)
    {
        // The 160 by 90 picture sits in a 164 by 94 cell, leaving 2 pixels per side for the
        // border, which is 2 thick when on air.
        var thumb = Thumb(s.GuestId, s.HasVideo);
        thumb.Picture.Width = 160;
        thumb.Picture.Height = 90;

        var stack = new StackPanel { Spacing = 3, Width = 164 };
        var media = new Grid { Width = 164, Height = 94 };
        // Video shows only when the slot has a guest id and HasVideo; otherwise Placeholder fills
        // the frame.
        media.Children.Add(new Border
        {
            Child = s.GuestId != null && s.HasVideo ? thumb.Picture : Placeholder(s),
            BorderThickness = new Thickness(s.IsOnAir ? 2 : 1),
            CornerRadius = new CornerRadius(4),
            BorderBrush = s.IsOnAir ? Kit.Static("StatusLiveBrush") : Kit.Hex("#808080", 100)
        });
        // The Grid puts every child in one cell, so this label badge (top left) and the LIVE badge
        // (top right) overlay the picture.
        media.Children.Add(new Border
        {
            Child = Kit.Label(s.Label, 10, bold: true),
            Background = Kit.Static("BrandAmberBrush"),
            Padding = new Thickness(5, 1, 5, 1),
            CornerRadius = new CornerRadius(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(4)
        });
        if (s.IsOnAir)
        {
            media.Children.Add(new Border
            {
                Child = Kit.Label(L10n.Get("LIVE"), 9, bold: true),
                Background = Kit.Static("StatusLiveBrush"),
                Padding = new Thickness(5, 1, 5, 1),
                CornerRadius = new CornerRadius(3),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4)
            });
        }
        stack.Children.Add(media);

        stack.Children.Add(Kit.Label(s.Name, 11, bold: true));
        stack.Children.Add(Kit.Label(s.Status, 9, opacity: 0.65));
        if (s.LowerThirdUp)
        {
            stack.Children.Add(Kit.HStack(4,
                Kit.Glyph("", 9, Kit.Static("StatusLiveBrush")),
                Kit.Label(GuestsPanelViewModel.LowerThirdUpText, 9)));
        }
        if (s.HasConflicts)
        {
            stack.Children.Add(Kit.Label(L10n.Get("This guest entered details that differ from yours — right-click to settle it."),
                                         9, opacity: 0.8));
        }

        // Row under the tile: promote / demote for slots with a guest behind
        // them, then details, and the rarer things behind the right-click menu.
        var buttons = Kit.HStack(4);
        // Promote, demote and mute only make sense with a guest behind the slot, so empty slots
        // get none of them.
        if (s.GuestId is { } gid)
        {
            if (s.IsOnAir)
            {
                buttons.Children.Add(Kit.TextButton(L10n.Get("Take Off Screen"), () => Vm.Demote(gid)));
            }
            else
            {
                // Put On Screen is shown for any off-air guest but disabled unless CanPromote.
                var on = Kit.TextButton(L10n.Get("Put On Screen"), () => Vm.Promote(gid), accent: true);
                on.IsEnabled = s.CanPromote;
                buttons.Children.Add(on);
            }
            // The mute icon and its tooltip both swap on IsMuted.
            buttons.Children.Add(Kit.IconButton(
                s.IsMuted ? "" : "",
                s.IsMuted ? L10n.Get("Unmute this guest") : L10n.Get("Mute this guest"),
                () => Vm.ToggleMute(gid)));
        }
        // Details is added for every slot, empty or not.
        buttons.Children.Add(Kit.IconButton("", L10n.Get("Guest Details…"),
            () => GuestSlotEditor.Show(XamlRoot, Vm, s.Id)));
        stack.Children.Add(buttons);

        var menu = new MenuFlyout();
        menu.Items.Add(Item(L10n.Get("Guest Details…"), () => GuestSlotEditor.Show(XamlRoot, Vm, s.Id)));
        // The invite link is read from Vm.SlotById rather than from the tile item; if the slot or
        // its InviteURL is null, the entry is left out.
        if (Vm.SlotById(s.Id)?.InviteURL is { } url)
            menu.Items.Add(Item(L10n.Get("Share Existing Link"), () => CopyToClipboard(url)));
        if (Vm.SlotById(s.Id)?.InviteURL is { } qrUrl)
            menu.Items.Add(Item(L10n.Get("Show QR Code"), () => ShowInviteQr(qrUrl)));
        // The invite link is copied only when InviteAsync returns one.
        menu.Items.Add(Item(L10n.Get("Invite a guest"), async () =>
        {
            var link = await Vm.InviteAsync(s.Number);
            if (link != null) CopyToClipboard(link);
        }));
        // Lower-third entries need a name: Hide when one is up, otherwise a submenu with one entry
        // per schedule choice.
        if (s.HasName)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            if (s.LowerThirdUp)
            {
                menu.Items.Add(Item(GuestsPanelViewModel.HideLowerThirdTitle, () => Vm.HideLowerThird(s.Id)));
            }
            else
            {
                var sub = new MenuFlyoutSubItem { Text = GuestsPanelViewModel.DisplayLowerThirdTitle };
                foreach (var (schedule, title) in Vm.ScheduleChoices)
                    sub.Items.Add(Item(title, () => Vm.ShowLowerThird(s.Id, schedule)));
                menu.Items.Add(sub);
            }
        }
        if (s.HasConflicts)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            // Conflict resolution calls the service directly, not a view model method.
            menu.Items.Add(Item(L10n.Get("Use All of Theirs"), () => Vm.Service.AcceptAllGuestValues(s.Id)));
            menu.Items.Add(Item(L10n.Get("Keep All of Mine"), () => Vm.Service.KeepAllOperatorValues(s.Id)));
        }
        // Remove always comes last, after a separator.
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item(L10n.Get("Remove"), () => Vm.RemoveSlot(s.Id)));
        // Setting the flyout on the whole stack lets a right-click anywhere on the tile open the
        // menu.
        stack.ContextFlyout = menu;

        return stack;
    }

    /// <summary>
    /// Wraps an Action as a click handler. The async lambda passed for Invite becomes a plain
    /// Action, so the click handler returns at its first await.
    /// </summary>
    private static MenuFlyoutItem Item(string text, Action click)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => click();
        return item;
    }

    private static UIElement Placeholder(GuestSlotItem s)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        stack.Children.Add(Kit.Glyph("", 30, Kit.Ink("#6B7390")));
        // An expected slot shows its status text; any other shows the name.
        stack.Children.Add(Kit.Label(s.IsExpected ? s.Status : s.Name, 9, opacity: 0.7));
        return new Grid { Background = Kit.Hex("#15161F"), Children = { stack } };
    }
}
