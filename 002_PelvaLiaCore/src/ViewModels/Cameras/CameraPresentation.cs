using System.Text.RegularExpressions;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// StateFor returns default(TileState) when a camera has no state. CountdownSeconds is only set for
/// OnDeck.
/// </summary>
public readonly record struct TileState(TileStateKind Kind, double CountdownSeconds = 0);

/// <summary>
/// Display naming for cameras, shared by every surface that builds a camera's
/// rows or pills. Keeping it in one place is what keeps pills and the editing
/// rows from disagreeing about what a camera is called.
/// </summary>
public static class CameraPresentation
{
    /// <summary>macOS system colors: systemGreen/systemBlue/systemYellow/systemPink.</summary>
    public static string GroupColorHex(CameraGroup g) => g switch
    {
        CameraGroup.GroupA => "#30D158",
        CameraGroup.GroupB => "#0A84FF",
        CameraGroup.GroupC => "#FFD60A",
        CameraGroup.GroupD => "#FF338C",
        _ => "#8E8E93",
    };

    /// <summary>
    /// Unassigned and any unlisted group share the fallback text.
    /// </summary>
    public static string GroupDescription(CameraGroup g) => g switch
    {
        CameraGroup.GroupA => "Primary fallback",
        CameraGroup.GroupB => "Secondary",
        CameraGroup.GroupC => "Optional",
        CameraGroup.GroupD => "Experimental",
        _ => "Not assigned to any group",
    };

    /// <summary>Assigned groups read "Camera Group A"; cameras without one read "Unassigned".</summary>
    public static string GroupName(CameraGroup g) =>
        g.IsAssigned() ? Localization.L10n.Get("Camera Group %@", g.Letter()) : Localization.L10n.Get("Unassigned");

    /// <summary>"03 - Ricoh THETA" — number, dash, label; bare number when the label merely repeats it.</summary>
    public static string Reference(string number, string label)
    {
        // Null and blank inputs are treated the same. ("03", "03") gives "03", ("", "Cam") gives
        // "Cam", and ("03", "Ricoh") gives "03 - Ricoh".
        string n = (number ?? "").Trim(), l = (label ?? "").Trim();
        if (n.Length == 0) return l;
        return l.Length == 0 || l == n ? n : n + " - " + l;
    }

    /// <summary>
    /// An NDI name tidied for display. A trailing part in brackets, as in
    /// "VMS Machine (PGM)", is kept as it is; a trailing _N before it is
    /// removed. An all-caps name is then recased so "VMS MACHINE" reads as a
    /// name rather than a shout, and a space between a letter and a digit is
    /// dropped.
    /// </summary>
    static readonly Regex SerialSuffix = new(@"_\d+$", RegexOptions.Compiled);
    /// <summary>
    /// The lookarounds match nothing, so only the space itself is removed.
    /// </summary>
    static readonly Regex LetterSpaceDigit = new(@"(?<=\p{L}) (?=\d)", RegexOptions.Compiled);

    /// <summary>
    /// Example: "CAM 2_1" loses "_1", is recased to "Cam 2", then loses the space to give "Cam2".
    /// </summary>
    public static string ShortNdiName(string raw)
    {
        string s = raw.Trim();
        string suffix = "";
        // Only the last '(' counts, and only when the name ends in ')'. Otherwise the whole name
        // goes through the steps below.
        int bracket = s.LastIndexOf('(');
        if (bracket >= 0 && s.EndsWith(')'))
        {
            // The bracket part skips serial stripping and recasing, so "(PGM)" stays uppercase.
            suffix = s[bracket..];
            s = s[..bracket].TrimEnd();
        }

        // This runs after the bracket is cut off, so in "NAME_2 (PGM)" the "_2" is now at the end
        // and is removed.
        s = SerialSuffix.Replace(s, "");

        bool hasLetters = s.Any(char.IsLetter);
        // Names with any lowercase letter are left as typed. Splitting on single spaces keeps runs
        // of spaces intact.
        if (hasLetters && s.Where(char.IsLetter).All(char.IsUpper))
            s = string.Join(" ", s.Split(' ').Select(w => w.Length == 0 ? w :
                char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));

        // This runs after recasing, so "CAM 2" becomes "Cam2" and not "Cam 2".
        s = LetterSpaceDigit.Replace(s, "");
        return s + suffix;
    }

    /// <summary>
    /// The order of checks is the priority. A muted camera on program shows MUTED, and a live
    /// camera that is also on deck shows LIVE.
    /// </summary>
    public static TileState StateFor(Guid id, bool muted, CameraProgramState program)
    {
        if (muted) return new TileState(TileStateKind.Muted);
        if (program.OnProgram.Contains(id)) return new TileState(TileStateKind.Live);
        if (program.OverrideSourceId == id) return new TileState(TileStateKind.Override);
        if (program.OnDeckCountdown is not null &&
            program.OnDeckCountdown.TryGetValue(id, out double seconds))
            return new TileState(TileStateKind.OnDeck, seconds > 0 ? seconds : 0);
        return default;
    }

    public static string StateText(TileState s) => s.Kind switch
    {
        TileStateKind.Muted => Localization.L10n.Get("MUTED"),
        TileStateKind.Live => Localization.L10n.Get("LIVE"),
        TileStateKind.Override => Localization.L10n.Get("OVERRIDE"),
        TileStateKind.OnDeck => Localization.L10n.Get("ON DECK"),
        _ => "",
    };

