/*
 * Builds the booth card from SportsPaneViewModel: a talkback pill, one row per guest with
 * commentator and mute checks, and any booth problem in warning color. Each control's handler
 * changes the view model and then calls Rebuild, so the card is redrawn from the new state.
 */
namespace PelvaLia.App.Panels.Sports;

using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Sports;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;

/// <summary>The commentary booth: who is on it, and the talkback switch.</summary>
sealed class BoothCard : SignatureCard
{
    readonly SportsPaneViewModel _vm;

    public BoothCard(SportsPaneViewModel vm) => _vm = vm;

    /// <summary>
    /// Folds every value Build reads into one hash; the guests are joined into a single string so
    /// the whole list counts as one value.
    /// </summary>
    protected override int Signature()
        => HashCode.Combine(_vm.Talking, _vm.HasTalkbackInput,
                            _vm.BoothProblem, string.Join("|", _vm.BoothGuests));

    protected override UIElement Build()
    {
        var panel = Kit.VStack(8);
        panel.Children.Add(SportsUi.Pill(_vm.TalkButton,
            () => { _vm.ToggleTalk(); Rebuild(); }, _vm.Talking, _vm.TalkHelp, _vm.HasTalkbackInput));

        foreach (var g in _vm.BoothGuests)
        {
            // The handlers capture the id rather than the guest row, so each check targets its own
            // guest.
            var id = g.Id;
            var name    = Kit.Label(g.Name, 12, bold: true, opacity: 1);
            var voice   = Kit.Check(SportsPaneViewModel.CommentatorLabel, g.IsCommentator,
                              on => { _vm.SetCommentator(id, on); Rebuild(); });
            ToolTipService.SetToolTip(voice, SportsPaneViewModel.CommentatorHelp);
            var mute    = Kit.Check(SportsPaneViewModel.MuteLabel, g.IsMuted,
                              on => { _vm.SetGuestMuted(id, on); Rebuild(); });
            panel.Children.Add(Kit.HStack(10, name, voice, mute));
        }
        if (_vm.BoothProblem is { } problem)
            panel.Children.Add(RecordingUi.Colored(problem, "WarningBrush", 11, true));
        return panel;
    }
}
