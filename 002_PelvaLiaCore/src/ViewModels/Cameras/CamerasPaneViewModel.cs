using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>
/// The Cameras pane: Missing Cameras, Available, Ready to Use and the selected
/// camera's details.
///
/// <para>Port of CamerasPaneViewModel.swift.</para>
/// </summary>
public sealed partial class CamerasPaneViewModel : ObservableObject, IDisposable
{
    private readonly Studio _studio;
    private readonly ICameraLiveState _live;
    private readonly ICameraCommands? _commands;

    /// <summary>
    /// How the pane captures the settings-only fields of a stale camera at the moment
    /// the user says "keep it". See <see cref="StaleCameras"/>.
    /// </summary>
    public Func<StaleCameraSnapshot> StaleSnapshot { get; set; } = () => new StaleCameraSnapshot();

    /// <summary>Cameras streaming right now.</summary>
    public ObservableCollection<FeedRowViewModel> LiveFeeds { get; } = new();

    /// <summary>Known but not streaming right now.</summary>
    public ObservableCollection<FeedRowViewModel> Available { get; } = new();

    /// <summary>Remembered from an earlier session, now absent. Surfaced in this pane.</summary>
    public ObservableCollection<MissingCameraRowViewModel> Missing { get; } = new();

    // MARK: ------------------------------------------------------------------ construction

    public CamerasPaneViewModel(Studio studio, ICameraLiveState? live = null,
        ICameraCommands? commands = null)
    {
        _studio = studio;
        _live = live ?? NullCameraLiveState.Instance;
        _commands = commands;
        _live.Changed += OnChanged;
        // Refresh runs after subscribing, so the lists are filled before the first change arrives.
        // Dispose removes the handler.
        Refresh();
    }

    public bool HasActiveScene => _studio.ActiveSceneId is not null;
    public string LiveFeedsSummary
    {
        get
        {
            // Zero takes the plural form, for example "0 live feeds".
            var bits = LiveFeeds.Count == 1 ? L10n.Get("1 live feed") : L10n.Get("%lld live feeds", LiveFeeds.Count);
            if (Missing.Count > 0) return L10n.Get("%@ · %lld missing", bits, Missing.Count);
            return bits;
        }
    }
    /// <summary>
    /// Sources.Count includes graphic-content sources, which the lists leave out, so this can say
    /// "not live yet" while both lists are empty.
    /// </summary>
    public string LiveFeedsEmptyText => _live.Sources.Count > 0 ? L10n.Get("No feeds are live yet.") : L10n.Get("No cameras available");
    public string AddCamerasSummary
    {
        get
        {
            // While enrollment is open, the available count is not shown.
            if (_studio.Settings.OpenCameraEnrollment) return L10n.Get("Enrollment open");
            var discovered = Available.Count switch
            {
                1 => L10n.Get("1 source available · %@", L10n.Get("Enrollment closed")),
                0 => L10n.Get("Enrollment closed"),
                _ => L10n.Get("%lld sources available · %@", Available.Count, L10n.Get("Enrollment closed")),
            };
            return discovered;
        }
    }
    public string MissingTitle => Missing.Count switch
    {
        1 => L10n.Get("1 Missing Camera"),
        _ => L10n.Get("%lld Missing Cameras", Missing.Count),
    };
    public string MissingSubtitle => MissingExpanded
        ? L10n.Get("Keep or remove each camera")
        : L10n.Get("Show them — keep or remove");
    public bool HasMissing => Missing.Count > 0;

    /// <summary>
    /// Whether a brand-new camera joins the Pool automatically.
    /// </summary>
    public bool OpenCameraEnrollment
    {
        get => _studio.Settings.OpenCameraEnrollment;
        set
        {
            _studio.Settings.OpenCameraEnrollment = value;
            _studio.SettingsChanged();
            OnPropertyChanged();
            // AddCamerasSummary reads this setting, so it has to be re-raised along with it.
            OnPropertyChanged(nameof(AddCamerasSummary));
        }
    }

    private void OnChanged()
    {
        // H4: a frame arriving repaints this off the main thread; hop back before touching
        // UI-bound state.
        _studio.Dispatcher.Post(Refresh);
    }

