/*
 * Exposes the monitor aids of one source (safe areas, frame lines, zebras, false color, focus
 * peaking) as properties over that source's CinematicLook JSON in the studio settings. Getters
 * parse the stored monitor object on every read. Setters rewrite it through Write, which notifies
 * the studio and then raises Changed.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

public sealed class MonitorAidsViewModel
{
    private readonly Studio _studio;

    public MonitorAidsViewModel(Studio studio, Guid sourceId)
    {
        _studio = studio;
        SourceId = sourceId;
    }

    public Guid SourceId { get; }
    public event Action? Changed;

    /// <summary>
    /// Locked while the studio does not report the cinematicMotion module as unlocked.
    /// </summary>
    public bool IsLocked => !_studio.ModuleUnlocked("cinematicMotion");

    public MonitorAidsSpec Aids => MonitorAidsSpec.Parse(Monitor(Look()));

    public bool IsOn { get => Aids.IsOn; set => Write("isOn", value); }
    public bool ActionSafe { get => Aids.ActionSafe; set => Write("actionSafe", value); }
    public bool TitleSafe { get => Aids.TitleSafe; set => Write("titleSafe", value); }
    public bool CenterCross { get => Aids.CenterCross; set => Write("centerCross", value); }
    public bool Frame239 { get => Aids.Frame239; set => Write("frame239", value); }
    public bool Frame185 { get => Aids.Frame185; set => Write("frame185", value); }
    public bool Frame43 { get => Aids.Frame43; set => Write("frame43", value); }
    public bool Zebras { get => Aids.Zebras; set => Write("zebras", value); }
    public bool FalseColor { get => Aids.FalseColor; set => Write("falseColor", value); }
    public bool FocusPeaking { get => Aids.FocusPeaking; set => Write("focusPeaking", value); }
    /// <summary>
    /// The value is stored clamped to 50–100, so 120 becomes 100 and 30 becomes 50.
    /// </summary>
    public double ZebraThreshold { get => Aids.ZebraThreshold; set => Write("zebraThreshold", Math.Clamp(value, 50, 100)); }

    private JsonElement? Look() =>
        _studio.Settings.CinematicLook.TryGetValue(SourceId, out var s) ? s : null;

    /// <summary>
    /// Null unless the look is a JSON object that has a monitor property.
    /// </summary>
    private static JsonElement? Monitor(JsonElement? look) =>
        look is { ValueKind: JsonValueKind.Object } doc && doc.TryGetProperty("monitor", out var monitor)
            ? monitor
            : null;

    /// <summary>
    /// Copies the stored look into a mutable JsonObject so its other keys survive, replaces one
    /// monitor key, and stores the result back for this source. A missing or non-object look starts
    /// empty, and so does a monitor value that is not an object.
    /// </summary>
    private void Write(string key, JsonNode value)
    {
        var json = Look() is { ValueKind: JsonValueKind.Object } look
            ? JsonNode.Parse(look.GetRawText())!.AsObject()
            : new JsonObject();
        var monitor = json["monitor"] as JsonObject ?? new JsonObject();
        monitor[key] = value;
        json["monitor"] = monitor;
        _studio.Settings.CinematicLook[SourceId] = JsonSerializer.SerializeToElement(json);
        _studio.SettingsChanged();
        Changed?.Invoke();
    }
}
