using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Guests;

/// <summary>
/// A guest's contact details. Every field optional: a slot can be bound before the
/// operator has learned anything about the person.
/// </summary>
public sealed class GuestInvitee
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Organization { get; set; } = "";
    public string Email { get; set; } = "";
    public List<GuestSocialHandle> SocialHandles { get; set; } = new();
    public string Notes { get; set; } = "";

    public string? LogoFileName { get; set; }

    /// <summary>
    /// JsonIgnore keeps this computed flag out of saved JSON; LogoFileName does not count toward
    /// it.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Name.Length == 0 && Title.Length == 0 && Organization.Length == 0
        && Email.Length == 0 && SocialHandles.Count == 0 && Notes.Length == 0;

    /// <summary>Title and organization, comma separated, skipping empty ones.</summary>
    [JsonIgnore]
    public string Subtitle => string.Join(", ", new[] { Title, Organization }.Where(s => s.Length > 0));
}

/// <summary>
/// One platform handle, typed free.
/// </summary>
public sealed class GuestSocialHandle
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Platform { get; set; } = "";
    public string Handle { get; set; } = "";
}

/// <summary>
/// What the guest reported about themselves on arrival.
/// </summary>
public sealed class GuestSelfReport
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Organization { get; set; } = "";
    /// <summary>
    /// Stamped when the object is built, so Decode records the time of reading; loading saved JSON
    /// overwrites it.
    /// </summary>
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;

    [JsonIgnore]
    public bool IsEmpty => Name.Length == 0 && Title.Length == 0 && Organization.Length == 0;

    /// <summary>The arriving form's JSON, or null if it is not one this controller can read.</summary>
    public static GuestSelfReport? Decode(string? metadata)
    {
        if (string.IsNullOrEmpty(metadata)) return null;
        try
        {
            using var doc = JsonDocument.Parse(metadata);
            // A missing or non-string property reads as an empty string, and values are trimmed.
            string Field(string n) => doc.RootElement.TryGetProperty(n, out var f) && f.ValueKind == JsonValueKind.String
                ? (f.GetString() ?? "").Trim() : "";
            // This check must run before any Field call: TryGetProperty throws
            // InvalidOperationException on a non-object root, which the JsonException handler
            // would not catch.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var r = new GuestSelfReport { Name = Field("name"), Title = Field("title"), Organization = Field("organization") };
            // Whitespace-only answers trim to empty, and a report with nothing in it is treated as
            // no report.
            return r.IsEmpty ? null : r;
        }
        catch (JsonException) { return null; }
    }
}

/// <summary>One disputed field: what the operator has vs what the guest wrote.</summary>
public sealed record GuestFieldConflict(GuestField Field, string OperatorValue, string GuestValue)
{
    /// <summary>
    /// Any field other than Name and Title is labeled as Organization.
    /// </summary>
    public string Label => Field switch
    {
        GuestField.Name => L10n.Get("Name"),
        GuestField.Title => L10n.Get("Title"),
        _ => L10n.Get("Organization"),
    };
}

