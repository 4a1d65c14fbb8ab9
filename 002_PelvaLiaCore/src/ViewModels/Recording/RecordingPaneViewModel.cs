/*
 * Drives the Recording card from the Studio's current RecordingService. The service's StateChanged
 * and ReadoutTick events are both relayed as Changed, and listeners then re-read the computed
 * properties. Those properties format the state, duration, folder, ISO feed rows, badge and slate
 * readout. Commands hand off to Studio. Attach runs at construction and again on every Start, so a
 * service that appears later is still picked up; Dispose unhooks it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Recording;

/// <summary>Headless port of Mac RecordingPaneViewModel: drives the control pane's
/// Recording card from Studio.Recording state (session ownership lives in RecordingService).</summary>
public sealed class RecordingPaneViewModel : IDisposable
{
    /// <summary>
    /// Subfolder that ChooseFolder always appends to the folder the user picked.
    /// </summary>
    public const string FolderName_ = "Snap Recordings";

    private readonly Studio _studio;
    private readonly Func<ControlLevel> _level;
    private readonly Func<string, bool> _unlocked;

    public RecordingPaneViewModel(Studio studio, Func<ControlLevel>? level = null,
        Func<string, bool>? moduleUnlocked = null)
    {
        _studio = studio;
        // Without an injected check, module unlock state is asked of the Studio on every read.
        _unlocked = moduleUnlocked ?? (id => studio.ModuleUnlocked(id));
        // With no level supplier the pane behaves as Full, so folder controls, ISO rows and the
        // slate gate all pass the level test.
        _level = level ?? (() => ControlLevel.Full);
        Attach();
    }

    // --- Change pump ---

    private RecordingService? _watched;
    public event Action? Changed;
    public string? LastError { get; private set; }

    private void Attach()
    {
        // Does nothing when there is no service yet or the same instance is already hooked, so
        // repeated calls never subscribe twice.
        if (_studio.Recording is null || ReferenceEquals(_studio.Recording, _watched))
            return;
        // Unhooks any previously watched service before switching, so a replaced service stops
        // raising Changed here.
        Detach();
        _watched = _studio.Recording;
        _watched.StateChanged += OnState;
        _watched.ReadoutTick += OnTick;
    }

    private void Detach()
    {
        if (_watched is null) return;
        _watched.StateChanged -= OnState;
        _watched.ReadoutTick -= OnTick;
        _watched = null;
    }

    private void OnState(RecordingState _) => Changed?.Invoke();
    private void OnTick() => Changed?.Invoke();

    public void Dispose() => Detach();

    // --- Presentation state ---

    public RecordingState State => _studio.Recording?.State ?? RecordingState.Idle;
    public bool IsPreparing => State == RecordingState.Preparing;
    /// <summary>
    /// Read from the service's own flag rather than derived from State; Toggle branches on this
    /// value.
    /// </summary>
    public bool IsRecording => _studio.Recording?.IsRecording ?? false;
    public bool IsPaused => State == RecordingState.Paused;
    public bool Available => _studio.Recording is not null;

    public string ActionLabel => L10n.Get(IsRecording ? "Stop Recording" : "Start Recording");

    public string PauseLabel => L10n.Get(IsPaused ? "Resume Recording" : "Pause Recording");
    public bool CanPause => State == RecordingState.Recording;
    public bool CanResume => IsPaused;
    public string CardTitle => L10n.Get("Save a Recording");
    public string CardSubtitle => L10n.Get("Record your service to a file");

    /// <summary>Timer readout HH:MM:SS.</summary>
    public static string Clock(TimeSpan t)
    {
        // Negative spans clamp to zero and fractions truncate. For example, 3725.9 s becomes 3725,
        // giving "01:02:05" (3725/3600=1, 3725/60%60=2, 3725%60=5). Past 99 hours the hour field
        // simply grows wider.
        long s = (long)Math.Max(0, t.TotalSeconds);
        return string.Create(CultureInfo.InvariantCulture,
            $"{s / 3600:00}:{s / 60 % 60:00}:{s % 60:00}");
    }

    public string DurationText => Clock(_studio.Recording?.Duration ?? TimeSpan.Zero);

    public string FolderPath => _studio.Settings.RecordingDirectory;

    /// <summary>Shown in the filled chip instead of the full path — a long path ellipsizes away
    /// its meaningful tail, leaving the user nothing they recognise.</summary>
    public string FolderName =>
        !string.IsNullOrWhiteSpace(FolderPath)
            ? System.IO.Path.GetFileName(FolderPath.TrimEnd('/', '\\')) is { Length: > 0 } n ? n : FolderPath
            : L10n.Get("Not set");

    /// <summary>
    /// Preparing and Idle both fall to the default "Not recording" text.
    /// </summary>
    public string Summary => State switch
    {
        RecordingState.Recording => L10n.Get("Recording · %@ · %@", DurationText, FolderName),
        RecordingState.Paused => L10n.Get("Paused · %@", DurationText),
        _ => L10n.Get("Not recording · %@", FolderName),
    };

    /// <summary>
    /// Relies on ControlLevel ordering: More reveals folder controls and Full also reveals ISO
    /// rows.
    /// </summary>
    public bool ShowFolderControls => _level() >= ControlLevel.More;
    public bool ShowIsoRows => _level() >= ControlLevel.Full;

    // --- ISO rows (Full level only) ---

    public string? IsoRefusal => _studio.Recording?.IsoRefusalReason;

    public IReadOnlyList<IsoRow> IsoRows
    {
        get
        {
            var rec = _studio.Recording;
            // No rows while there is no service, while the service reports a refusal reason, or
            // below Full level.
            if (rec is null || IsoRefusal != null || !ShowIsoRows)
                return Array.Empty<IsoRow>();
            // Builds a new list on every get, in whatever order IsoStates enumerates.
            return rec.IsoStates.Select(kv => new IsoRow(kv.Key, Label(kv.Key),
                StateText(kv.Value), Tone(kv.Value))).ToList();
        }
    }

    private string Label(string id)
    {
        // Name lookup order is the recording context's feed names first, then a camera whose Guid
        // matches the id, then the raw id.
        if (_studio.RecordingContext?.Invoke().FeedNames.TryGetValue(id, out var n) == true)
            return n;
        return Guid.TryParse(id, out var g)
            && _studio.Cameras.FirstOrDefault(c => c.Id == g) is { } cam
            ? cam.DisplayName : id;
    }

    public static string StateText(IsoFeedState s, string? failure = null) => s switch
    {
        IsoFeedState.Recording => L10n.Get("Recording"),
        IsoFeedState.Waiting => L10n.Get("Waiting for the camera's first frame"),
        IsoFeedState.NoFrames => L10n.Get("No frames arriving"),
        IsoFeedState.Failed => L10n.Get("Failed: %@", failure ?? ""),
        _ => L10n.Get("Phone records it, download later"),
    };

    public static IsoRowTone Tone(IsoFeedState s) => s switch
    {
        IsoFeedState.Recording => IsoRowTone.Success,
        IsoFeedState.Waiting => IsoRowTone.Warning,
        IsoFeedState.NoFrames or IsoFeedState.Failed => IsoRowTone.Live,
        _ => IsoRowTone.Secondary,
    };

    // --- Top-bar badge ---

    public string BadgeText
    {
        get
        {
            // Lists only feeds currently in the Recording state. With no service the list is empty
            // and the badge reads plain "REC".
            var iso = _studio.Recording?.IsoStates.Where(kv => kv.Value == IsoFeedState.Recording)
                .Select(kv => Label(kv.Key)).ToList() ?? new List<string>();
            return iso.Count == 0
                ? L10n.Get("REC")
                : L10n.Get("REC + %@", string.Join(", ", iso));
        }
    }

    public string StopConfirmTitle => L10n.Get("Stop Recording") + "?";
    public string StopConfirmBody => L10n.Get("The service cannot be recorded again.");

    // --- Slate ---

    public bool SlateOn
    {
        get => _studio.CinematicSlateSettingsLive.IsOn;
        set
        {
            // Writes the shared slate settings object that other UI also edits, then persists it
            // and notifies listeners.
            _studio.CinematicSlateSettingsLive.IsOn = value;
            _studio.SettingsChanged();
            Changed?.Invoke();
        }
    }

    /// <summary>"Take N / Scene X" off the settings singleton (the pin bar's Slate menu
    /// edits the same object); null while the slate is off.</summary>
    public string? SlateReadout
    {
        get
        {
            if (!SlateOn) return null;
            var s = _studio.CinematicSlateSettingsLive;
            // Scene "4", take 2 gives "Scene 4 · Take 2"; a blank scene gives just "Take 2".
            return string.IsNullOrWhiteSpace(s.Scene)
                ? L10n.Get("Take %lld", s.Take)
                : L10n.Get("Scene %@ · Take %lld", s.Scene!, s.Take);
        }
    }

    /// <summary>
    /// Needs both More level and the "cinematicMotion" module unlocked.
    /// </summary>
    public bool ShowSlate => _level() >= ControlLevel.More && _unlocked("cinematicMotion");

    // --- Commands ---

    /// <summary>Stops a running recording, otherwise starts one.</summary>
    public RecordingStartOutcome Toggle(bool skipDiskCheck = false)
    {
        // Stopping also reports Started, so callers see the same outcome either way.
        if (IsRecording) { _studio.StopRecording(); return RecordingStartOutcome.Started; }
        return Start(skipDiskCheck);
    }

    /// <summary>Catches RecordingException and surfaces its message via LastError. When the
    /// start is refused without throwing, the service's ErrorMessage is used instead.
    /// skipDiskCheck: the disk dialog's Continue button.</summary>
    public RecordingStartOutcome Start(bool skipDiskCheck = false)
    {
        // Re-hooks first, in case the recording service was created after this view model.
        Attach();
        LastError = null;
        // Without a folder, nothing is attempted and the UI should prompt for one.
        if (!_studio.HasRecordingDirectory) return RecordingStartOutcome.NeedsFolder;
        try
        {
            if (_studio.StartRecording(skipDiskCheck))
                return RecordingStartOutcome.Started;
        }
        catch (RecordingException e)
        {
            LastError = e.Message;
            return RecordingStartOutcome.Failed;
        }
        // A false return without an exception falls back to the service's message, or a generic
        // text if there is none.
        LastError = _studio.Recording?.ErrorMessage ?? L10n.Get("An unknown error occurred");
        return RecordingStartOutcome.Failed;
    }

    public void Stop() => _studio.StopRecording();

    public void PauseOrResume()
    {
        // Pauses only from Recording and resumes only from Paused; any other state does nothing.
        if (CanPause) _studio.PauseRecording();
        else if (CanResume) _studio.ResumeRecording();
    }

    /// <summary>Substring test: only disk-usage error descriptions contain
    /// "disk"/"Disk space"/"Disk usage"; do not widen it or non-disk failures route to the
    /// disk dialog.</summary>
    public static bool IsDiskError(string? message) =>
        message is not null && (message.Contains("disk", StringComparison.OrdinalIgnoreCase)
                                || message.Contains("Disk space") || message.Contains("Disk usage"));

    // --- Folder ---

    public string ChooseFolder(string picked)
    {
        string target = System.IO.Path.Combine(picked, FolderName_);
        // An IOException while creating the folder is ignored; the path is saved regardless.
        try { System.IO.Directory.CreateDirectory(target); } catch (System.IO.IOException) { }
        _studio.Settings.RecordingDirectory = target;
        // The stored bookmark is cleared because it belonged to the previous directory.
        _studio.Settings.RecordingDirectoryBookmark = null;
        _studio.SettingsChanged();
        Changed?.Invoke();
        return target;
    }

    public static string DiskWarning(int usage, int limit) =>
        L10n.Get("Disk almost full (%lld%) — recording will stop at %lld%. Free up space soon.", usage, limit);
}

/// <summary>
/// Pairs a feed's Guid with its display name and whether it is a companion feed.
/// </summary>
public sealed record RecordingFeedOption(Guid Id, string Name, bool IsCompanion);
