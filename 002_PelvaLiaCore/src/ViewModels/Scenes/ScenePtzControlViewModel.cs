namespace PelvaLia.Core.ViewModels.Scenes;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelvaLia.Core;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.AutoSwitcher;

/// <summary>
/// A null Id is the "none" or "go live immediately" entry of a picker.
/// </summary>
public sealed record PtzChoice(Guid? Id, string Label);

/// <summary>
/// Backs the Scene Editor's PTZ Control card: the scene's camera, trigger,
/// target and optional cinematic move.
///
/// Two independent moving parts are edited here:
///   * <b>position</b> — preset / zone (and, for Cinematic, the drift between
///     the camera's configured start and end shots);
///   * <b>action</b> — run when the scene activates.
/// </summary>
public sealed class ScenePtzControlViewModel
{
    private readonly Studio _studio;
    private readonly StudioScene _scene;

    // CONSTRUCTION //

    public ScenePtzControlViewModel(Studio studio, StudioScene scene)
    {
        _studio = studio;
        _scene = scene;
    }

    // MARK: State

    private ScenePTZAssignment Assignment => _scene.PtzAssignment;

    public bool HasAssignment => Assignment != null;

    public static string EmptyText => L10n.Get("No PTZ cameras detected");
    public static string Hint => L10n.Get("Assign a camera to move it — to a preset, a stage zone, a camera action or its cinematic motion — when this scene activates.");

    // MARK: Camera

    /// <summary>No selection plus every PTZ camera the host exposes.</summary>
    public IReadOnlyList<PtzChoice> Cameras
    {
        get
        {
            PtzController ptz = _studio.Ptz;
            // With no PTZ controller the list is empty, without even the None entry, so HasCameras
            // is false.
            if (ptz == null) return Array.Empty<PtzChoice>();

            // A fixed camera is usable too.
            List<Guid> ids = _studio.Cameras.Select(c => c.Id).Where(id => ptz.IsPtzCapable(id))
                .Concat(_studio.Cameras.Select(c => c.Id).Where(id => !ptz.IsPtzCapable(id) && ptz.VirtualPtz.IsFixedActive(id)))
                .ToList();
            // None is always first; PTZ-capable cameras follow, then fixed-active non-PTZ ones,
            // and each camera appears at most once because the two filters exclude each other.
            var choices = new List<PtzChoice> { new(null, L10n.Get("— None —")) };
            choices.AddRange(ids.Select(id =>
                new PtzChoice(id, _studio.Settings.CameraDisplayName(id))));
            return choices;
        }
    }

    /// <summary>
    /// More than one because the first entry is always None.
    /// </summary>
    public bool HasCameras => Cameras.Count > 1;

    public Guid? SelectedCamera
    {
        get { return Assignment?.SourceId; }
    }

    public void SelectCamera(Guid? value)
    {
        // Re-picking the same camera keeps the existing trigger, preset, zone and action.
        if (value == SelectedCamera) return;
        // A different camera starts from a fresh assignment, dropping the old targets; None
        // removes the assignment entirely.
        _scene.PtzAssignment = value is Guid id ? new ScenePTZAssignment { SourceId = id } : null;
        Changed();
    }

    // MARK: Position

    public ScenePTZTrigger? Trigger => Assignment?.ResolvedTrigger;

    public static IReadOnlyList<ScenePTZTrigger> Triggers => Enum.GetValues<ScenePTZTrigger>();

    public static string TriggerTitle(ScenePTZTrigger t)
    {
        // Any trigger not listed, Movement included, falls to the Action title.
        return t switch
        {
            ScenePTZTrigger.Preset => L10n.Get("Preset"),
            ScenePTZTrigger.Zone => L10n.Get("Zone"),
            ScenePTZTrigger.Cinematic => L10n.Get("Cinematic"),
            _ => L10n.Get("Action"),
        };
    }

    /// Segoe Fluent Icons codepoint for each trigger.
    public static string TriggerGlyph(ScenePTZTrigger t)
    {
        // As with the titles, Movement and any unlisted trigger share the Action glyph.
        return t switch
        {
            ScenePTZTrigger.Preset => "\uE722",
            ScenePTZTrigger.Zone => "\uE7B3",
            ScenePTZTrigger.Cinematic => "\uE8B2",
            _ => "\uE805",
        };
    }

    public void SetTrigger(ScenePTZTrigger t)
    {
        ScenePTZAssignment a = Assignment;
        // Without a camera there is nothing to set, and nothing is saved.
        if (a == null) return;
        a.Trigger = t;
        // UseCinematic is kept in step with the trigger: true only for Cinematic and cleared by
        // any other choice.
        a.UseCinematic = t == ScenePTZTrigger.Cinematic;
        Changed();
    }

    /// <summary>The selected camera's live state — presets, zone list, cinematic config.</summary>
    private PtzSourceState State
    {
        get
        {
            ScenePTZAssignment a = Assignment;
            // Null when there is no assignment or no PTZ controller; the lists below then show no
            // presets or zones.
            return a == null ? null : _studio.Ptz?.State(a.SourceId);
        }
    }

    /// <summary>
    /// The null-id first entry means go live without recalling a preset; the real presets follow,
    /// sorted by PresetIndex.
    /// </summary>
    public IReadOnlyList<PtzChoice> Presets => new[] { new PtzChoice(null, L10n.Get("Go live immediately")) }
        .Concat((State?.Presets ?? new List<PtzPresetInfo>()).OrderBy(p => p.PresetIndex)
            .Select(p => new PtzChoice(p.Id, p.Name))).ToList();

