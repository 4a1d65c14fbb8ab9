using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PelvaLia.App.Panels.Streaming;

public sealed partial class BroadcastPane
{
    private TextBox? _titleStream, _titleDetails;

    /// <summary>The stream title, in both places it is edited. Only the one not being typed into takes the
    /// value, so neither disturbs the other.</summary>
    private void SyncTitle(TextBox? box)
    {
        // Only a box without focus takes the model's title, so typing in one box is never
        // overwritten. Equal text is skipped, so an unchanged title leaves the caret and selection
        // where they are.
        if (box is not null && box.Text != _vm.Title && box.FocusState == FocusState.Unfocused)
        {
            box.Text = _vm.Title;
        }
    }
}
