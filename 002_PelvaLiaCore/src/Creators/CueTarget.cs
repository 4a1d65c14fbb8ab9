namespace PelvaLia.Core.Creators;

/// <summary>
/// Per-cue-target tuning (spec §5). OneShot keeps today's behavior exactly;
/// Follow lets the machine ride with the person.
/// </summary>
public sealed class CueTarget
{
    public string Name { get; }
    public TargetMode Mode { get; set; } = TargetMode.Follow;
    public NoMatchAction NoMatch { get; set; } = NoMatchAction.HoldCurrent;
    /// <summary>Used only when NoMatch == Fallback. Stored as the literal
    /// target string, e.g. "SCREEN".</summary>
    public string? FallbackTarget { get; set; }
    /// <summary>Last moment this target resolved to some camera. Used by the
    /// "just left" tie-break.</summary>
    public DateTime? LastMatchedAt { get; set; }
    /// <summary>True once a Fallback for this target has auto-applied.</summary>
    public bool HasFallenBack { get; set; }

    public CueTarget(string name, TargetMode mode = TargetMode.Follow,
        NoMatchAction noMatch = NoMatchAction.HoldCurrent, string? fallbackTarget = null)
    {
        // Names are stored upper-case, so "screen" and "SCREEN" are the same target.
        Name = name.ToUpperInvariant();
        Mode = mode;
        NoMatch = noMatch;
        FallbackTarget = fallbackTarget;
    }

    /// <summary>Parses a flat options list of key/value pairs, as sent by the
    /// client.</summary>
    public CueTarget(string name, IReadOnlyList<string> options)
        : this(name)
    {
        // Reads key/value pairs. A trailing key with no value and any unknown key are ignored.
        // Keys and values are compared upper-case.
        for (int i = 0; i + 1 < options.Count; i += 2)
        {
            var key = options[i].ToUpperInvariant();
            var value = options[i + 1].ToUpperInvariant();
            switch (key)
            {
                case "MODE" when value == "ONESHOT": Mode = TargetMode.OneShot; break;
                case "MODE" when value == "FOLLOW": Mode = TargetMode.Follow; break;
                case "MODE": break; // unrecognized mode: keep the default
                case "NOMATCH":
                    // An unrecognized NOMATCH value keeps the current action.
                    NoMatch = value switch
                    {
                        "HOLD" => NoMatchAction.HoldCurrent,
                        "FALLBACK" => NoMatchAction.Fallback,
                        "AUTO" => NoMatchAction.ReturnAuto,
                        "CLEAR" => NoMatchAction.Clear,
                        "WAIT" => NoMatchAction.WaitForMatch,
                        _ => NoMatch,
                    };
                    break;
                // FALLBACK also switches NoMatch to Fallback, so its order matters. A later
                // NOMATCH pair in the same list overrides it, while a later FALLBACK resets it.
                case "FALLBACK":
                    NoMatch = NoMatchAction.Fallback;
                    FallbackTarget = value;
                    break;
            }
        }
    }

    public enum TargetMode { OneShot, Follow }
    public enum NoMatchAction { HoldCurrent, WaitForMatch, Fallback, ReturnAuto, Clear }
}
