/*
 * Adds an update-check block to the General settings page and runs one check when the shell is
 * ready, both through a single lazily created DirectUpdateService. A module initializer registers
 * the section builder and the launch hook. The launch hook runs the due check on a worker thread
 * and posts any notice back to the shell's dispatcher. The settings block redraws all of its
 * controls whenever the service raises Changed, marshalled onto the block's own dispatcher queue.
 */
using System;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Updates;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>
/// The direct-distribution update block in General. Owns the app-scoped
/// <see cref="DirectUpdateService"/>.
/// </summary>
internal static class DirectUpdateSection
{
    /// <summary>
    /// Shared by the settings block and the launch check, so both read and change the same update
    /// state.
    /// </summary>
    private static DirectUpdateService? _service;

    /// <summary>
    /// Created on first use; the preferences passed by the first caller are the ones the instance
    /// keeps, and later calls return that same instance.
    /// </summary>
    private static DirectUpdateService Service(Core.Platform.IPreferences prefs) =>
        _service ??= new DirectUpdateService(prefs, null, null, "", "", null,
            "https://updates.example/downloads/pelvalia/windows/latest.json")
        {
            OpenUrl = url => _ = Windows.System.Launcher.LaunchUriAsync(new Uri(url)),
        };

    /// <summary>
    /// Runs when the module loads, so the section and the launch hook are registered before any
    /// shell exists.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        GeneralSettingsHub.Add(new GeneralSettingsHub.Section("updates", 300,
            Core.Settings.ControlLevel.Basic,
            shell => Build(new DirectUpdateSettingsViewModel(Service(shell.Studio.Preferences)))));

        // At launch — wired off the shell's ready signal, not the process:
        // the probe runs on a worker, and the gated notice must be read by the
        // same shell the toast is about to surface through.
        PelvaLia.App.Shell.ShellSlots.WhenReady(shell =>
        {
            // Fetching the service here also creates it when the settings block has not been built
            // yet.
            DirectUpdateService service = Service(shell.Studio.Preferences);
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await service.CheckIfDueAsync();
                // LaunchNotice returns null when there is nothing to show, and then no toast is
                // posted; a notice found on the worker is posted to the dispatcher before the
                // shell shows it.
                if (DirectUpdateSettingsViewModel.LaunchNotice(service.State) is { } notice)
                    shell.Studio.Dispatcher.Post(() => shell.ShowTransient(notice, 8));
            });
        });
    }

    private static UIElement Build(DirectUpdateSettingsViewModel vm)
    {
        var body = Kit.VStack(8);
        var group = RecordingUi.Group(vm.Title, body);
        // Captured from the group so that Changed events raised off the UI thread can be
        // marshalled back to it.
        DispatcherQueue queue = group.DispatcherQueue;

        // Clears and rebuilds every child on each call, so the controls always match the view
        // model's current values.
        void Refresh()
        {
            body.Children.Clear();
            body.Children.Add(Kit.Row(Core.Localization.L10n.Get("This Copy"),
                Kit.Mono(vm.ThisCopy)));

            body.Children.Add(Kit.Row(Core.Localization.L10n.Get("Check Every"),
                Kit.Combo(DirectUpdateSettingsViewModel.Intervals, vm.Interval,
                    DirectUpdateSettingsViewModel.IntervalName,
                    h => vm.Interval = h, width: 150)));

            Button check = Kit.TextButton(Core.Localization.L10n.Get("Check Now"), () =>
            {
                _ = vm.CheckNowAsync();
                // Redraws right away, without waiting for Changed, so CanCheck and IsChecking are
                // read again as soon as the check has started.
                Refresh();
            });
            check.IsEnabled = vm.CanCheck;
            body.Children.Add(vm.IsChecking
                ? Kit.HStack(8, check, new ProgressRing { IsActive = true, Width = 14, Height = 14 })
                : check);

            (string text, DirectUpdateSettingsViewModel.Tone tone) = vm.Status;
            // An empty status adds no caption. Secondary is drawn at 0.6 opacity, and any other
            // tone at 1.
            if (text.Length > 0)
            {
                body.Children.Add(Kit.Caption(text, 11,
                    tone == DirectUpdateSettingsViewModel.Tone.Secondary ? 0.6 : 1)
                    .With(t => t.TextWrapping = TextWrapping.Wrap)
                    .With(t => t.Foreground = tone switch
                    {
                        DirectUpdateSettingsViewModel.Tone.Good => RecordingUi.Brush("SuccessBrush"),
                        DirectUpdateSettingsViewModel.Tone.Warning => RecordingUi.Brush("WarningBrush"),
                        DirectUpdateSettingsViewModel.Tone.Accent => RecordingUi.Brush("ActionBrush"),
                        _ => t.Foreground,
                    }));
            }

            // Release notes are added only when the view model has them.
            if (vm.ReleaseNotes is { } notes)
            {
                body.Children.Add(Kit.Caption(notes, 11, 0.7));
            }

            if (vm.ShowsDownload)
            {
                body.Children.Add(Kit.HStack(8,
                    Kit.TextButton(Core.Localization.L10n.Get("Download"), vm.Download, accent: true),
                    Kit.TextButton(Core.Localization.L10n.Get("Skip This Version"), () =>
                    {
                        vm.Skip();
                        // Redraws right away so the skipped version's download row goes away.
                        Refresh();
                    })));
            }

            if (!vm.Updates.IsConfigured)
            {
                body.Children.Add(Kit.Caption(vm.NotConfiguredText, 11, 0.7));
            }

            body.Children.Add(Kit.Row(vm.AddressLabel,
                Kit.Field(vm.AddressPlaceholder, vm.Address, v => vm.Address = v)));

            body.Children.Add(Kit.Caption(vm.AddressHelp, 11, 0.6)
                .With(t => t.TextWrapping = TextWrapping.Wrap));
        }

        void OnChanged() => RecordingUi.Post(queue, Refresh);
        vm.Updates.Changed += OnChanged;
        // The service lives for the whole app, so the handler is removed on unload to stop it
        // rebuilding, and holding on to, a block that is no longer shown.
        group.Unloaded += (_, _) => vm.Updates.Changed -= OnChanged;
        Refresh();

        return group;
    }
}
