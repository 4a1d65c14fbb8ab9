namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>The tray's width rules: the notches a drag snaps to and Ctrl+[ / Ctrl+] step
/// between, and the width shown for the window it sits in.</summary>
public static class TrayWidths
{
    public const double Min = 280;
    public const double Max = 1200;
    /// <summary>The share of the window the tray may take at most.</summary>
    public const double CeilingFraction = 0.66;
    /// <summary>How close a drag must end to a notch to land on it.</summary>
    public const double SnapDistance = 24;
    /// <summary>Below this width a panel lays its content out in one narrow column.</summary>
    public const double NarrowContent = 480;

    /// <summary>The notches: the floor, the three control-level widths and the ceiling.</summary>
    public static readonly IReadOnlyList<double> Notches = [Min, 330, 630, 930, Max];

    /// <summary>The next notch above the width, or null at the top.</summary>
    public static double? StepUp(double width) => Notches.Where(n => n > width + 0.5).Cast<double?>().FirstOrDefault();

    /// <summary>The next notch below the width, or null at the floor.</summary>
    public static double? StepDown(double width) => Notches.Where(n => n < width - 0.5).Cast<double?>().LastOrDefault();

    /// <summary>A released drag width: the nearest notch when close to one, else whole points.</summary>
    public static double Snap(double width)
    {
        var nearest = Notches.MinBy(n => Math.Abs(n - width));
        return Math.Abs(nearest - width) <= SnapDistance ? nearest : Math.Round(width);
    }

    public static bool IsNarrowContent(double width) => width < NarrowContent;

    /// <summary>The width the open tray takes: the stored width, at least the content's own
    /// floor, at most 66% of the available width and never over the room the stage needs; 0 while closed.</summary>
    public static double Effective(bool isOpen, double stored, double available, double contentFloor, double stageMinimum)
    {
        if (!isOpen) return 0;
        var floor = Math.Max(Min, contentFloor);
        var ceiling = Math.Min(available * CeilingFraction, available - stageMinimum);
        return Math.Clamp(stored, floor, Math.Max(floor, ceiling));
    }
}
