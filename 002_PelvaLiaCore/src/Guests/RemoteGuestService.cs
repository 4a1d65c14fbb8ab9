using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Guests;

/// <summary>
/// The studio's live session with the remote guest server.
/// </summary>
/// <remarks>
/// <para>
/// Sequencing per connect:
/// </para>
/// <list type="number">
/// <item>the host token is fetched while disconnected;</item>
/// <item>the room connects and publishes tracks;</item>
/// <item>
/// every remote frame is kept in a cache keyed by LiveKit identity; nothing is
/// added to the Canvas here - the scene owns that, and a feed appears the moment
/// someone is brought On Air.
/// </item>
/// </list>
/// <para>
/// Guest identity is LiveKit identity. Display name is display only, never an
/// identifier.
/// </para>
/// </remarks>
public sealed class RemoteGuestService : IDisposable
{
    public const string DefaultBroker = "https://guests.talsafen.com";
    public const string SecretKey = "com.talsafen.pelvalia.guests/studio-key";

    private const string BrokerKey = "guests.brokerBaseURL";
    private const string RoomKey = "guests.room";
    private const string SlotsKey = "guests.slots";
    private const string NdiKey = "guests.ndiFeeds";
    private const string CueKey = "guests.projectorCue";
    private const string TimeoutKey = "guests.requestTimeoutSeconds";
    private const string InviteHoursKey = "guests.inviteHours";

    private readonly IPreferences _prefs;
    private readonly ISecretStore _secrets;
    private readonly IDispatcher _dispatcher;
    private readonly IClock _clock;
    private readonly Func<IGuestRoom> _roomFactory;
    private IGuestRoom _room;
    private readonly object _gate = new();

    // identity -> latest decoded frame
    private readonly Dictionary<string, IVideoFrame> _frames = new();

    // identity -> latest time they spoke
    private readonly Dictionary<string, TimeSpan> _lastSpoke = new();

    // identity -> its NDI output
    private readonly Dictionary<string, IGuestNdiFeed> _feeds = new();

    // identities the host has opted into Program audio regardless of Stage
    // (commentators). Never persisted.
    private readonly HashSet<string> _commentators = new();

    // Published copies of the maps the audio and frame paths read, so those
    // reads take no lock. The audio path reads the voice targets, the frame
    // path the frame map. Rebuilt at every write.
    private volatile Dictionary<string, Guid> _voiceTargets = new();
    private volatile Dictionary<Guid, (string Identity, bool OnAir)> _frameMap = new();

    public GuestDirectory Directory { get; private set; } = new();

    /// <summary>Suppliers injected by the composition root.</summary>
    public Func<bool> WantsReturnFeed { get; set; } = () => false;
    public Func<bool> ModuleUnlocked { get; set; } = () => true;
    public Func<bool> VoicesInProgram { get; set; } = () => true;
    public Func<int> StreamFps { get; set; } = () => 30;
    public Func<int> NdiOutputHeight { get; set; } = () => 720;

    /// <summary>Raised on the UI thread. Never for a frame.</summary>
    public event Action Changed;

    public RemoteGuestService(
        IPreferences prefs, ISecretStore secrets, IDispatcher dispatcher, IClock clock,
        Func<IGuestRoom> roomFactory, HttpClient http = null)
    {
        _prefs = prefs;
        _secrets = secrets;
        _dispatcher = dispatcher;
        _clock = clock;
        _roomFactory = roomFactory;
        // The broker reads these settings through lambdas on every request, so changes to URL,
        // key, room or timeout apply without recreating it.
        Broker = new GuestBroker(
            http ?? new HttpClient(),
            () => BrokerBaseUrl, () => StudioKey, () => RoomName, () => RequestTimeoutSeconds);
        Slots = GuestSlotBook.Deserialize(prefs.GetString(SlotsKey));
        // SendToPresenter is read at send time, so it can be wired after construction; while it is
        // unset, every send reports false.
        ProjectorCue = new GuestProjectorCue(a => SendToPresenter?.Invoke(a) ?? false);
    }

