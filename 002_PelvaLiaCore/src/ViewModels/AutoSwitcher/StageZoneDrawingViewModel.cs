/*
 * Edits a polygon held in normalized 0–1 coordinates from pointer events, for a stage zone drawn
 * on a 720×405 canvas. The host calls PointerDown, then PointerMove any number of times, then
 * PointerUp. PointerDown records the start point and a snapshot of the points and picks a drag
 * mode, PointerMove applies that mode, and PointerUp either ends the drag or treats a
 * near-stationary tap as adding a point or closing the polygon. Hit and snap distances are in
 * canvas pixels, found by scaling normalized differences. Result yields a zone once three points
 * exist.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>Pointer-input polygon editor. Drawing: click empty space to add a point, drag a handle to reshape,
/// drag the body to move, click on/near the first point or press Finish to close.</summary>
public sealed class StageZoneDrawingViewModel
{
    /// <summary>
    /// Normalized differences are multiplied by these, so every threshold below is in canvas
    /// pixels.
    /// </summary>
    public const double CanvasWidth = 720, CanvasHeight = 405;
    public const double HandleHitPixels = 14, SnapPixels = 16, TapSlopPixels = 3;

    private readonly List<PointD> _points;
    private enum Drag { None, Handle, Polygon }
    private Drag _drag = Drag.None;
    private int _handle;
    private PointD _start;
    /// <summary>
    /// A snapshot taken at pointer-down; a polygon drag offsets from it each move instead of adding
    /// up deltas.
    /// </summary>
    private List<PointD> _origin = new();
    /// <summary>
    /// The largest distance from the start during the gesture, not the final one, so moving away
    /// and back still counts as movement.
    /// </summary>
    private double _movedPixels;

    public StageZoneDrawingViewModel(StageZone? existing = null)
    {
        _points = existing?.Points.ToList() ?? new List<PointD>();
        // Only a valid existing zone opens closed and in edit mode; an invalid one keeps its
        // points but drawing resumes open.
        IsEditing = existing is { IsValid: true };
        IsClosed = IsEditing;
    }

    public bool IsEditing { get; }
    public bool IsClosed { get; private set; }
    /// <summary>While held with at least three points before closing, the view switches to edit mode.</summary>
    public bool AltHeld { get; set; }
    public IReadOnlyList<PointD> Points => _points;
    public PointD? Hover { get; set; }
    /// <summary>
    /// While the polygon is open, the hover point is appended so the outline previews the next
    /// segment.
    /// </summary>
    public IReadOnlyList<PointD> Outline => IsClosed ? _points : Hover is { } h ? [.. _points, h] : _points;
    public bool CanFinish => _points.Count >= 3;
    public bool CanUndo => _points.Count > 0 && !IsClosed;

    public static string Title => L10n.Get("Draw Stage Zone");
    public static string Subtitle => L10n.Get("Define the area to monitor for activity. Cameras with an empty zone are skipped by AutoSwitcher.");
    public string Instruction
    {
        get
        {
            if (IsEditing || IsClosed) return L10n.Get("Drag a handle to reshape");
            if (AltHeld && CanFinish) return L10n.Get("Edit mode — drag handles to reshape");
            return _points.Count == 0 ? L10n.Get("Click to start drawing")
                : _points.Count < 3 ? L10n.Get("Add at least 3 points")
                : L10n.Get("Click near first point to close — or hold Option to edit handles").Replace("Option", "Alt");
        }
    }

    private bool PolygonEditable => IsEditing || IsClosed || (AltHeld && CanFinish);

    /// <summary>
    /// Axes are scaled separately: a difference of 0.01 is 7.2 px across but 4.05 px down.
    /// </summary>
    private static double Pixels(PointD a, PointD b) =>
        Math.Sqrt(Math.Pow((a.X - b.X) * CanvasWidth, 2) + Math.Pow((a.Y - b.Y) * CanvasHeight, 2));
    private static PointD Clamp(PointD p) => new(Math.Clamp(p.X, 0, 1), Math.Clamp(p.Y, 0, 1));

    public void Undo() { if (CanUndo) _points.RemoveAt(_points.Count - 1); }

    public bool Finish()
    {
        if (!CanFinish) return false;
        IsClosed = true;
        Hover = null;
        return true;
    }

    public void PointerDown(PointD p)
    {
        _start = p; _movedPixels = 0; _drag = Drag.None;
        _origin = _points.ToList();
        // Handles are tested in order and the first one within 14 px wins; they can be grabbed
        // only while the polygon is editable.
        for (var i = 0; i < _points.Count; i++)
        {
            if (Pixels(_points[i], p) <= HandleHitPixels && (PolygonEditable || IsClosed))
            {
                _drag = Drag.Handle; _handle = i; return;
            }
        }
        // A body drag starts only when the point lies inside the polygon built from the current
        // points.
        if (PolygonEditable && new StageZone(_points).Contains(p)) _drag = Drag.Polygon;
    }

    public void PointerMove(PointD p)
    {
        Hover = p;
        _movedPixels = Math.Max(_movedPixels, Pixels(_start, p));
        switch (_drag)
        {
            case Drag.Handle:
                _points[_handle] = Clamp(p);
                break;
            case Drag.Polygon:
                // Limits the offset so that no point leaves 0–1; for example, if the points span x
                // from 0.2 to 0.9, a drag of +0.3 is cut to +0.1.
                var dx = Math.Clamp(p.X - _start.X, -_origin.Min(q => q.X), 1 - _origin.Max(q => q.X));
                var dy = Math.Clamp(p.Y - _start.Y, -_origin.Min(q => q.Y), 1 - _origin.Max(q => q.Y));
                for (var i = 0; i < _points.Count; i++)
                    _points[i] = new PointD(_origin[i].X + dx, _origin[i].Y + dy);
                break;
        }
    }

    public void PointerUp(PointD p)
    {
        var wasMoving = _drag != Drag.None;
        _drag = Drag.None;
        // Any drag, movement beyond 3 px, Alt held, or an editing or closed polygon means the
        // release adds nothing.
        if (wasMoving || _movedPixels > TapSlopPixels || AltHeld || IsEditing || IsClosed) return;
        // A tap within 16 px of the first point closes the polygon once it has three points,
        // instead of adding a point.
        if (_points.Count >= 3 && Pixels(_points[0], p) <= SnapPixels) { Finish(); return; }
        _points.Add(Clamp(p));
    }

    /// <summary>Ring on the first point, shown while the open polygon can be closed.</summary>
    public bool ShowsSnapRing => !IsClosed && _points.Count >= 3;
    public StageZone? Result => CanFinish ? new StageZone(_points) : null;
}