    public void Refresh()
    {
        var settings = _studio.Settings;

        // H11: assemble off to the side and publish with as few notifications as possible.
        var feeds = new List<FeedRowViewModel>();
        var others = new List<FeedRowViewModel>();

        // Graphic-content sources are skipped here, so they appear in neither LiveFeeds nor
        // Available.
        foreach (var c in _live.Sources.Where(c => !c.IsGraphicContent))
        {
            var group = settings.GroupFor(c.Id);
            var saved = settings.CameraDisplayName(c.Id);
            var row = new FeedRowViewModel(
                Id: c.Id,
                // Show the Camera Name, not the source's advertised name — the two can
                // differ, and the pane is where the user sets the former.
                Title: !string.IsNullOrEmpty(saved) && group.IsAssigned() ? saved! : c.SourceName,
                Subtitle: Subtitle(c),
                Group: group,
                Number: settings.SourceCameraNumbers.GetValueOrDefault(c.Id),
                IsCapturing: c.IsConnected);

            // Not streaming right now → it belongs under Available instead.
            if (c.IsConnected && c.HasFrame) feeds.Add(row);
            else if (c.Type is CameraSourceType.Companion or CameraSourceType.Local or CameraSourceType.Ndi)
                others.Add(row);
        }

        Sync(LiveFeeds, feeds);
        Sync(Available, others);

        // Missing is computed after LiveFeeds and Available have been synced, and it only reads
        // the snapshot and _keptThisSession.
        var missing = StaleCameras.Compute(Snapshot()).Select(m => new MissingCameraRowViewModel(
            Id: m.Id,
            Title: m.Name,
            Subtitle: SavedNameIfDifferent(m),
            Detail: m.Reason,
            Kind: m.Kind)).ToList();
        Sync(Missing, missing);

        OnPropertyChanged(nameof(LiveFeedsSummary));
        OnPropertyChanged(nameof(LiveFeedsEmptyText));
        OnPropertyChanged(nameof(AddCamerasSummary));
        OnPropertyChanged(nameof(MissingTitle));
        OnPropertyChanged(nameof(HasMissing));
        OnPropertyChanged(nameof(HasActiveScene));
    }

