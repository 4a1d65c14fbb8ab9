using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>Drawing and fixing a board's regions, for one camera scene.</summary>
public sealed class BoardRegionEditorViewModel
{
    public const double NudgePixels = 1;
    public const double BigNudgePixels = 10;

    private readonly BoardVenue _original;
    private readonly Func<BgraFrame?> _grab;
    private readonly Func<IBoardTextRecognizer?> _ocr;
    private readonly SportDefinition _sport;
    private readonly Func<BoardField, string> _fieldName;

    public BoardRegionEditorViewModel(BoardVenue venue, SportDefinition sport, Func<BgraFrame?> grab,
        Func<IBoardTextRecognizer?> ocr, Func<BoardField, string> fieldName)
    {
        _original = venue;
        _sport = sport;
        _grab = grab;
        _ocr = ocr;
        _fieldName = fieldName;
        // Edits go to this copy; the regions are rebuilt as new objects so RegionsChanged can
        // compare them against _original as loaded.
        Venue = new BoardVenue
        {
            Id = venue.Id, Name = venue.Name, CameraID = venue.CameraID,
            Regions = venue.Regions.Select(r => new BoardRegion { Field = r.Field, Rect = r.Rect }).ToList(),
            LampBaseline = new Dictionary<BoardField, double>(venue.LampBaseline), Anchor = venue.Anchor,
        };
        // Starts on the sport's first field; a sport with no fields leaves the default value.
        Field = Fields.FirstOrDefault();
        // The still is grabbed before FindFields, which needs it; boxes are proposed only for a
        // venue with none, so saved boxes are never replaced on opening.
        Grab();
        if (Venue.Regions.Count == 0)
            FindFields();
    }

    public BoardVenue Venue { get; }
    public BgraFrame? Still { get; private set; }
    public BoardField Field { get; set; }
    /// <summary>The arrow keys move every drawn box instead of the one selected.</summary>
    public bool MoveAllMode { get; set; }
    /// <summary>The last line-up found no board at all.</summary>
    public bool LineUpFailed { get; private set; }
    public IReadOnlyList<BoardField> NotFound { get; private set; } = Array.Empty<BoardField>();
    public IReadOnlyList<BoardField> Fields => BoardFieldInfo.FieldsFor(_sport);
    public bool FindsLamps => _sport.HasTouchLamps;
    public string FieldName(BoardField f) => _fieldName(f);
    public string FindHelp => FindsLamps
        ? L10n.Get("Finds the clock, the two scores and the red and green lamps and draws boxes for them; check them before saving")
        : L10n.Get("Finds the clock and the two scores and draws boxes for them; check them before saving");

    public string Hint => LineUpFailed
        ? L10n.Get("The board could not be found in this picture — move the boxes by hand")
        : L10n.Get("Arrow keys move every box together (Shift for bigger steps).");

    /// <summary>The fields the OCR pass could not draw a box for, for the editor's hint line.</summary>
    public string? NotFoundText => NotFound.Count == 0 ? null
        : L10n.Get("Not found automatically — draw these by hand: %@", string.Join(", ", NotFound.Select(FieldName)));

    /// <summary>A line-up needs a marker to line up by and a still of the frame to measure.</summary>
    public bool CanLineUp => Venue.Anchor != null && Still != null;

    public void Grab() => Still = _grab();

    public void Draw(RectD rect)
    {
        // Boxes are fractions of the picture, clipped to it: (0.9, 0.2, 0.3, 0.1) becomes (0.9,
        // 0.2, 0.1, 0.1). A box wholly outside leaves the field's old box in place.
        var clipped = new RectD(0, 0, 1, 1).Intersection(rect);
        if (clipped.IsEmpty || clipped.Width <= 0 || clipped.Height <= 0)
            return;
        // A field has at most one box; drawing replaces it.
        Venue.Regions.RemoveAll(r => r.Field == Field);
        Venue.Regions.Add(new BoardRegion { Field = Field, Rect = clipped });
        NotFound = NotFound.Where(f => f != Field).ToList();
    }

