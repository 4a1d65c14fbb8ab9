namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>The rail's main panels, in rail order; Ctrl+Alt+1…6 open them.</summary>
public enum PanelType
{
    Scenes,
    Overlays,
    Cameras,
    AutoSwitcher,
    Stills,
    Broadcast,
}

/// <summary>The names, titles and shortcut digits of the <see cref="PanelType"/> panels.</summary>
public static class PanelTypes
{
    /// <summary>The stored and surface-id name: the member name in lower camel case ("autoSwitcher").</summary>
    public static string Raw(PanelType p)
    {
        var name = p.ToString();
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    public static PanelType? FromRaw(string? raw) =>
        Enum.GetValues<PanelType>().Cast<PanelType?>().FirstOrDefault(p => Raw(p!.Value) == raw);

    /// <summary>The English title, the rail tab's where there is one; localized by the reader.</summary>
    public static string Title(PanelType p) => RailTabs.ForPanel(p)?.Title ?? p.ToString();

    /// <summary>The Ctrl+Alt digit, 1 for the first panel.</summary>
    public static int Digit(PanelType p) => (int)p + 1;

    /// <summary>The panel for a Ctrl+Alt digit, or null outside 1…6.</summary>
    public static PanelType? FromDigit(int digit) =>
        Enum.IsDefined(typeof(PanelType), digit - 1) ? (PanelType)(digit - 1) : null;
}