/// <summary>One numbered guest tile: the guest's details, the guest bound to it, the invite and
/// the guest's own report.</summary>
public sealed class GuestSlot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int Number { get; set; }
    public GuestInvitee Invitee { get; set; } = new();
    /// <summary>Guest ID bound to this slot — null while unbound.</summary>
    public string? BoundGuestId { get; set; }
    /// <summary>The minted invite URL, kept so it can be re-sent rather than re-minted.</summary>
    public string? InviteURL { get; set; }
    /// <summary>Null until this guest has been invited.</summary>
    public DateTime? InvitedAt { get; set; }
    public GuestSelfReport? SelfReport { get; set; }

    [JsonIgnore]
    public string DisplayNumber => "G" + Number;

    /// <summary>Fields where both sides have a value and the values differ.</summary>
    [JsonIgnore]
    public IReadOnlyList<GuestFieldConflict> Conflicts
    {
        get
        {
            var report = SelfReport;
            if (report == null) return Array.Empty<GuestFieldConflict>();
            var found = new List<GuestFieldConflict>();
            void Compare(GuestField f, string mine, string theirs)
            {
                // An unchanged guest is the common case and draws NOTHING.
                if (mine.Length == 0 || theirs.Length == 0 || mine == theirs) return;
                // The comparison is ordinal, so values differing only in case count as a conflict.
                found.Add(new GuestFieldConflict(f, mine, theirs));
            }
            Compare(GuestField.Name, Invitee.Name, report.Name);
            Compare(GuestField.Title, Invitee.Title, report.Title);
            Compare(GuestField.Organization, Invitee.Organization, report.Organization);
            return found;
        }
    }

    /// <summary>
    /// The list is rebuilt on every read.
    /// </summary>
    [JsonIgnore] public bool HasConflicts => Conflicts.Count > 0;

    /// <summary>Fills each empty field from the guest's own report.</summary>
    public void AdoptUncontestedSelfReport()
    {
        var report = SelfReport;
        if (report == null) return;
        // Only empty fields are filled, so this never creates or settles a conflict.
        if (Invitee.Name.Length == 0) Invitee.Name = report.Name;
        if (Invitee.Title.Length == 0) Invitee.Title = report.Title;
        if (Invitee.Organization.Length == 0) Invitee.Organization = report.Organization;
    }

    /// <summary>The guest's answer overwrites the contact's field.</summary>
    public void AcceptGuestValue(GuestField field)
    {
        var r = SelfReport; if (r == null) return;
        switch (field)
        {
            case GuestField.Name: Invitee.Name = r.Name; break;
            case GuestField.Title: Invitee.Title = r.Title; break;
            default: Invitee.Organization = r.Organization; break;
        }
    }

    /// <summary>"Use mine": the guest's report is corrected instead.</summary>
    public void KeepOperatorValue(GuestField field)
    {
        var r = SelfReport; if (r == null) return;
        switch (field)
        {
            // Settles the conflict by rewriting the stored report, so the guest's original answer
            // for this field is lost.
            case GuestField.Name: r.Name = Invitee.Name; break;
            case GuestField.Title: r.Title = Invitee.Title; break;
            default: r.Organization = Invitee.Organization; break;
        }
    }

    /// <summary>
    /// Conflicts returns a fresh list, so changing fields inside the loop does not disturb the
    /// iteration.
    /// </summary>
    public void AcceptAllGuestValues() { foreach (var c in Conflicts) AcceptGuestValue(c.Field); }
    public void KeepAllOperatorValues() { foreach (var c in Conflicts) KeepOperatorValue(c.Field); }

    /// <summary>The title for the empty tile.</summary>
    [JsonIgnore]
    public string PlaceholderName => Invitee.Name.Length == 0 ? L10n.Get("Not invited yet") : Invitee.Name;

    /// <summary>The caption for the empty tile: the guest's own name once the operator has one,
    /// otherwise numbered after the slot.</summary>
    [JsonIgnore]
    public string PlaceholderCaption =>
        Invitee.Name.Length == 0 ? L10n.Get("Guest %lld", Number) : Invitee.Name;

    /// <summary>The scene layer name: number and name, e.g. "G3 Jane Smith".</summary>
    [JsonIgnore]
    public string SceneLayerName =>
        Invitee.Name.Length == 0 ? L10n.Get("Guest %lld", Number) : DisplayNumber + " " + Invitee.Name;

    /// <summary>
    /// A deep copy through the shared JSON options; the Id and the binding are kept, so Update can
    /// put the copy back in place.
    /// </summary>
    public GuestSlot Clone()
        => JsonSerializer.Deserialize<GuestSlot>(JsonSerializer.Serialize(this, GuestSlotBook.Json), GuestSlotBook.Json)!;
}

