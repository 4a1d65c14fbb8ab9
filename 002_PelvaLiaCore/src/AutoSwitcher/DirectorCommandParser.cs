/*
 * Turns a free-text director command into one structured action, made of a method name, string
 * parameters and a readable summary, or returns null when nothing fits. The input is first
 * normalized into lowercase words separated by single spaces, with number words turned into
 * digits. Checks then run in a fixed order, and the first match wins: camera motion commands come
 * first, then actions for one camera, then group mix levels, then whole-phrase lookups, and last
 * the prefix commands for scenes, overlays and scripture. All the helpers share only the static
 * lookup tables, which are never changed after they are set up.
 */
namespace PelvaLia.Core.AutoSwitcher;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>A natural-language director command resolved to one native API action.</summary>
public static class DirectorCommandParser
{
    /// <summary>A matched action; the confidence is always 1 because commands are deterministic.</summary>
    public sealed record Match(
        string Method,
        IReadOnlyDictionary<string, string> Parameters,
        float Confidence,
        string Summary);

    /// <summary>
    /// Whole-phrase commands. The normalized text must equal one of an entry's phrases exactly, so
    /// the phrases are written in normalized form: lowercase, no hyphens or punctuation, single
    /// spaces. Each entry's parameter dictionary is shared by every call, so Parse copies it before
    /// handing it out.
    /// </summary>
    private static readonly (string[] Phrases, string Method, Dictionary<string, string> Parameters, string Summary)[] Exact =
    [
        (new[] { "turn volume up", "volume up" }, "volume", new() { ["action"] = "up" }, "Turn volume up"),
        (new[] { "turn volume down", "volume down" }, "volume", new() { ["action"] = "down" }, "Turn volume down"),
        (new[] { "mute volume", "mute audio" }, "volume", new() { ["action"] = "mute" }, "Mute volume"),
        (new[] { "unmute volume", "unmute audio" }, "volume", new() { ["action"] = "unmute" }, "Unmute volume"),
        (new[] { "start recording" }, "record", new() { ["action"] = "start" }, "Start recording"),
        (new[] { "stop recording" }, "record", new() { ["action"] = "stop" }, "Stop recording"),
        (new[] { "start broadcast" }, "broadcast", new() { ["action"] = "start" }, "Start broadcast"),
        (new[] { "stop broadcast" }, "broadcast", new() { ["action"] = "stop" }, "Stop broadcast"),
        (new[] { "start virtual camera" }, "virtual_camera", new() { ["action"] = "start" }, "Start virtual camera"),
        (new[] { "stop virtual camera" }, "virtual_camera", new() { ["action"] = "stop" }, "Stop virtual camera"),
        (new[] { "turn on zone awareness", "enable zone awareness" }, "awareness", new() { ["kind"] = "zone", ["enabled"] = "true" }, "Turn on zone awareness"),
        (new[] { "turn off zone awareness", "disable zone awareness" }, "awareness", new() { ["kind"] = "zone", ["enabled"] = "false" }, "Turn off zone awareness"),
        (new[] { "turn on gap awareness", "enable gap awareness" }, "awareness", new() { ["kind"] = "gap", ["enabled"] = "true" }, "Turn on gap awareness"),
        (new[] { "turn off gap awareness", "disable gap awareness" }, "awareness", new() { ["kind"] = "gap", ["enabled"] = "false" }, "Turn off gap awareness"),
        (new[] { "turn on music awareness", "enable music awareness" }, "awareness", new() { ["kind"] = "music", ["enabled"] = "true" }, "Turn on music awareness"),
        (new[] { "turn off music awareness", "disable music awareness" }, "awareness", new() { ["kind"] = "music", ["enabled"] = "false" }, "Turn off music awareness"),
        (new[] { "advance", "next camera" }, "autoswitcher", new() { ["action"] = "next" }, "Advance"),
        (new[] { "pause", "stay right there", "stay here", "stay there" }, "autoswitcher", new() { ["action"] = "pause" }, "Pause AutoSwitcher"),
        (new[] { "resume" }, "autoswitcher", new() { ["action"] = "resume" }, "Resume AutoSwitcher"),
        (new[] { "take snapshot", "take snapshot of program output" }, "snapshot", new() { ["target"] = "program" }, "Take snapshot of program output"),
        (new[] { "next verse" }, "scripture_navigation", new() { ["action"] = "next" }, "Next verse"),
        (new[] { "previous verse" }, "scripture_navigation", new() { ["action"] = "previous" }, "Previous verse"),
        (new[] { "display scripture", "show scripture" }, "overlay_visibility", new() { ["kind"] = "scripture", ["visible"] = "true" }, "Display scripture"),
        (new[] { "hide scripture" }, "overlay_visibility", new() { ["kind"] = "scripture", ["visible"] = "false" }, "Hide scripture"),
        (new[] { "display lower third", "show lower third" }, "overlay_visibility", new() { ["kind"] = "lowerThird", ["visible"] = "true" }, "Display lower third"),
        (new[] { "hide lower third" }, "overlay_visibility", new() { ["kind"] = "lowerThird", ["visible"] = "false" }, "Hide lower third"),
        (new[] { "turn on captions", "display captions", "show captions" }, "overlay_visibility", new() { ["kind"] = "captions", ["visible"] = "true" }, "Display captions"),
        (new[] { "hide captions", "turn off captions" }, "overlay_visibility", new() { ["kind"] = "captions", ["visible"] = "false" }, "Hide captions"),
        (new[] { "apply low cut", "turn on low cut" }, "audio_effect", new() { ["kind"] = "lowCut", ["enabled"] = "true" }, "Apply low cut"),
        (new[] { "remove low cut", "turn off low cut" }, "audio_effect", new() { ["kind"] = "lowCut", ["enabled"] = "false" }, "Remove low cut"),
        (new[] { "apply echo cancellation", "turn on echo cancellation" }, "audio_effect", new() { ["kind"] = "echoCancellation", ["enabled"] = "true" }, "Apply echo cancellation"),
        (new[] { "remove echo cancellation", "turn off echo cancellation" }, "audio_effect", new() { ["kind"] = "echoCancellation", ["enabled"] = "false" }, "Remove echo cancellation"),
        (new[] { "enable low power mode", "turn on low power mode" }, "low_power", new() { ["enabled"] = "true" }, "Enable low power mode"),
        (new[] { "disable low power mode", "turn off low power mode" }, "low_power", new() { ["enabled"] = "false" }, "Disable low power mode"),
        (new[] { "auto camera discovery", "start auto camera discovery" }, "camera_discovery", new() { ["action"] = "start" }, "Auto camera discovery"),
        (new[] { "revoke master mode" }, "master_mode", new() { ["action"] = "revoke" }, "Revoke master mode"),
    ];

