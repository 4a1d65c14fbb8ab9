using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Cinematic;

namespace PelvaLia.Core.ViewModels.Creators;

/// <summary>
/// Backs <c>AutoDirectWindow.xaml</c>, a direct copy of the Mac board: the master
/// switch, the state it is in right now, which scene each posture uses, the camera the
/// director parks in instead of walking the rotation, and the two timings.
///
/// Kept apart from <see cref="CreatorsViewModel"/>, whose job is which scenes and
/// cameras take part in the creator path at all. This one is about
/// an automation deciding between them, so it reads and writes the same
/// <c>creatorAutoDirect</c> settings member but answers to the director.
/// </summary>
public sealed class AutoDirectViewModel
{
    private readonly Studio _studio;

    public AutoDirectViewModel(Studio studio) => _studio = studio;

    private AutoDirectSettings S => _studio.AutoDirectSettings;

    private void Write(string key, JsonNode? value)
    {
        // Only this one key of the creatorAutoDirect member changes. The store is written first,
        // then change is announced, then the director is refreshed.
        _studio.Settings.CreatorAutoDirect = JsonSettingPath.Set(_studio.Settings.CreatorAutoDirect, key, value);
        _studio.SettingsChanged();

        // The choice decides what the next evaluation enters, so the switch has to act
        // now rather than at the next word (Mac StudioController.autoDirectSettings).
        _studio.RefreshAutoDirect();
    }

    /// <summary>Mac <c>autoDirectStore.settings.enabled</c>.</summary>
    public bool Enabled
    {
        get => S.Enabled;
        set => Write("enabled", JsonValue.Create(value));
    }

    /// <summary>“Off”, or the state the director is in now (Mac <c>autoDirectSummary.stringValue</c>).</summary>
    public string Summary => S.Enabled ? _studio.CreatorDirector.PausedReason ?? AutoDirectStateInfo.Title(_studio.CreatorDirector.State) : L10n.Get("Off");

    /// <summary>“Now: …” / “Paused · …” (Mac <c>autoDirectStatus.stringValue</c>).</summary>
    public string Status => _studio.CreatorDirector.PausedReason ?? L10n.Get("Now: %@", AutoDirectStateInfo.Title(_studio.CreatorDirector.State));

    /// <summary>“Choose…” first, then the saved scenes (Mac <c>optionsWithUnset</c>).</summary>
    public IReadOnlyList<(Guid? Id, string Name)> Scenes(string unset)
    {
        // A null id marks the unset entry, and the caller supplies its label, for example from
        // Fallback.
        var options = new List<(Guid? Id, string Name)> { (null, unset) };
        // Auto scenes are left out, so the director can only be pointed at saved scenes.
        options.AddRange(_studio.Scenes.Where(s => !s.IsAutoScene).Select(s => ((Guid?)s.Id, s.Name)));
        return options;
    }

    /// <summary>Reads one stored selection (Mac <c>AutoDirectUI.scene(forKeyPath:)</c>).</summary>
    public Guid? SceneOf(string key)
    {
        var text = JsonSettingPath.String(_studio.Settings.CreatorAutoDirect, key);
        // A missing or unparseable value reads as null, the same as unset.
        return text is not null && Guid.TryParse(text, out var id) ? id : null;
    }

    /// <summary>
    /// Ids are stored in uppercase, and null clears the selection. Guid.TryParse ignores case, so
    /// reading back works either way.
    /// </summary>
    public void SetScene(string key, Guid? id) => Write(key, id is { } g ? JsonValue.Create(g.ToString().ToUpperInvariant()) : null);

    /// <summary>
    /// What the popup names for the top entry (Mac <c>AutoDirectUI.fallbackName(for:)</c>).
    /// </summary>
    public static string Fallback(AutoDirectState s) => s switch
    {
        AutoDirectState.Talking or AutoDirectState.Demo => L10n.Get("Choose…"),
        AutoDirectState.Reading or AutoDirectState.Slides => L10n.Get("Same as Talking"),
        _ => L10n.Get("Same as Demo"),
    };