/// <summary>
/// The ordered set of guest slots, kept in one shared JSON shape.
/// </summary>
public sealed class GuestSlotBook
{
    public static readonly JsonSerializerOptions Json = SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, false);

    public List<GuestSlot> Slots { get; set; } = new();

    /// <summary>Adds a slot with the lowest free number, keeping the list ordered by number.</summary>
    public GuestSlot AddSlot()
    {
        // Gaps are reused: with slots 1, 2 and 4, the new slot gets 3.
        var taken = Slots.Select(s => s.Number).ToHashSet();
        var number = 1;
        while (taken.Contains(number)) number++;
        var slot = new GuestSlot { Number = number };
        Slots.Add(slot);
        Slots.Sort((a, b) => a.Number.CompareTo(b.Number));
        return slot;
    }

    public void Remove(Guid id) => Slots.RemoveAll(s => s.Id == id);

    public void Update(GuestSlot slot)
    {
        var index = Slots.FindIndex(s => s.Id == slot.Id);
        // An unknown Id is ignored; Update never adds a slot.
        if (index >= 0) Slots[index] = slot;
    }

    /// <summary>
    /// If two slots share a number, the first in list order wins.
    /// </summary>
    public GuestSlot? SlotByNumber(int number) => Slots.FirstOrDefault(s => s.Number == number);

    public GuestSlot? Slot(Guid id) => Slots.FirstOrDefault(s => s.Id == id);

    public GuestSlot? SlotBoundTo(string guestId) => Slots.FirstOrDefault(s => s.BoundGuestId == guestId);

    /// <summary>Binds the guest to the numbered slot, releasing any other slot it held.</summary>
    public bool Bind(string guestId, int slotNumber)
    {
        var slot = SlotByNumber(slotNumber);
        // An unknown number changes no bindings.
        if (slot == null) return false;
        // Clearing first keeps a guest on at most one slot; any guest already on the target slot
        // is silently replaced.
        foreach (var other in Slots.Where(s => s.BoundGuestId == guestId)) other.BoundGuestId = null;
        slot.BoundGuestId = guestId;
        return true;
    }

    public void Unbind(string guestId)
    {
        foreach (var slot in Slots.Where(s => s.BoundGuestId == guestId)) slot.BoundGuestId = null;
    }

    /// <summary>Stores the guest's report on the slot it is bound to and fills the empty fields.</summary>
    public void Apply(GuestSelfReport? report, string guestId)
    {
        var slot = SlotBoundTo(guestId);
        if (slot == null) return;
        // A null report clears the stored one, and the adopt step then does nothing.
        slot.SelfReport = report;
        slot.AdoptUncontestedSelfReport();
    }

    public void UnbindAll()
    {
        foreach (var slot in Slots) slot.BoundGuestId = null;
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>Loads a saved book with every binding released; an unreadable one gives an empty book.</summary>
    public static GuestSlotBook Deserialize(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new GuestSlotBook();
        try
        {
            // JSON reading "null" also gives an empty book.
            var book = JsonSerializer.Deserialize<GuestSlotBook>(json, Json) ?? new GuestSlotBook();
            // Every loaded slot starts unbound, whatever the saved JSON held.
            book.UnbindAll();
            return book;
        }
        catch (JsonException) { return new GuestSlotBook(); }
    }
}

/// <summary>Reads the slot number out of invite codes and guest identities.</summary>
public static class GuestInviteCode
{
    private const string IdentityPrefix = "guest-s";

    /// <summary>A code has four dot-separated parts; the second is the slot number.</summary>
    public static int? SlotNumberInCode(string code)
    {
        var parts = code.Split('.');
        // Example: "a.3.b.c" gives 3. int.TryParse also accepts a sign, so the number can come out
        // negative.
        if (parts.Length != 4 || !int.TryParse(parts[1], out var number)) return null;
        return number;
    }

    /// <summary>An identity reads "guest-s{number}-…".</summary>
    public static int? SlotNumberInIdentity(string identity)
    {
        // The prefix match is ordinal and case-sensitive.
        if (!identity.StartsWith(IdentityPrefix, StringComparison.Ordinal)) return null;
        var rest = identity.Substring(IdentityPrefix.Length);
        var dash = rest.IndexOf('-');
        // Example: "guest-s12-x" gives 12; no dash, or a dash right after the prefix, gives null.
        if (dash <= 0 || !int.TryParse(rest.Substring(0, dash), out var number)) return null;
        return number;
    }
}

/// <summary>One cell of a guest tile set: its placement, whether it is framed, and its label.</summary>
public sealed record GuestTile(GuestStagePlacement Placement, bool HasFrame, string Label);
