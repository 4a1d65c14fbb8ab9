namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>What a pointer drag in the scene builder does to the layer it grabbed.</summary>
public enum DragMode
{
    None,
    Move,
    CornerResize,
    EdgeResize,
    /// <summary>A corner handle dragged with Alt: moves one perspective pin.</summary>
    CornerPin,
    /// <summary>An edge handle dragged with Alt: crops that side.</summary>
    Crop,
}

/// <summary>A layer's corner handle.</summary>
public enum HandleCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

/// <summary>A layer's edge handle.</summary>
public enum HandleEdge
{
    Top,
    Bottom,
    Left,
    Right,
}

/// <summary>How a rack of scenes or layers is shown; see <see cref="PanelViewModes"/>.</summary>
public enum PanelViewMode
{
    Previews,
    List,
    Icons,
}
