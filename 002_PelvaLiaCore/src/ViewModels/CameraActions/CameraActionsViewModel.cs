/*
 * Backs the Camera Actions panel for one picked camera at a time. The view model reads state from
 * the PTZ controller and the studio's settings and movement library. It exposes camera pills,
 * drive-mode choices, pinned rows and per-pack sections, and turns clicks into run, arm, fire,
 * stop or disarm calls on the controller. Mutating methods end in Raise, which signals that every
 * property changed and fires Changed. Outcomes come back as MovementResult values, and a refusal
 * is kept in Banner until it is dismissed or another camera is picked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Ptz;

namespace PelvaLia.Core.ViewModels.CameraActions;

/// <summary>One pack's group of action cards, with its title, subtitle, glyph and a summary
/// of how many of its actions this camera can run.</summary>
public sealed record ActionPackSection(
    MovementPack Pack, string Title, string Subtitle, string Glyph, string Summary,
    IReadOnlyList<ActionRow> Rows);

/// <summary>Camera actions — the body of the panel's "Camera Actions" window: cards that drive
/// the selected camera's pan/tilt/zoom head along a movement. Unless the caller supplies its
/// own list, the cameras shown are those with PTZ controls.</summary>
public sealed partial class CameraActionsViewModel : ObservableObject
{
    /// <summary>
    /// Ids that are pulled to the front of their pack's section, in this order, ahead of the pack's
    /// other movements.
    /// </summary>
    private static readonly string[] LeadingIds = { "slow_pull", "slow_push", "podium_return", "breathing_push" };

    private readonly Studio _studio;
    private readonly PtzController _ptz;
    /// <summary>
    /// Re-invoked on every Pills read, so the pill list always reflects the controller's current
    /// states rather than a snapshot taken at construction.
    /// </summary>
    private readonly Func<IEnumerable<Guid>> _cameras;
    private readonly Func<Guid, string> _label;
    [ObservableProperty] private Guid _sourceId;
    [ObservableProperty] private string? _banner;

    public CameraActionsViewModel(
        Studio studio, PtzController ptz, Guid sourceId,
        Func<IEnumerable<Guid>>? cameras = null, Func<Guid, string>? label = null)
    {
        _studio = studio;
        _ptz = ptz;
        _sourceId = sourceId;
        // By default, offers every camera the controller has a state for, keeping only those that
        // report PTZ controls.
        _cameras = cameras ?? (() => ptz.States().Select(s => s.SourceId).Where(ptz.HasPtzControls));
        _label = label ?? (id => studio.Settings.CameraDisplayName(id));
        // Movement library edits are forwarded to Changed without a property notification, so the
        // panel only sees them through that event.
        studio.Movements.Changed += () => Changed?.Invoke();
    }

    /// <summary>Raised on every change that needs the panel to repaint, including those that
    /// come without a property change, so the panel cannot rely on observable notifications
    /// alone.</summary>
    public event Action? Changed;

    /// <summary>A locked action was asked for: the panel shows that module's unlock panel.</summary>
    public event Action<PtzFeatureModule>? ModuleUnlockRequested;

    /// <summary>Overrides a movement's length in the rows. Null reads the movement's own
    /// length.</summary>
    public Func<CameraMovement, double?>? DurationOverride { get; set; }

    public static string Title => PtzText.Get("Camera Actions");
    public string CameraReference => _label(SourceId);
    public bool IsPtz => _ptz.HasPtzControls(SourceId);

    // ==== Camera pills ====

    public IReadOnlyList<ActionCameraPill> Pills => _cameras()
        .Select(id =>
        {
            // A pill counts as busy while either a movement is running or any other motion is
            // active on that camera.
            var moving = _ptz.IsRunningMovement(id) || _ptz.IsMotionActive(id);
            var name = _label(id);
            return new ActionCameraPill(
                Id: id, Label: name, IsPicked: id == SourceId, IsBusy: moving,
                Tooltip: id == SourceId
                    ? PtzText.Get("Actions below run on this camera")
                    : PtzText.Get("Run actions on %@", name));
        })
        .ToList();

    public void Pick(Guid id)
    {
        SourceId = id;
        // The refusal banner belongs to the previously picked camera, so it is cleared on
        // switching.
        Banner = null;
        Raise();
    }

    // ==== Empty state ====

    public static string NoActionsTitle => PtzText.Get("No Camera Actions");
    public static string NoActionsSubtitle => PtzText.Get("This camera has nothing to move");
    public string NoActionsBody => PtzText.Get("%@ does not report PTZ control.", CameraReference);
    public static string NoActionsNote => PtzText.Get(
        "Camera actions move a pan-tilt-zoom head. A fixed camera has nothing to move.");

    // ==== Drive — how push and pull actions are run on this camera ====

    /// <summary>The digital-action switch is shown only for a PTZ-capable camera.</summary>
    public bool ShowsDriveSwitch => _ptz.IsPtzCapable(SourceId);

    /// <summary>True when this camera's picture can be cropped for a digital push or pull.</summary>
    public bool CanCrop => _ptz.VirtualPtz.CanCropHead(SourceId);

    /// <summary>
    /// The settings dictionary stores its own enum type and is cast across here; a camera with no
    /// entry reads as Auto.
    /// </summary>
    public DigitalActionMode DriveMode =>
        _studio.Settings.DigitalActionModes.TryGetValue(SourceId, out var mode)
            ? (DigitalActionMode)mode
            : DigitalActionMode.Auto;

    public static IReadOnlyList<DigitalActionMode> DriveModes => Enum.GetValues<DigitalActionMode>();

    public void SetDriveMode(DigitalActionMode mode)
    {
        // Auto is stored as the key's absence, so the dictionary only ever holds cameras set to
        // Motor or Digital.
        if (mode == DigitalActionMode.Auto)
        {
            _studio.Settings.DigitalActionModes.Remove(SourceId);
        }
        else
        {
            _studio.Settings.DigitalActionModes[SourceId] = (Settings.DigitalActionMode)mode;
        }
        // The settings are reported changed before the repaint, so the stored choice is in place
        // when the panel rereads DriveMode.
        _studio.SettingsChanged();
        Raise();
    }

    public string DriveTooltip => CanCrop
        ? PtzText.Get("Push and pull: %@", DriveHint(DriveMode))
        : PtzText.Get(
            "Digital push and pull need this camera's picture at 1080p or more, with Auto-Frame off.");

    public static string DriveHint(DigitalActionMode m) => m switch
    {
        DigitalActionMode.Motor => PtzText.Get(
            "Push and pull actions on this camera drive its zoom motor."),
        DigitalActionMode.Digital => PtzText.Get(
            "Push and pull actions on this camera move a crop of its picture instead of the motor: silent, exact, at any speed."),
        _ => PtzText.Get(
            "Push and pull actions run digitally when the motor cannot do them cleanly (slower than it can move, or not yet calibrated) or when they must be quiet, and on the motor otherwise."),
    };

    // ==== Run control ====

    public bool IsRunning => _ptz.IsRunningMovement(SourceId);
    public ArmedMovement? Armed => _ptz.ArmedMovementOn(SourceId);

    public string? ArmedName
    {
        get
        {
            var armed = Armed;
            // Null either when nothing is armed or when the armed movement's id no longer resolves
            // in the movement library.
            return armed is null ? null : _studio.Movements.Get(armed.MovementId)?.Name;
        }
    }

    public string? ArmedText
    {
        get
        {
            var armed = Armed;
            if (armed is null || ArmedName is not { } name)
            {
                return null;
            }
            // Armed timing gets the cut-to-camera wording; any other armed timing gets the cue
            // wording.
            return armed.Timing != MovementTiming.Armed
                ? PtzText.Get("%@ — waiting for your cue", name)
                : PtzText.Get("%@ — runs when you cut to this camera", name);
        }
    }

    /// <summary>
    /// The Fire button appears only for an on-cue arming; other timings run on their own trigger.
    /// </summary>
    public bool ShowsFire => Armed?.Timing == MovementTiming.OnCue;

    // Labels
    public static string RunningLabel => PtzText.Get("Running");
    public static string StopLabel => PtzText.Get("Stop");
    public static string FireLabel => PtzText.Get("Fire");
    public static string DisarmLabel => PtzText.Get("Disarm");
    public static string DismissLabel => PtzText.Get("Dismiss");

    public void StopRunning()
    {
        _ptz.Stop(SourceId);
        Raise();
    }

    public async Task FireAsync()
    {
        // After ConfigureAwait(false), Note and Raise may run on a thread-pool thread rather than
        // the caller's context.
        Note(await _ptz.FireArmedMovementAsync(SourceId).ConfigureAwait(false));
        Raise();
    }

    public void Disarm()
    {
        _ptz.DisarmMovement(SourceId);
        Raise();
    }

    public void DismissBanner()
    {
        Banner = null;
        Raise();
    }

    // ==== Pinned ====

    public IReadOnlyList<string> PinnedIds => _studio.Settings.PinnedCameraMovementIds;

    public bool IsPinned(string id) => PinnedIds.Contains(id);

    public void SetPinned(string id, bool pinned)
    {
        var list = _studio.Settings.PinnedCameraMovementIds;
        // The Contains check keeps the pinned list free of duplicates when the same id is pinned
        // twice.
        if (pinned && !list.Contains(id))
        {
            list.Add(id);
        }
        if (!pinned)
        {
            list.Remove(id);
        }
        // Settings are reported changed even when the call altered nothing, for example when
        // unpinning an id that was not pinned.
        _studio.SettingsChanged();
        Raise();
    }

    // ==== Rows ====

    public double SettleSeconds => _ptz.PresetSettleSeconds(SourceId);

    /// <summary>A pack's right to run, read from the studio's unlocked modules.</summary>
    private sealed class StudioGate : IPtzModuleGate
    {
        private readonly Studio _s;
        public StudioGate(Studio s) => _s = s;
        /// <summary>
        /// Maps each module to the studio's unlock key; any module other than the two named falls
        /// back to the creator-effects key.
        /// </summary>
        public bool IsUnlocked(PtzFeatureModule module) => _s.ModuleUnlocked(module switch
        {
            PtzFeatureModule.CinematicMotion => "cinematicMotion",
            PtzFeatureModule.Ministry => "ministry",
            _ => "creatorEffects",
        });
    }

    private ActionRow RowFor(CameraMovement m)
    {
        var (availability, reason) = _ptz.Availability(m.Requirements, SourceId);
        // The override wins only when it is set and returns a value; otherwise the movement's own
        // length is computed with this camera's preset settle time.
        var duration = DurationOverride?.Invoke(m) ?? CameraMovement.Duration(m, SettleSeconds);
        return new ActionRow(
            Movement: m,
            Verdict: availability,
            Reason: reason,
            LockedReason: Core.Ptz.CameraMovement.PackLockReason(m, new StudioGate(_studio)),
            DurationSeconds: duration,
            IsPinned: IsPinned(m.Id),
            CanRunDigitally: _ptz.CanRunDigitally(m, SourceId));
    }

    /// <summary>
    /// Rebuilt on each read; pinned ids that no longer resolve to a movement are dropped silently,
    /// and the pinned order is kept.
    /// </summary>
    public IReadOnlyList<ActionRow> Pinned => PinnedIds
        .Select(id => _studio.Movements.Get(id))
        .OfType<CameraMovement>()
        .Select(RowFor)
        .ToList();

    public string PinnedSummary => Pinned.Count == 1
        ? PtzText.Get("1 pinned action")
        : PtzText.Get("%lld pinned actions", Pinned.Count);

    public static string PinnedSubtitle =>
        PtzText.Get("One click runs it; right-click to unpin or adjust");

    // ==== Sections ====

    /// <summary>Every pack's movements, leading movements first. Nothing is filtered out — an
    /// unavailable row is shown with its reason.</summary>
    public IReadOnlyList<ActionPackSection> Sections
    {
        get
        {
            // Packs are visited in enum order and a pack with no resolved movements gets no
            // section, so the list can be shorter than the enum.
            var resolved = _studio.Movements.Resolved();
            var sections = new List<ActionPackSection>();
            foreach (var pack in Enum.GetValues<MovementPack>())
            {
                var movements = resolved.Where(m => m.Pack == pack).ToList();
                if (movements.Count == 0)
                {
                    continue;
                }
                // Leading movements follow LeadingIds order, not library order. For a pack holding
                // a, slow_push and slow_pull, the rows become slow_pull, slow_push, a.
                var leading = LeadingIds.Select(id => movements.FirstOrDefault(m => m.Id == id)).OfType<CameraMovement>();
                var rows = leading.Concat(movements.Where(m => !LeadingIds.Contains(m.Id))).Select(RowFor).ToList();
                // A row that is unavailable but can still run digitally is not counted as blocked.
                // With 3 rows and 1 blocked, the summary reads "3 actions · 1 not on this camera".
                var blocked = rows.Count(r => r.IsUnavailable && !r.OffersDigitalOnly);
                var summary = rows.Count == 1 ? PtzText.Get("1 action") : PtzText.Get("%lld actions", rows.Count);
                if (blocked > 0)
                {
                    summary += " · " + PtzText.Get("%lld not on this camera", blocked);
                }
                sections.Add(new ActionPackSection(
                    pack, PackTitle(pack), PackSubtitle(pack), PackGlyph(pack), summary, rows));
            }
            return sections;
        }
    }

    public static string PackTitle(MovementPack p) => p switch
    {
        MovementPack.Base => PtzText.Get("Included"),
        MovementPack.Church => PtzText.Get("Ministry"),
        MovementPack.Creators => PtzText.Get("Creators"),
        _ => PtzText.Get("Movie"),
    };

    public static string PackSubtitle(MovementPack p) => p switch
    {
        MovementPack.Base => PtzText.Get("Moves every PTZ camera can make"),
        MovementPack.Church => PtzText.Get("From the Ministry Pack"),
        MovementPack.Creators => PtzText.Get("From the Creators Pack"),
        _ => PtzText.Get("From the Movie Pack"),
    };

    public static string PackGlyph(MovementPack p) => p switch
    {
        MovementPack.Base => "\uE7C9",
        MovementPack.Church => "\uE80F", // home
        MovementPack.Creators => "\uE734", // star
        _ => "\uE714", // camera
    };

    /// <summary>A card's monogram — its first three words' initials.</summary>
    public static string Abbreviation(string name)
    {
        // Spaces, hyphens and slashes all split words, and empty pieces are dropped. "slow
        // push-in" gives SPI, and an empty or separator-only name gives an empty string.
        var words = name.Split(new[] { ' ', '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
        return new string(words.Take(3).Select(w => char.ToUpperInvariant(w[0])).ToArray());
    }

    public static string TimingTooltip(MovementTiming t, bool croppable) =>
        PtzText.Get(MovementEnumInfo.Hint(t)) + (croppable ? "\n"
            + PtzText.Get("⌥-click: run it digitally this once, on a crop of the picture.") : "");
    public static string TimingLabel(MovementTiming t) => PtzText.Get(MovementEnumInfo.ShortName(t));

    /// <summary>The quick-run label and its tooltip.</summary>
    public static string DigitalPillLabel => PtzText.Get("Run digitally");

    public static string DigitalPillTooltip => PtzText.Get(
        "Runs now on a crop of the picture instead of the motor: silent and exact at any speed.");

    // ==== Outcomes — never a silent click ====

    private void Note(MovementResult r)
    {
        // Only refusals touch the banner; a success leaves any earlier refusal message in place
        // until it is dismissed.
        if (r.IsRefused)
        {
            Banner = r.Reason;
        }
    }

    public async Task<MovementResult> RunAsync(ActionRow row, MovementTiming timing, bool digital = false)
    {
        // A locked row never reaches the controller. The unlock panel is requested when a locking
        // module is known, and the refusal is returned without setting Banner.
        if (row.IsLocked)
        {
            if (CameraMovement.LockingModule(row.Movement) is { } module)
            {
                ModuleUnlockRequested?.Invoke(module);
            }
            return MovementResult.Refused(row.LockedReason);
        }
        // Now runs immediately, with the digital flag applying to this run only; every other
        // timing arms the movement on this camera instead.
        var result = timing == MovementTiming.Now
            ? await _ptz.RunMovementAsync(row.Movement, SourceId, oneShotDigital: digital).ConfigureAwait(false)
            : await _ptz.ArmMovementAsync(
                row.Movement, SourceId, timing, digital: digital).ConfigureAwait(false);
        Note(result);
        Raise();
        return result;
    }

    /// <summary>Whether the row can run its push or pull on a crop of the picture; the
    /// counterpart <see cref="RunDigitallyAsync"/> runs it that way now.</summary>
    public bool CanRunDigitally(ActionRow row) => row.CanRunDigitally;

    public Task<MovementResult> RunDigitallyAsync(ActionRow row) =>
        RunAsync(row, MovementTiming.Now, digital: true);

    /// <summary>
    /// Each call builds a new editor bound to the currently picked camera.
    /// </summary>
    public MovementEditorViewModel Editor(CameraMovement movement) =>
        new(_studio, movement, SourceId, _ptz);

    /// <summary>What a schedule row runs: this movement on this camera.</summary>
    public string SchedulePayload(string movementId) => $"{movementId}@{SourceId.ToString().ToUpperInvariant()}";

    public void Refresh() => Raise();

    private void Raise()
    {
        // An empty property name tells bindings that every property may have changed, so computed
        // properties such as Sections and Pills are all reread.
        OnPropertyChanged(string.Empty);
        Changed?.Invoke();
    }
}
