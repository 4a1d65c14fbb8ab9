using System.Security.Cryptography;
using System.Text;
using PelvaLia.Core.Json;

namespace PelvaLia.Core.Sports;

/// <summary>Field keys and message types of the sports companion state payload. Both peers reference these, so the pad and the phone path can't drift apart.</summary>
public static class SportsCompanionWire
{
    /// <summary>The state keys (display fields + pills), in the order the state payload carries them. A client must clear exactly these before re-applying a state message.</summary>
    public static readonly string[] StateKeys =
    {
        "modules", "sport", "sides",
        "firstName", "secondName", "firstColor", "secondColor", "firstScore", "secondScore",
        "period", "periodName", "clock", "increments",
        "hasDownAndDistance", "hasTouchLamps", "hasShotClock",
        "down", "distance", "ballOn", "firstTimeouts", "secondTimeouts",
        "nextDeviceIds",
        // The replay state: the action and replay indicators, and the replay pills themselves.
        "replayQueued", "isReplaying", "isHoldingFrame", "litMarks", "replayAll", "replaySlow", "replayAngles",
        "replayPreparing", "replayProblem",
    };

    // Message types handled on the session socket, alongside the Ably envelopes.
    public const string StateType = "companionSportsState";
    public const string RoleType = "companionSportsRole";
    public const string ScoreUpdateType = "companionScoreUpdate";
    public const string MarkMomentType = "companionMarkMoment";
    public const string FireReplayType = "companionFireReplay";
    public const string StopReplayType = "companionStopReplay";
    /// <summary>Desk or phone → host, request a freeze frame.</summary>
    public const string RequestFreezeFrameType = "companionRequestFreezeFrame";
    /// <summary>Host → the requesting device: the freeze frame.</summary>
    public const string FreezeFrameType = "companionFreezeFrame";
    /// <summary>Desk or phone → host: the drawing the operator made is the completed replay's annotation.</summary>
    public const string TelestrationType = "companionTelestration";
    /// <summary>Desk → host: a drawing update while a source replay is still in flight.</summary>
    public const string TelestrationLiveType = "companionTelestrationLive";
    /// <summary>Host → a phone: record slow motion for this many seconds at this rate (see `SlowMotionRequest`).</summary>
    public const string RecordSlowMotionType = "companionRecordSlowMotion";

    /// <summary>The marker — `kind = start` with `cut ≠ false`, `end`, or `actionStart`, which ends a lit start when `toggle = true` and starts otherwise — onto the one command it takes. Anything else ends.</summary>
    public static MarkCommand ParseMark(IReadOnlyDictionary<string, string> payload, bool startLit) => (payload.TryGetValue("kind", out var kind) ? kind : null) switch
    {
        "start" => MarkCommand.Start(payload.TryGetValue("cut", out var cut) ? cut != "false" : true),
        "end" => MarkCommand.End,
        "actionStart" => payload.TryGetValue("toggle", out var t) && t == "true" && startLit ? MarkCommand.End : MarkCommand.Start(false),
        _ => MarkCommand.End,
    };

    /// <summary>The host's `mirage.replay` decode — `which`, `all`, `slow`, `angles`. A missing or unknown `which` falls back to end with the old single-option pills; a value other than `true`/`false` keeps the current pill.</summary>
    public static (ReplayWhich which, ReplayOptions options) ParseReplay(IReadOnlyDictionary<string, string> payload, ReplayOptions pills)
    {
        // Only the exact strings "true" and "false" count. "TRUE", "1" or a missing key keep the
        // fallback pill.
        static bool Flag(IReadOnlyDictionary<string, string> p, string k, bool fallback) =>
            p.TryGetValue(k, out var v) && v is "true" or "false" ? v == "true" : fallback;
        // Only `which` of "start" or "end" selects the new format. Anything else is read as the
        // old single-option send.
        if (payload.TryGetValue("which", out var w) && w is "start" or "end")
            return (w == "start" ? ReplayWhich.Start : ReplayWhich.End,
                    new ReplayOptions(Flag(payload, "all", pills.All), Flag(payload, "slow", pills.Slow), Flag(payload, "angles", pills.Angles)));
        // The old single-option send named its pill by what the host does with it.
        return (ReplayWhich.End, new ReplayOptions(pills.All,
                payload.TryGetValue("slowMotion", out var s) && s == "true",
                payload.TryGetValue("multiAngle", out var m) && m == "true"));
    }

