namespace PelvaLia.Core.Companion.Director;

using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

/// <summary>
/// The host author's immutable Director snapshot — the product of
/// <see cref="DirectorEngine.Evaluate"/>.
///
/// <para>
/// Owned by the Host: the Host evaluates, then publishes its wire form to every
/// Author over the Companion link's "directorState" broadcast. Authors keep no
/// copy of the Camera list — they read the Host's projection.
/// </para>
///
/// <para>
/// Field names below are the WIRE keys. They are part of the contract with every
/// PelvaLia copy of this engine — change one here and every Author's badge
/// stops lighting. Do not rename without bumping
/// <see cref="CompanionAddress.ProtocolVersion"/>.
/// </para>
/// </summary>
public sealed record DirectorState
{
    /// <summary>The Camera on program right now, or null when the output is on something else.</summary>
    public Guid? LiveCameraId { get; init; }

    /// <summary>The stable Label of the live Camera — "" when none. The badge's match key.</summary>
    public string LiveCameraLabel { get; init; } = "";

    public string LiveCameraName { get; init; } = "";

    /// <summary>The Camera the switcher has committed to — the operator's override, or the chosen next.</summary>
    public Guid? NextCameraId { get; init; }

    public string NextCameraLabel { get; init; } = "";

    public string NextCameraName { get; init; } = "";

    /// <summary>Seconds until the committed next Camera goes live. 0 when nothing is committed.</summary>
    public int CountdownSeconds { get; init; }

    public bool IsImminent { get; init; }

    /// <summary>
    /// A sentence for the Author's badge: "Next: Host, 6s" or
    /// "Next: Co-host (HELD)" — the same language the host's Director dock uses.
    /// </summary>
    public string Reason { get; init; } = "";

    public bool AutoSwitcherActive { get; init; }

    public bool AutoSwitcherPaused { get; init; }

    /// <summary>True when the next Camera was chosen by the operator rather than a trigger.</summary>
    public bool OverrideActive { get; init; }

    /// <summary>Every Camera, in stored order — the Author renders its own read-only list.</summary>
    public IReadOnlyList<DirectorCamera> Cameras { get; init; } = Array.Empty<DirectorCamera>();

    // --- "What comes next" at a glance, for the Author confidence monitor ---
    // These ride the same wire the Camera name does, so the monitor reads exactly
    // what the operator's Director dock reads — no second copy of the rules.

    /// <summary>The glance line for the committed next Camera, or "" when nothing is committed.</summary>
    public string NextCameraGlance { get; init; } = "";

    public string NextCameraGlanceDirection { get; init; } = "";

    /// <summary>"Why this is live" — "" off program or with no output device.</summary>
    public string LiveReason { get; init; } = "";

    /// <summary>Why no Camera is committed. "" when one is committed.</summary>
    public string NoOnDeckReason { get; init; } = "";

    public bool FallbackActive { get; init; }

    /// <summary>Commit selection has been armed — the glance is the speech-pause line.</summary>
    public bool WaitsForSpeechPause { get; init; }

    /// <summary>The engine is HOLDING a pending switch for the next speech pause.</summary>
    public bool HoldingForSpeechPause { get; init; }

    /// <summary>The flat wire payload of the "directorState" broadcast.</summary>
    public Dictionary<string, string> WirePayload() => new()
    {
        ["liveCameraId"] = Id(this.LiveCameraId),
        ["liveCameraLabel"] = this.LiveCameraLabel,
        ["liveCameraName"] = this.LiveCameraName,
        ["nextCameraId"] = Id(this.NextCameraId),
        ["nextCameraLabel"] = this.NextCameraLabel,
        ["nextCameraName"] = this.NextCameraName,
        ["countdownSeconds"] = this.CountdownSeconds.ToString(CultureInfo.InvariantCulture),
        ["isImminent"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.IsImminent),
        ["reason"] = this.Reason,
        ["autoSwitcherActive"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.AutoSwitcherActive),
        ["autoSwitcherPaused"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.AutoSwitcherPaused),
        ["overrideActive"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.OverrideActive),

        // A JSON ARRAY inside a STRING VALUE. The payload dictionary stays flat;
        // the Camera list rides one key as JSON.
        ["cameras"] = JsonSerializer.Serialize(this.Cameras.Select(c => c.WireDictionary()), JsonOptions),

        // "What comes next at a glance", for the Author confidence monitor.
        ["nextCameraGlance"] = this.NextCameraGlance,
        ["nextCameraGlanceDirection"] = this.NextCameraGlanceDirection,
        ["liveReason"] = this.LiveReason,
        ["noOnDeckReason"] = this.NoOnDeckReason,
        ["fallbackActive"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.FallbackActive),
        ["waitsForSpeechPause"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.WaitsForSpeechPause),
        ["holdingForSpeechPause"] = PelvaLia.Core.Companion.Master.CompanionSend.Bool(this.HoldingForSpeechPause)
    };

    /// <summary>"" for an absent Id — the Master's no-null-on-the-wire rule.</summary>
    private static string Id(Guid? id)
        => id is { } value ? value.ToString("D").ToUpperInvariant() : "";

    /// <summary>
    /// A hash of the fields an Author's badge cares about, including each
    /// Camera's identity and live/next flags.
    /// </summary>
    public int ChangeHash()
    {
        // HashCode is seeded randomly per process, so this value only compares against other
        // ChangeHash results from the same process; it is not stable across restarts and is not
        // fit to persist or send.
        var hash = new HashCode();
        // Only fields added below move the hash. The live and next Label and Name and both glance
        // fields are not added, so a change to only those leaves the hash as it was.
        hash.Add(this.LiveCameraId);
        hash.Add(this.NextCameraId);
        hash.Add(this.CountdownSeconds);
        hash.Add(this.IsImminent);
        hash.Add(this.Reason);
        hash.Add(this.AutoSwitcherActive);
        hash.Add(this.AutoSwitcherPaused);
        hash.Add(this.OverrideActive);
        hash.Add(this.LiveReason);
        hash.Add(this.NoOnDeckReason);
        hash.Add(this.FallbackActive);
        hash.Add(this.WaitsForSpeechPause);
        hash.Add(this.HoldingForSpeechPause);
        // Cameras are hashed in list order, so the same Cameras reordered count as a change. An
        // empty list adds nothing and still yields a valid hash.
        foreach (var camera in this.Cameras)
        {
            // Per Camera only these four enter the hash; Name, Group, Number and DeviceId do not.
            hash.Add(camera.Id);
            hash.Add(camera.Label);
            hash.Add(camera.IsLive);
            hash.Add(camera.IsNext);
        }

        // Equal states give equal values within one process, but different states can collide, so
        // an unchanged value is a strong hint rather than proof.
        return hash.ToHashCode();
    }

    /// <summary>The idle state.</summary>
    public static DirectorState Idle { get; } = new();

    /// <summary>UnsafeRelaxedJsonEscaping — "Host's" must stay apostrophed, not escaped.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
