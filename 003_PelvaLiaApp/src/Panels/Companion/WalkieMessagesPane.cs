/*
 * Lists walkie-talkie messages from all cameras as cards under a header whose Clear button is
 * disabled when there are no messages. Each Rebuild reads the companion host afresh and adds its
 * controls to the base class's Host panel.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Companion;

/// <summary>
/// Walkie inbox read off the shared view-model — each message as a card with sender, time and text.
/// </summary>
public sealed class WalkieMessagesPane : CompanionPaneBase
{
    public WalkieMessagesPane(ShellViewModel shell) : base(shell, scroll: true) { }

    protected override void Rebuild()
    {
        var host = Shell.Studio.Companion;
        // A throwaway view-model is created on each rebuild only to read and clear messages;
        // Guid.Empty and the two lambdas returning 0 fill its remaining arguments.
        var vm = new WalkieButtonViewModel(host.Walkie, host.Manager, Guid.Empty, () => 0, () => 0);
        IReadOnlyList<Core.Companion.Link.WalkieTalkieMessage> msgs = vm.Messages(allCameras: true);
        Host.Children.Add(CompanionUi.TwoColumn(
            CompanionUi.Text(L10n.Get("Messages"), bold: true),
            CompanionUi.Btn(WalkieButtonViewModel.ClearText, () => { vm.ClearMessages(); Queue(); }, enabled: msgs.Count > 0),
            new GridLength(1, GridUnitType.Star)));
        if (msgs.Count == 0) Host.Children.Add(CompanionUi.Caption(WalkieButtonViewModel.NoMessagesText, 11, 0.7));
        foreach (var m in msgs)
        {
            var stack = new StackPanel();
            stack.Children.Add(CompanionUi.TwoColumn(
                CompanionUi.Text(m.SenderName, 11, true, color: m.IsOutgoing ? CompanionUi.Warning : CompanionUi.Success),
                CompanionUi.Text(m.Timestamp.ToLocalTime().ToString("t"), 10, false, 0.6),
                new GridLength(1, GridUnitType.Star)));
            stack.Children.Add(CompanionUi.Caption(m.Text, 12, 0.95));
            Host.Children.Add(stack);
        }
    }
}