    /// <summary>
    /// Make <paramref name="target"/> match <paramref name="rows"/> without replacing the
    /// collection wholesale: update rows that differ by position, append rows beyond the
    /// end and strip the surplus off the tail.
    /// </summary>
    /// <returns>Whether anything changed.</returns>
    public static bool Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> rows)
    {
        // Rows are compared by position with EqualityComparer<T>.Default, so a row inserted near
        // the top replaces every row after it instead of shifting them. For example, target
        // [A,B,C] and rows [A,X] replace B with X, then C is removed, and the method returns true.
        var changed = false;

        // Update the leading rows by position; a row that differs is replaced outright.
        for (var index = 0; index < rows.Count; index++)
        {
            if (index < target.Count)
            {
                if (EqualityComparer<T>.Default.Equals(target[index], rows[index])) continue;
                target[index] = rows[index];
            }
            else
            {
                target.Add(rows[index]);
            }
            changed = true;
        }

        // Strip any surplus off the end.
        while (target.Count > rows.Count)
        {
            target.RemoveAt(target.Count - 1);
            changed = true;
        }
        return changed;
    }

    // MARK: ------------------------------------------------------------------ ghosts

    private StaleCameraSnapshot Snapshot()
    {
        var snapshot = StaleSnapshot();
        // Keeping one is only for this session.
        snapshot.KeptThisSession = new HashSet<Guid>(_keptThisSession);
        return snapshot;
    }

    private string? SavedNameIfDifferent(StaleCameraSource m)
    {
        if (!_studio.Settings.SavedSourceNames.TryGetValue(m.Id, out var saved)) return null;
        // Returns null when no name is saved or the saved name already matches, so only a
        // differing name is shown.
        return saved != m.Name ? saved : null;
    }

    private static string Subtitle(CameraSourceInfo c) => c.Type switch
    {
        CameraSourceType.Companion => L10n.Get("Phone (Wireless)"),
        CameraSourceType.Local when c.SourceName.Contains("iphone", StringComparison.OrdinalIgnoreCase) ||
            c.SourceName.Contains("ipad", StringComparison.OrdinalIgnoreCase) => L10n.Get("iOS Connected Camera Device"),
        CameraSourceType.Local => L10n.Get("Webcam"),
        CameraSourceType.ScreenCapture => L10n.Get("Display"),
        _ => "NDI",
    };

    /// <summary>Sources this session decided to keep. Cleared on relaunch.</summary>
    private readonly HashSet<Guid> _keptThisSession = new();

    /// <summary>Keep one for this session.</summary>
    public void Keep(Guid id)
    {
        // Adding an id that is already kept changes nothing, but the pane still refreshes.
        _keptThisSession.Add(id);
        Refresh();
    }

    /// <summary>Keep every stale camera for this session.</summary>
    public void KeepAll()
    {
        // Refresh runs only after the loop, so Missing is not re-synced while it is being
        // enumerated.
        foreach (var m in Missing) _keptThisSession.Add(m.Id);
        Refresh();
    }

    /// <summary>Remove just this one for good.</summary>
    public void Remove(Guid id)
    {
        var row = Missing.FirstOrDefault(m => m.Id == id);
        // An id that is not in Missing is ignored, and no refresh happens.
        if (row is null) return;
        Forget(row);
        Refresh();
    }

    /// <summary>Remove every stale camera for good.</summary>
    public void RemoveAll()
    {
        // A copy is enumerated so the loop does not rely on Missing staying unchanged while Forget
        // runs.
        foreach (var row in Missing.ToList()) Forget(row);
        // The disclosure is collapsed because the list it shows has just been emptied.
        MissingExpanded = false;
        Refresh();
    }

    /// <summary>
    /// A Phone row goes through the camera commands and then also through ForgetCamera. A Pool row
    /// returns early, so ForgetCamera is never called for it. When there are no commands, a phone
    /// is still forgotten.
    /// </summary>
    private void Forget(MissingCameraRowViewModel row)
    {
        // A remembered phone is also removed through the camera commands.
        if (row.Kind == StaleSourceKind.Phone) _commands?.RemoveCamera(row.Id, false);

        // A Pool camera is marked as removed and taken out of every scene.
        if (row.Kind == StaleSourceKind.Pool)
        {
            _studio.Settings.PoolRemovedCameraIds.Add(row.Id);
            foreach (var scene in _studio.Scenes) scene.RemoveSourceFromAutoScene(row.Id);
            _studio.Changed();
            return;
        }

        _studio.ForgetCamera(row.Id);
    }

    /// <summary>Confirm wording with a live count.</summary>
    public string RemoveStaleTitle => Missing.Count == 1 ? L10n.Get("Remove 1 stale camera?") : L10n.Get("Remove %lld stale cameras?", Missing.Count);
    public string RemoveStaleMessage =>
        L10n.Get("These are listed but not sending a picture:") +
        "\n\n" + string.Join("\n", Missing.Select(m => "• " + m.Title)) +
        "\n\n" + L10n.Get("Each is forgotten: its saved name, group and number. A source that is still being advertised stays hidden until restored from Cameras ▸ Unassigned & Missing.");
    public bool CanRemoveStale => Missing.Count > 0;

    public static string ResetStaleNamesTitle => L10n.Get("Reset stale camera names?");
    public static string ResetStaleNamesMessage => L10n.Get("Drops the saved group/number for any camera not currently connected, and stops it auto-resuming. Offline cameras will be re-assigned the next free slot when they reconnect. This cannot be undone.");
    public static string ResetMemoryTitle => L10n.Get("Reset all camera memory?");
    public static string ResetMemoryMessage => L10n.Get("Clears every saved camera group, number, custom name, and Graphic Content flag — for all cameras, connected or not. Other settings are untouched. Cameras will start fresh as Unassigned. This cannot be undone.");

    /// <summary>Actions for the drop-down menu on the Ready to Use section.</summary>
    public int ResetStaleNames()
    {
        var settings = _studio.Settings;
        // Here "connected" means IsConnected alone; a connected source without a frame still keeps
        // its saved group.
        var connected = _live.Sources.Where(c => c.IsConnected).Select(c => c.Id).ToHashSet();
        var cleared = 0;

        // The keys are copied with ToList because removing from a dictionary while enumerating its
        // keys would throw. Only cameras with a saved group are counted. For example, three saved
        // groups with one connected camera return 2.
        foreach (var id in settings.SourceGroups.Keys.Where(k => !connected.Contains(k)).ToList())
        {
            settings.SourceGroups.Remove(id);
            settings.SourceCameraNumbers.Remove(id);
            settings.ActiveNDISources.Remove(id);
            settings.ActiveLocalCameraIds.Remove(id);
            cleared++;
        }

        // The settings are edited first, then the cameras are rebuilt, then observers are
        // notified, and finally the pane re-reads everything.
        _studio.RebuildCameras();
        _studio.Changed();
        Refresh();
        return cleared;
    }

    public void ResetCameraMemory()
    {
        var settings = _studio.Settings;
        settings.SourceGroups.Clear();
        settings.SourceCameraNumbers.Clear();
        settings.SourceCustomNames.Clear();
        settings.SourceIsGraphicContent.Clear();

        _studio.RebuildCameras();
        _studio.Changed();
        Refresh();
    }

    // MARK: ------------------------------------------------------------------ detail

    /// <summary>The selected camera's details. Assigning this is the navigation.</summary>
    [ObservableProperty]
    private CameraDetailViewModel? _detail;

    /// <summary>Expand or collapse the Missing Cameras disclosure.</summary>
    [ObservableProperty]
    private bool _missingExpanded;

    partial void OnMissingExpandedChanged(bool value)
    {
        // The subtitle depends on the expanded state.
        OnPropertyChanged(nameof(MissingSubtitle));
    }

    /// <summary>
    /// Each open builds a new detail view model for the given id.
    /// </summary>
    public void OpenCamera(Guid id) => Detail = new CameraDetailViewModel(_studio, _live, _commands, id);
    public void CloseDetail() => Detail = null;

    public void Dispose() => _live.Changed -= OnChanged;
}

/// <summary>
/// Everything the menu needs to know about a speed-dial card.
/// </summary>
public sealed record SpeedDialContext(
    bool IsNdi,
    bool HasPtzOrVirtualPtz,
    int PositionedZones,
    bool HasFrame,
    bool IsGraphicContent,
    bool IsBoardReaderCamera,
    bool IsCompanion,
    bool HasReceiver);
