/*
 * Backs the Cinematic page for one camera source by reading and writing that source's cinematic
 * settings and firing its one-shot effects on the shared Studio. Settings live as JSON blobs
 * chosen by CinematicStore: the look and shake blobs are keyed by SourceId, the stage blob is
 * shared by all sources, and crossfade is a plain duration field. Reads go through JsonSettingPath
 * with per-control defaults and ranges. Writes go through Write, which rebuilds the blob with one
 * leaf changed, then calls Studio.SettingsChanged and raises Changed so views refresh. Whip pan is
 * handled apart: its switch is the default program transition itself, and the replaced transition
 * is saved in the stage blob so it can be restored.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Compositing.Effects;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Cinematic;

/// <summary>
/// One source's settings for the Cinematic page.
/// </summary>
public sealed class CinematicSurfaceViewModel
{
    private readonly Studio _studio;
    /// <summary>
    /// Last user-facing message per card Id from FireAsync. Each firing removes the card's old
    /// entry first, so a message shows only until that card is fired again.
    /// </summary>
    private readonly Dictionary<string, string> _status = new();

    public CinematicSurfaceViewModel(Studio studio, Guid sourceId)
    {
        _studio = studio;
        SourceId = sourceId;
    }

    public Guid SourceId { get; }

    // MARK: Standing state

    public event Action? Changed;

    /// <summary>
    /// True while the "cinematicMotion" module is not unlocked. In this class only FireAsync checks
    /// it; the setters write regardless.
    /// </summary>
    public bool IsLocked => !_studio.ModuleUnlocked("cinematicMotion");

    public string CameraName => _studio.Settings.CameraDisplayName(SourceId);

    /// <summary>
    /// Cards of one section whose own Level is at or below the given level, in catalog order, so a
    /// higher level shows a superset of the cards.
    /// </summary>
    public IEnumerable<CinematicCard> CardsAt(ControlLevel level, CinematicSection section) =>
        CinematicCatalog.Cards.Where(c => c.Section == section && level >= c.Level);

    /// <summary>
    /// Current blob for a store: look and shake are looked up per SourceId, stage is one blob
    /// shared by every source, and Crossfade or any other store yields null so reads fall back to
    /// their defaults.
    /// </summary>
    private JsonElement? Blob(CinematicStore store) => store switch
    {
        CinematicStore.Look => _studio.Settings.CinematicLook.TryGetValue(SourceId, out var l) ? l : null,
        CinematicStore.Shake => _studio.Settings.CameraShake.TryGetValue(SourceId, out var s) ? s : null,
        CinematicStore.Stage => _studio.Settings.CinematicStage,
        _ => null
    };

    /// <summary>
    /// Replaces one leaf in the store's blob with a fresh copy from JsonSettingPath.Set, so sibling
    /// keys survive; a null value removes the leaf. Crossfade is a plain field: a numeric value is
    /// floored at 0.1, e.g. 0.02 becomes 0.1, and anything else is ignored. SettingsChanged and
    /// Changed fire after every call, even when nothing was stored.
    /// </summary>
    private void Write(CinematicStore store, string path, JsonNode? value)
    {
        switch (store)
        {
            case CinematicStore.Look:
                _studio.Settings.CinematicLook[SourceId] = JsonSettingPath.Set(Blob(store), path, value);
                break;
            case CinematicStore.Shake:
                _studio.Settings.CameraShake[SourceId] = JsonSettingPath.Set(Blob(store), path, value);
                break;
            case CinematicStore.Stage:
                _studio.Settings.CinematicStage = JsonSettingPath.Set(Blob(store), path, value);
                break;
            case CinematicStore.Crossfade:
                if (value is JsonValue v && v.TryGetValue<double>(out var x))
                    _studio.Settings.CrossfadeDuration = Math.Max(0.1, x);
                break;
        }
        _studio.SettingsChanged();
        Changed?.Invoke();
    }

    /// <summary>
    /// A control's own store wins over its card's, letting one card mix controls from different
    /// blobs.
    /// </summary>
    private static CinematicStore StoreOf(CinematicCard card, CinematicControl control)
        => control.Store ?? card.Store;

    /// <summary>
    /// Crossfade is returned as stored, without the control's range. Other values come from the
    /// blob or control.Default and are clamped, e.g. a stored 1.4 with Min 0 and Max 1 reads as 1.
    /// </summary>
    public double Number(CinematicCard card, CinematicControl control)
    {
        if (StoreOf(card, control) == CinematicStore.Crossfade)
            return _studio.Settings.CrossfadeDuration;
        return Math.Clamp(JsonSettingPath.Number(Blob(StoreOf(card, control)), control.Path, control.Default),
            control.Min, control.Max);
    }

    /// <summary>
    /// Clamps before storing, so values written from here are always inside the control's range.
    /// </summary>
    public void SetNumber(CinematicCard card, CinematicControl control, double value)
        => Write(StoreOf(card, control), control.Path, JsonValue.Create(Math.Clamp(value, control.Min, control.Max)));

    /// <summary>
    /// Missing or non-bool values give control.BoolDefault; a Crossfade control always reads its
    /// default because its blob is null.
    /// </summary>
    public bool Bool(CinematicCard card, CinematicControl control)
        => JsonSettingPath.Bool(Blob(StoreOf(card, control)), control.Path, control.BoolDefault);

    public void SetBool(CinematicCard card, CinematicControl control, bool value)
        => Write(StoreOf(card, control), control.Path, JsonValue.Create(value));

    /// <summary>
    /// A missing or non-string value reads as an empty string, not null.
    /// </summary>
    public string Text(CinematicCard card, CinematicControl control)
        => JsonSettingPath.String(Blob(StoreOf(card, control)), control.Path) ?? "";

    public void SetText(CinematicCard card, CinematicControl control, string value)
        => Write(StoreOf(card, control), control.Path, JsonValue.Create(value));

    public CinematicChoice? Choice(CinematicCard card, CinematicControl control)
    {
        var stored = JsonSettingPath.Get(Blob(StoreOf(card, control)), control.Path);
        // A stored bool or number must match a choice of the same kind, and a stored string must
        // match the string form of any other choice. A missing value, or one of another kind,
        // selects the ChoiceDefault choice. If nothing matches, the default choice is used.
        return control.Choices?.FirstOrDefault(c => stored switch
            {
                { ValueKind: JsonValueKind.String } s => c.Value is not bool and not double && c.Value?.ToString() == s.GetString(),
                { ValueKind: JsonValueKind.Number } n => c.Value is double d && d == n.GetDouble(),
                { ValueKind: JsonValueKind.True or JsonValueKind.False } b => c.Value is bool flag && flag == b.GetBoolean(),
                _ => Equals(c.Value, control.ChoiceDefault)
            })
            ?? control.Choices?.FirstOrDefault(c => Equals(c.Value, control.ChoiceDefault));
    }

    public void SetChoice(CinematicCard card, CinematicControl control, CinematicChoice choice)
    {
        // The whip-pan direction choice bypasses the control's path and goes through
        // SetWhipDirection, which also retargets the live transition when whip pan is on.
        if (card.Id == "cinematic.whipPan" && choice.Value is string direction)
        {
            SetWhipDirection(direction);
            return;
        }
        // Bools and doubles keep their JSON kind and everything else is stored as its string,
        // matching how Choice compares stored values.
        Write(StoreOf(card, control), control.Path, choice.Value switch
        {
            bool b => JsonValue.Create(b),
            double d => JsonValue.Create(d),
            _ => JsonValue.Create(choice.Value.ToString())
        });
    }

    /// <summary>
    /// Each value is written with its own Write call into the card's store, so SettingsChanged and
    /// Changed fire once per entry.
    /// </summary>
    public void ApplyPreset(CinematicCard card, CinematicPreset preset)
    {
        foreach (var (path, value) in preset.Values)
            Write(card.Store, path, JsonValue.Create(value));
    }

    /// <summary>
    /// Every preset path must hold a number within 0.001 of the preset value, e.g. 0.4995 matches
    /// 0.5. A missing value reads as NaN, whose difference never compares below the tolerance, so
    /// it fails; an empty preset counts as current.
    /// </summary>
    public bool IsPresetCurrent(CinematicCard card, CinematicPreset preset) =>
        preset.Values.All(p => Math.Abs(JsonSettingPath.Number(Blob(card.Store), p.Key, double.NaN) - p.Value) < 0.001);

    // MARK: Transforms

    public bool HasSwitch(CinematicCard card) => card.OnPath != null;

    /// <summary>
    /// Whip pan is on when the default transition is a whip type, not when its stored flag says so.
    /// Other cards with a switch read their OnPath flag, defaulting to off, and cards without one
    /// report whether their effect is running.
    /// </summary>
    public bool IsOn(CinematicCard card) => card.Id switch
    {
        "cinematic.whipPan" => IsWhipOn,
        _ => card.OnPath is { } p ? JsonSettingPath.Bool(Blob(card.Store), p, false) : IsRunning(card)
    };

    public void SetOn(CinematicCard card, bool on)
    {
        // Cards without an OnPath have no switch, so this does nothing for them.
        if (card.OnPath is not { } path) return;
        // Whip pan toggles the program's default transition instead of writing its flag through
        // Write.
        if (card.Id == "cinematic.whipPan") { SetWhip(on); return; }
        Write(card.Store, path, JsonValue.Create(on));
        // After the speed-ramp flag changes, the sports replay, when present, is asked to sync.
        if (card.Id == "cinematic.speedRamp") _studio.SportsReplay?.Sync(null);
    }

    /// <summary>
    /// Dolly zoom counts as running while either a PTZ movement or the dolly-zoom effect is active;
    /// light leak and any other trigger always report false.
    /// </summary>
    public bool IsRunning(CinematicCard card) => card.Trigger switch
    {
        CinematicTrigger.CrashZoom => _studio.Effects.IsCrashZoomRunning(SourceId, Studio.EffectsNow),
        CinematicTrigger.HeroShot => _studio.Effects.IsHeroShotRunning(SourceId, Studio.EffectsNow),
        CinematicTrigger.DollyZoom => (_studio.Ptz?.IsRunningMovement(SourceId) ?? false)
            || _studio.Effects.IsDollyZoomRunning(SourceId),
        CinematicTrigger.SpeedRamp => _studio.IsSpeedRampBusy,
        CinematicTrigger.Freeze => _studio.CinematicFreezeIsActive,
        _ => false
    };

    public string FireLabel(CinematicCard card)
        => L10n.Get(IsRunning(card) ? card.RunningTitle : card.FireTitle);

    public string? Status(CinematicCard card) => _status.TryGetValue(card.Id, out var s) ? s : null;

    /// <summary>
    /// Clears the card's previous status, then either reports the lock or fires the card's trigger.
    /// Only dolly zoom and speed ramp return a message, kept in _status for Status to show; Changed
    /// fires at the end in every case.
    /// </summary>
    public async Task FireAsync(CinematicCard card)
    {
        _status.Remove(card.Id);
        string? message = null;
        if (IsLocked)
            message = L10n.Get("%@ is part of the Movie Pack.", L10n.Get(card.Title));
        else switch (card.Trigger)
        {
            case CinematicTrigger.CrashZoom:
                _studio.Effects.TriggerCrashZoom(SourceId, _studio.FaceBottomLeft(SourceId), Studio.EffectsNow);
                break;
            case CinematicTrigger.HeroShot:
                _studio.Effects.TriggerHeroShot(SourceId, Studio.EffectsNow);
                break;
            case CinematicTrigger.LightLeak:
                _studio.Effects.TriggerLightLeak(SourceId, null, Studio.EffectsNow);
                break;
            case CinematicTrigger.DollyZoom:
                message = _studio.FireCinematicDollyZoom(SourceId);
                break;
            case CinematicTrigger.Freeze:
                _studio.ToggleCinematicFreeze();
                break;
            case CinematicTrigger.SpeedRamp:
                message = await _studio.FireSpeedRampAsync(SourceId);
                break;
        }
        if (message != null) _status[card.Id] = message;
        Changed?.Invoke();
    }

    // MARK: LUT

    public string? LutPath => JsonSettingPath.String(Blob(CinematicStore.Look), "lut.path");

    /// <summary>
    /// A missing or empty path shows the localized "No file chosen"; otherwise only the file name
    /// is shown, without its folder.
    /// </summary>
    public string LutName => LutPath is { Length: > 0 } p
        ? Path.GetFileName(p) : L10n.Get("No file chosen");

    /// <summary>Null on success; otherwise what the user should see.</summary>
    public string? LoadLut(string path)
    {
        // Only read and permission errors become a message; any other exception reaches the
        // caller.
        string text;
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return L10n.Get("Couldn't read %@.", Path.GetFileName(path)); }
        // The file must parse as a .cube table before anything is stored, so a bad file leaves the
        // current LUT in place.
        if (CubeFileParser.Parse(text) == null)
            return L10n.Get("%@ isn't a .cube lookup table PelvaLia can read.", Path.GetFileName(path));
        // Path and switch are set together and stored once, so listeners see a single change
        // rather than the two Write would raise.
        var merged = JsonSettingPath.Set(Blob(CinematicStore.Look), "lut.path", JsonValue.Create(path));
        merged = JsonSettingPath.Set(merged, "lut.isOn", JsonValue.Create(true));
        _studio.Settings.CinematicLook[SourceId] = merged;
        _studio.SettingsChanged();
        Changed?.Invoke();
        return null;
    }

    public void RemoveLut()
    {
        // Removes only lut.path and turns lut.isOn off; other keys under lut stay.
        var merged = JsonSettingPath.Set(Blob(CinematicStore.Look), "lut.path", null);
        _studio.Settings.CinematicLook[SourceId] = JsonSettingPath.Set(merged, "lut.isOn", JsonValue.Create(false));
        _studio.SettingsChanged();
        Changed?.Invoke();
    }

    // MARK: Whip pan — the default transition, switched while it is on

    public static ProgramTransitionType WhipTransition(string? direction) => direction switch
    {
        "right" => ProgramTransitionType.WhipRight,
        "up" => ProgramTransitionType.WhipUp,
        "down" => ProgramTransitionType.WhipDown,
        _ => ProgramTransitionType.WhipLeft
    };

    private static bool IsWhip(ProgramTransitionType t)
        => t is ProgramTransitionType.WhipLeft or ProgramTransitionType.WhipRight
            or ProgramTransitionType.WhipUp or ProgramTransitionType.WhipDown;

    /// <summary>
    /// Derived from the default transition, so a whip type chosen elsewhere also counts as on.
    /// </summary>
    public bool IsWhipOn => IsWhip(_studio.Settings.DefaultTransitionType);

    public void SetWhip(bool on)
    {
        // Already in the requested state: nothing is saved, so a stored previous transition is
        // never overwritten with a whip type.
        if (on == IsWhipOn) return;
        // Works on a local copy of the stage blob and stores it once at the end, together with
        // whip.isOn.
        JsonElement? stage = _studio.Settings.CinematicStage;
        if (on)
        {
            // Saves the transition being replaced in camelCase, e.g. Cut becomes "cut", so it can
            // be restored when whip pan is turned off.
            stage = JsonSettingPath.Set(stage, "whip.previousTransition",
                JsonValue.Create(JsonNamingPolicy.CamelCase.ConvertName(
                    _studio.Settings.DefaultTransitionType.ToString())));
            // The stored direction picks the whip type; with no direction stored yet this gives
            // WhipLeft.
            _studio.Settings.DefaultTransitionType = WhipTransition(
                JsonSettingPath.String(stage, "whip.direction"));
        }
        else
        {
            var before = JsonSettingPath.String(stage, "whip.previousTransition");
            // The saved name is parsed ignoring case; a missing, unreadable or whip-type value
            // falls back to Cut, so turning whip pan off never leaves a whip transition.
            _studio.Settings.DefaultTransitionType =
                Enum.TryParse<ProgramTransitionType>(before, true, out var p) && !IsWhip(p)
                    ? p : ProgramTransitionType.Cut;
            // The saved name is dropped so the next turn-on records a fresh one.
            stage = JsonSettingPath.Set(stage, "whip.previousTransition", null);
        }
        _studio.Settings.CinematicStage = JsonSettingPath.Set(stage, "whip.isOn", JsonValue.Create(on));
        _studio.SettingsChanged();
        Changed?.Invoke();
    }

    public void SetWhipDirection(string direction)
    {
        _studio.Settings.CinematicStage = JsonSettingPath.Set(
            _studio.Settings.CinematicStage, "whip.direction", JsonValue.Create(direction));
        // The direction is always stored, but the live transition only changes while whip pan is
        // on; an unknown direction maps to WhipLeft.
        if (IsWhipOn) _studio.Settings.DefaultTransitionType = WhipTransition(direction);
        _studio.SettingsChanged();
        Changed?.Invoke();
    }

    // MARK: Summaries the pages read

    public string SectionSummary(CinematicSection section)
    {
        // Collects titles of cards that are on, or running when they have no switch; two active
        // cards give "A · B".
        var on = CinematicCatalog.Cards.Where(c => c.Section == section)
            .Where(c => c.OnPath != null ? IsOn(c) : IsRunning(c))
            .Select(c => L10n.Get(c.Title)).ToList();
        return on.Count > 0 ? string.Join(" · ", on) : L10n.Get("Nothing on");
    }

    public string SpeedRampFacts
    {
        get
        {
            // Builds the speed-ramp profile from stored tuning and its clip length. Clip seconds
            // and the slow rate as a percent are rounded to whole numbers, e.g. a rate of 0.25
            // shows as 25, while the output length keeps one decimal.
            var tuning = CinematicStageTuning.From(_studio.Settings.CinematicStageTuning);
            var profile = SpeedRampProfile.From(tuning, tuning.SpeedRampClipSeconds);
            return L10n.Get("Last %lld s at %lld%% speed becomes about %@ s on program.",
                (long)Math.Round(profile.ClipSeconds), (long)Math.Round(profile.SlowRate * 100),
                profile.OutputSeconds.ToString("0.0"));
        }
    }
}
