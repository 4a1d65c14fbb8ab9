/*
 * Edits one PTZ source's cinematic motion, a timed trip from a start preset to an optional end
 * preset, and manages a library of saved motions for that source. The live configuration sits in
 * the controller's per-source state and changes only through Update, which swaps in an edited copy
 * of the record, triggers studio autosave and raises Motion and Changed. Saved motions are kept
 * apart, as a JSON array inside the studio's per-source PTZ config element: every read reparses
 * that element and every write rebuilds the array and stores a new element. EditingId and
 * MotionName link Edit, Save and New, so a Save after Edit replaces that entry in place, and Save
 * and New clear both. Playback status, progress and remaining time are asked of the controller on
 * each read, so Refresh only raises Changed for the view to pull them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// AutoSwitcherEligible of null counts as eligible (see IsEligible); SetAutoSwitcherEligible stores
/// true as null, so normally only false is written out.
/// </summary>
public sealed record SavedMotion(Guid Id, string Name, CinematicMotionConfig Motion, bool? AutoSwitcherEligible);

public sealed partial class CinematicMotionViewModel : ObservableObject
{
    /// <summary>
    /// Bounds applied by the Duration and Ease setters rather than by the config record.
    /// </summary>
    public const double MinDuration = 1d;
    public const double MaxDuration = 120d;
    public const double MaxEase = 15d;

    private readonly Studio _studio;
    private readonly PtzController _ptz;

    [ObservableProperty]
    private Guid? _editingId;

    [ObservableProperty]
    private string _motionName = "";

    public CinematicMotionViewModel(Studio studio, PtzController ptz, Guid sourceId)
    {
        _studio = studio;
        _ptz = ptz;
        SourceId = sourceId;
    }

    public Guid SourceId { get; }

    public event Action? Changed;

    /// <summary>
    /// Null when the controller has no state for this source; Motion then returns a fresh default
    /// config and Update discards edits.
    /// </summary>
    private PtzSourceState? State => _ptz.State(SourceId);

    public CinematicMotionConfig Motion => State?.CinematicMotion ?? new CinematicMotionConfig();

    public bool IsLocked => !_studio.ModuleUnlocked("cinematicMotion");

    /// <summary>
    /// Builds a new sorted list on every access, so each preset lookup below sorts again.
    /// </summary>
    public IReadOnlyList<PtzPresetInfo> Presets
        => State?.Presets.OrderBy(p => p.PresetIndex).ToList() ?? new List<PtzPresetInfo>();

    public bool HasPresets => Presets.Count > 0;

    private void Update(Func<CinematicMotionConfig, CinematicMotionConfig> edit)
    {
        var state = State;
        if (state == null) return;
        // The config is a record, so edits replace it with a modified copy instead of mutating it.
        state.CinematicMotion = edit(state.CinematicMotion);
        _studio.TriggerAutosave();
        OnPropertyChanged(nameof(Motion));
        Changed?.Invoke();
    }

    /// <summary>
    /// Raises Enabled itself because Update only notifies Motion; turning it off also stops a
    /// running motion.
    /// </summary>
    public bool Enabled
    {
        get => Motion.Enabled;
        set
        {
            Update(m => m with { Enabled = value });
            if (!value) _ptz.StopCinematicMotion(SourceId);
            OnPropertyChanged(nameof(Enabled));
        }
    }

    public Guid? StartPresetId
    {
        get => Motion.StartPresetId;
        set => Update(m => m with { StartPresetId = value });
    }

    public Guid? EndPresetId
    {
        get => Motion.EndPresetId;
        set => Update(m => m with { EndPresetId = value });
    }

    /// <summary>
    /// Resolves the stored id against current presets, so a deleted preset yields null while the id
    /// stays set, and the label falls back to the "Set" text.
    /// </summary>
    public PtzPresetInfo? StartPreset => Presets.FirstOrDefault(p => Motion.StartPresetId is { } id && p.Id == id);

    public PtzPresetInfo? EndPreset => Presets.FirstOrDefault(p => Motion.EndPresetId is { } id && p.Id == id);

    public string StartLabel => StartPreset?.Name ?? PtzText.Get("Set %@", PtzText.Get("Start"));

    public string EndLabel => EndPreset?.Name ?? PtzText.Get("Set %@", PtzText.Get("End"));

    public bool HasEnd => EndPreset != null;

    public bool ArrowBothWays => HasEnd && Motion.CompletionBehavior == CinematicCompletion.LoopReverse;

    public double Duration
    {
        get => Motion.MotionDurationSeconds;
        // Clamped to 1–120 then rounded to whole seconds with Math.Round's to-even midpoint rule:
        // 0.4 → 1, 130 → 120, 7.6 → 8, 12.5 → 12.
        set => Update(m => m with { MotionDurationSeconds = Math.Round(Math.Clamp(value, MinDuration, MaxDuration)) });
    }

    public string DurationText => $"{Duration:0}s";

    public static string DurationHint => PtzText.Get("How long the trip start → end should take");

    /// <summary>
    /// Text depends on whether the controller can set recall speed for this source.
    /// </summary>
    public string DurationCaption => !_ptz.CanSetRecallSpeed(SourceId)
        ? PtzText.Get("This camera is controlled over VISCA or HTTP, which recall presets at the camera's own speed — Duration sets how long PelvaLia allows, but can't slow or speed the move.")
        : PtzText.Get("The camera arrives at Start, waits for the picture to settle, then travels. Each trip is timed and the next one's speed adjusted toward this Duration. Zoom follows the End preset.");

    public CinematicCompletion Completion
    {
        get => Motion.CompletionBehavior;
        set => Update(m => m with { CompletionBehavior = value });
    }

    public static IReadOnlyList<CinematicCompletion> Completions => Enum.GetValues<CinematicCompletion>();

    public static string CompletionLabel(CinematicCompletion c) => PtzText.Get(CinematicCompletionInfo.RawValue(c));

    /// <summary>
    /// Any completion other than the two loop modes shows "Switch".
    /// </summary>
    public static string CompletionShort(CinematicCompletion c) => c switch
    {
        CinematicCompletion.LoopReverse => PtzText.Get("Reverse"),
        CinematicCompletion.LoopRestart => PtzText.Get("Restart"),
        _ => PtzText.Get("Switch"),
    };

    public double Ease
    {
        get => Motion.EaseDurationSeconds;
        // Clamped to 0–15 and snapped to half seconds: 3.3 → 6.6 → 7 → 3.5; 3.75 → 7.5 → 8
        // (to-even) → 4.0.
        set => Update(m => m with { EaseDurationSeconds = Math.Round(Math.Clamp(value, 0d, MaxEase) * 2d) / 2d });
    }

    public string EaseText => Ease <= 0d ? PtzText.Get("Off") : $"{Ease:0.0}s";

    /// <summary>
    /// The enum's zero value gets the destination hint; every other completion gets the turnaround
    /// hint.
    /// </summary>
    public string EaseHint => Completion != default(CinematicCompletion)
        ? PtzText.Get("Pause at each turnaround point")
        : PtzText.Get("Pause at destination before cut");

    public bool IsRunning => _ptz.IsMotionActive(SourceId);

    /// <summary>
    /// Needs the module unlocked, the motion enabled and a start preset that still exists.
    /// </summary>
    public bool CanPlay => !IsLocked && Enabled && StartPreset != null;

    public string StatusText
    {
        get
        {
            // No status means nothing is running; phases other than settling and travelling show
            // pausing or restarting text depending on Then.
            var status = _ptz.MotionStatus(SourceId);
            if (status == null) return PtzText.Get("Idle");
            return status.Phase switch
            {
                CinematicPhase.SettlingAtStart => PtzText.Get("Settling on start…"),
                CinematicPhase.Travelling => status.ToEnd ? PtzText.Get("Moving →") : PtzText.Get("Moving ←"),
                _ => status.Then == CinematicThen.Restart ? PtzText.Get("Restarting…") : PtzText.Get("Pausing…"),
            };
        }
    }

    public string RemainingText => $"{_ptz.MotionTimeRemaining(SourceId):0.0}s";

    public double Progress => _ptz.MotionProgress(SourceId);

    public string PlayHint => StartPreset != null ? "" : PtzText.Get("Set a Start Preset to enable playback.");

    public void Play()
    {
        // A refused start is silent, but Changed still fires so the view re-reads CanPlay and
        // PlayHint.
        if (CanPlay) _ptz.StartCinematicMotion(SourceId);
        Changed?.Invoke();
    }

    public void Stop()
    {
        _ptz.StopCinematicMotion(SourceId);
        Changed?.Invoke();
    }

    public void Refresh() => Changed?.Invoke();

    /// <summary>
    /// Returns a freshly parsed, detached copy each call, so edits to it reach the studio only when
    /// WriteSaved stores it back; null if absent or not an object.
    /// </summary>
    private JsonObject? Config
    {
        get
        {
            if (!_studio.PtzConfigs.TryGetValue(SourceId, out var element) || element.ValueKind != JsonValueKind.Object)
                return null;
            return JsonNode.Parse(element.GetRawText())!.AsObject();
        }
    }

    /// <summary>
    /// Ids are written in uppercase hyphenated form; missing ids become JSON null.
    /// </summary>
    private static JsonObject MotionJson(CinematicMotionConfig m) => new()
    {
        ["enabled"] = m.Enabled,
        ["startPresetId"] = m.StartPresetId?.ToString("D").ToUpperInvariant(),
        ["endPresetId"] = m.EndPresetId?.ToString("D").ToUpperInvariant(),
        ["preRollSeconds"] = m.PreRollSeconds,
        ["motionDurationSeconds"] = m.MotionDurationSeconds,
        ["completionBehavior"] = CinematicCompletionInfo.RawValue(m.CompletionBehavior),
        ["easeDurationSeconds"] = m.EaseDurationSeconds,
    };

    /// <summary>
    /// Missing keys fall back to enabled, 3 s pre-roll, 10 s duration and 5 s ease; unparsable ids
    /// become null. Stored values are not clamped here.
    /// </summary>
    private static CinematicMotionConfig MotionFrom(JsonObject o) => new()
    {
        Enabled = o["enabled"]?.GetValue<bool>() ?? true,
        StartPresetId = Guid.TryParse(o["startPresetId"]?.GetValue<string>(), out var start) ? start : null,
        EndPresetId = Guid.TryParse(o["endPresetId"]?.GetValue<string>(), out var end) ? end : null,
        PreRollSeconds = o["preRollSeconds"]?.GetValue<double>() ?? 3d,
        MotionDurationSeconds = o["motionDurationSeconds"]?.GetValue<double>() ?? 10d,
        CompletionBehavior = CinematicCompletionInfo.FromRawValue(o["completionBehavior"]?.GetValue<string>()),
        EaseDurationSeconds = o["easeDurationSeconds"]?.GetValue<double>() ?? 5d,
    };

    public IReadOnlyList<SavedMotion> SavedMotions
    {
        get
        {
            if (Config?["savedCinematicMotions"] is not JsonArray array) return Array.Empty<SavedMotion>();
            var list = new List<SavedMotion>();
            foreach (var item in array.OfType<JsonObject>())
            {
                // Entries without a parsable id or a motion object are skipped, so the next
                // WriteSaved drops them from storage.
                if (!Guid.TryParse(item["id"]?.GetValue<string>(), out var id)) continue;
                if (item["motion"] is not JsonObject motion) continue;
                list.Add(new SavedMotion(id, item["name"]?.GetValue<string>() ?? "", MotionFrom(motion),
                                         item["autoSwitcherEligible"]?.GetValue<bool>()));
            }
            return list;
        }
    }

    private void WriteSaved(IEnumerable<SavedMotion> motions)
    {
        var config = Config;
        // With no existing config, a new one gets its own fresh id plus this source's id.
        if (config == null)
        {
            config = new JsonObject();
            config["id"] = Guid.NewGuid().ToString("D").ToUpperInvariant();
            config["sourceId"] = SourceId.ToString("D").ToUpperInvariant();
        }

        var array = new JsonArray();
        foreach (var saved in motions)
        {
            var entry = new JsonObject
            {
                ["id"] = saved.Id.ToString("D").ToUpperInvariant(),
                ["name"] = saved.Name,
                ["motion"] = MotionJson(saved.Motion),
            };
            if (saved.AutoSwitcherEligible is { } eligible)
                entry["autoSwitcherEligible"] = eligible;
            array.Add(entry);
        }

        // An empty list removes the key instead of storing an empty array.
        if (array.Count == 0) config.Remove("savedCinematicMotions");
        else config["savedCinematicMotions"] = array;

        // Replaces the studio's element for this source; nothing is saved until this assignment.
        _studio.PtzConfigs[SourceId] = JsonSerializer.SerializeToElement(config);
        _studio.TriggerAutosave();
        OnPropertyChanged(nameof(SavedMotions));
        Changed?.Invoke();
    }

    public bool CanSave => StartPreset != null;

    public string SaveLabel => EditingId.HasValue ? PtzText.Get("Update") : PtzText.Get("Save");

    public string SaveTooltip => EditingId.HasValue
        ? PtzText.Get("Save the changes to this saved motion")
        : PtzText.Get("Save this motion to use again");

    public static string NewTooltip => PtzText.Get("Stop editing the saved motion — the next Save makes a new one");

    public string DefaultName()
    {
        // Both presets must resolve, e.g. "Wide → Stage"; otherwise the name is numbered from the
        // saved count, so two saved motions give "Motion 3".
        if (StartPreset is { } start && EndPreset is { } end)
            return start.Name + " → " + end.Name;
        return PtzText.Get("Motion %lld", SavedMotions.Count + 1);
    }

    public SavedMotion? Save()
    {
        if (!CanSave) return null;
        // Blank names take the default; others are trimmed.
        var name = string.IsNullOrWhiteSpace(MotionName) ? DefaultName() : MotionName.Trim();
        var list = SavedMotions.ToList();

        SavedMotion saved;
        // An EditingId whose entry has since been deleted gives -1, so the motion is saved as a
        // new entry with a fresh id.
        var index = EditingId is { } id ? list.FindIndex(m => m.Id == id) : -1;
        if (index >= 0)
        {
            // Keeps the entry's id and eligibility flag, replacing only name and motion.
            saved = list[index] with { Name = name, Motion = Motion };
            list[index] = saved;
        }
        else
        {
            // New entries start with null eligibility, which counts as eligible.
            saved = new SavedMotion(Guid.NewGuid(), name, Motion, null);
            list.Add(saved);
        }

        WriteSaved(list);
        // Clearing the marker makes the next Save create a new entry.
        EditingId = null;
        MotionName = "";
        return saved;
    }

    public void New()
    {
        EditingId = null;
        MotionName = "";
    }

    public void Load(Guid id, bool play)
    {
        var saved = SavedMotions.FirstOrDefault(m => m.Id == id);
        if (saved == null) return;
        // Copies the saved config into the live one with Enabled forced on, leaving EditingId
        // untouched.
        Update(_ => saved.Motion with { Enabled = true });
        if (play) Play();
    }

    public void Edit(Guid id)
    {
        var saved = SavedMotions.FirstOrDefault(m => m.Id == id);
        if (saved == null) return;
        Update(_ => saved.Motion with { Enabled = true });
        // Marks the entry so the next Save overwrites it rather than adding one.
        EditingId = id;
        MotionName = saved.Name;
    }

    public void Delete(Guid id)
    {
        // An unknown id rewrites the list unchanged, which still triggers autosave and change
        // notifications.
        WriteSaved(SavedMotions.Where(m => m.Id != id));
        if (EditingId == id) New();
    }

    public void SetAutoSwitcherEligible(Guid id, bool eligible)
    {
        // Ignored while the module is locked.
        if (IsLocked) return;
        // True is stored as null and false as false, matching IsEligible's rule.
        WriteSaved(SavedMotions.Select(m => m.Id != id
            ? m
            : m with { AutoSwitcherEligible = eligible ? null : false }));
    }

    public static bool IsEligible(SavedMotion m) => m.AutoSwitcherEligible != false;
}
