/*
 * Keeps a right-aligned row of status badges in the Program monitor's HUD layer in step with
 * broadcast and recording state. Attach builds the row once and hooks three change sources. Each
 * source, plus one initial call, posts a full Rebuild onto the monitor's dispatcher queue. Rebuild
 * discards every badge and recreates them from current state: destination badges first, then
 * Preparing, then the clickable recording badge.
 */
using System;
using System.Linq;
using PelvaLia.App.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Streaming;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelvaLia.App.Panels.Recording;

/// <summary>
/// The badges that float atop the Program monitor: one per verified live destination while broadcasting,
/// then a Preparing badge or a recording badge whose click stops the recording after confirmation.
/// </summary>
internal static class RecordingBadges
{
    public static void Attach(ShellViewModel shell)
    {
        var monitor = ProgramMonitorHost.Current;
        // Without a Program monitor there is nowhere to draw, so nothing is created or subscribed.
        if (monitor is null) return;
        // The level is passed as a delegate, so each read sees the current effective level rather
        // than the one at attach time.
        var recording = new RecordingPaneViewModel(shell.Studio, () => shell.Level.Effective, shell.ModuleUnlocked);
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = true,
        };
        monitor.HudLayer.Children.Add(panel);
        var queue = monitor.DispatcherQueue;
        // Each rebuild goes through RecordingUi.Post onto the monitor's queue, and
        // monitor.XamlRoot is read inside the lambda, so the root is taken at rebuild time.
        recording.Changed += () => RecordingUi.Post(queue, () => Rebuild(panel, shell, recording, monitor.XamlRoot));
        // The coordinator's Changed is hooked only if Broadcast is set at attach time; a
        // coordinator assigned later triggers rebuilds only via the Studio PropertyChanged handler
        // below.
        if (shell.Studio.Broadcast is { } coordinator) coordinator.Changed += () => RecordingUi.Post(queue, () => Rebuild(panel, shell, recording, monitor.XamlRoot));
        shell.Studio.PropertyChanged += (_, _) => RecordingUi.Post(queue, () => Rebuild(panel, shell, recording, monitor.XamlRoot));
        RecordingUi.Post(queue, () => Rebuild(panel, shell, recording, monitor.XamlRoot));
    }

    private static void Rebuild(StackPanel panel, ShellViewModel shell, RecordingPaneViewModel recording, XamlRoot? root)
    {
        panel.Children.Clear();
        var studio = shell.Studio;
        if (studio.Broadcast is { IsBroadcasting: true } coordinator)
        {
            var book = StreamingHub.BookFor(studio);
            // Badges keep the book's order and are limited to ids the coordinator lists as
            // verified live; a listed id missing from the book yields no badge.
            var live = book.Items.Where(d => coordinator.VerifiedLiveIds.Contains(d.Id));
            foreach (var destination in live)
            {
                var verified = true; // a verified-live id means the coordinator has confirmed it on air
                var vm = new DestinationViewModel(book, destination);
                // Only Private shows PRIVATE; any other visibility shows LIVE.
                var visibility = destination.Visibility == BroadcastVisibility.Private ? "PRIVATE" : "LIVE";
                var text = L10n.Get(verified ? "%@ %@ · VERIFIED" : "%@ %@ · UNVERIFIED", vm.PlatformName, visibility);
                panel.Children.Add(Badge(text, verified ? "SuccessBrush" : "WarningBrush"));
            }
        }
        // Preparing and recording are checked independently, so if both are true both badges
        // appear, Preparing first.
        if (recording.IsPreparing)
            panel.Children.Add(Badge(L10n.Get("Preparing..."), "WarningBrush"));
        if (recording.IsRecording)
            panel.Children.Add(RecBadge(shell, recording, root));
    }

    private static Border Badge(string text, string brush) => new()
    {
        Child = Kit.Label(text, 11, bold: true),
        Padding = new Thickness(8, 3, 8, 3), CornerRadius = new CornerRadius(6),
        Background = RecordingUi.Brush(brush), Opacity = 0.9,
    };

    private static Button RecBadge(ShellViewModel shell, RecordingPaneViewModel recording, XamlRoot? root)
    {
        var button = new Button
        {
            Content = Kit.HStack(6,
                new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, Fill = RecordingUi.Brush("LiveBrush"), VerticalAlignment = VerticalAlignment.Center },
                Kit.Label(recording.BadgeText, 11, bold: true),
                Kit.Glyph("\uE71A", 9)),
            Padding = new Thickness(8, 3, 8, 3), CornerRadius = new CornerRadius(6),
            BorderBrush = RecordingUi.Brush("LiveBrush"), BorderThickness = new Thickness(1),
        };
        ToolTipService.SetToolTip(button, L10n.Get("Stop Recording…"));
        // Stopping runs only when the confirmation returns true; cancelling leaves the recording
        // running.
        button.Click += async (_, _) =>
        {
            if (await Kit.Confirm(root, recording.StopConfirmTitle, recording.StopConfirmBody, L10n.Get("Stop Recording"), L10n.Get("Cancel"), destructive: true))
                recording.Stop();
        };
        return button;
    }
}
