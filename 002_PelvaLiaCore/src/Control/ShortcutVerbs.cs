using System.Text.Json.Nodes;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Control;

/// <summary>
/// A Shortcuts verb as pure data: a control method, the params it carries, the sentence
/// that becomes the shortcut's result. No socket, no process — testable and shareable.
/// </summary>
/// <remarks>
/// <see cref="Method"/> null means status.
/// </remarks>
public sealed record ShortcutVerb(
    string? Method,
    JsonObject Params,
    string Reason,
    Func<JsonObject, string> Dialog)
{
    /// <summary>
    /// Only Status() builds a verb with a null method, and its Dialog is StatusSentence, which
    /// reads a status object rather than a method result.
    /// </summary>
    public bool IsStatus => Method is null;
}

public static class ShortcutVerbs
{
    // ---------- Canonical verbs ----------

    public static ShortcutVerb StartBroadcast() => new(
        "broadcast",
        new JsonObject { ["action"] = "start" },
        "Start the broadcast from Shortcuts",
        r => Flag(r, "isBroadcasting") ? L10n.Get("On air.") : L10n.Get("PelvaLia did not go on air."));

    public static ShortcutVerb StopBroadcast() => new(
        "broadcast",
        new JsonObject { ["action"] = "stop" },
        "Stop the broadcast from Shortcuts",
        r => Flag(r, "isBroadcasting") ? L10n.Get("PelvaLia is still on air.") : L10n.Get("Off air."));

    public static ShortcutVerb StartRecording() => new(
        "record",
        new JsonObject { ["action"] = "start" },
        "Start recording from Shortcuts",
        r => Flag(r, "isRecording") ? L10n.Get("Recording.") : L10n.Get("PelvaLia did not start recording."));

    public static ShortcutVerb StopRecording() => new(
        "record",
        new JsonObject { ["action"] = "stop" },
        "Stop recording from Shortcuts",
        r => Flag(r, "isRecording") ? L10n.Get("PelvaLia is still recording.") : L10n.Get("Recording stopped."));

    /// <summary>
    /// This sentence, and the scene one below, prefers the name echoed in the result (switchedTo,
    /// activated) and falls back to the requested name when the result lacks it.
    /// </summary>
    public static ShortcutVerb SwitchCamera(string camera) => new(
        "switch_camera",
        new JsonObject { ["camera"] = camera },
        "Cut to " + camera + " from Shortcuts",
        r => L10n.Get("Cut to %@.", r["switchedTo"]?.GetValue<string>() ?? camera));

    public static ShortcutVerb ActivateScene(string scene) => new(
        "scene_activate",
        new JsonObject { ["scene"] = scene },
        "Activate scene " + scene + " from Shortcuts",
        r => L10n.Get("%@ is up.", r["activated"]?.GetValue<string>() ?? scene));

    public static ShortcutVerb Status() => new(null, new JsonObject(), "", StatusSentence);

    /// <summary>
    /// True only for a JSON bool true; a missing key, a null or the string "true" all read false,
    /// so a result without the flag gives a start verb its failure sentence and a stop verb its
    /// success one.
    /// </summary>
    private static bool Flag(JsonObject r, string key) => r[key] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    public static string StatusSentence(JsonObject status)
    {
        // Only an explicit ready:false short-circuits; a snapshot without ready goes on to the
        // broadcast part.
        if (status["ready"] is JsonValue v && v.TryGetValue<bool>(out var ready) && !ready)
            return L10n.Get("PelvaLia is still starting up.");
        // The broadcast part always comes first, so a missing broadcast object still yields the
        // off-air part.
        var parts = new List<string>
        {
            status["broadcast"] is JsonObject b && Flag(b, "isBroadcasting") ? L10n.Get("On air") : L10n.Get("Off air")
        };
        if (status["recording"] is JsonObject r && Flag(r, "isRecording")) parts.Add(L10n.Get("recording"));
        // Added only when active is a string; for example, on air, not recording and active "Cam
        // 2" gives the on-air part, then the live-on part for Cam 2, joined by a comma and closed
        // with a period.
        if (status["autoSwitcher"] is JsonObject a && a["active"] is JsonValue av && av.TryGetValue<string>(out var active))
            parts.Add(L10n.Get("live on %@", active));
        return string.Join(", ", parts) + ".";
    }