    public GuestBroker Broker { get; }
    public GuestSlotBook Slots { get; private set; }
    public GuestProjectorCue ProjectorCue { get; }

    public bool IsConnected { get; private set; }
    public bool IsConnecting { get; private set; }
    public string LastError { get; private set; }
    public string LastInviteUrl { get; private set; }
    public bool IsSendingReturnFeed { get; private set; }

    /// <summary>Optional. Null when NDI is absent - feeds then refuse cleanly.</summary>
    public IGuestNdiFeeds NdiFeeds { get; set; }

    /// <summary>Optional. Null when the audio graph is absent - voices then play nowhere.</summary>
    public IGuestVoices Voices { get; set; }

    // ----- settings backed by preferences + secret -------------------------

    public string BrokerBaseUrl
    {
        // A missing or empty preference falls back to DefaultBroker.
        get { var v = _prefs.GetString(BrokerKey); return string.IsNullOrEmpty(v) ? DefaultBroker : v; }
        // The value must not be null; Trim is called on it.
        set => _prefs.SetString(BrokerKey, value.Trim());
    }

    public string RoomName
    {
        // Only a missing preference falls back to "service". Unlike BrokerBaseUrl, an empty stored
        // name is returned as is.
        get => _prefs.GetString(RoomKey) ?? "service";
        set => _prefs.SetString(RoomKey, value);
    }

    public string StudioKey
    {
        // A missing secret reads as empty, so ConnectAsync's length check covers both cases.
        get => _secrets.Get(SecretKey) ?? "";
        set
        {
            // A null or empty value deletes the stored key rather than storing it.
            if (string.IsNullOrEmpty(value)) _secrets.Remove(SecretKey);
            else _secrets.Set(SecretKey, value);
        }
    }

    public double RequestTimeoutSeconds
    {
        get => _prefs.GetDouble(TimeoutKey, 20);
        set => _prefs.SetDouble(TimeoutKey, value);
    }

    public int InviteHours
    {
        // There is a floor of one hour, and stored fractions are truncated. For example, 2.9 gives
        // 2 and 0.5 gives 1.
        get => (int)Math.Max(1, _prefs.GetDouble(InviteHoursKey, 6));
        set => _prefs.SetDouble(InviteHoursKey, value);
    }

    /// <summary>
    /// Whether guests get their own NDI outputs. Stored in preferences; off by
    /// default.
    /// </summary>
    public bool SendsGuestNdiFeeds
    {
        get => _prefs.GetBool(NdiKey);
        // Turning this on or off rebuilds the outputs at once, on the UI thread.
        set { _prefs.SetBool(NdiKey, value); RunOnUi(SyncNdiFeeds); }
    }

    public bool CuesSnapPresenterProjectors
    {
        get => _prefs.GetBool(CueKey);
        set { _prefs.SetBool(CueKey, value); RunOnUi(ProgramChanged); }
    }

    // ----- connection ------------------------------------------------------

