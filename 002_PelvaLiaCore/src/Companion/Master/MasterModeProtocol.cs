using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Companion.Master;

/// <summary>
/// Id is generated per instance, so two requests from the same device and kind still stay distinct.
/// </summary>
public sealed class PendingMasterModeRequest {
    public Guid Id { get; } = Guid.NewGuid();
    public Guid DeviceId { get; init; }
    /// Camera name for display; may be empty when unavailable at the time message arrived.
    public string CameraName { get; init; } = "";
    public DateTimeOffset RequestedAt { get; init; }
    public MasterModeRequestKind Kind { get; init; }
}

/// Host → phone command. Wire key is the enum name with lower-camel.
public static class MasterModeCommands {
    /// <summary>
    /// Only the first character is lowered, so a member `FooBar` goes out as `fooBar`.
    /// </summary>
    public static string WireKey(this MasterModeCommand command) {
        var s = command.ToString();
        return char.ToLowerInvariant(s[0]) + s[1..];
    }

    /// <summary>
    /// Exact, case-sensitive match against WireKey; an unknown key gives null because the cast to
    /// nullable makes FirstOrDefault return null, not the first enum member.
    /// </summary>
    public static MasterModeCommand? Parse(string key) =>
        Enum.GetValues<MasterModeCommand>().Cast<MasterModeCommand?>().FirstOrDefault(c => c!.Value.WireKey() == key);
}

/// Host → phone payload: state the phone can't derive itself (Host Mode runs
/// elsewhere), carried in `masterModeState` JSON.
public sealed record MasterModeStudioState {
    /// <summary>
    /// These members are required so no state is built with a flag left unset; ToPayload writes
    /// every key each time, with countdownSeconds in invariant culture.
    /// </summary>
    public required bool IsRecording { get; init; }
    public required bool IsBroadcasting { get; init; }
    public required bool IsAutoswitchActive { get; init; }
    public required bool IsAutoswitchPaused { get; init; }
    public required string? ActiveCameraId { get; init; }
    public required string? ActiveSceneId { get; init; }
    public IReadOnlyList<string> ActiveOverlayIds { get; init; } = [];
    /// Shadow target (may differ from the on-air camera).
    public required string? OnDeckCameraId { get; init; }
    /// Live countdown remaining seconds.
    public required int CountdownSeconds { get; init; }
    /// Phone's Preview Studio selection confirmation. Informational
    /// only — `PreviewCameraSwitchTarget` stays authoritative on the host.
    public required string? ActiveCameraName { get; init; }
    /// <summary>
    /// Like the other optional names, null goes out as an empty string, so the phone cannot tell
    /// null from empty.
    /// </summary>
    public required string? OnDeckCameraName { get; init; }
    /// True while the master override chain is engaged (auto vs override).
    /// OFF by default → false; pushed in every state payload so the phone pill
    /// reflects the host's actual chain state.
    public required bool IsOverrideActive { get; init; }

    /// Flattens the state into the host→phone wire shape: every value is a string,
    /// missing values are empty and lists are comma-separated.
    public Dictionary<string, string> ToPayload() => new() {
        ["isRecording"] = Bool(IsRecording),
        ["isBroadcasting"] = Bool(IsBroadcasting),
        ["isAutoswitchActive"] = Bool(IsAutoswitchActive),
        ["isAutoswitchPaused"] = Bool(IsAutoswitchPaused),
        ["activeCameraId"] = ActiveCameraId ?? "",
        ["activeSceneId"] = ActiveSceneId ?? "",
        ["activeOverlayIds"] = string.Join(",", ActiveOverlayIds),
        ["onDeckCameraId"] = OnDeckCameraId ?? "",
        ["countdownSeconds"] = CountdownSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["activeCameraName"] = ActiveCameraName ?? "",
        ["onDeckCameraName"] = OnDeckCameraName ?? "",
        ["isOverrideActive"] = Bool(IsOverrideActive),
        ["activeCameraNames"] = string.Join(",", ActiveCameraNames),
        ["activeScriptureReference"] = ActiveScriptureReference ?? "",
        ["activeScriptureText"] = ActiveScriptureText ?? "",
        ["activeScriptureVersion"] = ActiveScriptureVersion ?? "",
        ["scriptureVisible"] = Bool(ScriptureVisible),
    };

    // Lower-case "true"/"false" on the wire.
    private static string Bool(bool v) => v ? "true" : "false";

    /// Camera names Autoswitch is currently showing, comma-separated in the payload.
    /// Empty when idle.
    public IReadOnlyList<string> ActiveCameraNames { get; init; } = [];

    /// Scripture live program — display metadata for LAN session viewers.
    /// `ScriptureVisible` is the independent "Scripture Mode Visible" flag. `null` /
    /// `false` when nothing is presenting in Scripture Mode.
    public string? ActiveScriptureReference { get; init; }
    public string? ActiveScriptureText { get; init; }
    public string? ActiveScriptureVersion { get; init; }
    public bool ScriptureVisible { get; init; }
}

/// p11 — one bank's preview selections for the Snapshot built-in Preview
/// Studio: camera IDs + scene IDs + overlay IDs, in stable row order (0,1,2).
// `Dictionary<string,string>` is the host→phone control wire shape (every value
// is a string); `IReadOnlyDictionary<string, string>` here accepts both.
public sealed record MasterModePreviewSet(
    IReadOnlyList<IReadOnlyDictionary<string, string>> Cameras,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Scenes,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Overlays);