    public void ClearField() => Venue.Regions.RemoveAll(r => r.Field == Field);

    /// <summary>Move every region, for when the camera was bumped.</summary>
    public void MoveAll(double dx, double dy)
    {
        // A zero move returns early, so it does not clear LineUpFailed.
        if (dx == 0 && dy == 0)
            return;
        Venue.ShiftBoxes(dx, dy);
        LineUpFailed = false;
    }

    /// <summary>An arrow-key nudge: one logical pixel (BigNudgePixels with Shift).</summary>
    public void Nudge(int stepsX, int stepsY, bool big, double pictureWidth, double pictureHeight)
    {
        // Guards the divisions below against a zero or unknown picture size.
        if (pictureWidth <= 0 || pictureHeight <= 0)
            return;
        double step = big ? BigNudgePixels : NudgePixels;
        // Turns pixels into fractions: a Shift step of 10 on a 1920-wide picture moves by 10/1920,
        // about 0.0052.
        MoveAll(stepsX * step / pictureWidth, stepsY * step / pictureHeight);
    }

    /// <summary>Propose a box for the clock and the two scores (and two lamps where the sport has them) from the frame's text.</summary>
    public void FindFields()
    {
        // Without a still or a recognizer every findable field is listed as not found, and
        // existing boxes stay untouched.
        if (Still is not { } frame || _ocr() is not { } recognizer)
        {
            NotFound = FindableFields().ToList();
            return;
        }
        // Proposals for fields this sport lacks are dropped; each kept one replaces the field's
        // current box.
        foreach (var proposed in BoardFrameAnalyzer.ProposeRegions(frame, recognizer, FindsLamps).Where(p => Fields.Contains(p.Field)))
        {
            Venue.Regions.RemoveAll(r => r.Field == proposed.Field);
            Venue.Regions.Add(proposed);
        }
        // A field keeping an earlier box is not listed, even when OCR missed it this time.
        NotFound = FindableFields().Where(f => Venue.Region(f) == null).ToList();
    }

    private IEnumerable<BoardField> FindableFields()
    {
        var fields = new List<BoardField> { BoardField.Clock, BoardField.FirstScore, BoardField.SecondScore };
        if (FindsLamps)
            fields.AddRange((BoardField[])[BoardField.FirstLamp, BoardField.SecondLamp]);
        // Keeps the sport's own field order and drops what the sport does not have.
        return Fields.Where(fields.Contains);
    }

    /// <summary>Put the drawn boxes back where they were when the anchor was last set.</summary>
    public void LineUp()
    {
        if (Venue.Anchor is not { } anchor || Still is not { } frame)
        {
            // Nothing moves and LineUpFailed keeps its last value.
            return;
        }
        if (BoardFrameAnalyzer.BoardShift(frame, anchor) is var (dx, dy))
        {
            Venue.ShiftBoxes(dx, dy);
            LineUpFailed = false;
        }
        else
        {
            // The boxes stay where they were; only the hint changes.
            LineUpFailed = true;
        }
    }

    /// <summary>The venue as it should be saved: only the fields this sport has, and an anchor fixed by the saved regions.</summary>
    public BoardVenue Save()
    {
        // Trimmed before the comparison, so a dropped foreign field counts as a change.
        Venue.Regions.RemoveAll(r => !Fields.Contains(r.Field));
        if (Still is { } frame && (RegionsChanged() || Venue.Anchor == null))
            Venue.Anchor = BoardFrameAnalyzer.MakeAnchor(frame, Venue.Regions) ?? Venue.Anchor;
        return Venue;
    }

    /// <summary>Whether saving keeps what was drawn; an anchor pulled from a frame cannot be told from an untouched one, so it is only re-pulled when a saved region is new or moved.</summary>
    private bool RegionsChanged() =>
        Venue.Regions.Count != _original.Regions.Count ||
        Venue.Regions.Any(r => _original.Regions.FirstOrDefault(o => o.Field == r.Field) is not { } o || o.Rect != r.Rect);
}
