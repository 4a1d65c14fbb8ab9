/*
 * Shows the overlay hotkey buttons, one per slot returned by OverlaySlotsViewModel. The number of
 * slots depends on the main window's height. Overlay collection changes, active-scene changes,
 * Level.Changed, the tray's IsOpen changing and theme changes all call Schedule. Schedule merges
 * them into one Render on the dispatcher. Render replaces the control's content with a fresh
 * layout each time, and clicking a button toggles that slot and schedules another render.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.App.Controls;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.App.Theme;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>
/// The overlay hotkey grid in the control rail. Sizes to the main window; follows
/// the same compact rules as the other rail content.
/// </summary>
internal sealed class OverlaySlotsView : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly OverlaySlotsViewModel _vm;
    /// <summary>
    /// True while a render is queued, so events fired together cause only one rebuild.
    /// </summary>
    private bool _scheduled;

    public OverlaySlotsView(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new OverlaySlotsViewModel(shell.Studio);

        shell.Studio.Overlays.CollectionChanged += (_, _) => Schedule();
        shell.Studio.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PelvaLia.Core.State.Studio.ActiveSceneId)) Schedule();
        };
        shell.Level.Changed += Schedule;
        shell.Tray.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TraySurfaceCoordinator.IsOpen)) Schedule();
        };
        ThemeApplier.Changed += Schedule;
        // The first render on Loaded calls Render directly rather than going through Schedule.
        Loaded += (_, _) => Render();
    }

    public void Schedule()
    {
        if (_scheduled) return;
        _scheduled = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            _scheduled = false;
            Render();
        });
    }

    private void Render()
    {
        var compact = RailKey.IsCompact;
        // When App.Main is null, a height of 900 is used to decide how many slots are visible.
        var boundsH = App.Main?.Bounds.Height ?? 900;
        var count = OverlaySlotsViewModel.VisibleCount(boundsH);
        var slots = _vm.Slots(count);

        var buttons = new List<Button>();
        foreach (var slot in slots)
        {
            // An unrecognized slot is always Absent. A recognized slot is Showing when on, Hidden
            // when off but in the scene, and Absent otherwise.
            var state = slot.Recognized
                ? (slot.IsOn ? RailKeyState.OverlayShowing
                    : slot.InScene ? RailKeyState.OverlayHidden : RailKeyState.OverlayAbsent)
                : RailKeyState.OverlayAbsent;
            // Only Scripture overlays show a subtype; an empty version counts as none.
            var subtype = slot.Overlay.Type == OverlayType.Scripture
                ? slot.Overlay.ScriptureVersion : null;
            // An empty shortcut is passed as null with hasShortcut false, so the key is built
            // without a shortcut label.
            var button = RailKey.Build(state,
                slot.ShortcutText.Length > 0 ? slot.ShortcutText : null,
                slot.Glyph,
                string.IsNullOrEmpty(subtype) ? null : subtype,
                hasShortcut: slot.ShortcutText.Length > 0,
                compact: compact);
            // For a slot named Welcome with shortcut F1 that is not in the scene, the tooltip is
            // "Welcome  [F1]", then a newline and the localized "Not in this scene".
            ToolTipService.SetToolTip(button, slot.Name
                + (slot.ShortcutText.Length > 0 ? $"  [{slot.ShortcutText}]" : "")
                + (slot.InScene ? "" : "\n" + L10n.Get("Not in this scene")));
            var id = slot.Id;
            // The slot id is captured per button. The re-render after Toggle shows the slot's new
            // state.
            button.Click += (_, _) => { _vm.Toggle(id); Schedule(); };
            buttons.Add(button);
        }
        // The whole content is replaced, so buttons from the previous render and their handlers
        // are discarded.
        Content = RailKey.Layout(buttons, compact);
    }
}
