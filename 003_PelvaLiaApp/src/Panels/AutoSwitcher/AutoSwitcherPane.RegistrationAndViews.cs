/*
 * Registers the auto-switcher tray panel and overlay editor factories when the assembly loads.
 * Once the shell is ready, it binds live and palette command ids to studio auto-switcher actions,
 * and most live commands also get an availability or checked predicate. RingView draws a progress
 * ring and rebuilds its arc geometry on each Set call from a 0–1 fraction. StageZoneRailView shows
 * the view model's cards as a scrollable row of buttons and rebuilds the whole row after every
 * recall.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using System;
using System.Linq;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Shell;
using Windows.Foundation;
using Windows.UI;

namespace PelvaLia.App.Panels.AutoSwitcher;

internal static class Registration
{
    /// <summary>
    /// The runtime runs a module initializer once per assembly load, before other code in the
    /// module, so these registrations need no explicit call.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        PelvaLia.App.Shell.TrayPanelRegistry.RegisterPanel(
            PanelType.AutoSwitcher, shell => new AutoSwitcherPane(shell));
        PelvaLia.App.Panels.Overlays.Registration.Editors[OverlayType.AutoSwitcher] =
            (shell, overlay, placement, scene) => new AutoSwitcherOverlayEditorPane(shell, overlay, placement, scene);

        // Router bindings go in a callback that receives the shell, because they capture its
        // Studio and Router.
        PelvaLia.App.Shell.ShellSlots.WhenReady(shell =>
        {
            var studio = shell.Studio;
            var router = shell.Router;
            // The second delegate gates the command, so pause, resume and skip are offered only
            // while ProgramAutoSwitcher is non-null.
            router.Register("live.autoSwitcher.pause", () => studio.AutoSwitcherPause(),
                () => studio.ProgramAutoSwitcher is not null);
            router.Register("live.autoSwitcher.resume", () =>
            {
                // Resume first clears any hard stop left by stopAll, then resumes.
                studio.AutoSwitcher.ClearHardStop();
                studio.AutoSwitcherResume();
            }, () => studio.ProgramAutoSwitcher is not null);
            router.Register("live.autoSwitcher.skip", () => studio.AutoSwitcherNext(),
                () => studio.ProgramAutoSwitcher is not null);
            // stopAll is offered only while the hub is not already hard-stopped.
            router.Register("live.autoSwitcher.stopAll", () => studio.AutoSwitcher.HardStopAll(),
                () => !studio.AutoSwitcher.IsHardStopped);
            router.Register("live.autoSwitcher.directorControl", () =>
            {
                // Works as a toggle: when the hub is not hard-stopped and any instance runs, it
                // stops all; otherwise it clears the hard stop and starts all. isChecked repeats
                // the same test, so a checked control means the next press stops.
                var hubRunning = !studio.AutoSwitcher.IsHardStopped &&
                    studio.AutoSwitcher.Instances.Values.Any(i => i.IsRunning);
                if (hubRunning) studio.AutoSwitcher.StopAll();
                else { studio.AutoSwitcher.ClearHardStop(); studio.AutoSwitcher.StartAll(); }
            }, isChecked: () => !studio.AutoSwitcher.IsHardStopped &&
                                studio.AutoSwitcher.Instances.Values.Any(i => i.IsRunning));

            // Command palette exposes the same director controls.
            router.Register("palette." + PaletteAction.SkipToNextCamera, () => studio.AutoSwitcherNext());
            // Unlike the live commands, these palette bindings pass no availability predicate.
            router.Register("palette." + PaletteAction.AnotherOnDeck, () => studio.AutoSwitcherAnotherOnDeck());
            router.Register("palette." + PaletteAction.PauseAutoSwitcher, () => studio.AutoSwitcherPause());
            router.Register("palette." + PaletteAction.ResumeAutoSwitcher, () => studio.AutoSwitcherResume());
        });
    }
}

/// <summary>Progress ring: track circle + arc (a fraction of a full lap,
/// capped just short of closing) + centred text, drawn with the brushes
/// passed in.</summary>
internal sealed class RingView : UserControl
{
    private readonly Ellipse _track = new();
    private readonly Path _arc = new() { StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    private readonly TextBlock _label = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap,
    };
    /// <summary>
    /// Diameter and stroke are kept because Set recomputes the arc radius and centre from them.
    /// </summary>
    private readonly double _d;
    private readonly double _stroke;

    public RingView(double diameter, double stroke, Brush progress, Brush track, double fontSize)
    {
        _d = diameter;
        _stroke = stroke;
        Width = Height = diameter;
        // The track circle is diameter − stroke wide, which matches the arc radius (d − stroke)/2
        // used in Set, so the arc runs along the track.
        _track.Width = _track.Height = diameter - stroke;
        _track.StrokeThickness = stroke;
        _track.Stroke = track;
        _arc.Stroke = progress;
        _arc.StrokeThickness = stroke;
        _label.FontSize = fontSize;
        _label.FontWeight = FontWeights.Bold;
        _label.FontFamily = (FontFamily)Application.Current.Resources["MonoFont"];

        // The arc sits in a Canvas so the absolute points from Set map straight onto the
        // diameter-sized box. The label, added last, draws above both.
        var ringCanvas = new Canvas { Width = diameter, Height = diameter };
        ringCanvas.Children.Add(_arc);
        var grid = new Grid { Width = diameter, Height = diameter };
        grid.Children.Add(_track);
        grid.Children.Add(ringCanvas);
        grid.Children.Add(_label);
        Content = grid;
    }

    public void Set(double progress, string text)
    {
        _label.Text = text;
        progress = Math.Clamp(progress, 0, 1);
        // Near-zero progress removes the geometry instead of building an almost zero-length arc.
        if (progress <= 0.001)
        {
            _arc.Data = null;
            return;
        }
        var r = (_d - _stroke) / 2;
        var center = _d / 2;
        // An arc whose end point equals its start point draws nothing, so progress 1 is capped at
        // 0.9999 of a lap to stay visible.
        var sweep = Math.Min(progress, 0.9999) * 2 * Math.PI;
        // The arc starts at 12 o'clock. Sin/−cos turn the sweep into a clockwise angle from the
        // top; for example, progress 0.25 gives sweep π/2 and an end point of (center + r,
        // center), which is 3 o'clock.
        var figure = new PathFigure { StartPoint = new Point(center, center - r), IsClosed = false };
        // IsLargeArc is set when progress is above 0.5, so sweeps over half a lap take the long
        // way round.
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(center + r * Math.Sin(sweep), center - r * Math.Cos(sweep)),
            Size = new Size(r, r),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = progress > 0.5,
        });
        _arc.Data = new PathGeometry { Figures = { figure } };
    }
}

// ====================================================================
// Stage zone rail: a one-click row of every camera's stage zones;
// pressing one recalls it.
// ====================================================================

public sealed class StageZoneRailView : UserControl
{
    private readonly StageZoneRailViewModel _vm;
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, Spacing = 8 };

    public StageZoneRailView(StageZoneRailViewModel vm)
    {
        _vm = vm;
        // The row scrolls horizontally only.
        Content = new ScrollViewer
        {
            Content = _row,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Refresh();
    }

    /// <summary>
    /// Wires the view model to AutoSwitcherHub's static delegates. A null StageZones yields an
    /// empty array, so the rail shows its empty text, and a null RecallStageZone makes recall do
    /// nothing.
    /// </summary>
    public static StageZoneRailView FromHub() => new(new StageZoneRailViewModel(
        zones: () => AutoSwitcherHub.StageZones?.Invoke() ?? Array.Empty<StageZoneCard>(),
        recall: (camera, zone) => AutoSwitcherHub.RecallStageZone?.Invoke(camera, zone)));

    public void Refresh()
    {
        // Each refresh clears and rebuilds every button from _vm.Cards.
        _row.Children.Clear();
        if (_vm.Cards.Count == 0)
        {
            _row.Children.Add(AutoKit.Text(_vm.EmptyText, size: 12, bold: false, brush: "InkSecondaryBrush"));
            return;
        }
        foreach (var card in _vm.Cards)
        {
            var label = new StackPanel { Spacing = 2 };
            label.Children.Add(AutoKit.Text(_vm.Title(card), size: 12, bold: true, brush: "InkBrush"));
            label.Children.Add(AutoKit.Text(_vm.Caption(card), size: 9, bold: true, brush: "InkTertiaryBrush"));
            // The active card gets a SuccessBrush border 2 wide; the others get TileBorderBrush 1
            // wide.
            var b = new Button
            {
                Content = label,
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(8),
                Background = AutoKit.B("TileBrush"),
                BorderBrush = AutoKit.B(card.IsActive ? "SuccessBrush" : "TileBorderBrush"),
                BorderThickness = new Thickness(card.IsActive ? 2 : 1),
            };
            AutoKit.Tip(b, _vm.Tooltip(card));
            var c = card;
            // Refresh re-reads the cards after the recall, so any change in which zone is active
            // is redrawn.
            b.Click += (_, _) => { _vm.Recall(c); Refresh(); };
            _row.Children.Add(b);
        }
    }
}
