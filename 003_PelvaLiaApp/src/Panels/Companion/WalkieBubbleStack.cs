/*
 * Shows one tappable speech bubble for each message the walkie view model exposes for a single
 * camera, stacked tightly at the pane's top right. Each Rebuild creates a new view model and adds
 * one bubble per item.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Companion;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Companion;

/// <summary>The speech bubbles for a camera's walkie-talkie messages; tap to dismiss.</summary>
public sealed class WalkieBubbleStack : CompanionPaneBase
{
    private readonly Guid _cameraId;

    public WalkieBubbleStack(ShellViewModel shell, Guid cameraId) : base(shell, scroll: false)
    {
        _cameraId = cameraId;
        Host.Padding = new Thickness(0);
        Host.Spacing = 4;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
    }

    protected override void Rebuild()
    {
        // The null-forgiving operator assumes the studio's companion host exists whenever this
        // stack is rebuilt.
        var host = Shell.Studio.Companion!;
        var vm = new WalkieButtonViewModel(host.Walkie, host.Manager, _cameraId,
            () => CompanionHub.WalkieHoldSeconds(Shell), () => CompanionHub.WalkieFlashSeconds(Shell));
        foreach (var b in vm.Bubbles)
        {
            var stack = new StackPanel();
            // Black text is set on the sender and message so they stay readable on the coloured
            // bubble.
            stack.Children.Add(CompanionUi.Wrap(PanelCards.Icon(CompanionUi.Glyph(b.Symbol), 10),
                CompanionUi.Text(b.Sender, 10, true, 1, PanelBrushes.Hex("#000000"))));
            var text = CompanionUi.Caption(b.Text, 11, 1);
            // Long messages are cut off after two lines.
            text.MaxLines = 2;
            text.Foreground = PanelBrushes.Hex("#000000");
            stack.Children.Add(text);
            // Sent messages in the warning colour, received ones in the success colour.
            var bubble = new Border
            {
                Child = stack, Padding = new Thickness(6, 3, 6, 3), CornerRadius = new CornerRadius(8),
                Background = b.IsOutgoing ? CompanionUi.Warning : CompanionUi.Success,
                MaxWidth = 220
            };
            // DismissBubble takes no argument, so the view model decides which bubble goes. Queue
            // follows so the stack can be built again.
            bubble.Tapped += (_, _) => { vm.DismissBubble(); Queue(); };
            Host.Children.Add(bubble);
        }
    }
}
