/*
 * Maps every transition type to its picker name and category through one static table.
 * DisplayName, Category and InCategory all read that table, so a transition's label and the group
 * it appears under always come from the same entry. InCategory walks the enum values in
 * declaration order and keeps those whose entry has the requested category. The sealed converter
 * only supplies the fallback value that its generic lenient base class uses when JSON decoding
 * meets an unknown or missing transition type.
 */
using System.Text.Json.Serialization;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Models;

/// <summary>
/// Per-transition metadata (display name and category), keyed by the enum value rather than by any
/// display string.
/// </summary>
public static class TransitionInfo
{
    /// <summary>
    /// Every ProgramTransitionType value needs an entry here, because the lookups index the table
    /// directly and a Dictionary indexer throws KeyNotFoundException on a missing key. InCategory
    /// looks up every enum value, so one missing entry breaks the listing of every category, not
    /// just its own. The names are plain strings and are not passed through L10n.
    /// </summary>
    private static readonly Dictionary<ProgramTransitionType, (string Name, TransitionCategory Category)> Table = new()
    {
        [ProgramTransitionType.Cut] = ("Cut", TransitionCategory.Basic),
        [ProgramTransitionType.Crossfade] = ("Crossfade", TransitionCategory.Basic),
        [ProgramTransitionType.DipToBlack] = ("Dip to Black", TransitionCategory.Dip),
        [ProgramTransitionType.DipToWhite] = ("Dip to White", TransitionCategory.Dip),
        [ProgramTransitionType.DipToColor] = ("Dip to Color", TransitionCategory.Dip),
        [ProgramTransitionType.WipeLeft] = ("Wipe Left", TransitionCategory.Wipe),
        [ProgramTransitionType.WipeRight] = ("Wipe Right", TransitionCategory.Wipe),
        [ProgramTransitionType.WipeUp] = ("Wipe Up", TransitionCategory.Wipe),
        [ProgramTransitionType.WipeDown] = ("Wipe Down", TransitionCategory.Wipe),
        [ProgramTransitionType.WipeDiagonalTL] = ("Wipe Diagonal (TL)", TransitionCategory.Wipe),
        [ProgramTransitionType.WipeDiagonalTR] = ("Wipe Diagonal (TR)", TransitionCategory.Wipe),
        [ProgramTransitionType.PushLeft] = ("Push Left", TransitionCategory.Push),
        [ProgramTransitionType.PushRight] = ("Push Right", TransitionCategory.Push),
        [ProgramTransitionType.PushUp] = ("Push Up", TransitionCategory.Push),
        [ProgramTransitionType.PushDown] = ("Push Down", TransitionCategory.Push),
        [ProgramTransitionType.SlideLeft] = ("Slide Left", TransitionCategory.Slide),
        [ProgramTransitionType.SlideRight] = ("Slide Right", TransitionCategory.Slide),
        [ProgramTransitionType.ZoomIn] = ("Zoom In", TransitionCategory.Zoom),
        [ProgramTransitionType.ZoomOut] = ("Zoom Out", TransitionCategory.Zoom),
        [ProgramTransitionType.SpinCW] = ("Spin Clockwise", TransitionCategory.Spin),
        [ProgramTransitionType.SpinCCW] = ("Spin Counter-CW", TransitionCategory.Spin),
        [ProgramTransitionType.IrisOpen] = ("Iris Open", TransitionCategory.Iris),
        [ProgramTransitionType.IrisClose] = ("Iris Close", TransitionCategory.Iris),
        [ProgramTransitionType.ClockWipe] = ("Clock Wipe", TransitionCategory.Clock),
        [ProgramTransitionType.Pixelate] = ("Pixelate", TransitionCategory.Effect),
        [ProgramTransitionType.BlurDissolve] = ("Blur Dissolve", TransitionCategory.Effect),
        [ProgramTransitionType.Mosaic] = ("Mosaic", TransitionCategory.Effect),
        [ProgramTransitionType.WhipLeft] = ("Whip Pan Left", TransitionCategory.Motion),
        [ProgramTransitionType.WhipRight] = ("Whip Pan Right", TransitionCategory.Motion),
        [ProgramTransitionType.WhipUp] = ("Whip Pan Up", TransitionCategory.Motion),
        [ProgramTransitionType.WhipDown] = ("Whip Pan Down", TransitionCategory.Motion),
        [ProgramTransitionType.Stinger] = ("Stinger", TransitionCategory.Stinger),
    };

    /// <returns>The picker label for the transition.</returns>
    public static string DisplayName(this ProgramTransitionType t) => Table[t].Name;
    /// <summary>
    /// Reads the second element of the table entry; for example, WipeDiagonalTR gives Wipe, while
    /// its name "Wipe Diagonal (TR)" comes from the same tuple. InCategory reads the same column
    /// directly, so grouping and this lookup cannot disagree.
    /// </summary>
    public static TransitionCategory Category(this ProgramTransitionType t) => Table[t].Category;

    /// <summary>Only the dip-to-colour transition needs a colour picker.</summary>
    public static bool NeedsColorPicker(this ProgramTransitionType t) => t == ProgramTransitionType.DipToColor;

    /// <summary>Only the stinger transition needs a stinger video.</summary>
    public static bool NeedsStingerVideo(this ProgramTransitionType t) => t == ProgramTransitionType.Stinger;

    /// <returns>The transitions of one category, in enum order.</returns>
    public static IEnumerable<ProgramTransitionType> InCategory(TransitionCategory c)
        => Enum.GetValues<ProgramTransitionType>().Where(t => Table[t].Category == c);
}

/// <summary>
/// Lenient JSON converter for <see cref="ProgramTransitionType"/>: an unknown or missing value falls back
/// to a crossfade instead of throwing.
/// </summary>
public sealed class LenientTransitionTypeConverter : SwiftLenientEnumConverter<ProgramTransitionType>
{
    /// <summary>
    /// Crossfade has its own table entry in the Basic category, so a value produced by this
    /// fallback still has a valid display name and category.
    /// </summary>
    protected override ProgramTransitionType Fallback => ProgramTransitionType.Crossfade;
}