    /// <summary>
    /// Number words are replaced only when they form a whole word, so "camera two" becomes "camera
    /// 2" while a word such as "someone" is left alone. Only zero through twelve are covered, so
    /// "preset thirteen" finds no preset number.
    /// </summary>
    private static readonly Dictionary<string, string> NumberWords = new()
    {
        ["zero"] = "0", ["one"] = "1", ["two"] = "2", ["three"] = "3", ["four"] = "4", ["five"] = "5",
        ["six"] = "6", ["seven"] = "7", ["eight"] = "8", ["nine"] = "9", ["ten"] = "10", ["eleven"] = "11", ["twelve"] = "12",
    };

    /// <summary>
    /// Every match gets a confidence of 1, because a command either matches a rule or it does not.
    /// </summary>
    private static Match M(string method, Dictionary<string, string> parameters, string summary) =>
        new(method, parameters, 1, summary);

    /// <summary>Return a deterministic native action, or null when the command is unclear.</summary>
    public static Match? Parse(string raw)
    {
        // Everything after this point sees only normalized text. For example, "Switch to Camera
        // Two!" becomes "switch to camera 2".
        string text = Normalize(raw);
        // Input that is empty, or only punctuation or spaces, normalizes to "" and yields no
        // action.
        if (text.Length == 0) return null;
        // Camera motion commands are tried before the camera branch below. A command such as
        // "camera 2 preset 3" is therefore settled inside PtzMatch.
        if (PtzMatch(text) is { } ptz) return ptz;
        // The camera id is the first "camera" or "cam" followed by digits, with an optional
        // leading letter a to d. For example, "override to cam b3" gives "b3".
        string? camera = CameraIn(text);
        if (camera is not null)
        {
            // Cancel is checked before the plain "override" test, because "cancel override camera
            // 2" also contains "override" and would otherwise set the override.
            if (text.StartsWith("cancel override", StringComparison.Ordinal) || text.StartsWith("remove override", StringComparison.Ordinal))
                return M("camera_override", new() { ["action"] = "cancel", ["camera"] = camera }, $"Cancel override to camera {camera}");
            // This check uses Contains rather than StartsWith, so "camera 4 override" and
            // "override to camera 4" both set an override.
            if (text.Contains("override")) return M("camera_override", new() { ["action"] = "set", ["camera"] = camera }, $"Override to camera {camera}");
            if (text.StartsWith("mute camera", StringComparison.Ordinal) || text.StartsWith("mute cam", StringComparison.Ordinal))
                return M("camera_mute", new() { ["action"] = "mute", ["camera"] = camera }, $"Mute camera {camera}");
            if (text.StartsWith("unmute camera", StringComparison.Ordinal) || text.StartsWith("unmute cam", StringComparison.Ordinal))
                return M("camera_mute", new() { ["action"] = "unmute", ["camera"] = camera }, $"Unmute camera {camera}");
            string? preset = ValueAfter("preset", text);
            if (preset is not null && text.Contains("camera")) return M("ptz", new() { ["action"] = "preset", ["camera"] = camera, ["preset"] = preset }, $"Preset {preset} on camera {camera}");
            // Stop phrases are tested before start phrases, so a command that contains both kinds
            // of wording resolves to stopping.
            if (text.Contains("stop tracking") || text.Contains("tracking off") || text.Contains("track off"))
                return M("camera_tracking", new() { ["action"] = "stop", ["camera"] = camera }, $"Stop tracking camera {camera}");
            if (text.Contains("follow") || text.Contains("track on") || text.Contains("tracking on"))
                return M("camera_tracking", new() { ["action"] = "start", ["camera"] = camera }, $"Track camera {camera}");
            if (text.Contains("center")) return M("camera_center", new() { ["camera"] = camera }, $"Center camera {camera}");
            if (text.Contains("master mode"))
            {
                // Any "off" in the text counts, including inside "turn off", and leads to revoke.
                // Otherwise the action is grant, and its summary reads "Enable".
                string action = (text.Contains("revoke") || text.Contains("off")) ? "revoke" : "grant";
                return M("master_mode", new() { ["action"] = action, ["camera"] = camera }, $"{(action == "grant" ? "Enable" : "Revoke")} master mode on camera {camera}");
            }
            if (text.Contains("always on camera") || text.Contains("always available"))
            {
                // The mode is "off" only when the text says turn off, disable or remove. Any other
                // wording, such as "make camera 2 always available", turns the mode on.
                string action = text.Contains("turn off") || text.Contains("disable") || text.Contains("remove") ? "off" : "on";
                return M("always_camera", new() { ["action"] = action, ["camera"] = camera }, $"Turn {action} always-on camera {camera}");
            }
            if (text.StartsWith("take snapshot", StringComparison.Ordinal) || text.StartsWith("capture snapshot", StringComparison.Ordinal))
                return M("snapshot", new() { ["target"] = "camera", ["camera"] = camera }, $"Take snapshot of camera {camera}");
            // Assignment needs a group letter a to d after "group". If none is found, the checks
            // continue below instead of returning.
            if (text.StartsWith("assign", StringComparison.Ordinal) || text.StartsWith("assigned", StringComparison.Ordinal))
            {
                string? group = GroupIn(text);
                if (group is not null) return M("camera_group", new() { ["action"] = "assign", ["camera"] = camera, ["group"] = group }, $"Assign camera {camera} to group {group}");
            }
            if (text.StartsWith("unassign", StringComparison.Ordinal))
                return M("camera_group", new() { ["action"] = "unassign", ["camera"] = camera }, $"Unassign camera {camera}");
            // A bare "camera 3" or "cam 3" switches cameras, as does a "switch to camera" or
            // "switch camera" prefix. When no camera rule matches, control falls through to the
            // general checks below.
            if (text == $"camera {camera}" || text == $"cam {camera}" || text.StartsWith("switch to camera", StringComparison.Ordinal) || text.StartsWith("switch camera", StringComparison.Ordinal))
                return M("switch_camera", new() { ["camera"] = camera }, $"Switch to camera {camera}");
        }
        // A group mix needs a group letter and a number after "to" or "at". For example, "set
        // group b to 75 percent" gives group "B" and "75", while "group a at 150" is clamped to
        // "100".
        if (GroupIn(text) is { } groupName && PercentageIn(text) is { } percentage && text.Contains("group"))
            return M("group_mix", new() { ["group"] = groupName, ["percentage"] = percentage }, $"Set group {groupName} to {percentage}%");
        // The whole text must equal a phrase, so "please pause" matches nothing here. The
        // parameters are copied so that callers never receive the shared table entry.
        foreach (var item in Exact)
            if (item.Phrases.Contains(text)) return M(item.Method, new(item.Parameters), item.Summary);
        if (text.StartsWith("switch to scene ", StringComparison.Ordinal) || text.StartsWith("switch to auto scene", StringComparison.Ordinal))
        {
            // Replace removes every "switch to " in the text, not only the prefix. So "switch to
            // scene 3" gives the scene "scene 3", and "switch to auto scene" gives "auto scene".
            string scene = text.Replace("switch to ", "");
            return M("scene", new() { ["scene"] = scene }, $"Switch to {scene}");
        }
        if (text.StartsWith("display overlay ", StringComparison.Ordinal) || text.StartsWith("hide overlay ", StringComparison.Ordinal))
        {
            bool visible = text.StartsWith("display", StringComparison.Ordinal);
            // The overlay name is whatever is left once the prefix is removed. For example, "hide
            // overlay welcome banner" gives "welcome banner" with visible set to false.
            string name = text.Replace(visible ? "display overlay " : "hide overlay ", "");
            return M("named_overlay", new() { ["name"] = name, ["visible"] = visible ? "true" : "false" }, $"{(visible ? "Display" : "Hide")} overlay {name}");
        }
        // This prefix must be tested before the general "scripture " prefix below, which would
        // otherwise take it as a reference. The version is uppercased, so "scripture version abc"
        // gives "ABC".
        if (text.StartsWith("scripture version ", StringComparison.Ordinal))
            return M("scripture_version", new() { ["version"] = text["scripture version ".Length..].ToUpperInvariant() }, "Set scripture version");
        // The reference is passed on just as it was normalized: lowercase, with punctuation such
        // as ":" turned into spaces and number words turned into digits.
        if (text.StartsWith("scripture ", StringComparison.Ordinal))
            return M("scripture_reference", new() { ["reference"] = text["scripture ".Length..] }, "Load scripture reference");
        return null;
    }

