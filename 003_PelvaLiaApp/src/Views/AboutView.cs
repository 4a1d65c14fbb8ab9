using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Views;

/// <summary>The About tray: the product name with its version and build.</summary>
public sealed class AboutView : UserControl
{
    public AboutView(ShellViewModel shell)
    {
        Content = new StackPanel
        {
            Spacing = 6,
            Padding = new Thickness(16),
            Children =
            {
                new TextBlock { Text = "PelvaLia", FontSize = 20, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = L10n.Get("Live production studio"), Opacity = 0.7 },
                new TextBlock { Text = shell.VersionText, IsTextSelectionEnabled = true },
                new TextBlock { Text = shell.BuildText, Opacity = 0.7, IsTextSelectionEnabled = true },
            },
        };
    }
}