    /// <summary>
    /// Counts only the camera's presets, not the go-live entry.
    /// </summary>
    public bool HasPresets => (State?.Presets.Count ?? 0) > 0;

    public static string NoPresetsText => L10n.Get("No presets saved on this camera.");

    public Guid? PresetId
    {
        get { return Assignment?.PresetId; }
        // Ignored without an assignment; the trigger is left as it is.
        set { if (Assignment is ScenePTZAssignment a) { a.PresetId = value; Changed(); } }
    }

    public IReadOnlyList<PtzChoice> Zones
    {
        get
        {
            ScenePTZAssignment a = Assignment;
            // Blank zone names are shown as Unnamed Zone.
            return a == null
                ? Array.Empty<PtzChoice>()
                : new StageZoneEditor(_studio).Zones(a.SourceId)
                    .Select(z => new PtzChoice(z.Id, string.IsNullOrEmpty(z.Name) ? L10n.Get("Unnamed Zone") : z.Name)).ToList();
        }
    }

    public static string NoZonesText => L10n.Get("No stage zones drawn for this camera in this scene.\nDraw one on the camera tile, then pick it here.");

    public Guid? ZoneId
    {
        get { return Assignment?.StageZoneId; }
        set { if (Assignment is ScenePTZAssignment a) { a.StageZoneId = value; Changed(); } }
    }

    /// Whether the selected camera has a cinematic motion configured — the scene
    /// move starts from its START preset and drifts to its END.
    public bool CinematicConfigured
    {
        // Needs Enabled and a start preset; an end preset is optional and only adds the drift.
        get { return State?.CinematicMotion is { Enabled: true, StartPresetId: not null }; }
    }

    /// "Start: <name>  →  End: <name>" for the selected camera's cinematic move.
    public string CinematicSummary
    {
        get
        {
            var config = State?.CinematicMotion;
            // Empty when there is no camera state or no cinematic config.
            if (config == null) return "";

            // A preset that is unset or no longer on the camera shows as a dash.
            string Name(Guid? id) => State.Presets.FirstOrDefault(p => p.Id == id)?.Name ?? "—";
            return L10n.Get("Start: %@  →  End: %@", Name(config.StartPresetId), Name(config.EndPresetId));
        }
    }

    /// <summary>
    /// Shows "0s" when there is no camera state.
    /// </summary>
    public string CinematicDuration => L10n.Get("Duration: %@ — starts once the start shot settles", Seconds(State?.CinematicMotion?.MotionDurationSeconds ?? 0));

    public static string CinematicMissingText => L10n.Get("Cinematic not configured on this camera.\nOpen Camera Detail → PTZ → Cinematic Motion.");

    /// "4s" / "1.5s".
    private static string Seconds(double s) => s.ToString("0.#", CultureInfo.InvariantCulture) + "s";

    // MARK: Action

    /// Carries no action entries; the action lives in <see cref="ActionChoices"/>.
    public IReadOnlyList<PtzChoice> Actions => Array.Empty<PtzChoice>();

    /// The action list value/name pairs for the camera-action picker.
    public IReadOnlyList<(string Id, string Name)> ActionChoices =>
        _studio.Movements.Resolved().Select(m => (m.Id, m.Name)).ToList();

    public static string NoActionsText => L10n.Get("No camera actions in the library.");

    public string MovementId
    {
        get { return Assignment?.MovementId; }
        set { if (Assignment is ScenePTZAssignment a) { a.MovementId = value; Changed(); } }
    }

    /// What will happen, for the read-out at the bottom of the card.
    public IReadOnlyList<string> Behavior
    {
        get
        {
            // Trigger is null without an assignment, which lands on the default read-out.
            switch (Trigger)
            {
                case ScenePTZTrigger.Cinematic:
                    var lines = new List<string>
                    {
                        L10n.Get("Camera fires to start position"),
                        L10n.Get("Scene activates when camera arrives"),
                    };
                    // Without an end preset the camera holds the start shot, so there is no drift
                    // or timed switch-away.
                    if (State?.CinematicMotion?.EndPresetId != null)
                    {
                        lines.Add(L10n.Get("Camera begins moving to end position"));
                        lines.Add(L10n.Get("Switches away after %@", Seconds(State.CinematicMotion.MotionDurationSeconds)));
                    }
                    return lines;
                case ScenePTZTrigger.Preset:
                    return new[] { L10n.Get("Camera recalled to preset on activation"), L10n.Get("Scene goes live immediately") };
                case ScenePTZTrigger.Zone:
                    return new[] { L10n.Get("Camera recalled to the zone's framing"), L10n.Get("Scene goes live immediately") };
                case ScenePTZTrigger.Movement:
                    return new[] { L10n.Get("Camera set up off air first"), L10n.Get("Scene activates once it's in position"), L10n.Get("The action then runs on air") };
                default:
                    return new[] { L10n.Get("Scene activates immediately"), L10n.Get("No camera movement") };
            }
        }
    }

    // PERSISTENCE //

    private void Changed()
    {
        // Only autosave is triggered here; unlike the effects editor, the studio is not notified
        // of a change.
        _studio.TriggerAutosave();
    }
}

/// <summary>
/// Activates a scene on behalf of a camera move's SceneSwitch action.
/// </summary>
public sealed class StudioSceneActivation(Studio studio) : ISceneActivation
{
    /// <summary>
    /// The control API's picture check: the reason when none of the scene's cameras has a picture.
    /// </summary>
    public string FailureReason(StudioScene scene) => StudioCommands.ActivationBlock(studio, scene);

    public bool TryActivate(Guid sceneId, bool force)
    {
        // force is not passed on; the result is whatever ActivateScene returns.
        return studio.ActivateScene(sceneId);
    }
}
