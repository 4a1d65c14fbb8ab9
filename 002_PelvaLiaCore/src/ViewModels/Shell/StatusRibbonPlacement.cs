using PelvaLia.Core.Platform;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>
/// Live Caption ribbon placement. The saved offsets default to 0; the ribbon floats
/// only when either offset exceeds <see cref="FloatingThreshold"/> and otherwise
/// stays docked.
/// </summary>
public sealed class StatusRibbonPlacement
{
    /// <summary>
    /// These strings are stored preference keys; changing them drops offsets users already saved.
    /// </summary>
    public const string OffsetXKey = "statusRibbonOffsetX";
    public const string OffsetYKey = "statusRibbonOffsetY";

    private readonly IPreferences _prefs;

    public StatusRibbonPlacement(IPreferences prefs)
    {
        _prefs = prefs;
    }

    /// <summary>The saved horizontal offset.</summary>
    public double X => _prefs.GetDouble(OffsetXKey, 0);

    /// <summary>The saved vertical offset.</summary>
    public double Y => _prefs.GetDouble(OffsetYKey, 0);

    /// <summary>
    /// True when either saved offset is beyond <see cref="FloatingThreshold"/>.
    /// </summary>
    public bool IsFloating => Math.Abs(X) > FloatingThreshold || Math.Abs(Y) > FloatingThreshold;

    /// <summary>Offsets at or below this stay docked.</summary>
    public const double FloatingThreshold = 0.5;

    /// <summary>
    /// Adds a drag delta to the saved offsets; returning to the docked position is done
    /// with an explicit <see cref="Dock"/>.
    /// </summary>
    public void Drag(double dx, double dy)
    {
        // Offsets are reread from preferences each time, so deltas accumulate across drags and
        // sessions.
        _prefs.SetDouble(OffsetXKey, X + dx);
        _prefs.SetDouble(OffsetYKey, Y + dy);
    }

    /// <summary>
    /// Clears the float back to docked position (reset to 0/0).
    /// </summary>
    public void Dock()
    {
        // Zero on both axes is within FloatingThreshold, so IsFloating reads false afterward.
        _prefs.SetDouble(OffsetXKey, 0);
        _prefs.SetDouble(OffsetYKey, 0);
    }
}