    /// <summary>“Leave the rotation” first (Mac <c>away_camera_row</c>).</summary>
    public IReadOnlyList<(Guid? Id, string Name)> Cameras => [(null, L10n.Get("Leave the rotation")), .. _studio.Cameras.Select(c => ((Guid?)c.Id, c.DisplayName))];

    /// <summary>The camera the director parks in while away (Mac <c>awayCameraPopup.selectedItem</c>).</summary>
    public Guid? AwayCamera
    {
        get => S.AwayCameraId;
        set => Write("awayCameraId", value is { } id ? JsonValue.Create(id.ToString().ToUpperInvariant()) : null);
    }

    public double DemoEnterSeconds
    {
        get => S.DemoEnterSeconds;
        // Values outside the range are clamped before they are stored, so 5 becomes 3.0. The
        // getter returns what is stored without clamping again.
        set => Write("demoEnterSeconds", JsonValue.Create(Math.Clamp(value, 0.1, 3.0)));
    }

    public double DemoTravelPoints
    {
        get => S.DemoTravelPoints;
        set => Write("demoTravelPoints", JsonValue.Create(Math.Clamp(value, 5.0, 400.0)));
    }

    public double ReturnToTalkingSeconds
    {
        get => S.ReturnToTalkingSeconds;
        set => Write("returnToTalkingSeconds", JsonValue.Create(Math.Clamp(value, 0.5, 30.0)));
    }

    public double MinimumSceneSeconds
    {
        get => S.MinimumSceneSeconds;
        set => Write("minimumSceneSeconds", JsonValue.Create(Math.Clamp(value, 0.0, 15.0)));
    }

    // ---- tell it what to do (Mac StudioController.autoDirectSettings.voiceCues) ----

    /// <summary>The setting that holds each posture's scene, in row order
    /// (Mac <c>scene_rows</c>).</summary>
    public static readonly IReadOnlyList<(AutoDirectState State, string Key)> SceneKeys =
    [
        (AutoDirectState.Talking, "talkingSceneId"),
        (AutoDirectState.Demo, "demoSceneId"),
        (AutoDirectState.Video, "videoSceneId"),
        (AutoDirectState.Slides, "slidesSceneId"),
        (AutoDirectState.Reading, "readingSceneId"),
        (AutoDirectState.Away, "awaySceneId"),
        (AutoDirectState.Show, "showSceneId"),
    ];

    public IReadOnlyDictionary<string, string> Cues => S.VoiceCues;

    private void WriteCues(IReadOnlyDictionary<string, string> cues)
    {
        var obj = new JsonObject();
        // The whole cue map is rebuilt and written each time, never patched one phrase at a time.
        foreach (var (phrase, state) in cues)
            obj[phrase] = state;
        Write("voiceCues", obj);
    }

    /// <summary>Mac <c>AutoDirectUI.addCue(phrase:state:)</c>: lowercased, an existing phrase is replaced.</summary>
    public void AddCue(string phrase, AutoDirectState state)
    {
        // Phrases are trimmed and lowercased, so "  Next Slide " is stored as "next slide". Blank
        // phrases are ignored.
        var key = phrase.Trim().ToLowerInvariant();
        if (key.Length == 0) return;
        // The indexer on the copy replaces an existing phrase instead of throwing on a duplicate
        // key.
        var updated = new Dictionary<string, string>(Cues) { [key] = AutoDirectStateInfo.Raw(state) };
        WriteCues(updated);
    }

    /// <summary>
    /// Matches the stored key exactly, with no trimming or lowercasing. It writes and refreshes
    /// even when nothing was removed.
    /// </summary>
    public void RemoveCue(string phrase) => WriteCues(Cues.Where(c => c.Key != phrase).ToDictionary(c => c.Key, c => c.Value));
}
