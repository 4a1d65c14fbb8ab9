/*
 * Shows one lit release button while a frame is held; otherwise it shows Photo Finish and Freeze
 * Spotlight, both enabled only when the view model can hold. Refresh rebuilds the section only
 * when the held state or CanHold differs from the last Build.
 */
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Sports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// The two holds. While a frame is held the card shows only the way to
/// release it.
/// </summary>
internal sealed class HoldFrameCard : UserControl
{
    private readonly SportsReplayViewModel _vm;
    private readonly RecordingUi.Section _body;
    /// <summary>
    /// Stays -1 until Build records its Shape.
    /// </summary>
    private int _builtFor = -1;

    public HoldFrameCard(SportsReplayViewModel vm)
    {
        _vm = vm;
        _body = new RecordingUi.Section(Build);
        Content = _body;
    }

    /// <summary>
    /// Hashes the only two inputs that change what Build lays out.
    /// </summary>
    private int Shape() => HashCode.Combine(_vm.IsHoldingFrame, _vm.CanHold);

    public void Refresh()
    {
        if (Shape() != _builtFor) _body.Refresh();
    }

    private UIElement Build()
    {
        _builtFor = Shape();
        if (_vm.IsHoldingFrame)
            return SportsUi.Pill(L10n.Get("Release Held Frame"), _vm.ReleaseHeldFrame, lit: true);

        return SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Photo Finish"), () => _vm.PhotoFinishAsync(),
                tip: L10n.Get("Hold the frame at the last Mark End; again to release"),
                enabled: _vm.CanHold),
            SportsUi.Pill(L10n.Get("Freeze Spotlight"), () => _vm.FreezeSpotlightAsync(),
                tip: L10n.Get("Hold this frame with one player lit; again to release"),
                enabled: _vm.CanHold));
    }
}