    // ---------- pelvalia:// routes ----------

    /// <summary>A deeplink's verb; null for one that names no method or isn't ours.</summary>
    public static ShortcutVerb? FromUri(Uri uri)
    {
        // Scheme matching ignores case; any other scheme yields null.
        if (!uri.Scheme.Equals("pelvalia", StringComparison.OrdinalIgnoreCase)) return null;
        var host = uri.Host.ToLowerInvariant();
        var path = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        // Fixed verbs match on the lower-cased path, but camera and scene names pass on in their
        // own case; status needs an empty path, and an empty camera or scene name yields null.
        return (host, path.ToLowerInvariant()) switch
        {
            ("broadcast", "start") => StartBroadcast(),
            ("broadcast", "stop") => StopBroadcast(),
            ("record", "start") => StartRecording(),
            ("record", "stop") => StopRecording(),
            ("status", "") => Status(),
            ("camera", _) when path.Length > 0 => SwitchCamera(path),
            ("scene", _) when path.Length > 0 => ActivateScene(path),
            _ => null,
        };
    }

    // ---------- CLI routes ----------

    /// <summary>
    /// argv to verbs, in argv order. Unknown switches pass by.
    /// </summary>
    public static IReadOnlyList<ShortcutVerb> FromArguments(IReadOnlyList<string> args)
    {
        var verbs = new List<ShortcutVerb>();
        // NextOperand advances i by ref past a consumed operand, so the loop never reads that
        // operand again as a switch.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--start-broadcast": verbs.Add(StartBroadcast()); break;
                case "--stop-broadcast": verbs.Add(StopBroadcast()); break;
                case "--start-recording": verbs.Add(StartRecording()); break;
                case "--stop-recording": verbs.Add(StopRecording()); break;
                case "--status": verbs.Add(Status()); break;
                // A missing operand, or one starting with --, leaves this switch unused and the
                // next argument is read on its own; an empty operand is still consumed and
                // dropped.
                case "--switch-camera" when NextOperand(args, ref i) is { Length: > 0 } cam: verbs.Add(SwitchCamera(cam)); break;
                case "--activate-scene" when NextOperand(args, ref i) is { Length: > 0 } scene: verbs.Add(ActivateScene(scene)); break;
                default:
                    // Only arguments starting with pelvalia: are tried as deeplinks; anything
                    // else, or a link FromUri rejects, is skipped.
                    if (args[i].StartsWith("pelvalia:", StringComparison.OrdinalIgnoreCase)
                        && Uri.TryCreate(args[i], UriKind.Absolute, out var uri) && FromUri(uri) is { } fromLink)
                        verbs.Add(fromLink);
                    break;
            }
        }
        return verbs;
    }

    // ---------- Command lines ----------

    /// <summary>
    /// Split a command line into its operands, with quoted strings embedding spaces
    /// (<c>"pelvalia://camera/Bar Tab"</c>). Quotes delimit, never produce characters;
    /// an empty quoted string still counts as an operand.
    /// </summary>
    public static IReadOnlyList<string> SplitCommandLine(string line)
    {
        var result = new List<string>();
        // Empty or all-whitespace input gives an empty list, not one empty operand.
        if (string.IsNullOrWhiteSpace(line)) return result;
        var current = new System.Text.StringBuilder();
        var inQuote = false; var started = false;
        foreach (var c in line)
        {
            switch (c)
            {
                // A quote only toggles quoting and marks an operand as started, so "" alone yields
                // an empty operand and a""b yields ab.
                case '"': inQuote = !inQuote; started = true; break;
                // Whitespace outside quotes closes the current operand; a run of it adds nothing,
                // since started is false after the first.
                case var ws when char.IsWhiteSpace(ws) && !inQuote:
                    if (started) { result.Add(current.ToString()); current.Clear(); started = false; }
                    break;
                // Whitespace inside quotes also lands here, which keeps "Bar Tab" as one operand.
                default: current.Append(c); started = true; break;
            }
        }
        // An unterminated quote raises no error: the rest of the line, spaces included, becomes
        // the last operand.
        if (started) result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// The next argument counts as an operand unless it begins with --, so a value such as -1 or a
    /// pelvalia: link is still taken.
    /// </summary>
    private static string? NextOperand(IReadOnlyList<string> args, ref int index)
        => index + 1 < args.Count && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? args[++index] : null;
}
