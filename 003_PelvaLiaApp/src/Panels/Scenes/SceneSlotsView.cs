/*
 * Renders the scene slots as rail keys, rebuilding the whole content when the view model, the
 * tray's open state, the theme or the size changes. Those signals go through Schedule, so several
 * changes produce one Build. Build picks which slots to offer, and SlotButton turns each into a
 * key. The view model is disposed on Unload and recreated on the next Load, and Build does nothing
 * while it is disposed.
 */
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Controls;
using PelvaLia.App.Theme;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Scenes;
using PelvaLia.Core.ViewModels.Shell;
using Windows.UI;

namespace PelvaLia.App.Panels.Scenes;

/// <summary>
/// The right rail's scene board. Slots are offered at the density the rail
/// affords, top down, but never fewer than the occupied ones, plus the first
/// vacant slot. In the compact layout occupied slots come before the vacant one.
/// </summary>
public sealed class SceneSlotsView : UserControl
{
    private SceneSlotsViewModel _vm;
    private bool _vmDisposed;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// True while a Build is queued, so further Schedule calls do not enqueue another.
    /// </summary>
    private bool _pending;

    public SceneSlotsView(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new SceneSlotsViewModel(shell.Studio);
        shell.Tray.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(TraySurfaceCoordinator.IsOpen)) Schedule(); };
        ThemeApplier.Changed += Schedule;
        SizeChanged += (_, _) => Schedule();
        Loaded += (_, _) =>
        {
            if (_vmDisposed)
            {
                // Unloaded disposed the previous instance, so a fresh one is created and its
                // change handler is attached again.
                _vm = new SceneSlotsViewModel(shell.Studio);
                _vm.PropertyChanged += (_, _) => Schedule();
                _vmDisposed = false;
            }
            Schedule();
        };
        Unloaded += (_, _) => { _vm.Dispose(); _vmDisposed = true; };
        _vm.PropertyChanged += (_, _) => Schedule();
        Build();
    }

    /// <summary>One build per dispatcher pass, however many things changed.</summary>
    private void Schedule()
    {
        if (_pending) return;
        _pending = true;
        // The flag is cleared before Build runs, so changes raised during Build queue a new pass.
        DispatcherQueue.TryEnqueue(() => { _pending = false; Build(); });
    }

    private void Build()
    {
        if (_vmDisposed) return;
        bool compact = RailKey.IsCompact;
        var slots = _vm.Slots;
        // Before the view has a XamlRoot, a height of 900 is assumed.
        int capacity = SceneSlotsViewModel.VisibleCount(XamlRoot?.Size.Height ?? 900, false);
        // With a capacity of 4 and 6 occupied slots, the first 6 slots are taken.
        var offered = slots.Take(System.Math.Max(capacity, slots.Count(s => !s.IsEmpty))).ToList();
        var vacant = slots.FirstOrDefault(s => s.IsEmpty);
        // The first vacant slot is appended when it falls outside the taken range.
        if (vacant != null && !offered.Contains(vacant)) offered.Add(vacant);
        // Compact keeps the offered occupied slots and then the first vacant slot once; OfType
        // drops the null when no slot is vacant.
        if (compact) offered = offered.Where(s => !s.IsEmpty).Concat(Enumerable.Repeat(vacant, vacant != null ? 1 : 0).OfType<SceneSlot>()).ToList();

        Content = RailKey.Layout(offered.Select(SlotButton).ToList(), compact);
    }

    private Button SlotButton(SceneSlot slot)
    {
        bool compact = RailKey.IsCompact;
        var scene = slot.SceneId is { } id ? _shell.Studio.SceneById(id) : null;
        // Live outranks Selected, and an empty slot is always Idle.
        var state = slot.IsEmpty ? RailKeyState.Idle
            : slot.IsActive ? RailKeyState.Live
            : slot.IsSelected ? RailKeyState.Selected
            : RailKeyState.Idle;

        var btn = RailKey.Build(state, slot.IsEmpty ? null : slot.Label, null, null,
                                !string.IsNullOrEmpty(scene?.KeyboardShortcut), compact);
        if (slot.SceneId is { } sceneId)
        {
            // SceneById may yield null, which leaves the tooltip unset.
            ToolTipService.SetToolTip(btn, scene?.Name);
            btn.Click += (_, _) =>
            {
                // A click on the live slot opens its editor; any other occupied slot is activated.
                if (slot.IsActive)
                    _shell.Tray.Present(TraySurface.SceneEditor(sceneId));
                else
                    SceneHub.Activation.TryActivate(sceneId, false);
            };
            // Right-clicking an existing slot goes straight to its editor.
            btn.RightTapped += (_, _) => _shell.Tray.Present(TraySurface.SceneEditor(sceneId));
        }
        else
        {
            ToolTipService.SetToolTip(btn, L10n.Get("New scene"));
            // Creates the scene, then opens the Scenes panel in the tray.
            btn.Click += (_, _) => { _vm.CreateScene(); _shell.Tray.Present(TraySurface.Panel(PanelType.Scenes)); };
        }
        return btn;
    }
}
