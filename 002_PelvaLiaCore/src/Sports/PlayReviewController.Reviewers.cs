using System.Globalization;

namespace PelvaLia.Core.Sports;

public sealed partial class PlayReviewController
{
    /// <summary>
    /// Ignores reports that cannot be parsed and reports for any other review.
    /// </summary>
    public void ReceiveState(IReadOnlyDictionary<string, string> payload, Guid deviceId, string deviceName = "")
    {
        if (Current is not { } active) return;
        if (PlayReviewViewState.FromPayload(payload) is not { } state) return;
        if (state.ReviewId != active.Id) return;       // a straggler from a finished review
        var now = _host.Now;
        // A reviewer can be created here before Pump has seen its device.
        if (!_reviewers.TryGetValue(deviceId, out var reviewer))
            _reviewers[deviceId] = reviewer = new PlayReviewReviewer(deviceId, deviceName);
        // An older report can arrive after a newer one over the network; never go backwards.
        if (reviewer.LastState is { } last && state.Sequence < last.Sequence) return;
        reviewer.LastState = state;
        reviewer.LastHeard = now;

        // The first reviewer heard from is mirrored until another is chosen.
        MirroredDeviceId ??= deviceId;
        // Applied with the local receive time, not a time from the tablet.
        if (MirroredDeviceId == deviceId) _mirror?.Apply(state, now);
    }

    /// <summary>Watching: the PC's journal shows this reviewer's position from now on.</summary>
    public void Mirror(Guid deviceId)
    {
        // Set even for an unknown device; its state is shown once it reports.
        MirroredDeviceId = deviceId;
        if (!_reviewers.TryGetValue(deviceId, out var reviewer)) return;
        if (reviewer.LastState is { } state)
            _mirror?.Apply(state, reviewer.LastHeard ?? _host.Now);
    }

    /// <summary>A reviewer having each angle means the clock can start for everyone.</summary>
    public void ReceiveAck(IReadOnlyDictionary<string, string> payload, Guid deviceId)
    {
        if (Current is not { } active) return;
        if (!payload.TryGetValue("reviewId", out var reviewIdText) ||
            !Guid.TryParse(reviewIdText, out var reviewId) || reviewId != active.Id) return;
        if (!payload.TryGetValue("angle", out var angleText) ||
            !int.TryParse(angleText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var angle)) return;
        // Acks from a device that was never pumped are ignored.
        if (!_reviewers.TryGetValue(deviceId, out var reviewer)) return;
        reviewer.AnglesReceived.Add(angle);
        reviewer.LastHeard = _host.Now;
        // Repeated acks add nothing to the set. The clock starts once one reviewer's distinct
        // angle numbers reach the angle count.
        if (reviewer.AnglesReceived.Count >= active.Angles.Count)
            StartClock();
    }
}
