namespace PelvaLia.Core.Guests;

/// <summary>
/// The green room roster — pure data transforms, so the stage rules can be tested on their own.
/// </summary>
public sealed class GuestDirectory
{
    /// <summary>How many guests can be on air at once.</summary>
    public int OnAirLimit { get; set; } = 20;

    /// <summary>
    /// Join appends and every update replaces an entry at the same index, so list position stays
    /// join order.
    /// </summary>
    private readonly List<RemoteGuest> _guests = new();

    /// <summary>Every known guest, connected or not — in join order, so tiles do not dance.</summary>
    public IReadOnlyList<RemoteGuest> Guests => _guests;

    /// <summary>Guests in the green room, in join order, for the strip.</summary>
    public IEnumerable<RemoteGuest> Greenroom => _guests.Where(g => g.Stage == GuestStage.Greenroom);
    /// <summary>Guests on air, in join order, for the tally.</summary>
    public IEnumerable<RemoteGuest> OnAir => _guests.Where(g => g.Stage == GuestStage.OnAir);

    /// <summary>The guest with this stable id, or null when there is no such guest.</summary>
    public RemoteGuest? Guest(string id) => _guests.FirstOrDefault(g => g.Id == id);

    /// <summary>The guest whose device source carries this id, or null when none of them do.</summary>
    public RemoteGuest? GuestBySourceId(Guid sourceId) => _guests.FirstOrDefault(g => g.SourceId == sourceId);

    /// <summary>
    /// Ordinal id match; -1 when absent. Records are immutable, so every change writes a `with`
    /// copy back at this index.
    /// </summary>
    private int Index(string id) => _guests.FindIndex(g => g.Id == id);

    /// <summary>Add the guest or update their entry. Returns the entry so the caller can promote straight away.</summary>
    public RemoteGuest Join(string id, string displayName)
    {
        var i = Index(id);
        // A rejoin keeps stage, tracks, mute and join time; only the name and connection change.
        if (i >= 0) { _guests[i] = _guests[i] with { DisplayName = displayName, IsConnected = true }; return _guests[i]; }
        var guest = new RemoteGuest(id, displayName);
        _guests.Add(guest);
        return guest;
    }

    /// <summary>The stream ended — keep the slot, take the tile down.</summary>
    public void Leave(string id)
    {
        var i = Index(id);
        if (i < 0) return;
        // Tracks are cleared as well as stage, so a reconnected guest must report video again
        // before Promote accepts them.
        _guests[i] = _guests[i] with
        {
            IsConnected = false,
            Stage = GuestStage.Greenroom,
            HasVideo = false,
            HasAudio = false,
        };
    }

    /// <summary>The guest is leaving for good — their entry goes with them.</summary>
    public void Remove(string id) => _guests.RemoveAll(g => g.Id == id);

    /// <summary>
    /// An unknown id is ignored.
    /// </summary>
    public void SetTracks(string id, bool hasVideo, bool hasAudio)
    {
        var i = Index(id);
        if (i < 0) return;
        var guest = _guests[i] with { HasVideo = hasVideo, HasAudio = hasAudio };
        // A guest cannot be on air without a picture, so losing video sends them back to the green room.
        if (!hasVideo && guest.Stage == GuestStage.OnAir)
            guest = guest with { Stage = GuestStage.Greenroom };
        _guests[i] = guest;
    }

    public void SetMutedByHost(string id, bool muted)
    {
        var i = Index(id);
        if (i >= 0) _guests[i] = _guests[i] with { IsMutedByHost = muted };
    }

    public void Rename(string id, string displayName)
    {
        var i = Index(id);
        if (i >= 0) _guests[i] = _guests[i] with { DisplayName = displayName };
    }

    /// <summary>Null when the guest goes on air; otherwise why they cannot yet.</summary>
    public GuestPromotionRefusal? Promote(string id)
    {
        var i = Index(id);
        // An unknown id gets the same refusal as a disconnected guest.
        if (i < 0) return new GuestPromotionRefusal.NotConnected();
        var guest = _guests[i];
        // When several refusals apply, the first check here decides which one the caller sees.
        if (guest.Stage == GuestStage.OnAir) return new GuestPromotionRefusal.AlreadyOnAir();
        if (!guest.IsConnected) return new GuestPromotionRefusal.NotConnected();
        if (!guest.HasVideo) return new GuestPromotionRefusal.NoVideo();
        // The limit is only checked here. Lowering it leaves guests already on air, and a limit of
        // zero or less refuses everyone.
        if (OnAir.Count() >= OnAirLimit) return new GuestPromotionRefusal.AtCapacity(OnAirLimit);
        _guests[i] = guest with { Stage = GuestStage.OnAir };
        return null; // promoted
    }

    /// <summary>
    /// No stage or connection check; an unknown id is ignored.
    /// </summary>
    public void Demote(string id)
    {
        var i = Index(id);
        if (i >= 0) _guests[i] = _guests[i] with { Stage = GuestStage.Greenroom };
    }

    /// <summary>Send every on-air guest back to the green room.</summary>
    public void DemoteAll()
    {
        // An index loop, because assigning through the indexer inside a foreach over the list
        // would throw.
        for (int i = 0; i < _guests.Count; i++)
            if (_guests[i].Stage == GuestStage.OnAir)
                _guests[i] = _guests[i] with { Stage = GuestStage.Greenroom };
    }
}