    /// <summary>
    /// Returns "all" for phrases such as "all cameras" or "every camera", a camera id when one is
    /// named, and otherwise null.
    /// </summary>
    private static string? PtzTarget(string text)
    {
        if (Regex.IsMatch(text, @"\b(?:all camera|every camera|all cam)")) return "all";
        return CameraIn(text);
    }
    private static Match? PtzMatch(string text)
    {
        string? target = PtzTarget(text);
        // When no target is named, the label "every camera with it" is used only by the zone
        // branch, because every other branch below requires a target.
        string label = target is null ? "every camera with it" : target == "all" ? "all cameras" : $"camera {target}";
        // The zone name is the shortest run of letters, digits and spaces before " zone". For
        // example, "go to the front stage zone" gives "front stage". A zone command is accepted
        // even with no camera named.
        if (Capture(@"(?:goto|go to|move to)\s+(?:the\s+)?([a-z0-9 ]+?)\s+zone", text) is { } zone)
        {
            var parameters = new Dictionary<string, string> { ["action"] = "zone", ["zone"] = zone };
            // The camera is sent only for one specific camera. With "all" or no target, the
            // parameters leave it out.
            if (target is not null && target != "all") parameters["camera"] = target;
            return M("ptz", parameters, $"Go to the {zone} zone on {label}");
        }
        // Saving is checked before plain preset recall, because "save preset 2 on camera 1" also
        // contains a preset number.
        if (text.Contains("save") && ValueAfter("preset", text) is { } saveNumber && target is not null)
            return M("ptz", new() { ["action"] = "save_preset", ["preset"] = saveNumber, ["camera"] = target }, $"Save the current position as preset {saveNumber} on {label}");
        if (ValueAfter("preset", text) is { } number && target is not null)
            return M("ptz", new() { ["action"] = "preset", ["preset"] = number, ["camera"] = target }, $"Preset {number} on {label}");
        if (text.Contains("white balance") && text.Contains("lock") && target is not null)
            return M("ptz", new() { ["action"] = "white_balance_lock", ["camera"] = target }, $"Lock white balance on {label}");
        if (text.Contains("slow zoom") && target is not null)
        {
            // Any "out" in the text means zoom out, and otherwise the zoom goes in. For example,
            // "slow zoom camera 1" zooms in.
            string direction = text.Contains("out") ? "out" : "in";
            return M("ptz", new() { ["action"] = "slow_zoom", ["direction"] = direction, ["camera"] = target }, $"Slow zoom {direction} on {label}");
        }
        if ((text.Contains("slow pan") || text.Contains("slow tilt")) && target is not null)
        {
            // The direction is the first of right, up or down found in that order, and left when
            // none is present. For example, "slow tilt down camera 2" gives "down", and tilts use
            // the slow_pan action too.
            string direction = new[] { "right", "up", "down" }.FirstOrDefault(text.Contains) ?? "left";
            return M("ptz", new() { ["action"] = "slow_pan", ["direction"] = direction, ["camera"] = target }, $"Slow pan {direction} on {label}");
        }
        // The action is a single letter after "action", such as "run action c on camera 1". That
        // letter appears only in the summary; the parameters always ask for a sequence start.
        if (Capture(@"\baction\s+([a-z])\b", text) is { } action && target is not null)
            return M("ptz", new() { ["action"] = "sequence", ["state"] = "start", ["camera"] = target }, $"Run action {action.ToUpperInvariant()} on {label}");
        // A stop needs both "stop" and a word about motion or PTZ. That way "stop tracking camera
        // 2" falls through to the tracking rule in Parse.
        if (text.Contains("stop") && (text.Contains("motion") || text.Contains("moving") || text.Contains("ptz")) && target is not null)
            return M("ptz", new() { ["action"] = "stop", ["camera"] = target }, $"Stop movement on {label}");
        if ((text.Contains("auto focus") || text.Contains("autofocus")) && target is not null)
            return M("ptz", new() { ["action"] = "auto_focus", ["camera"] = target }, $"Auto focus {label}");
        return null;
    }

