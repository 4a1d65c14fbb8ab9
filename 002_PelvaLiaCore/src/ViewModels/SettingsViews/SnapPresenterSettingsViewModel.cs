/*
 * Exposes the SnapPresenter bridge, scripture-callout, cue, lyric-template and camera-role options
 * to a settings window, and holds static shared handles to the running bridge. Bridge options live
 * in SnapPresenterBridgeState and are written straight to IPreferences under the key constants.
 * Callout, cue and template options live in AppSettings and go through Save. The constructor runs
 * Load first, so the shared state matches the stored preferences before any getter reads it.
 * Connection actions go through SnapPresenterHub.Client when it is set; with no client they fall
 * back to touching only state or preferences.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Suite;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// The shared handles to the running SnapPresenter bridge.
public static class SnapPresenterHub
{
    /// <summary>
    /// Client and Events are null until something assigns them; the view model's Client,
    /// LyricsToProgram and pairing members treat null as no running bridge rather than failing.
    /// </summary>
    public static Action? Restart { get; set; }
    public static SnapPresenterEvents? Events { get; set; }
    public static SnapPresenterClient? Client { get; set; }
    /// <summary>
    /// Starts as a fresh instance, so readers get an object even before any bridge assigns one.
    /// </summary>
    public static SnapPresenterBridgeState State { get; set; } = new SnapPresenterBridgeState();
}

/// The SnapPresenter suite window (SnapBridge): its Bridge page and the
/// callout-integration options.
public sealed class SnapPresenterSettingsViewModel
{
    /// <summary>
    /// Setter bounds, inclusive: reconnect and fade in seconds, recent-callout window in minutes;
    /// for example a reconnect value of 0.4 rounds to 0 and then clamps up to 1.
    /// </summary>
    public static readonly (double Min, double Max) ReconnectRange = (1, 60);
    public static readonly (double Min, double Max) FadeRange = (1, 60);
    public static readonly (double Min, double Max) RecentMinutesRange = (5, 120);

    /// <summary>
    /// Load reads these keys and the matching setters write them back, so a key renamed here leaves
    /// the old stored value unread.
    /// </summary>
    public const string EnabledKey = "snapPresenterBridgeEnabled";
    public const string ReconnectKey = "snapPBReconnectSeconds";
    public const string AutoSceneKey = "snapPBAutoScene";
    public const string AutoLowerThirdKey = "snapPBAutoLowerThird";
    public const string AutoPtzKey = "snapPBAutoPTZ";
    public const string PtzSourceKey = "snapPBPTZSourceId";
    public const string TargetKey = "snapPBTargetSelection";
    public const string AddressKey = "snapPBManualAddress";

    private readonly Studio _studio;
    private readonly SnapPresenterBridgeState _state;
    /// <summary>
    /// Answers whether a module id is unlocked; Pages and ModuleUnlocked both ask it about
    /// "snapPresenter".
    /// </summary>
    private readonly Func<string, bool> _unlocked;
    /// <summary>
    /// May be null, in which case RestartConnection does nothing.
    /// </summary>
    private readonly Action? _restart;

    /// The pages of the window; Scripture is free, the show control pages
    /// need the SnapPresenter Bridge module.
    public IReadOnlyList<SnapPresenterPage> Pages =>
        ModuleUnlocked
            ? [SnapPresenterPage.Bridge, SnapPresenterPage.Scripture, SnapPresenterPage.Cues, SnapPresenterPage.Cameras]
            : [SnapPresenterPage.Scripture];

    /// <summary>
    /// Any page other than Bridge, Scripture or Cues falls to the "Cameras" title.
    /// </summary>
    public static string PageTitle(SnapPresenterPage p) => L10n.Get(p switch
    {
        SnapPresenterPage.Bridge => "Bridge",
        SnapPresenterPage.Scripture => "Scripture",
        SnapPresenterPage.Cues => "Cues",
        _ => "Cameras",
    });

    /// The Getting Started steps, held once so every window reads the same
    /// list.
    public IReadOnlyList<string> SetupSteps { get; } =
    [
        L10n.Get("1. Open SnapPresenter on this Mac."),
        L10n.Get("2. Go to Settings → PelvaLia → Enable Bridge."),
        L10n.Get("3. In SnapPresenter, map songs to scenes and PTZ presets."),
        L10n.Get("4. Enable the bridge above — PelvaLia connects automatically."),
        L10n.Get("5. Toggle which automations you want active."),
    ];

    public SnapPresenterSettingsViewModel(
        Studio studio,
        SnapPresenterBridgeState state,
        Func<string, bool>? moduleUnlocked = null,
        Action? restartConnection = null)
    {
        _studio = studio;
        _state = state;
        // Without an injected check, unlocking is resolved through PackCatalog over the studio's
        // own module check.
        _unlocked = moduleUnlocked ?? PackCatalog.Resolver(id => studio.ModuleUnlocked(id));
        _restart = restartConnection;
        // Runs before any getter is used, so the shared bridge state reflects stored preferences
        // rather than its defaults.
        Load(studio.Preferences, state);
    }

    /// Everything the bridge reads, from the preferences dictionary.
    public static void Load(IPreferences p, SnapPresenterBridgeState state)
    {
        // A missing key keeps the state's current value, unlike the automation flags below, which
        // default to true.
        state.Enabled = p.GetBool(EnabledKey, state.Enabled);
        // Stored values are clamped as well as typed ones, so a stored 90 loads as 60.
        state.ReconnectSeconds = Math.Clamp(p.GetDouble(ReconnectKey, state.ReconnectSeconds), ReconnectRange.Min, ReconnectRange.Max);
        state.AutoScene = p.GetBool(AutoSceneKey, true);
        state.AutoLowerThird = p.GetBool(AutoLowerThirdKey, true);
        state.AutoPtz = p.GetBool(AutoPtzKey, true);
        // A missing or unparsable id leaves the current PtzSourceId in place rather than clearing
        // it.
        if (Guid.TryParse(p.GetString(PtzSourceKey), out var id)) state.PtzSourceId = id;
        var target = p.GetString(TargetKey);
        // Null or empty stored text becomes "auto", so TargetSelection always has a value.
        state.TargetSelection = target is { Length: > 0 } ? target : "auto";
        state.ManualAddress = p.GetString(AddressKey) ?? "";
    }

    public event Action? Changed;

    AppSettings S => _studio.Settings;
    SnapPresenterBridgeState State => _state;
    /// <summary>
    /// Used by AppSettings-backed options: studio.Changed runs first, then this view's Changed.
    /// Preference-backed setters skip studio.Changed and raise only Changed.
    /// </summary>
    void Save() { _studio.Changed(); Changed?.Invoke(); }

    // ---- The suite module -------------------------------------------------

    public bool ModuleUnlocked => _unlocked("snapPresenter");

    // ---- Bridge -----------------------------------------------------------

    public string Hero => L10n.Get("SnapPresenter Bridge");

    public string HeroDetail => L10n.Get(
        "Exchange scripture and receive live slide events from SnapPresenter " +
        "on this computer or another one on the network — automatically " +
        "trigger scenes, lower thirds, PTZ presets, and blackout.");

    public bool Enabled
    {
        get => State.Enabled;
        // Stores and persists at once; turning the bridge on or off does not itself reconnect from
        // here.
        set { State.Enabled = value; _studio.Preferences.SetBool(EnabledKey, value); Changed?.Invoke(); }
    }

    public double ReconnectSeconds
    {
        get => State.ReconnectSeconds;
        // Rounds before clamping, so 2.6 becomes 3 and 0.4 becomes 1, and the persisted value is
        // the clamped one.
        set { State.ReconnectSeconds = Math.Clamp(Math.Round(value), ReconnectRange.Min, ReconnectRange.Max); _studio.Preferences.SetDouble(ReconnectKey, State.ReconnectSeconds); Changed?.Invoke(); }
    }

    public string ReconnectLabel => L10n.Get("Retry every %lld s", (int)State.ReconnectSeconds);
    public string ReconnectHelp => L10n.Get("How long to wait before dialling SnapPresenter again when the link drops or is refused.");

    public bool IsConnected => State.IsConnected;
    public string StatusBadge => IsConnected ? L10n.Get("CONNECTED") : L10n.Get("NOT CONNECTED");
    /// <summary>
    /// Not connected shows the bridge's own status message; when connected, a missing app name
    /// falls back to "SnapPresenter" and the machine name is added only when known.
    /// </summary>
    public string StatusLine => !IsConnected
        ? State.StatusMessage
        : State.ConnectedMachineName.Length > 0
            ? L10n.Get("Connected to %@ on %@", State.ConnectedAppName.Length > 0 ? State.ConnectedAppName : L10n.Get("SnapPresenter"), State.ConnectedMachineName)
            : L10n.Get("Connected to %@", State.ConnectedAppName.Length > 0 ? State.ConnectedAppName : L10n.Get("SnapPresenter"));

    public string RestartButton => IsConnected ? L10n.Get("Restart Connection") : L10n.Get("Retry Connection");

    /// <summary>
    /// The restart action is the one passed to the constructor, not SnapPresenterHub.Restart.
    /// </summary>
    public void RestartConnection() => _restart?.Invoke();

    // ---- Connection -------------------------------------------------------

    SnapPresenterClient? Client => SnapPresenterHub.Client;

    /// What the Connect to options offer. The concrete instances travel as
    /// "id:<uuid>" — stable even when two instances share a machine name.
    public IReadOnlyList<string> TargetChoices
    {
        get
        {
            // Order is fixed: "auto" first, then discovered instances, then a saved id no longer
            // found, with "address" last.
            var choices = new List<string> { "auto" };
            // No client or no discovery yields an empty list, leaving only "auto", any saved id
            // and "address".
            var found = Client?.Discovery?.Found ?? [];
            choices.AddRange(found.Select(p => "id:" + p.Id));
            // A choice saved earlier that has gone missing stays listed, even
            // though it can find nothing — the preference keeps its value.
            if (State.TargetSelection.StartsWith("id:", StringComparison.Ordinal)
                && !choices.Contains(State.TargetSelection))
            {
                choices.Add(State.TargetSelection);
            }
            choices.Add("address");
            return choices;
        }
    }

    public string TargetName(string choice)
    {
        if (choice == "auto") return L10n.Get("Automatic");
        if (choice == "address") return L10n.Get("Enter address…");
        // Drops the "id:" prefix; an id with no discovered instance, such as a retained saved
        // choice, is named "Not found".
        var id = choice["id:".Length..];
        var found = Client?.Discovery?.Found ?? [];
        return found.FirstOrDefault(p => p.Id == id)?.Name ?? L10n.Get("Not found");
    }

    public string TargetHelp => L10n.Get(
        "Automatic uses SnapPresenter on this computer if it is running, " +
        "otherwise the SnapPresenter you paired with or the only one found on " +
        "the network. The first time you connect to another computer, approve " +
        "this computer in SnapPresenter.");

    public string TargetSelection
    {
        get => State.TargetSelection;
        set
        {
            // Picking the current value again returns early, so it neither rewrites the preference
            // nor forces a reconnect.
            if (State.TargetSelection == value) return;
            State.TargetSelection = value;
            _studio.Preferences.SetString(TargetKey, value);
            // Reconnects only while the bridge is enabled; otherwise the new target takes effect
            // when it is next enabled.
            if (State.Enabled) Client?.ReconnectNow();
            Changed?.Invoke();
        }
    }

    /// The Address choice reveals the host-and-port field.
    public bool ShowsAddress => State.TargetSelection == "address";

    public string ManualAddress
    {
        get => State.ManualAddress;
        // Trimmed before storing; typing neither reconnects nor raises Changed, which waits for
        // SubmitAddress.
        set { State.ManualAddress = value.Trim(); _studio.Preferences.SetString(AddressKey, State.ManualAddress); }
    }

    /// Return on the address field — reconnect to what was just typed.
    public void SubmitAddress()
    {
        // Reconnects to the address already stored by ManualAddress, and only while the bridge is
        // enabled.
        if (State.Enabled) Client?.ReconnectNow();
        Changed?.Invoke();
    }

    // -- Pairing ---------------------------------------------------------

    /// The instance whose key stopped verifying, while that is the case.
    public string? IdentityChangedInstanceId => State.IdentityChangedInstanceId;

    /// Forget the mismatched pairing and dial again — offering approval.
    public void RemovePairingAndRepair()
    {
        // Does nothing when no identity mismatch is recorded.
        if (State.IdentityChangedInstanceId is { } id) RemovePairing(id);
    }

    /// The SnapPresenters this computer has paired with, ordered by name.
    public IReadOnlyList<(string InstanceId, string Name)> PairedPresenters =>
        (Client?.Pairing?.Paired ?? new Dictionary<string, string>())
            .Select(kv => (InstanceId: kv.Key, Name: kv.Value))
            .OrderBy(p => p.Name, StringComparer.CurrentCulture)
            .ToList();

    public void RemovePairing(string instanceId)
    {
        // With a client the removal is handed to it; without one only the mismatch marker is
        // cleared.
        if (Client is { } c) c.RemovePairing(instanceId);
        else State.IdentityChangedInstanceId = null;
        Changed?.Invoke();
    }

    public void RefreshDiscovery()
    {
        Client?.Discovery?.Refresh();
        Changed?.Invoke();
    }

    // -- Now showing -----------------------------------------------------

    public bool HasNowPlaying => State.LastSongTitle.Length > 0;
    /// <summary>
    /// Stored indexes are zero-based, hence the +1: slide index 0 of 5 in setlist position 2 of 4
    /// reads "Slide 1 of 5 · Song 3 of 4".
    /// </summary>
    public string NowPlaying => L10n.Get("Now: %@", State.LastSongTitle);
    public string PositionLine => L10n.Get(
        "Slide %lld of %lld  ·  Song %lld of %lld",
        State.LastSlideIndex + 1, State.LastTotalSlides,
        State.LastSetlistIndex + 1, State.LastTotalInSetlist);

    // -- Scriptures ------------------------------------------------------

    /// Receive the verses SnapPresenter's slides quote.
    public bool ReceiveScripture
    {
        get => S.ScriptureCalloutIntegrationEnabled;
        // Scripture options live in AppSettings, so each setter goes through Save and notifies the
        // studio too.
        set { S.ScriptureCalloutIntegrationEnabled = value; Save(); }
    }

    public bool DisplayOnReceive
    {
        get => S.ScriptureCalloutDisplayOnReceive;
        set { S.ScriptureCalloutDisplayOnReceive = value; Save(); }
    }

    public bool AutoRemove
    {
        get => S.ScriptureCalloutAutoRemoveEnabled;
        set { S.ScriptureCalloutAutoRemoveEnabled = value; Save(); }
    }

    public double FadeSeconds
    {
        get => S.ScriptureCalloutFadeSeconds;
        // Rounds to whole seconds, then clamps to 1–60: 0.3 becomes 1 and 7.6 becomes 8.
        set { S.ScriptureCalloutFadeSeconds = Math.Clamp(Math.Round(value), FadeRange.Min, FadeRange.Max); Save(); }
    }

    public string FadeLabel => L10n.Get("%lld sec", (int)FadeSeconds);

    public bool ClearsPresenter
    {
        get => S.ScriptureAutoRemoveClearsPresenter;
        set { S.ScriptureAutoRemoveClearsPresenter = value; Save(); }
    }

    public double RecentMinutes
    {
        get => S.ScriptureRecentCalloutsMinutes;
        // Snaps to a multiple of five, then clamps to 5–120: 37 gives 7.4, rounds to 7, stores 35;
        // 12.5 gives 2.5, which Math.Round takes to 2, storing 10; 2 rounds to 0 and clamps up to
        // 5.
        set { S.ScriptureRecentCalloutsMinutes = Math.Clamp(Math.Round(value / 5) * 5, RecentMinutesRange.Min, RecentMinutesRange.Max); Save(); }
    }

    public string RecentLabel => L10n.Get("List callouts from the last %lld minutes", (int)RecentMinutes);

    // -- Automations -----------------------------------------------------

    public bool AutoScene
    {
        get => State.AutoScene;
        // Automation flags follow the same pattern as Enabled: state and preference written
        // together, then Changed.
        set { State.AutoScene = value; _studio.Preferences.SetBool(AutoSceneKey, value); Changed?.Invoke(); }
    }

    public bool AutoLowerThird
    {
        get => State.AutoLowerThird;
        set { State.AutoLowerThird = value; _studio.Preferences.SetBool(AutoLowerThirdKey, value); Changed?.Invoke(); }
    }

    public bool AutoPtz
    {
        get => State.AutoPtz;
        set { State.AutoPtz = value; _studio.Preferences.SetBool(AutoPtzKey, value); Changed?.Invoke(); }
    }

    // ---- Cues -------------------------------------------------------------

    // -- which cues to act on -------------------------------------------

    public bool CameraCues { get => S.CuesAcceptCameraCommands; set { S.CuesAcceptCameraCommands = value; Save(); } }
    /// <summary>
    /// Cue switches are AppSettings-backed like the scripture options, so each write goes through
    /// Save.
    /// </summary>
    public bool PtzCues { get => S.CuesAcceptPTZCommands; set { S.CuesAcceptPTZCommands = value; Save(); } }
    public bool SceneCues { get => S.CuesAcceptSceneCommands; set { S.CuesAcceptSceneCommands = value; Save(); } }
    public bool LyricCues { get => S.CuesAcceptLyricCommands; set { S.CuesAcceptLyricCommands = value; Save(); } }
    public bool FollowAudio { get => S.FollowSnapPresenterAudio; set { S.FollowSnapPresenterAudio = value; Save(); } }
    public bool AudioProfileCues { get => S.CuesAcceptAudioProfiles; set { S.CuesAcceptAudioProfiles = value; Save(); } }
    public bool AdvancedAudioCues { get => S.CuesAcceptAudioProcessors; set { S.CuesAcceptAudioProcessors = value; Save(); } }
    public bool PersonCuesAdjustAudio { get => S.CuesPersonTargetsAdjustAudio; set { S.CuesPersonTargetsAdjustAudio = value; Save(); } }

    /// The heading's summary: the switches that are on.
    public string InForce
    {
        get
        {
            var on = new List<string>();
            if (CameraCues) on.Add(L10n.Get("Camera Cues"));
            if (PtzCues) on.Add(L10n.Get("PTZ Cues"));
            if (SceneCues) on.Add(L10n.Get("Scene Cues"));
            if (LyricCues) on.Add(L10n.Get("Lyric Cues"));
            if (FollowAudio) on.Add(L10n.Get("Follow SnapPresenter Audio"));
            // Lists only the camera, PTZ, scene, lyric and follow-audio switches; the
            // audio-profile, processor and person-audio switches never show here.
            return L10n.Get("In force: %@", on.Count == 0 ? L10n.Get("none") : string.Join(", ", on));
        }
    }

    // -- timing ---------------------------------------------------------

    public double RecheckSeconds
    {
        get => S.CueTargetEvaluationSeconds;
        // Clamped but not rounded; the 0.1 s floor means the recheck interval cannot reach zero,
        // while the timings below may.
        set { S.CueTargetEvaluationSeconds = Math.Clamp(value, 0.1, 5); Save(); }
    }

    public double VanishSeconds
    {
        get => S.CueTargetLossGraceSeconds;
        // Each timing below clamps to its own range in seconds: 0–30 here, 0–60, 0–15, 0–30 and
        // 0–5 in turn.
        set { S.CueTargetLossGraceSeconds = Math.Clamp(value, 0, 30); Save(); }
    }

    public double ShortestShotSeconds
    {
        get => S.CueTargetMinimumShotSeconds;
        set { S.CueTargetMinimumShotSeconds = Math.Clamp(value, 0, 60); Save(); }
    }

    public double SettleSeconds
    {
        get => S.CuePTZSettleSeconds;
        set { S.CuePTZSettleSeconds = Math.Clamp(value, 0, 15); Save(); }
    }

    public double TakeWaitSeconds
    {
        get => S.CueTakeSettleWaitSeconds;
        set { S.CueTakeSettleWaitSeconds = Math.Clamp(value, 0, 30); Save(); }
    }

    public double NudgeSeconds
    {
        get => S.CuePTZNudgeSeconds;
        set { S.CuePTZNudgeSeconds = Math.Clamp(value, 0, 5); Save(); }
    }

    // -- the monitor --------------------------------------------------

    public bool PauseCues
    {
        // Pausing lives on the cue log; it is not persisted and does not go through Save.
        get => _studio.CueLog.IsPaused;
        set { _studio.CueLog.IsPaused = value; Changed?.Invoke(); }
    }

    /// Where lyrics go; off by default.
    public bool LyricsToProgram
    {
        // A running bridge's live value wins over the stored preference, which defaults to false.
        get => SnapPresenterHub.Events?.LyricsToProgram
            ?? _studio.Preferences.GetBool("snapPresenterLyricsToProgram", false);
        set
        {
            // Writes to only one place: the live bridge when present, otherwise the preference.
            if (SnapPresenterHub.Events is { } e) e.LyricsToProgram = value;
            else _studio.Preferences.SetBool("snapPresenterLyricsToProgram", value);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Empty text when the cue log reports no audio, so callers can hide the line.
    /// </summary>
    public string CueAudioSummary => _studio.CueLog.Audio is { Length: > 0 } a
        ? L10n.Get("In force: %@", a) : "";

    /// The recent rows, formatted for the window's list — the cue log keeps
    /// the Entry objects; this one turns them into text.
    public IReadOnlyList<string> CueMonitor(int count = 8) =>
        _studio.CueLog.Entries.Take(count).Select(e =>
        {
            // Any status other than the three named ones gets "!".
            var sign = e.Status switch
            {
                CueStatus.Accepted => "✓",
                CueStatus.Substituted => "≈",
                CueStatus.Refused => "✕",
                _ => "!",
            };
            // Time is shown in local time; the tag and its two-space gap appear only when the tag
            // is non-empty.
            return $"{e.At.ToLocalTime():HH:mm:ss}  {sign}  {(e.Tag.Length > 0 ? e.Tag + "  " : "")}{e.Detail}";
        }).ToList();

    public void ClearCueMonitor()
    {
        _studio.CueLog.Clear();
        Changed?.Invoke();
    }

    // -- lyric templates -------------------------------------------------

    public IReadOnlyList<string> LyricTemplateNames => LyricTemplates.Names(S);

    public void RestoreBuiltInTemplates()
    {
        // Replaces the whole stored list with the built-ins, so custom templates are lost.
        S.LyricTemplates = LyricTemplates.BuiltIn().ToList();
        Save();
    }

    public bool AddLyricTemplate(string name)
    {
        // Names are trimmed and upper-cased, so " chorus " is stored as "CHORUS"; empty or
        // already-named entries return false without saving.
        var clean = name.Trim().ToUpperInvariant();
        if (clean.Length == 0 || LyricTemplates.Named(S, clean) != null) return false;
        // Copy the current effective set (built-ins + customs) and append the
        // new custom one.
        var all = LyricTemplates.Effective(S).ToList();
        // The new template is a JSON copy of the first built-in, given a fresh upper-case GUID id
        // and the cleaned name.
        var copy = System.Text.Json.Nodes.JsonNode.Parse(LyricTemplates.BuiltIn()[0].GetRawText())!.AsObject();
        copy["id"] = Guid.NewGuid().ToString().ToUpperInvariant();
        copy["name"] = clean;
        all.Add(System.Text.Json.JsonSerializer.SerializeToElement(copy));
        // The stored list becomes the full effective set plus the new entry, not just the custom
        // additions.
        S.LyricTemplates = all;
        Save();
        return true;
    }

    public void RemoveLyricTemplate(string name)
    {
        // Names match ignoring case, so removing "chorus" also drops "CHORUS".
        S.LyricTemplates = LyricTemplates.Effective(S)
            .Where(t => !string.Equals(LyricTemplates.Name(t), name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        Save();
    }

    // -- role assignments ----------------------------------------------

    /// Roles named in the field that have no member yet.
    readonly List<string> _addedRoles = new();

    /// The suggested role names.
    public static readonly IReadOnlyList<string> SuggestedRoles =
        ["WIDE", "CENTER", "LEFT", "RIGHT", "PASTOR", "LEADER", "CHOIR",
         "SOLOIST", "PRAISETEAM", "BAND", "KEYBOARD", "DRUMS", "GUITAR",
         "BASS", "AUDIENCE", "ALTAR", "PODIUM", "BAPTISTRY", "ANNOUNCEMENTS"];

    /// Suggestions, then whatever is actually in use.
    public IReadOnlyList<string> RoleNames
    {
        get
        {
            // Custom keys from settings come after the suggestions, sorted, with suggested names
            // never repeated.
            var custom = S.CameraRoleMembers.Keys.Where(k => !SuggestedRoles.Contains(k)).Order().ToList();
            var all = SuggestedRoles.Concat(custom).ToList();
            // Named in the field but unused — it survives until you leave it.
            all.AddRange(_addedRoles.Where(r => !SuggestedRoles.Contains(r) && !custom.Contains(r)));
            return all;
        }
    }

    /// Cameras that have been placed — an unplaced camera can't be in a role.
    public IReadOnlyList<CameraEntry> RoleCameras =>
        _studio.Cameras.Where(c => c.Group.IsAssigned() && !c.IsGraphicContent).ToList();

    public string CameraName(Guid id) => S.CameraDisplayName(id);

    /// <summary>
    /// The role is upper-cased before lookup; an unknown role gives an empty list.
    /// </summary>
    public IReadOnlyList<Guid> RoleMembers(string role) =>
        S.CameraRoleMembers.GetValueOrDefault(role.ToUpperInvariant()) ?? [];

    /// What the role is worth — the first member, and how many more.
    public string RoleSummary(string role)
    {
        var members = RoleMembers(role);
        // Three members read as the first camera's name plus "+ 2 more".
        return members.Count switch
        {
            0 => L10n.Get("Not set"),
            1 => CameraName(members[0]),
            _ => L10n.Get("%@ + %lld more", CameraName(members[0]), members.Count - 1),
        };
    }

    public void SetRoleMember(string role, Guid camera, bool on)
    {
        // Removing the camera first keeps it from being listed twice; turning it on again moves it
        // to the end.
        var members = RoleMembers(role).Where(id => id != camera).ToList();
        if (on) members.Add(camera);
        SetRole(role, members);
    }

    public void ClearRole(string role) => SetRole(role, []);

    void SetRole(string role, List<Guid> members)
    {
        var key = role.ToUpperInvariant();
        // An empty member list deletes the key, so settings keep no empty roles; the name still
        // shows if suggested or added in the field.
        if (members.Count == 0) S.CameraRoleMembers.Remove(key);
        else S.CameraRoleMembers[key] = members;
        Save();
    }

    /// A new role name, normalised exactly like an existing one.
    public bool AddRole(string name)
    {
        // Trims, upper-cases and strips whitespace, colons and braces, so " Lead Vocal: " becomes
        // "LEADVOCAL".
        var clean = new string((name.Trim().ToUpperInvariant())
            .Where(ch => !char.IsWhiteSpace(ch) && ch != ':' && ch != '{' && ch != '}')
            .ToArray());
        // Checked against RoleNames, which covers suggestions, stored roles and names already
        // added.
        if (clean.Length == 0 || RoleNames.Contains(clean)) return false;
        // Not saved here; the role reaches settings only once SetRoleMember gives it a member.
        _addedRoles.Add(clean);
        Changed?.Invoke();
        return true;
    }

    public Guid? PtzSource => State.PtzSourceId;

    public void SetPtzSource(Guid? id)
    {
        State.PtzSourceId = id;
        // A null id clears the PtzSourceId preference by storing null.
        _studio.Preferences.SetString(PtzSourceKey, id is { } g ? g.ToString() : null);
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike RoleCameras, this includes cameras not yet placed in a group.
    /// </summary>
    public IReadOnlyList<CameraEntry> Cameras => _studio.Cameras.Where(c => !c.IsGraphicContent).ToList();
}
