using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PelvaLia.App.Controls;

/// <summary>A resize hit-strip with a faint grey fill and a west-east resize cursor.</summary>
public class ResizeHandle : Grid
{
    public ResizeHandle()
    {
        // ProtectedCursor can only be set from a subclass, which is why this derives from Grid.
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        // About 22% opaque grey. A non-null background also makes the empty Grid receive pointer
        // input.
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(56, 128, 128, 128));
    }
}