    /// <summary>
    /// The health reading a preview quality chip should show for the selected
    /// metric, or <c>null</c> when there is nothing to judge.
    ///
    /// Frame Quality is only shown for physical cameras; every other source
    /// type gets no reading for it.
    /// </summary>
    public static ChipReading? ChipFor(QualityChipMetric metric, CameraSourceInfo c) => metric switch
    {
        QualityChipMetric.FpsStability => HealthChip.FpsStability(c.Fps, c.MinimumFps),
        QualityChipMetric.FrameQuality =>
            c.Type is CameraSourceType.Ndi or CameraSourceType.Local ? HealthChip.FrameQuality(c.QualityScore) : null,
        QualityChipMetric.ConnectionSignal => HealthChip.ConnectionSignal(c.IsConnected, c.Fps),
        _ => HealthChip.OpticalQuality(c.OpticalScore),
    };

    /// <summary>Display name for each metric.</summary>
    public static string ChipDisplayName(QualityChipMetric metric) => metric switch
    {
        QualityChipMetric.FpsStability => Localization.L10n.Get("FPS Stability"),
        QualityChipMetric.FrameQuality => Localization.L10n.Get("Frame Quality"),
        QualityChipMetric.ConnectionSignal => Localization.L10n.Get("Connection Signal"),
        _ => Localization.L10n.Get("Optical Quality"),
    };

    /// <summary>
    /// Any colour other than green or yellow shows as red.
    /// </summary>
    public static string ChipColorHex(ChipColor c) => c switch
    {
        ChipColor.Green => "#30D158",
        ChipColor.Yellow => "#FFD60A",
        _ => "#FF453A",
    };

    /// <summary>
    /// The name a camera is shown under. Cameras are addressed by designation,
    /// followed by lens label, zoom or name where there is one; monitor-only
    /// sources read "Tally". The Command gesture reveals the full source string
    /// because it exists to diagnose.
    /// </summary>
    public static string Caption(CameraSourceInfo c, CameraGroup group, int number, string customName,
                                 bool commandHeld)
    {
        // Holding Command skips every rule below, including the monitor-only and companion forms.
        if (commandHeld) return c.SourceName;

        // Group A, number 3 gives "A3". Unassigned cameras fall back to the full source name.
        string designation = group.IsAssigned() ? group.Letter() + number : c.SourceName;

        // This is checked before the type, so a monitor-only companion still reads "Tally".
        if (c.IsMonitorOnly)
            return string.IsNullOrEmpty(c.DeviceName) ? "Tally" : "Tally - " + c.DeviceName;

        // Companion captions use the lens label only. Custom and device names are ignored.
        if (c.Type == CameraSourceType.Companion)
            return string.IsNullOrEmpty(c.LensLabel)
                ? designation
                : designation + ":" + c.LensLabel;

        // Order is custom name, then device name, then for physical cameras the shortened NDI
        // name. Other types get "".
        string name = !string.IsNullOrEmpty(customName) ? customName
            : !string.IsNullOrEmpty(c.DeviceName) ? c.DeviceName
            : c.Type == CameraSourceType.Ndi ? ShortNdiName(c.SourceName) : "";

        bool companionRest = c.Type is CameraSourceType.Companion;

        if (companionRest)
            return name.Length == 0 ? designation : designation + ":" + name;

        // The 1.0001 threshold keeps 1x zoom from showing. 2.5 reads "A3:2.5x Mag - Wide", and
        // "0.#" turns 2.0 into "2x".
        if (c.ZoomRatio is double z && z > 1.0001)
        {
            // A name equal to the designation is not repeated after the zoom.
            return name == designation
                ? designation + ":" + Localization.L10n.Get("%@x Mag", z.ToString("0.#"))
                : $"{designation}:{Localization.L10n.Get("%@x Mag", z.ToString("0.#"))} - {name}";
        }

        // An empty name, or one equal to the designation, leaves the designation alone.
        return name != designation && name.Length != 0 ? designation + ":" + name : designation;
    }

    /// <summary>Caption font size: 10 at scale 1, rising to 12 at scale 1.4 and above.</summary>
    public static double CaptionFontSize(double previewWidthScale)
    {
        // Scale 1.2 gives t = 0.5 and size 11. Scales below 1 stay at 10.
        double t = Math.Clamp((previewWidthScale - 1) / 0.4, 0, 1);
        return 10 + 2 * t;
    }

    /// <summary>
    /// Hover text for a tally pill: what the pill names, and the key report.
    /// </summary>
    public static string PillTooltip(string reference, string designation, string? shortcut, int targetCount)
    {
        // An empty designation uses the one-argument form, so no dash or empty slot appears.
        string camera = string.IsNullOrEmpty(designation)
            ? Localization.L10n.Get("Camera %@", reference)
            : Localization.L10n.Get("Camera %@ — camera %@", reference, designation);
        // A null shortcut means no key was given. targetCount is only used in this message.
        if (shortcut == null)
            return camera + " — " + Localization.L10n.Get("no shortcut key: more than %lld targets", targetCount);
        return camera + " — " + Localization.L10n.Get("key %@. Right-click to renumber.", shortcut);
    }
}
