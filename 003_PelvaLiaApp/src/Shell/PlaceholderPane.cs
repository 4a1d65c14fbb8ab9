using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;

namespace PelvaLia.App.Shell;

/// <summary>
/// What a button does when the module behind it has no content yet.
///
/// Going blank is the one thing this must never do: the panel's name and owning module go on
/// screen so a user reporting "the X button isn't working" is describing something true.
/// </summary>
public sealed class PlaceholderPane : UserControl
{
    /// <summary>
    /// Both lines are always filled: a null owner falls back to the generic sentence, so the pane
    /// never renders blank.
    /// </summary>
    public PlaceholderPane(string name, string? owner = null)
    {
        Content = new StackPanel
        {
            Padding = new Microsoft.UI.Xaml.Thickness(16),
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = name, FontWeight = FontWeights.SemiBold, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap },
                new TextBlock { Text = owner ?? "Content arrives with this surface's module.",
                    Opacity = 0.7, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap },
            },
        };
    }
}
