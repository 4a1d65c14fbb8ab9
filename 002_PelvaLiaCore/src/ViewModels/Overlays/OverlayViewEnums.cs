namespace PelvaLia.Core.ViewModels.Overlays;

/// <summary>What to do with the rows of an imported credits file.</summary>
public enum CreditsImportChoice
{
    Replace,
    Append,
    Cancel,
}

/// <summary>How a key of the shortcut keyboard is drawn.</summary>
public enum KeyCapState
{
    Normal,
    Pressed,
    /// <summary>The key has no shortcut.</summary>
    Gone,
}

/// <summary>How the overlays panel lists overlays.</summary>
public enum OverlayViewMode
{
    Previews,
    Icons,
    List,
}

/// <summary>The width step of a pack pane; its number plus one is the column count.</summary>
public enum PackTier
{
    Narrow,
    Medium,
    Wide,
}
