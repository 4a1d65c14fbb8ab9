/*
 * Builds the master volume column: a fader bound to the studio's master volume, wrapped in a card
 * with a tooltip. Taps outside the fader cap open the audio mixer in the shell tray. Meter levels
 * flow from the view model's Updated event into the fader. MeterClock ticks the view model at the
 * rate given by MeterFps, and only while this view is loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Audio;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Audio;

/// <summary>
/// The master volume fader column; clicking it anywhere but on the fader cap
/// opens the audio mixer.
/// </summary>
public sealed class AudioMeterColumnView : UserControl
{
    private readonly AudioMeterColumnViewModel _vm;
    private readonly AudioFaderView _fader;

    public AudioMeterColumnView(ShellViewModel shell)
    {
        _vm = new(shell.Studio);
        var studio = shell.Studio;

        _fader = new(
            _vm.Knob.MaxValue,
            getVolume: () => studio.MasterVolume,
            setVolume: v => studio.SetMasterVolume(v),
            toggleMute: _vm.Knob.DoubleClick);

        var card = Kit.Card(_fader, "TileBorderBrush", "TileBrush", padding: 6, radius: 12);
        card.MinHeight = 120;
        Content = card;

        Kit.Tip(card, L10n.Get("Click to open audio mixer settings"));

        _fader.Tapped += (_, e) =>
        {
            // A tap whose original source is not a DependencyObject also opens the mixer. Only
            // taps that land inside the cap's visual subtree are left to the fader.
            if (e.OriginalSource is not DependencyObject d || !IsIn(d, _fader.Cap))
            {
                shell.Tray.Present(TraySurface.AudioMixer());
            }
        };

        _vm.Updated += () =>
        {
            _fader.SetLevels(_vm.Left, _vm.Right);
            _fader.Refresh();
        };
        // The fps delegate is re-read on every rendered frame, so a change to the stream frame
        // rate changes the meter rate without rebuilding the view.
        MeterClock.Attach(this, () => Kit.MeterFps(shell.Studio), _vm.Tick);
    }

    /// <summary>
    /// Walks from d up through its visual parents until the root's null parent. Returns true when d
    /// itself or any of its ancestors is target.
    /// </summary>
    private static bool IsIn(DependencyObject d, UIElement target)
    {
        for (var cur = d; cur != null; cur = VisualTreeHelper.GetParent(cur))
        {
            if (ReferenceEquals(cur, target))
            {
                return true;
            }
        }
        return false;
    }
}
