/*
 * Runs at module load to register the Profiles tray pane and to defer the File-menu profile
 * commands until the shell is ready. Once it is, one ProfilesViewModel serves the new, open, save
 * and save-as commands. Changes to the profile library, and profile loads, post a router
 * invalidation so the save command's canExecute is checked again. OpenRecent builds a fresh
 * submenu from the recent list on each call.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Shell;
using PelvaLia.Core.ViewModels.Shell;
using L10n = PelvaLia.Core.Localization.L10n;

namespace PelvaLia.App.Panels.Profiles;

/// App teaching for the Profile model: pane registration, the File-menu commands, and the
/// tray header's open-recent submenu. Module initializer rather than RegisterBuiltIns (nothing
/// else would call it).
internal static class Registration
{
    [ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.Register(
            TraySurfaceKind.Profiles,
            shell => new ProfilesPane(shell));

        ShellSlots.WhenReady(shell =>
        {
            // This one view model is captured by all four command handlers below.
            var vm = new ProfilesViewModel(shell.Studio);

            shell.Router.Register("file.newProfile", () =>
            {
                vm.CreateBlank();
                shell.ShowTransient(L10n.Get("Started a new blank profile"), null);
            });
            shell.Router.Register("file.openProfile", async () =>
            {
                var path = await ProfileDialogs.PickProfileFile();
                if (path is null) return;
                try
                {
                    // vm.Open supplies the name shown in the message; any exception it throws goes
                    // to the catch below.
                    shell.ShowTransient(L10n.Get("Loaded profile “%@”", vm.Open(path)), null);
                }
                catch (Exception ex)
                {
                    // If the main window has no content root, Info returns without showing
                    // anything.
                    await ProfileDialogs.Info(App.Main?.Content?.XamlRoot, L10n.Get("Import Failed"),
                        L10n.Get("Failed to import profile: %@", ex.Message));
                }
            });
            // Save is only enabled while a current profile exists; the events hooked below keep
            // this state up to date.
            shell.Router.Register("file.saveProfile", () =>
            {
                var message = vm.SaveCurrent();
                if (message is not null) shell.ShowTransient(message, null);
            },
                canExecute: () => shell.Studio.Profiles.CurrentProfile is not null);
            shell.Router.Register("file.saveProfileAs", async () =>
            {
                var name = await ProfileDialogs.AskName(
                    App.Main?.Content?.XamlRoot,
                    title: L10n.Get("Save Profile As"),
                    message: L10n.Get("Saves everything as it is now under a new name, and switches to it."),
                    initial: vm.ActiveName ?? "",
                    primary: L10n.Get("Save"));
                // A null name covers both Cancel and an empty name, so nothing is saved.
                if (name is null) return;
                var message = vm.SaveAs(name);
                if (message is not null) shell.ShowTransient(message, null);
            });

            // Invalidation is posted through the studio dispatcher instead of running inside the
            // event handler.
            shell.Studio.Profiles.ProfilesChanged += () =>
                shell.Studio.Dispatcher.Post(shell.Router.Invalidate);
            // active marker can change without the library changing; re-check the File menu then too
            shell.Studio.ProfileLoaded += _ => shell.Studio.Dispatcher.Post(shell.Router.Invalidate);
        });
    }

    /// The tray header's "Open Recent" button: the most recently used profiles.
    public static MenuFlyoutSubItem OpenRecent(ShellViewModel shell, string title)
    {
        // The submenu is a snapshot, built from the recent list at the time of the call.
        var vm = new ProfilesViewModel(shell.Studio);
        var sub = new MenuFlyoutSubItem { Text = title };
        var rows = vm.Recent;
        // An empty list still gives the submenu one disabled entry, so it is never blank.
        if (rows.Count == 0)
        {
            var none = new MenuFlyoutItem { Text = L10n.Get("No Recent Profiles"), IsEnabled = false };
            sub.Items.Add(none);
        }
        foreach (var row in rows)
        {
            var item = new ToggleMenuFlyoutItem { Text = row.Name, IsChecked = row.IsActive };
            item.Click += (_, _) =>
            {
                // A toggle item flips its own check when clicked, so this puts back the active
                // state captured when the menu was built before the load runs.
                item.IsChecked = row.IsActive;
                if (vm.Load(row.Id)) shell.ShowTransient(L10n.Get("Loaded profile “%@”", row.Name), null);
            };
            sub.Items.Add(item);
        }
        return sub;
    }

    internal static Microsoft.UI.Xaml.XamlRoot? Root() => App.Main?.Content?.XamlRoot;
}