    /// <summary>The state payload the desk publishes, every value a string. `isReplaying` is the host's replay flag — the phone has no other way to know.</summary>
    public static Dictionary<string, string> StatePayload(
        IReadOnlyList<string> modules,
        SportsScoreboardSettings settings,
        Scoreboard board,
        string clockText,
        IReadOnlyList<Guid> nextDeviceIds,
        bool replayQueued,
        bool isReplaying,
        bool isHoldingFrame,
        IReadOnlyList<string> litMarks = null,
        ReplayOptions pills = default,
        bool isPreparingReplay = false,
        string replayProblem = null)
    {
        static string B(bool b) => b ? "true" : "false";
        // Invariant culture so numbers never pick up locale digits or group separators.
        static string I(int i) => i.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The sport definition decides which fields carry real values. The rest are sent as "0",
        // "" or "false".
        var def = SportKindInfo.Definition(settings.Sport);
        var payload = new Dictionary<string, string>
        {
            ["modules"] = string.Join(",", modules),
            ["sport"] = settings.Sport.Raw(),
            ["sides"] = def.Sides.Raw(),
            ["firstName"] = settings.FirstShortName,
            ["secondName"] = settings.SecondShortName,
            ["firstColor"] = settings.FirstColorHex,
            ["secondColor"] = settings.SecondColorHex,
            ["firstScore"] = I(board.First.Score),
            ["secondScore"] = I(board.Second.Score),
        };
        // Sports without periods send "0" and an empty name instead of the board's period.
        payload["period"] = def.HasPeriods ? I(board.Period) : "0";
        payload["periodName"] = def.HasPeriods ? def.PeriodName : "";
        // Every value is a string, so absent values are sent as empty strings, never null.
        payload["clock"] = clockText ?? "";
        payload["increments"] = string.Join(",", def.ScoreIncrements.Select(I));
        payload["hasDownAndDistance"] = B(def.HasDownAndDistance);
        payload["hasTouchLamps"] = B(def.HasTouchLamps);
        payload["hasShotClock"] = B(def.HasShotClock);
        // A null down or timeout count becomes "", distinct from "0".
        payload["down"] = board.Down is { } d ? I(d) : "";
        payload["distance"] = board.Distance ?? "";
        payload["ballOn"] = board.BallOn ?? "";
        payload["firstTimeouts"] = board.First.TimeoutsLeft is { } f1 ? I(f1) : "";
        payload["secondTimeouts"] = board.Second.TimeoutsLeft is { } f2 ? I(f2) : "";
        // Upper-case "D" format, e.g. "0A1B…-…", matching the form Hash sorts devices by.
        payload["nextDeviceIds"] = string.Join(",", nextDeviceIds.Select(g => g.ToString("D").ToUpperInvariant()));
        payload["replayQueued"] = B(replayQueued);
        payload["isReplaying"] = B(isReplaying);
        payload["isHoldingFrame"] = B(isHoldingFrame);
        // A null list sends an empty string.
        payload["litMarks"] = string.Join(",", litMarks ?? Array.Empty<string>());
        payload["replayAll"] = B(pills.All);
        payload["replaySlow"] = B(pills.Slow);
        payload["replayAngles"] = B(pills.Angles);
        payload["replayPreparing"] = B(isPreparingReplay);
        payload["replayProblem"] = replayProblem ?? "";
        return payload;
    }