    private static bool IsAllowed(char c)
    {
        var category = char.GetUnicodeCategory(c);
        // Letters, marks, digits and other number characters, space separators and tabs are kept.
        // Everything else, including "%", "." and ":", becomes a space.
        return category <= System.Globalization.UnicodeCategory.OtherNumber || category == System.Globalization.UnicodeCategory.SpaceSeparator || c == '\t';
    }
    private static string Normalize(string raw)
    {
        // Hyphens become spaces, so "auto-focus" reads as "auto focus". The single-l spelling
        // "cancelation" is changed to "cancellation" so that it matches the echo cancellation
        // phrases.
        string lower = raw.ToLowerInvariant().Replace("cancelation", "cancellation").Replace("-", " ");
        var cleaned = new StringBuilder(lower.Length);
        foreach (char c in lower) cleaned.Append(IsAllowed(c) ? c : ' ');
        // Splitting on whitespace while dropping empty entries collapses runs of spaces. Each word
        // is then swapped for its digit when it is a number word.
        var words = cleaned.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => NumberWords.TryGetValue(w, out string? n) ? n : w);
        return string.Join(" ", words).Trim();
    }
    /// <summary>
    /// The match has no word boundary in front and picks the first match in the text. For example,
    /// "camera 12" gives "12" and "cam a1" gives "a1".
    /// </summary>
    private static string? CameraIn(string text) => Capture(@"(?:camera|cam)\s+([a-d]?\d+)", text);
    /// <summary>
    /// The group letter is uppercased, so "group c" gives "C". A letter outside a to d, or one
    /// followed directly by more letters, does not count.
    /// </summary>
    private static string? GroupIn(string text) => Capture(@"(?:camera\s+)?group\s+([a-d])\b", text)?.ToUpperInvariant();
    /// <summary>
    /// Only one to three digits after "to" or "at" are accepted, with an optional "percent", and
    /// the result is clamped to the range 0 to 100. Since "%" was already removed during
    /// normalization, "to 40%" is read as "to 40".
    /// </summary>
    private static string? PercentageIn(string text) =>
        Capture(@"(?:to|at)\s+(\d{1,3})(?:\s*percent)?\b", text) is { } raw && int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n) ? Math.Clamp(n, 0, 100).ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
    /// <summary>
    /// This finds digits that follow the given word as a whole word. For example, "preset 5" gives
    /// "5", but "presets 5" gives null.
    /// </summary>
    private static string? ValueAfter(string word, string text) => Capture($@"\b{word}\s+(\d+)", text);
    /// <summary>
    /// Returns the text of the first capture group on a successful match, and null when there is no
    /// match or the group did not take part.
    /// </summary>
    private static string? Capture(string pattern, string text) =>
        Regex.Match(text, pattern) is { Success: true } match && match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : null;
}
