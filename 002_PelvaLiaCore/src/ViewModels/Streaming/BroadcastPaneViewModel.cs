using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Recording;

namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// The broadcast pane of the sidebar — a second tab beside Recording.
///
/// It reads the one shared <see cref="BroadcastCoordinator"/> and never holds one of its own,
/// so opening the pane while a broadcast runs shows the card in its live state, because the
/// destinations it lists are the same objects the coordinator connects.
/// </summary>
public sealed class BroadcastPaneViewModel : IDisposable
{
    public event Action Changed;

    // The title, description and thumbnail presence last applied to the live broadcast, so
    // DetailsNeedUpdate can tell the user their edit has not reached the stream yet.
    private (string Title, string Description, bool HasThumb)? _applied;

    readonly Studio _studio;
    readonly Func<ControlLevel> _level;
    readonly StreamingPreferences _prefs;
    BroadcastCoordinator _watched;
    bool _disposed;
    DateTime? _liveSince;   // When this session saw the broadcast go live; the clock counts from it.

    public BroadcastPaneViewModel(Studio studio, Func<ControlLevel> level = null)
    {
        _studio    = studio;
        // Without a level source the pane behaves as Full.
        _level     = level ?? (() => ControlLevel.Full);
        _prefs     = new StreamingPreferences(studio.Preferences);

        // The shared book. The pane edits the same destinations the window's Destinations tab
        // shows, so a card switched off here is off everywhere.
        Book = StreamingHub.BookFor(studio);

        Attach();

        // A description carried over from last time, so a weekly stream does not retype it.
        var d = _studio.Broadcast?.Details;
        // The saved description fills in only when the coordinator has none. `with` keeps any
        // title and thumbnail already there, and a missing Details becomes a blank one first.
        if (_studio.Broadcast != null && string.IsNullOrEmpty(d?.Description))
            _studio.Broadcast.Details = (d ?? new BroadcastDetails("", "", null)) with
            {
                Description = _prefs.BroadcastDescription,
            };
    }

    public DestinationBook Book { get; }

    /// <summary>
    /// Read from the studio on every access, so properties follow the studio's current coordinator
    /// and the Changed subscription moves to it on that access.
    /// </summary>
    BroadcastCoordinator Coordinator
    {
        get
        {
            Attach();
            return _studio.Broadcast;
        }
    }

    void Attach()
    {
        // Detaching before subscribing keeps the handler on exactly one coordinator. Checking for
        // the same coordinator prevents a second subscription to it.
        var current = _studio.Broadcast;
        if (_disposed || current == null || current == _watched) return;

        Detach();
        _watched = current;
        _watched.Changed += OnChanged;
    }

    void Detach()
    {
        if (_watched != null) _watched.Changed -= OnChanged;
        _watched = null;
    }

    void OnChanged()
    {
        // The first notification that finds the broadcast live starts the clock and records what
        // went on air. Later notifications while live change neither, so edits made mid-broadcast
        // are measured against the go-live snapshot.
        if (IsLive && _liveSince == null)
        {
            _liveSince = _studio.Clock.UtcNow;
            _applied = Snapshot();   // what is now on the air
        }
        // Going off air clears the start time, so the next broadcast counts from zero. _applied is
        // kept, but DetailsNeedUpdate ignores it while not live.
        if (!IsLive) _liveSince = null;

        Changed?.Invoke();
    }

