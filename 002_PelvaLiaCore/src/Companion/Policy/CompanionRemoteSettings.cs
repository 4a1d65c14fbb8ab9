using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PelvaLia.Core.Companion.Wire;

namespace PelvaLia.Core.Companion.Policy;

public sealed record CompanionRemoteSettingOption(string Value, string Label);

/// <summary>
/// One remote setting from the desktop snapshot, matched to the phone's Settings &gt; Remote controls
/// by <see cref="Key"/>. Only editable when the phone can actually show and set it — unknown kinds
/// come through as uneditable rather than as a control that fights the desktop.
/// </summary>
public sealed record CompanionRemoteSetting(
    string Key,
    string Label,
    string Section,
    CompanionRemoteSettingKind Kind,
    string Value,
    IReadOnlyList<CompanionRemoteSettingOption> Options,
    double? Min,
    double? Max,
    double? Step,
    string? Unit,
    int? MaxSelected,
    string? Applies,
    bool? Enabled,
    string? ManagedBy,
    string? Note)
{
    /// <summary>
    /// Anything outside these six strings maps to Unsupported, including null and other casings
    /// such as "Bool". IsEditable then reports false.
    /// </summary>
    public static CompanionRemoteSettingKind ParseKind(string? raw) => raw switch
    {
        "bool" => CompanionRemoteSettingKind.Bool,
        "choice" => CompanionRemoteSettingKind.Choice,
        "number" => CompanionRemoteSettingKind.Number,
        "text" => CompanionRemoteSettingKind.Text,
        "multiChoice" => CompanionRemoteSettingKind.MultiChoice,
        "action" => CompanionRemoteSettingKind.Action,
        _ => CompanionRemoteSettingKind.Unsupported,
    };

    /// <summary>The one condition for a control to be actionable: the desktop said its value is live,
    /// accepts a <c>setSetting</c>, and the snapshot claimed a kind the phone knows how to edit.</summary>
    public bool IsEditable => (Enabled ?? true) && ManagedBy == null && Kind != CompanionRemoteSettingKind.Unsupported;
}

/// <summary>
/// The studio's editable settings, grouped the way its Settings window groups them, plus a one-shot
/// record of why the last <c>setSetting</c> was refused.
/// </summary>
public sealed record CompanionRemoteSettings(
    IReadOnlyList<CompanionRemoteSetting> Settings,
    string? RejectedKey,
    string? RejectedReason)
{
    /// <summary>The fixed order sections appear in. Sections not named here (a future desktop build)
    /// still render, after these, in the order they first appear.</summary>
    public static readonly string[] SectionOrder =
    [
        "General", "Camera", "Capture & Audio", "Teleprompter", "SnapPresenter", "Connection", "Phone Screen", "Diagnostics"
    ];

    public IReadOnlyList<(string Section, IReadOnlyList<CompanionRemoteSetting> Settings)> Sections()
    {
        // Listed sections come first, in SectionOrder, and are skipped when no setting uses them.
        // An empty Settings list yields no sections.
        var present = SectionOrder.Where(n => Settings.Any(s => s.Section == n)).ToList();
        foreach (var s in Settings)
        {
            // Unlisted sections are appended in order of first appearance. The Contains check
            // keeps each name once.
            if (!present.Contains(s.Section)) present.Add(s.Section);
        }
        // Within a section, settings keep their snapshot order.
        return present.Select(n => (n, (IReadOnlyList<CompanionRemoteSetting>)Settings.Where(s => s.Section == n).ToList())).ToList();
    }

    /// <summary>
    /// Both rejection fields are cleared together. The copy shares the same Settings list.
    /// </summary>
    public CompanionRemoteSettings WithoutRejection() => this with { RejectedKey = null, RejectedReason = null };

    /// <summary>
    /// The <c>arguments</c> of one <c>setSetting</c>. Values travel as strings whatever the setting's
    /// own type.
    /// </summary>
    public static Dictionary<string, string> SetPayload(string key, string value) => new()
    {
        ["key"] = key,
        ["value"] = value,
    };

    public static string NumberString(double n) => SwiftFormat.Number(n);

    /// <summary>
    /// Reads a <c>companionSettingsReport</c>: <c>settings</c> is the snapshot as a JSON array,
    /// <c>rejectedKey</c> and <c>rejectedReason</c> the last refusal. Null when the snapshot is
    /// missing or unreadable; a single malformed setting is skipped.
    /// </summary>
    public static CompanionRemoteSettings? FromPayload(IReadOnlyDictionary<string, string> payload)
    {
        if (payload.GetValueOrDefault("settings") is not { Length: > 0 } json) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;
            var settings = new List<CompanionRemoteSetting>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                try
                {
                    var options = item.TryGetProperty("options", out var o) && o.ValueKind == JsonValueKind.Array
                        ? o.EnumerateArray().Select(x => new CompanionRemoteSettingOption(Required("value", x),
                            Optional("label", x) ?? Required("value", x))).ToList()
                        : new List<CompanionRemoteSettingOption>();
                    settings.Add(new CompanionRemoteSetting(
                        Required("key", item), Optional("label", item) ?? Required("key", item),
                        Optional("section", item) ?? "General",
                        CompanionRemoteSetting.ParseKind(Optional("kind", item)),
                        Optional("value", item) ?? "", options,
                        NumberOf("min", item), NumberOf("max", item), NumberOf("step", item),
                        Optional("unit", item), NumberOf("maxSelected", item) is { } m ? (int)m : null,
                        Optional("applies", item),
                        item.TryGetProperty("enabled", out var e) && e.ValueKind is JsonValueKind.True or JsonValueKind.False
                            ? e.GetBoolean() : null,
                        Optional("managedBy", item), Optional("note", item)));
                }
                catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
            }
            return new CompanionRemoteSettings(settings,
                payload.GetValueOrDefault("rejectedKey") is { Length: > 0 } k ? k : null,
                payload.GetValueOrDefault("rejectedReason") is { Length: > 0 } r ? r : null);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A JSON null throws JsonException. A missing property or a non-string value throws from
    /// GetProperty or GetString instead.
    /// </summary>
    private static string Required(string name, JsonElement value) => value.GetProperty(name).GetString() ?? throw new JsonException(name);

    /// <summary>
    /// A present but non-string value reads as absent rather than throwing.
    /// </summary>
    private static string? Optional(string name, JsonElement value) =>
        value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// A non-numeric value, such as the string "5", reads as absent.
    /// </summary>
    private static double? NumberOf(string name, JsonElement value) =>
        value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
}