    /// <summary>
    /// Fetch the host token, then join. The token is requested first so a
    /// broker refusal never leaves a half-open room behind.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (IsConnected || IsConnecting) return;
        if (StudioKey.Length == 0)
        {
            LastError = L10n.Get("No studio key. Paste the one from the guest server into " +
                                 "Settings ▸ Streaming ▸ Remote Guests.");
            Raise();
            return;
        }
        IsConnecting = true;
        LastError = null;
        Raise();
        try
        {
            var wants = WantsReturnFeed();
            // The token comes first. A broker failure here throws before any room exists, so there
            // is nothing to tear down.
            var creds = await Broker.HostTokenAsync(wants, ct).ConfigureAwait(false);
            var room = _roomFactory();
            // Handlers are attached before ConnectAsync so participants and frames reported during
            // the join are not lost.
            Attach(room);
            // The room is stored before connecting so the catch blocks' DropRoom can detach and
            // dispose it if the join fails.
            _room = room;
            await room.ConnectAsync(creds.Url, creds.Token, wants, ct).ConfigureAwait(false);
            IsConnected = true;
            // This records what was requested at connect time. A later change to WantsReturnFeed
            // takes effect only on the next connect.
            IsSendingReturnFeed = wants;
        }
        catch (GuestBrokerException e) { LastError = e.Text; DropRoom(); }
        catch (Exception e) when (e is not OperationCanceledException) { LastError = e.Message; DropRoom(); }
        catch (OperationCanceledException) { DropRoom(); throw; }
        finally { IsConnecting = false; Raise(); }
    }

    public async Task DisconnectAsync()
    {
        var room = _room;
        IsSendingReturnFeed = false;
        // Voices are released from the current directory before it is replaced below; afterwards
        // their source ids are gone.
        foreach (var g in Directory.Guests) Voices?.Release(g.SourceId);
        if (room != null)
        {
            try { await room.DisconnectAsync().ConfigureAwait(true); }
            catch (Exception e) when (e is not OperationCanceledException) { }
        }
        DropRoom();
        lock (_gate)
        {
            _frames.Clear();
            _lastSpoke.Clear();
        }
        Slots.UnbindAll();
        // Only the On Air limit carries over to the fresh directory.
        Directory = new GuestDirectory { OnAirLimit = Directory.OnAirLimit };
        IsConnected = false;
        // With the directory now empty, this disposes every guest NDI output.
        SyncNdiFeeds();
        PersistSlots();
        Raise();
    }

    private void DropRoom()
    {
        // Handlers are detached first so events a disposing room still raises do not reach this
        // service.
        if (_room is { } r) { Detach(r); r.Dispose(); }
        _room = null;
    }

    private void Attach(IGuestRoom r)
    {
        r.ParticipantJoined += OnJoined;
        r.ParticipantLeft += OnLeft;
        r.TracksChanged += OnTracks;
        r.MetadataChanged += OnMetadata;
        r.NameChanged += OnName;
        r.Speaking += OnSpeaking;
        r.FrameArrived += OnFrame;
        r.AudioArrived += OnAudio;
        r.Disconnected += OnDisconnected;
    }

    private void Detach(IGuestRoom r)
    {
        r.ParticipantJoined -= OnJoined;
        r.ParticipantLeft -= OnLeft;
        r.TracksChanged -= OnTracks;
        r.MetadataChanged -= OnMetadata;
        r.NameChanged -= OnName;
        r.Speaking -= OnSpeaking;
        r.FrameArrived -= OnFrame;
        r.AudioArrived -= OnAudio;
        r.Disconnected -= OnDisconnected;
    }

    private void RunOnUi(Action a)
    {
        // On the UI thread the action runs inline, so state is updated before the caller goes on.
        // From any other thread it is posted.
        if (_dispatcher.IsOnUiThread) a();
        else _dispatcher.Post(a);
    }

    private void Raise() => RunOnUi(() => Changed?.Invoke());

    // ----- room events -----------------------------------------------------

    private void OnJoined(GuestParticipantInfo p) => RunOnUi(() => Adopt(p));

    /// <summary>
    /// A participant (re)appeared: bind and populate them, so a guest who
    /// rejoins does not come back empty.
    /// </summary>
    public void Adopt(GuestParticipantInfo p)
    {
        // A slot number embedded in the identity binds the guest to that slot.
        if (GuestInviteCode.SlotNumberInIdentity(p.Identity) is { } n)
            Slots.Bind(p.Identity, n);
        // An empty display name shows as "Guest". The identity stays the key.
        Directory.Join(p.Identity, string.IsNullOrEmpty(p.Name) ? "Guest" : p.Name);
        // A guest's self-report in metadata is reapplied on every adopt, so slot values return
        // after a rejoin.
        if (GuestSelfReport.Decode(p.Metadata) is { } report) Slots.Apply(report, p.Identity);
        Directory.SetTracks(p.Identity, p.HasVideo, p.HasAudio);
        AfterGuestsChanged();
    }

    private void OnLeft(string identity)
    {
        RunOnUi(() =>
        {
            // The frame cache is also written from the frame callback, so removal takes the lock.
            lock (_gate) _frames.Remove(identity);
            var g = Directory.Guest(identity);
            if (g != null) Voices?.Release(g.SourceId);
            Slots.Unbind(identity);
            Directory.Leave(identity);
            AfterGuestsChanged();
        });
    }

    private void OnTracks(GuestParticipantInfo p) => RunOnUi(() =>
    {
        if (!p.HasVideo) lock (_gate) _frames.Remove(p.Identity);
        if (!p.HasAudio)
        {
            // Releasing the source is what stops voice stacking on a rejoin.
            var g = Directory.Guest(p.Identity);
            if (g != null) Voices?.Release(g.SourceId);
        }
        // An On Air guest whose camera stopped is backstopped to Greenroom by
        // the directory; claim that backstop immediately on the wire too.
        var wasOnAir = Directory.Guest(p.Identity)?.Stage == GuestStage.OnAir;
        Directory.SetTracks(p.Identity, p.HasVideo, p.HasAudio);
        if (wasOnAir && Directory.Guest(p.Identity)?.Stage == GuestStage.Greenroom)
            _ = SendTallySafe(p.Identity, false);
        AfterGuestsChanged();
    });

    private void OnMetadata(string identity, string metadata) => RunOnUi(() =>
    {
        var report = GuestSelfReport.Decode(metadata);
        if (report is null) return;      // unknown or malformed: ignore, keep going
        Slots.Apply(report, identity);
        if (report.Name.Length > 0) Directory.Rename(identity, report.Name);
        PersistSlots();
        Raise();
    });

    private void OnName(string identity, string name) => RunOnUi(() =>
    {
        Directory.Rename(identity, name.Length == 0 ? "Guest" : name);
        Raise();
    });

    /// <summary>
    /// Folded into a last-spoke timestamp per identity.
    /// </summary>
    private void OnSpeaking(IReadOnlyList<string> identities)
    {
        if (identities.Count == 0) return;
        // A monotonic clock keeps silence durations unaffected by wall-clock changes. One
        // timestamp covers the whole batch.
        var now = _clock.Monotonic;
        lock (_gate)
            foreach (var identity in identities) _lastSpoke[identity] = now;
    }

    /// <summary>
    /// A frame is always cached; it is also sent to the guest's NDI output
    /// when one exists.
    /// </summary>
    private void OnFrame(string identity, IVideoFrame frame)
    {
        IGuestNdiFeed feed;
        lock (_gate)
        {
            // Frames arrive off the UI thread, so the cache and the feed lookup share one lock.
            _frames.Remove(identity);
            _frames[identity] = frame;
            _feeds.TryGetValue(identity, out feed);
        }
        // The NDI send runs outside the lock so a slow send does not hold up UI-thread readers of
        // the frame cache.
        feed?.Send(frame);
    }

    private void OnAudio(string identity, float[][] planar, int frames, int rate)
    {
        // Hot audio callback: read the published target map with no lock.
        // Guests without a target drop the packet here; while voices are not
        // in Program, the source is released instead of written.
        if (!_voiceTargets.TryGetValue(identity, out var sourceId)) return;
        if (VoicesInProgram()) Voices?.Write(sourceId, planar, frames, rate);
        else Voices?.Release(sourceId);
    }

    private void OnDisconnected(string error) => RunOnUi(() =>
    {
        IsConnected = false;
        IsSendingReturnFeed = false;
        lock (_gate) _frames.Clear();
        foreach (var g in Directory.Guests) Voices?.Release(g.SourceId);
        Slots.UnbindAll();
        // ToList is needed because Leave changes Directory.Guests during the loop.
        foreach (var g in Directory.Guests.ToList()) Directory.Leave(g.Id);
        // A null error keeps whatever LastError already held.
        if (error != null) LastError = error;
        AfterGuestsChanged();
    });

    /// <summary>
    /// Rebuild the published voice and frame maps from the guest directory.
    /// Called from UI-thread mutation points only, so the audio and frame
    /// reads can be lock-free. A guest is voice-live when the host has not
    /// muted them AND ( they are On Air, or the host has opted them into the
    /// commentator list ).
    /// </summary>
    private void RefreshVoiceTargets()
    {
        // Both maps are replaced whole, never edited in place, so a lock-free reader sees either
        // the old map or the new one, never a partial one.
        _voiceTargets = Directory.Guests
            .Where(g => IsVoiceLive(g.Id))
            .ToDictionary(g => g.Id, g => g.SourceId);
        var map = new Dictionary<Guid, (string, bool)>();
        foreach (var g in Directory.Guests)
        {
            // A guest is indexed by its own source id and by its bound slot id, so FrameFor
            // resolves either. A guest bound to a slot yields two entries with the same identity.
            map[g.SourceId] = (g.Id, g.Stage is GuestStage.OnAir);
            if (Slots.SlotBoundTo(g.Id) is { } bound)
                map[bound.Id] = (g.Id, g.Stage is GuestStage.OnAir);
        }
        _frameMap = map;
    }

    /// <summary>Everything that must run after the guest <i>set</i> changes.</summary>
    private void AfterGuestsChanged()
    {
        RefreshVoiceTargets();
        PersistSlots();
        SyncNdiFeeds();
        Raise();
    }

    // ----- host actions ----------------------------------------------------

    /// <summary>
    /// Mint or refresh a slot's invite and store the URL on the slot.
    /// </summary>
    public async Task<string> CreateInviteAsync(int slotNumber, CancellationToken ct = default)
    {
        var url = await Broker.CreateInviteAsync(slotNumber, InviteHours, ct).ConfigureAwait(false);
        LastInviteUrl = url;
        if (Slots.SlotByNumber(slotNumber) is { } slot)
        {
            slot.InviteURL = url;
            slot.InvitedAt = _clock.UtcNow;
        }
        PersistSlots();
        Raise();
        return url;
    }

    public GuestPromotionRefusal Promote(string id)
    {
        var r = Directory.Promote(id);
        // A null refusal means the promotion succeeded. Only then is the tally sent and Program
        // updated.
        if (r is null)
        {
            _ = SendTallySafe(id, true);
            AfterGuestsChanged();
            ProgramChanged();
        }
        return r;
    }

    public void Demote(string id)
    {
        Directory.Demote(id);
        _ = SendTallySafe(id, false);
        AfterGuestsChanged();
        ProgramChanged();
    }

    public void DemoteAll()
    {
        // On Air ids are captured before DemoteAll empties that list, so each of them gets an
        // off-air tally.
        var onAir = Directory.OnAir.Select(g => g.Id).ToList();
        Directory.DemoteAll();
        foreach (var id in onAir) _ = SendTallySafe(id, false);
        AfterGuestsChanged();
        ProgramChanged();
    }

    public void SetMuted(string id, bool muted)
    {
        Directory.SetMutedByHost(id, muted);
        if (muted)
        {
            var g = Directory.Guest(id);
            // Only muting releases the source. Unmuting just lets the refreshed targets resume
            // writes.
            if (g != null) Voices?.Release(g.SourceId);
        }
        RefreshVoiceTargets();
        Raise();
    }

    public void Remove(string id)
    {
        var g = Directory.Guest(id);
        if (g != null) Voices?.Release(g.SourceId);
        lock (_gate) _frames.Remove(id);
        Slots.Unbind(id);
        Directory.Remove(id);
        AfterGuestsChanged();
    }

    private async Task SendTallySafe(string id, bool onAir)
    {
        // _room is read once. With no room nothing is sent.
        if (_room is not { } r) return;
        // Tally is fire-and-forget from the UI, so its failures are swallowed rather than
        // surfacing unobserved.
        try { await r.SendTallyAsync(id, onAir).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { }
    }

    // ----- commentators ---------------------------------------------

    /// <summary>Identities opted into Program audio.</summary>
    public IReadOnlySet<string> CommentatorIds
    {
        get { return _commentators; }
    }

    /// <summary>The single In Program rule: the host has not applied the hard
    /// audio mute AND (On Air OR commentator). Trailing audio after a guest is
    /// taken off Air is dropped, never mixed.</summary>
    public bool IsVoiceLive(string identity)
    {
        var g = Directory.Guest(identity);
        return g is not null && !g.IsMutedByHost &&
               (g.Stage is GuestStage.OnAir || _commentators.Contains(identity));
    }

    /// <summary>
    /// Opt a guest into Program audio regardless of Stage. Commentators are
    /// never persisted.
    /// </summary>
    public void SetCommentator(string identity, bool on)
    {
        if (on) _commentators.Add(identity);
        else _commentators.Remove(identity);
        RefreshVoiceTargets();
        Raise();
    }

    /// <summary>
    /// How long the guest behind this slot has been silent. Infinity when no
    /// On Air guest is bound to the slot or they have not spoken yet.
    /// </summary>
    public double SecondsSinceSpoke(Guid slotId)
    {
        if (Slots.Slot(slotId)?.BoundGuestId is not { } identity ||
            Directory.Guest(identity) is not { Stage: GuestStage.OnAir }) return double.PositiveInfinity;
        lock (_gate)
            return _lastSpoke.TryGetValue(identity, out var t)
                ? Math.Max(0, (_clock.Monotonic - t).TotalSeconds)
                : double.PositiveInfinity;
    }

    /// <summary>The latest frame of the guest behind a source or slot id.</summary>
    /// <param name="onAirOnly">True to return a frame only while the guest is
    /// On Air.</param>
    public IVideoFrame FrameFor(Guid id, bool onAirOnly = true)
    {
        // The published map is read without a lock; only the frame lookup takes it.
        if (!_frameMap.TryGetValue(id, out var entry) || (onAirOnly && !entry.OnAir)) return null;
        lock (_gate) return _frames.GetValueOrDefault(entry.Identity);
    }

    /// <summary>The latest cached frame for a guest, regardless of stage. The
    /// browser reads this to refresh its small previews.</summary>
    public IVideoFrame PreviewFrame(string guestId)
    {
        lock (_gate) return _frames.GetValueOrDefault(guestId);
    }

    /// <summary>
    /// A slot id counts even with nobody bound, through the slot book.
    /// </summary>
    public bool IsGuestSlot(Guid id) => _frameMap.ContainsKey(id) || Slots.Slot(id) != null;

    public GuestSlot AddSlot()
    {
        var slot = Slots.AddSlot();
        PersistSlots();
        Raise();
        return slot;
    }

    /// <summary>Set by the app to import a chosen picture; returns its path.</summary>
    public Func<string, string> LogoImporter { get; set; }
    public string ImportLogo(string path) => LogoImporter?.Invoke(path);

    public void RemoveSlot(Guid id)
    {
        Slots.Remove(id);
        PersistSlots();
        Raise();
    }

    public void UpdateSlot(GuestSlot slot)
    {
        Slots.Update(slot);
        PersistSlots();
        RefreshVoiceTargets();
        SyncNdiFeeds();
        Raise();
    }

    /// <summary>The live guest behind a slot, if any.</summary>
    public RemoteGuest GuestInSlot(GuestSlot slot) =>
        slot.BoundGuestId is { } id ? Directory.Guest(id) : null;

    /// <summary>Slot entries where a guest's value is waiting on the host.</summary>
    public IEnumerable<GuestSlot> SlotsNeedingReview => Slots.Slots.Where(s => s.HasConflicts);

    // ----- conflict resolution ---------------------------------------------

    private void Resolve(Guid slotId, Action<GuestSlot> change)
    {
        var slot = Slots.Slot(slotId);
        if (slot is null) return;
        change(slot);
        PersistSlots();
        Raise();
    }

    public void AcceptGuestValue(Guid slotId, GuestField f) => Resolve(slotId, s => s.AcceptGuestValue(f));
    public void KeepOperatorValue(Guid slotId, GuestField f) => Resolve(slotId, s => s.KeepOperatorValue(f));
    public void AcceptAllGuestValues(Guid slotId) => Resolve(slotId, s => s.AcceptAllGuestValues());
    public void KeepAllOperatorValues(Guid slotId) => Resolve(slotId, s => s.KeepAllOperatorValues());

    private void PersistSlots() => _prefs.SetString(SlotsKey, Slots.Serialize());

    // ----- NDI --------------------------------------------------------------

    /// <summary>
    /// The NDI source a guest's output publishes, so a projector can cue it.
    /// The name lives on the feed itself; this is the one lookup point.
    /// </summary>
    public string NdiSourceName(string guestId)
    {
        lock (_gate) return _feeds.TryGetValue(guestId, out var f) ? f.FullSourceName : null;
    }

    /// <summary>
    /// Make the live outputs match (enabled, connected guest with video and a
    /// cached frame). Renames and rebinds are picked up here too, because a
    /// feed is named at creation.
    /// </summary>
    public void SyncNdiFeeds()
    {
        // When any condition fails, the guest list is empty and every existing output is disposed.
        var want = SendsGuestNdiFeeds && ModuleUnlocked() && NdiFeeds != null;
        List<RemoteGuest> onAir;
        lock (_gate)
            onAir = want
                ? Directory.Guests.Where(g => g.IsConnected && g.HasVideo && _frames.ContainsKey(g.Id)).ToList()
                : new List<RemoteGuest>();

        // Names are computed outside the lock. A slot number, when bound, is part of the input.
        var liveNames = GuestNdiNames.SourceNames([.. onAir.Select(g =>
            (g.Id, g.DisplayName, Slots.SlotBoundTo(g.Id)?.Number))]);

        lock (_gate)
        {
            foreach (var kv in _feeds.ToList())
            {
                var (id, feed) = kv;
                // A feed's name is fixed when it is created, so a renamed or rebound guest gets a
                // new feed instead of an update.
                if (!liveNames.TryGetValue(id, out var name) || name != feed.Name)
                {
                    feed.Dispose();
                    _feeds.Remove(id);
                }
            }
            foreach (var g in onAir)
            {
                if (_feeds.ContainsKey(g.Id)) continue;
                if (!liveNames.TryGetValue(g.Id, out var name)) continue;
                var feed = NdiFeeds.Create(name, StreamFps(), NdiOutputHeight());
                // A null result leaves the guest without an output. The next sync tries again.
                if (feed != null) _feeds[g.Id] = feed;
            }
        }
        ProjectorCue.FeedsChanged(NdiSourceName, GuestName);
        ProgramChanged();
    }

    /// <summary>Push the rendered cue out once more.</summary>
    public void ResendProjectorCue() => RunOnUi(() => ProjectorCue.Resend(NdiSourceName, GuestName));

    private string GuestName(string id) => Directory.Guest(id)?.DisplayName ?? "";

    /// <summary>Pass the current canvas program ids from the UI thread.</summary>
    public Func<IReadOnlySet<Guid>> ProgramSourceIds { get; set; }
    public Func<IReadOnlySet<Guid>> ProgramStageSlotIds { get; set; }

    /// <summary>Work out which On Air guests are in Program, then push the projector cue.</summary>
    public void ProgramChanged()
    {
        // Unwired suppliers count as empty sets, so no guest is reported in Program.
        var program = ProgramSourceIds?.Invoke() ?? new HashSet<Guid>();
        var stage = ProgramStageSlotIds?.Invoke() ?? new HashSet<Guid>();
        // An On Air guest is in Program when its source id is in Program, or when its bound slot
        // id is in either Program or the stage set.
        var myIds = Directory.OnAir
            .Where(g => program.Contains(g.SourceId) ||
                        (Slots.SlotBoundTo(g.Id) is { } s && (program.Contains(s.Id) || stage.Contains(s.Id))))
            .Select(g => g.Id).ToHashSet();
        ProjectorCue.ProgramChanged(myIds, CuesSnapPresenterProjectors, SendsGuestNdiFeeds,
            NdiSourceName, GuestName);
    }

    /// <summary>Set when the app wires the presenter; false when unavailable.</summary>
    public Func<JsonObject, bool> SendToPresenter { get; set; }

    public void Dispose()
    {
        // The room goes first so no frame callback can recreate cache entries while the feeds are
        // disposed.
        DropRoom();
        lock (_gate)
        {
            foreach (var f in _feeds.Values) f.Dispose();
            _feeds.Clear();
            _frames.Clear();
        }
    }
}