    /// <summary>
    /// Unsubscribes from the coordinator so it no longer calls back into a disposed pane.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Detach();
    }

    ControlLevel Level => _level();

    /// <summary>True at the More and Full control levels.</summary>
    public bool IsMore => Level >= ControlLevel.More;
    public bool IsFull => Level >= ControlLevel.Full;

    /// <summary>False before the studio window opens — there is no coordinator yet.</summary>
    public bool Available => Coordinator != null;

    public bool   IsLive     => Coordinator?.IsBroadcasting ?? false;
    public bool   IsStarting => Coordinator?.IsStarting    ?? false;
    public bool   IsPaused   => Coordinator?.IsPaused      ?? false;
    /// <summary>
    /// A failure from an earlier start is hidden while live so it does not sit beside the live
    /// card.
    /// </summary>
    public string StartError => IsLive ? null : Coordinator?.StartError;
    public string Eyebrow => L10n.Get("Record / Broadcast");
    public string Headline => L10n.Get("On air.");
    public string HeadlineAccent => L10n.Get("On record.");
    public string BannerActionLabel => L10n.Get(IsLive ? "Stop Streaming" : "Start Streaming");
    public string BannerActionHelp => L10n.Get(IsLive ? "Stop the live stream on every destination" : "Go live to every enabled destination");
    /// <summary>
    /// Disabled while starting, matching the early return in ToggleAsync.
    /// </summary>
    public bool BannerActionEnabled => Available && !IsStarting;

    public string ActionLabel =>
        IsStarting ? L10n.Get("Preparing Live Broadcast…") : L10n.Get(IsLive ? "Stop Streaming" : "Start Streaming");

    /// <summary>Why "Preparing Live Broadcast…" has not turned into the live state yet.</summary>
    public string StartingNote =>
        L10n.Get("Sending video and waiting for the destination to confirm it is ready.");

    public string PauseLabel => L10n.Get(IsPaused ? "Resume Broadcast" : "Pause Broadcast");

    /// <summary>
    /// How long this session has been on the air — counted here, not from the platform's own
    /// start time.
    /// </summary>
    public TimeSpan Elapsed => _liveSince is { } since ? _studio.Clock.UtcNow - since : TimeSpan.Zero;
    public string ElapsedText => RecordingPaneViewModel.Clock(Elapsed);
    public string LiveTag => L10n.Get("LIVE %@", ElapsedText);

    public async Task ToggleAsync(System.Threading.CancellationToken ct = default)
    {
        // One answer when something is already happening.
        if (IsStarting) return;

        // Which way the toggle goes is decided by IsLive at the moment of the call.
        if (IsLive) await _studio.StopBroadcastAsync(ct);
        else        await _studio.StartBroadcastAsync(ct);
    }

    /// <summary>
    /// Goes off air with a fade rather than cutting the picture instantly.
    /// </summary>
    public Task StopWithFadeAsync(System.Threading.CancellationToken ct = default)
    {
        return _studio.StopBroadcastWithFadeAsync(ct);
    }

    public void PauseOrResume()
    {
        // Does nothing when there is no coordinator.
        if (IsPaused) Coordinator?.Resume();
        else          Coordinator?.Pause();
    }

    // ------------------------------------------------------------------
    // Destinations
    // ------------------------------------------------------------------

    public string StreamCardTitle => L10n.Get("Stream Online");
    public string StreamCardSubtitle => L10n.Get("Go live to YouTube, Facebook, and more");

    /// <summary>The enabled destinations, in the order the Destinations tab lists them.</summary>
    public IReadOnlyList<StreamingDestination> Enabled =>
        Book.Items.Where(d => d.IsEnabled).ToList();

    public string StatusText
    {
        get
        {
            if (IsLive) return L10n.Get("Live · %lld of %lld destinations", ConnectedCount, Enabled.Count);
            return Enabled.Count == 0 ? L10n.Get("No destinations configured") : L10n.Get("Offline");
        }
    }

    /// <summary>
    /// How many destinations are receiving frames right now — the player's own report when there
    /// is one, otherwise the destinations the coordinator verified.
    /// </summary>
    public int ConnectedCount => StreamingHub.Live?.ConnectedIds.Count
                                 ?? Coordinator?.VerifiedLiveIds.Count
                                 ?? 0;

    /// <summary>Collapsed to one line, for the narrowest sidebar.</summary>
    public string StreamSummary
    {
        get
        {
            // While live, the status line is followed by the elapsed clock.
            if (!IsLive) return IsStarting ? L10n.Get("Preparing live broadcast…") : StatusText;
            return StatusText + " · " + ElapsedText;
        }
    }

    /// <summary>One card per destination that is connected or has a URL, each read through the
    /// book's own view-model.</summary>
    public IReadOnlyList<DestinationCard> Cards
    {
        get
        {
            // The player's live set when there is one, otherwise the destinations the
            // coordinator verified.
            IReadOnlySet<Guid> player = StreamingHub.Live?.ConnectedIds
                                        ?? Coordinator?.VerifiedLiveIds
                                        ?? new HashSet<Guid>();
            // One copy of the live set is made per read and shared by every card, because
            // CardStatus takes an ISet.
            ISet<Guid> live = new HashSet<Guid>(player);
            return Book.Items
                .Where(d => d.IsConnected || d.RtmpUrl.Length > 0)
                .Select(d =>
                {
                    // Cards are rebuilt on every read, each with a new DestinationViewModel, so a
                    // binding should re-read rather than hold on to one.
                    var card = new DestinationViewModel(Book, d, _level);
                    var (status, help) = card.CardStatus(IsLive, IsStarting, StreamingHub.Live, live);
                    // The last flag is true only for the Live status.
                    return new DestinationCard(card, status, help, status == DestinationStatus.Live);
                })
                .ToList();
        }
    }

    /// <summary>What the bitrate governor last did, in words — empty while it has nothing to say.</summary>
    public string AdaptiveSentence =>
        IsLive && StreamingHub.LastAdaptive?.Invoke() is { Kind: AdaptiveEventKind.Congestion } last
            ? last.Description
            : "";

    public string AdaptiveHelp => L10n.Get("The stream lowered its own bitrate because the destination could not keep up with the quality you chose. It raises itself again once the connection has been steady.");

    /// <summary>Frames shed during the current session.</summary>
    public long DroppedFrames => StreamingHub.Live?.DroppedFrames ?? 0;
    public string DroppedLine =>
        DroppedFrames == 1 ? L10n.Get("%lld frame dropped to stay live", DroppedFrames) : L10n.Get("%lld frames dropped to stay live", DroppedFrames);
    /// <summary>
    /// The singular form is used only for exactly one frame. Zero uses the plural.
    /// </summary>
    public string DroppedHelp => L10n.Get("PelvaLia shed these frames rather than let the picture fall further and further behind the sound. A steady climb means the upload cannot carry this quality.");

    // ------------------------------------------------------------------
    // Title, note, visibility
    //
    // The coordinator carries the details to every destination at once.
    // ------------------------------------------------------------------

    public string TitlePlaceholder => DefaultTitle(_studio.Clock.UtcNow.ToLocalTime());

    /// <summary>
    /// Long date pattern of the current culture, so the placeholder follows the user's locale.
    /// </summary>
    public static string DefaultTitle(DateTime now) => now.ToString("D", System.Globalization.CultureInfo.CurrentCulture);

    public string TitleHelp => L10n.Get("The title viewers see. Leave blank to use today's date.");

    /// <summary>Bound to the coordinator's details, so the title used is the one on screen.</summary>
    public string Title
    {
        get => Coordinator?.Details.Title ?? "";
        set
        {
            // Unlike Description, the title is not kept in the preferences; with no coordinator
            // the edit is dropped.
            if (Coordinator == null) return;
            Coordinator.Details = Coordinator.Details with { Title = value };
            Changed?.Invoke();
        }
    }

    /// <summary>What the broadcast is titled even when the user typed nothing.</summary>
    public string EffectiveTitle =>
        string.IsNullOrWhiteSpace(Title) ? TitlePlaceholder : Title;

    public string Description
    {
        // The saved description when there is no coordinator yet.
        get => Coordinator?.Details.Description ?? _prefs.BroadcastDescription;
        set
        {
            // Saved before touching the coordinator, so the text survives for the next session
            // even when there is no coordinator yet.
            _prefs.BroadcastDescription = value;
            if (Coordinator != null)
                Coordinator.Details = Coordinator.Details with { Description = value };

            Changed?.Invoke();
        }
    }

    /// <summary>One feed, one description.</summary>
    public string DescriptionPrompt => L10n.Get("Description viewers see under the video (optional)");

    public string DescriptionHelp => L10n.Get("Shown under the video on YouTube and in the Facebook post. Kept between services.");

    public byte[] Thumbnail => Coordinator?.Details.ThumbnailJpeg;
    public bool HasThumbnail => Thumbnail != null;

    public void SetThumbnail(byte[] jpeg)
    {
        if (Coordinator == null) return;
        // Passing null removes the thumbnail.
        Coordinator.Details = Coordinator.Details with { ThumbnailJpeg = jpeg };
        Changed?.Invoke();
    }

    public string ThumbnailNote => L10n.Get("Or drop an image here. YouTube only; Facebook picks its own frame.");

    public string ThumbnailPickMessage => L10n.Get("Pick the image viewers see before the stream starts.");

    /// <summary>Why the last chosen image was not taken — a file that would not load says so here.</summary>
    public string ThumbnailProblem { get; set; }

    // ------------------------------------------------------------------
    // Editing a live stream
    //
    // Applies the title, description and thumbnail to the broadcast already on air.
    // ------------------------------------------------------------------

    private (string Title, string Description, bool HasThumb) Snapshot() =>
        (Title, Description, HasThumbnail);

    /// <summary>True once the boxes hold something other than what the live broadcast was opened
    /// with. Title, description and thumbnail only — visibility is left out of the comparison.</summary>
    public bool DetailsNeedUpdate
    {
        get
        {
            if (!IsLive || !IsMore) return false;
            // No snapshot exists until this session has seen the broadcast go live, so there is
            // nothing to compare against yet.
            if (_applied is not { } now) return false;

            var cur = Snapshot();
            // The thumbnail is compared by presence only. Swapping one image for another leaves
            // HasThumb true on both sides and does not light the button.
            return now.Title != cur.Title || now.Description != cur.Description || now.HasThumb != cur.HasThumb;
        }
    }

    public string UpdateHelp => L10n.Get("Apply this title, description and thumbnail to the broadcast that is already live");

    /// <summary>What the platform said the last time it was asked, or why it was not. Null until asked.</summary>
    public string UpdateResult { get; private set; }

    public bool UpdateFailed { get; private set; }

    public bool IsUpdating { get; private set; }

    public async Task UpdateLiveAsync(System.Threading.CancellationToken ct = default)
    {
        if (StreamingHub.UpdateLive is not { } update) return;

        IsUpdating = true;
        // The previous message is cleared before the call so it is not shown beside the new
        // attempt. A cancellation propagates with UpdateResult left null and UpdateFailed
        // unchanged, while finally still clears IsUpdating.
        UpdateResult = null;
        Changed?.Invoke();

        try
        {
            UpdateResult = await update(ct);
            UpdateFailed = false;

            // What is on screen is now what the broadcast carries, so the button goes quiet.
            _applied = Snapshot();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The message says what was wrong.
            UpdateResult = ex.Message;
            UpdateFailed = true;
        }
        finally
        {
            IsUpdating = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Who can watch, set once for the broadcast rather than per destination.
    /// Every YouTube and Facebook card is set to it.</summary>
    public BroadcastVisibility CommonVisibility
    {
        get
        {
            // The one visibility every enabled YouTube and Facebook destination shares; Public
            // when they differ or there are none.
            IReadOnlyList<BroadcastVisibility> all = Book.Items
                .Where(d => d.IsEnabled && d.Platform is StreamingPlatform.YouTube or StreamingPlatform.Facebook)
                .Select(d => d.Visibility)
                .Distinct()
                .ToList();
            // A single shared value is shown as is. For example, one Unlisted and one Private
            // destination gives Public, and so does having no enabled YouTube or Facebook
            // destinations.
            return all.Count == 1 ? all[0] : BroadcastVisibility.Public;
        }
    }

    /// <summary>A live broadcast's visibility cannot be changed — it is fixed when the broadcast
    /// is created. Said rather than left looking selectable.</summary>
    public bool VisibilityLocked => IsLive;

    public string VisibilityNote => L10n.Get("Locked while live — the platform fixes it when the broadcast is created.");

    public string VisibilityHelp => L10n.Get(IsLive ? "Stop the broadcast to change who can watch — the platform fixes this when the broadcast is created." : "Applies to every enabled YouTube and Facebook destination.");

    public void SetCommonVisibility(BroadcastVisibility v)
    {
        // Returns without saving, so nothing changes while live.
        if (IsLive) return;   // Fixed for the life of the broadcast — see VisibilityLocked.

        // Writes to every YouTube and Facebook destination, disabled ones included, while
        // CommonVisibility reads only the enabled ones.
        foreach (var d in Book.Items.Where(d => d.Platform is StreamingPlatform.YouTube or StreamingPlatform.Facebook))
            d.Visibility = v;

        Book.Save();
    }

    /// <summary>A one-line account of what is staged, for a collapsed section's header.</summary>
    public string DetailsSummary
    {
        get
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(Description)) parts.Add(L10n.Get("Description"));
            if (HasThumbnail) parts.Add(L10n.Get("Thumbnail"));
            // Any visibility other than Public is summarised with the single word Private.
            if (CommonVisibility != BroadcastVisibility.Public) parts.Add(L10n.Get("Private"));
            return parts.Count == 0 ? L10n.Get("Nothing set") : string.Join(" · ", parts);
        }
    }

    // ------------------------------------------------------------------
    // Watch links
    //
    // One row per link the coordinator gathered; the name comes from the destination itself.
    // ------------------------------------------------------------------

    public IReadOnlyList<WatchLinkRow> Links =>
        (Coordinator?.Links ?? System.Array.Empty<BroadcastLink>())
        .Select(l => new WatchLinkRow(l.DestinationId, l.DestinationName, l.Platform, l.Url))
        .ToList();

    public string LinksSummary
    {
        get
        {
            var links = Links;
            if (links.Count == 0) return L10n.Get("No links yet");

            var names = string.Join(", ", links.Select(l => l.Name));
            // For two destinations named Main and Backup this reads "2 links · Main, Backup".
            return links.Count == 1 ? L10n.Get("1 link · %@", names) : L10n.Get("%lld links · %@", links.Count, names);
        }
    }

    /// <summary>
    /// Links stay after the broadcast ends, labelled as the last broadcast.
    /// </summary>
    public string LinksCaption => L10n.Get(IsLive ? "Watching now" : "Last broadcast");
    public string LinksEmpty => L10n.Get("A link for each destination appears here once a broadcast goes live.");

    public static string CopyHelp(string name) => L10n.Get("Copy the link to %@", name);
    public static string OpenHelp(string name) => L10n.Get("Open the watch page for %@", name);

    // ------------------------------------------------------------------
    // Chat summary (YouTube, passive)
    //
    // How many viewers are commenting, in one quiet line. Until a live broadcast is running it
    // shows a placeholder rather than anything alarming. Hidden at the Simple control level.
    // ------------------------------------------------------------------

    /// <summary>Whether the chat summary is shown at all — More and Full, and only when the
    /// setting has it switched on.</summary>
    public bool ChatShown => IsMore && _studio.Settings.StreamChatSummaryEnabled;

    /// <summary>The watcher itself. Null until the broadcast window has one.</summary>
    public StreamChatWatcher Chat => StreamingHub.Chat;

    /// <summary>One line for the chat section — the placeholder before a live broadcast, then the
    /// watcher's status once it has one.</summary>
    public string ChatStatus
    {
        get
        {
            var w = Chat;
            // A non-empty watcher status always wins. Otherwise the placeholder shows only before
            // going live with no messages counted.
            if (w?.Status is { Length: > 0 } s) return s;
            return IsLive || w?.MessageCount > 0 ? "" : L10n.Get("Reads the YouTube chat once the broadcast is live.");
        }
    }

    /// <summary>
    /// Blank when there is no watcher or no messages yet.
    /// </summary>
    public string ChatSummary =>
        Chat?.MessageCount is > 0 and var n
            ? L10n.Get("%lld messages", n)
            : "";

    // ------------------------------------------------------------------
    // Schedule
    //
    // Shown at More and Full, and only when a destination can schedule a start.
    // ------------------------------------------------------------------

    /// <summary>Shown at More and Full when at least one destination can schedule this.</summary>
    public bool ScheduleShown => IsMore && StreamingHub.Schedule != null;

    /// <summary>When to go live, or null for "as soon as I start". Kept in the streaming
    /// preferences, so it survives the app restarting.</summary>
    public DateTime? ScheduledStart
    {
        get => _prefs.ScheduledStart;
        set
        {
            _prefs.ScheduledStart = value;
            Changed?.Invoke();
        }
    }

    public string ScheduleSummary
    {
        get
        {
            if (ScheduledStart is not { } start) return L10n.Get("Not scheduled");
            return L10n.Get("Starts %@", start.ToString("g", System.Globalization.CultureInfo.CurrentCulture));
        }
    }

    /// <summary>Off while live (the broadcast is already on air) and while a call is in flight.</summary>
    public bool CanSchedule => !IsLive && !Scheduling && StreamingHub.Schedule != null;

    public bool Scheduling { get; private set; }

    public string ScheduleResult { get; private set; }

    /// <summary>The next safe service time for a fresh date/time picker: the top of the <em>next</em>
    /// hour after <paramref name="now"/> — minutes and seconds zeroed, one hour ahead, the same kind
    /// (UTC/local) as the input so a displayed local time round-trips.</summary>
    public static DateTime NextSensibleServiceTime(DateTime now)
    {
        // Minutes, seconds and sub-second parts are dropped, and the Kind is kept. For example,
        // 14:37:12 gives 15:00, an exact 15:00:00 gives 16:00, and 23:10 rolls to 00:00 the next
        // day.
        var top = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind);
        return top.AddHours(1);
    }

    public async Task ScheduleAsync(DateTime start, System.Threading.CancellationToken ct = default)
    {
        // CanSchedule also rules out a second call while one is in flight, and scheduling while
        // live.
        if (StreamingHub.Schedule is not { } schedule || !CanSchedule) return;

        Scheduling = true;
        Changed?.Invoke();

        try
        {
            ScheduleResult = await schedule(start, ct);
            // Set only after the platform accepted the time. Its setter saves to the preferences
            // and raises Changed, and a failure keeps the previous time.
            ScheduledStart = start;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ScheduleResult = ex.Message;
        }
        finally
        {
            Scheduling = false;
            Changed?.Invoke();
        }
    }

    public void ClearSchedule()
    {
        ScheduledStart = null;
        ScheduleResult = null;
    }

    // ------------------------------------------------------------------
    // An event already on the channel (YouTube only, Full)
    //
    // Instead of starting a new broadcast, the user points an existing, already-created one at
    // the encoder. Full only: the other levels keep the one path of starting a new broadcast.
    // ------------------------------------------------------------------

    public bool UpcomingShown => IsFull && StreamingHub.UpcomingEvents != null && StreamingHub.AttachEvent != null;

    public static string UpcomingTitle => L10n.Get("Use an event already on the channel");

    public static string UpcomingHelp => L10n.Get("Pick a broadcast you created in YouTube Studio instead of making a new one.");

    public static string UpcomingLoadingText => L10n.Get("Reading the channel's schedule…");

    public static string UpcomingEmptyText => L10n.Get("Nothing upcoming on this channel.");

    public static string NoEncoderText => L10n.Get("· no encoder attached yet");

    public bool UpcomingOpen { get; private set; }

    public bool LoadingUpcoming { get; private set; }

    public IReadOnlyList<UpcomingEvent> Upcoming { get; private set; } = System.Array.Empty<UpcomingEvent>();

    public static string EventLine(UpcomingEvent e)
    {
        // An event with no start time shows no date.
        var when = e.Start == DateTime.MaxValue ? "" : e.Start.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
        // The privacy word gets its first letter capitalised, so "unlisted" becomes "· Unlisted".
        var lens = e.Privacy.Length == 0 ? "" : "· " + char.ToUpperInvariant(e.Privacy[0]) + e.Privacy[1..];

        // Empty parts are dropped so no stray spaces remain. An event with neither part gives an
        // empty line.
        return string.Join(" ", new[] { when, lens }.Where(s => s.Length > 0));
    }

    public async Task ToggleUpcomingAsync(System.Threading.CancellationToken ct = default)
    {
        // The panel flips open or shut before any loading, so it responds at once. Closing returns
        // without a call, and every opening reads the list again.
        UpcomingOpen = !UpcomingOpen;
        Changed?.Invoke();

        if (!UpcomingOpen || StreamingHub.UpcomingEvents is not { } list) return;

        LoadingUpcoming = true;
        // ScheduleResult is shared by scheduling, listing and attaching, so an old message is
        // cleared before the list loads.
        ScheduleResult = null;
        Changed?.Invoke();

        try
        {
            Upcoming = await list(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read shows an empty list with the reason, not the list from the last
            // opening.
            Upcoming = System.Array.Empty<UpcomingEvent>();
            ScheduleResult = ex.Message;
        }
        finally
        {
            LoadingUpcoming = false;
            Changed?.Invoke();
        }
    }

    public async Task AttachAsync(UpcomingEvent chosen, System.Threading.CancellationToken ct = default)
    {
        if (StreamingHub.AttachEvent is not { } attach) return;

        try
        {
            ScheduleResult = await attach(chosen.BroadcastId, ct);

            // Reading the date back keeps Schedule honest about the broadcast that will start.
            if (chosen.Start != DateTime.MaxValue) ScheduledStart = chosen.Start;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ScheduleResult = ex.Message;
        }

        // Raised after success or failure alike. This path has no busy flag.
        Changed?.Invoke();
    }
}
