using System.Text.Json.Nodes;

namespace PelvaLia.Core.Guests;

/// <summary>
/// WHEN a guest goes up on the projector output, and when they come down.
///
/// <para>A trigger and a message, and nothing else: this hands the receiver the <i>name</i> of the guest's
/// NDI source and lets it frame that itself.</para>
/// <list type="bullet">
///   <item><b>Cued to program</b> (<see cref="ProgramChanged"/>) — the longest-serving guest on program
///   with a feed is shown; when none is left, the window clears.</item>
///   <item><b>Thrown / taken</b> — the host shows a guest (<see cref="Show"/>) or takes them down
///   (<see cref="TakeDown"/>).</item>
///   <item><b>Feeds changing</b> (<see cref="FeedsChanged"/>) — a projected guest whose feed is gone is
///   taken down; one whose source name changed is shown again.</item>
/// </list>
/// </summary>
public sealed class GuestProjectorCue(Func<JsonObject, bool> send)
{
    /// <summary>
    /// Receivers match messages on this value.
    /// </summary>
    public const string MessageType = "guestProjectors";

    /// <summary>Null when no guest is projected.</summary>
    public string? ProjectedGuestId { get; private set; }

    /// <summary>The guest the last program change picked to project.</summary>
    private string? _autoTarget;
    /// <summary>The NDI source name of the projected guest.</summary>
    private string? _projectedSource;
    /// <summary>On-air guest ids, earliest first.</summary>
    private List<string> _programOrder = [];

    /// <param name="onProgram">The ids of the guests on program right now.</param>
    public void ProgramChanged(IReadOnlySet<string> onProgram, bool cuesEnabled, bool feedsEnabled,
        Func<string, string?> ndiSourceName, Func<string, string> guestName)
    {
        // Keep our order: survivors first in the order we put them on, then anyone new, in ordinal order
        // rather than the set's undefined one.
        _programOrder = [.. _programOrder.Where(onProgram.Contains),
                         .. onProgram.Except(_programOrder, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)];
        // Clearing the auto target leaves any projection up. When cues come back on, the first
        // non-null target differs from null and is shown again.
        if (!cuesEnabled || !feedsEnabled) { _autoTarget = null; return; }
        // The guest on air for longest who has a feed to project.
        var target = _programOrder.FirstOrDefault(g => ndiSourceName(g) is not null);
        // The same target sends nothing, so unrelated guests coming and going do not refresh the
        // wall.
        if (target == _autoTarget) return;
        // The previous target is kept so that only a projection the auto cue made is cleared; a
        // guest thrown by hand stays up.
        var previous = _autoTarget;
        _autoTarget = target;
        if (target is not null) Show(target, ndiSourceName, guestName);
        else if (previous is not null && ProjectedGuestId == previous) TakeDown();
    }

    /// <summary>The guests' feeds changed. A no-op when no guest is projected; otherwise the projected guest
    /// is taken down when their feed is gone, or shown again when their source name changed.</summary>
    public void FeedsChanged(Func<string, string?> ndiSourceName, Func<string, string> guestName)
    {
        // Only the projected guest matters here; other guests' feed changes send nothing.
        if (ProjectedGuestId is not { } projected) return;
        // The same source name as last sent means no message.
        if (ndiSourceName(projected) is { } source && source != _projectedSource)
            Show(projected, ndiSourceName, guestName);
        else if (ndiSourceName(projected) is null)
            TakeDown();
    }

    /// <summary>Put a guest on the wall — the host's THROW.</summary>
    /// <param name="ndiSourceName">The guest's current SEND name, or null when their feed is not up.</param>
    public void Show(string guestId, Func<string, string?> ndiSourceName, Func<string, string> guestName)
    {
        // Nothing changes when there is no source; whoever was projected stays projected.
        if (ndiSourceName(guestId) is not { } source) return;       // cannot project a feed we are not sending
        // State is updated before sending and whatever send returns.
        ProjectedGuestId = guestId;
        _projectedSource = source;
        send(new JsonObject
        {
            ["type"] = MessageType, ["show"] = true,
            ["source"] = source,
            ["guest"] = guestName(guestId),
        });
    }

    /// <summary>Take the projected guest's window down.</summary>
    public void TakeDown()
    {
        // Keyed on the sent source name; when nothing is projected, nothing is sent.
        if (_projectedSource is not { } source) return;
        ProjectedGuestId = null;
        _projectedSource = null;
        // The take-down carries the old source name so the receiver knows which window to close.
        send(new JsonObject { ["type"] = MessageType, ["show"] = false, ["source"] = source });
    }

    /// <summary>Send the projected guest's window again, if a guest is projected.</summary>
    public void Resend(Func<string, string?> ndiSourceName, Func<string, string> guestName)
    {
        // The name is looked up again, so a resend may carry a new source name. When the feed is
        // gone, Show sends nothing and the state stays.
        if (ProjectedGuestId is { } guestId) Show(guestId, ndiSourceName, guestName);
    }
}
