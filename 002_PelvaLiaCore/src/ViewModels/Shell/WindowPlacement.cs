/*
 * Saves the main window's frame and maximized flag under "mainWindow." preference keys and
 * rebuilds a frame at startup. Restore returns a default-size centered frame when no width is
 * stored. Otherwise it raises the saved size to the minimums and keeps the saved position only if
 * the frame overlaps some work area; if not, it centers at that size. Centered shrinks a frame to
 * fit its area, but not below the minimums.
 */
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.ViewModels.Shell;

public readonly record struct FrameRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not intersect. Example: X=0,
    /// Width=100 against X=100 gives false.
    /// </summary>
    public bool Intersects(FrameRect o) => X < o.Right && o.X < Right && Y < o.Bottom && o.Y < Bottom;
}

/// <summary>
/// Remembered main-window geometry. The window opens where it was
/// last closed, and a remembered position that now sits off every visible screen falls back to a
/// centered window. Plain preference reads and writes.
/// </summary>
public static class WindowPlacement
{
    public const int DefaultWidth = 1400;
    public const int DefaultHeight = 800;
    public const int MinWidth = 1000;
    public const int MinHeight = 680;
    private const string Prefix = "mainWindow.";

    public static void Save(IPreferences prefs, FrameRect frame, bool maximized)
    {
        prefs.SetDouble(Prefix + "x", frame.X);
        prefs.SetDouble(Prefix + "y", frame.Y);
        prefs.SetDouble(Prefix + "width", frame.Width);
        prefs.SetDouble(Prefix + "height", frame.Height);
        prefs.SetBool(Prefix + "maximized", maximized);
    }

    /// <summary>
    /// Sets only the flag, so the last saved frame is kept for un-maximizing.
    /// </summary>
    public static void SaveMaximized(IPreferences prefs) => prefs.SetBool(Prefix + "maximized", true);

    public static bool WasMaximized(IPreferences prefs) => prefs.GetBool(Prefix + "maximized", false);

    public static FrameRect Restore(IPreferences prefs, FrameRect primaryWorkArea, IReadOnlyList<FrameRect> allWorkAreas)
    {
        // A null string for the width key counts as nothing saved.
        if (prefs.GetString(Prefix + "width") is null) return Centered(primaryWorkArea, DefaultWidth, DefaultHeight);
        var width = Math.Max(MinWidth, (int)prefs.GetDouble(Prefix + "width", DefaultWidth));
        var height = Math.Max(MinHeight, (int)prefs.GetDouble(Prefix + "height", DefaultHeight));
        var frame = new FrameRect((int)prefs.GetDouble(Prefix + "x", 0), (int)prefs.GetDouble(Prefix + "y", 0), width, height);
        return allWorkAreas.Any(a => a.Intersects(frame)) ? frame : Centered(primaryWorkArea, width, height);
    }

    public static FrameRect Centered(FrameRect area, int width, int height)
    {
        // Area 1280×720 with 1400×800 gives 1280×720. An area 900 wide still gets width 1000, so X
        // = area.X + (900 − 1000) / 2, which is area.X − 50.
        width = Math.Min(width, Math.Max(MinWidth, area.Width));
        height = Math.Min(height, Math.Max(MinHeight, area.Height));
        return new FrameRect(area.X + (area.Width - width) / 2, area.Y + (area.Height - height) / 2, width, height);
    }
}
