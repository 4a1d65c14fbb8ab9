namespace PelvaLia.Core.Streaming;
/// <summary>
/// Confirms the broadcast is actually going out, not merely accepted.
///
/// <para>This requires traffic to be going <i>out</i> (non-zero outgoing
/// bytes on consecutive seconds) on top of the service accepting the
/// publish: silence, not small numbers, is the signal.</para>
/// </summary>
public sealed class IngestVerifier
{
    readonly double _requiredSeconds;
    int _streak;
    /// <summary>
    /// -1 means no sample yet, so the first Tick has nothing to subtract from.
    /// </summary>
    long _last = -1;
    /// <param name="requiredSeconds">How long traffic must keep going out
    /// before the stream counts as verified.</param>
    public IngestVerifier(double requiredSeconds) => _requiredSeconds = requiredSeconds;
    /// <summary>True once the service has accepted the publish at all.</summary>
    public bool PublishAccepted { get; set; }
    /// <summary>Seconds in a row traffic has been going out.</summary>
    public int StreakSeconds => _streak;
    /// <summary>Publish accepted <i>and</i> traffic demonstrably going out.</summary>
    public bool IsVerified => PublishAccepted && _streak >= _requiredSeconds;
    /// <summary>Feed one sample of the link's cumulative byte counter;
    /// returns the outgoing bits for that second (0 on the first call).</summary>
    public long Tick(long totalBytesOut)
    {
        // This is a byte difference. The first call gives 0, and a counter that went backwards
        // gives a negative value; both break the streak.
        var bits = _last < 0 ? 0 : totalBytesOut - _last;
        _last = totalBytesOut;
        // One call counts as one second. With requiredSeconds 2.5, three non-zero ticks in a row
        // are needed.
        if (bits > 0) _streak++;
        else _streak = 0;
        return bits * 8;
    }
    public void Reset()
    {
        // PublishAccepted is cleared as well, so after a reconnect the service must accept the
        // publish again.
        _last = -1;
        _streak = 0;
        PublishAccepted = false;
    }
}