    /// <summary>A phone's score control decodes to the same edit a desk device makes. The field key and a side word on the wire, so the two peers can't drift apart on a raw element name.</summary>
    public static (ScoreField field, ScoreValue value)? ScoreChange(IReadOnlyDictionary<string, string> payload, Scoreboard board)
    {
        if (!payload.TryGetValue("field", out var field)) return null;
        // A missing or unknown side word leaves side null, which makes the score and timeouts
        // cases return null.
        var side = payload.TryGetValue("side", out var sideWord) ? sideWord switch { "first" => (ScoreSide?)ScoreSide.First, "second" => ScoreSide.Second, _ => null } : null;
        // `add` accepts a sign, e.g. "-1", and when present it wins over `value` for score, period
        // and timeouts.
        var add = payload.TryGetValue("add", out var a) && int.TryParse(a, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : (int?)null;
        payload.TryGetValue("value", out var value);
        int? ValueInt() => value != null && int.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        switch (field)
        {
            case "score":
                if (side is not { } s)
                    break;
                if (add is { } sadd)
                    return (ScoreField.Score(s), new ScoreValue.Int(Math.Max(0, board.Side(s).Score + sadd)));
                if (ValueInt() is not { } setScore)
                    break;
                return (ScoreField.Score(s), new ScoreValue.Int(Math.Max(0, setScore)));
            case "period":
                if (add is { } padd)
                    return (ScoreField.Period, new ScoreValue.Int(Math.Max(1, board.Period + padd)));
                if (ValueInt() is not { } setPeriod)
                    break;
                return (ScoreField.Period, new ScoreValue.Int(Math.Max(1, setPeriod)));
            case "timeouts":
                if (side is not { } t)
                    break;
                // A side without a timeout count is treated as 0, so add "+2" gives 2.
                var left = board.Side(t).TimeoutsLeft ?? 0;
                if (add is { } tadd)
                    return (ScoreField.TimeoutsLeft(t), new ScoreValue.Int(Math.Max(0, left + tadd)));
                if (ValueInt() is not { } setLeft)
                    break;
                return (ScoreField.TimeoutsLeft(t), new ScoreValue.Int(Math.Max(0, setLeft)));
            case "down":
                // Only downs 1 through 4 are accepted. Anything else, or an unparsable value,
                // yields null.
                if (ValueInt() is not { } down || down < 1 || down > 4)
                    break;
                return (ScoreField.Down, new ScoreValue.Int(down));
            case "distance":
                // A missing or empty value clears the field to null rather than setting empty
                // text.
                return (ScoreField.Distance, new ScoreValue.Text(string.IsNullOrEmpty(value) ? null : value));
            case "ballOn":
                return (ScoreField.BallOn, new ScoreValue.Text(string.IsNullOrEmpty(value) ? null : value));
        }

        // Reached for an unknown or missing field and for every case that breaks on bad input.
        return null;
    }

    /// <summary>A phone's portrait upload, keyed by number — `team` (`first` or `second`; anything else is first), `number` (the digits inside; none gives a random suffix).</summary>
    public static string HeadshotFileName(IReadOnlyDictionary<string, string> payload, Func<string> randomSuffix = null)
    {
        // Only the exact word "second" selects the second team. Any other value or a missing key
        // is first.
        var team = payload.TryGetValue("team", out var t) && t == "second" ? "second" : "first";
        // char.IsNumber keeps any Unicode number character, not only ASCII digits. "#12a" gives
        // "12", so the name is "first-12.jpg".
        var digits = new string((payload.TryGetValue("number", out var n) ? n : "").Where(char.IsNumber).ToArray());
        // The default suffix is the first 8 hex characters of a new GUID in upper case.
        return team + "-" + (digits.Length > 0 ? digits : (randomSuffix ?? (() => Guid.NewGuid().ToString("N")[..8].ToUpperInvariant()))()) + ".jpg";
    }

    /// <summary>The host's record request to one phone.</summary>
    public static Dictionary<string, string> SlowMotionRequest(Guid requestId, SportsReplaySettings s) => new()
    {
        ["requestId"] = requestId.ToString("D").ToUpperInvariant(),
        ["seconds"] = s.PhoneSlowMotionSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture),
        ["fps"] = s.PhoneSlowMotionFPS.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>How long the host waits for a phone's record action — the play length plus the wait setting, the wait floored at one second.</summary>
    public static double SlowMotionWaitSeconds(SportsReplaySettings s) => s.PhoneSlowMotionSeconds + Math.Max(1, s.PhoneSlowMotionWaitSeconds);

    /// <summary>Dedup hash over the payload and the connected set (both sorted), so the host re-sends only when one changes. SHA-256, not the runtime's randomized string hash, so the result is stable across processes.</summary>
    public static string Hash(IReadOnlyDictionary<string, string> payload, IEnumerable<Guid> connectedDevices)
    {
        var joined = new StringBuilder();
        // Ordinal sort makes the hash independent of dictionary enumeration order and of the
        // current culture.
        foreach (var k in payload.Keys.OrderBy(k => k, StringComparer.Ordinal))
            joined.Append(k).Append('\x01').Append(payload[k]).Append('\x02');
        // Sorted so the same set of devices in any order gives the same hash.
        foreach (var g in connectedDevices.OrderBy(g => g.ToString("D").ToUpperInvariant(), StringComparer.Ordinal))
            joined.Append(g).Append('\x03');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined.ToString())));
    }
}

/// <summary>The desk side of the wire: decides what state to send and to whom. The host paces the sends.</summary>
public sealed class SportsStateBroadcaster
{
    /// <summary>
    /// Starts null, and Hash never returns null, so the first call with devices always sends.
    /// </summary>
    private string _lastHash;

    /// <summary>The messages to send now: the same payload per connected device, with that device's granted roles and pending role added, unless the payload and connected set are unchanged and this isn't a `force`.</summary>
    public List<(Guid device, Dictionary<string, string> payload)> Next(
        Dictionary<string, string> payload,
        IReadOnlyList<Guid> connectedDevices,
        Func<Guid, IReadOnlyList<string>> grantedRoles,
        Func<Guid, string> pendingRole,
        bool force = false)
    {
        var result = new List<(Guid, Dictionary<string, string>)>();
        // With no devices nothing is hashed or stored, so the first call after a device connects
        // always sends.
        if (connectedDevices.Count == 0) return result;

        var hash = SportsCompanionWire.Hash(payload, connectedDevices);
        // Role changes alone never cause a send. The hash covers only the shared payload and the
        // device set, not the per-device roles added below, so a grant or pending-role change
        // needs `force` to reach the phones.
        if (!force && hash == _lastHash) return result;
        // The hash is stored as soon as the messages are built. A repeat call with the same state
        // returns nothing, whether or not the caller delivered these, unless forced.
        _lastHash = hash;
        foreach (var device in connectedDevices)
        {
            // Each device gets its own copy. The role keys never land in the caller's dictionary,
            // and they stay out of the hash computed above.
            var p = new Dictionary<string, string>(payload)
            {
                ["grantedRoles"] = string.Join(",", grantedRoles(device)),
                ["pendingRole"] = pendingRole(device) ?? "",
            };
            result.Add((device, p));
        }
        return result;
    }

    /// <summary>The send interval the broadcaster honors — at least 0.1s so a misconfigured setting can't spin the wire.</summary>
    public static double IntervalSeconds(SportsScoreboardSettings s) => Math.Max(0.1, s.CompanionUpdateSeconds);
}
