using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace PelvaLia.App.Controls.UI;

/// <summary>Holds a run of tiles and scrolls along its <see cref="Orientation"/> once they outgrow the space
/// given; across it the tiles keep the host's size. The element written inside it in XAML is the run.</summary>
[ContentProperty(Name = nameof(Tiles))]
public sealed partial class TileOverflow : UserControl
{
    private readonly ScrollViewer _scroll = new();
    private Orientation _orientation;

    public TileOverflow()
    {
        Content = _scroll;
        Orientation = Orientation.Vertical;
    }

    /// <summary>The element that holds the tiles.</summary>
    public UIElement? Tiles
    {
        get => _scroll.Content as UIElement;
        set => _scroll.Content = value;
    }

    /// <summary>The direction the tiles run, and so the one the overflow scrolls in.</summary>
    public Orientation Orientation
    {
        get => _orientation;
        set
        {
            _orientation = value;
            var vertical = value == Orientation.Vertical;
            _scroll.VerticalScrollMode = vertical ? ScrollMode.Auto : ScrollMode.Disabled;
            _scroll.VerticalScrollBarVisibility = vertical ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            _scroll.HorizontalScrollMode = vertical ? ScrollMode.Disabled : ScrollMode.Auto;
            _scroll.HorizontalScrollBarVisibility = vertical ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        }
    }
}
