using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace PelvaLia.Core.Companion.Link
{
    /// <summary>
    /// Liveness state of one control-plane client: when it was last heard from,
    /// its heartbeat and frame-arrival statistics, and the device it is bound to.
    /// </summary>
    public sealed class CompanionLivenessEntry
    {
        /// <summary>
        /// Heartbeat and FrameGap must stay fields, not properties: AddClamped and Reset mutate the
        /// struct in place, and through a property getter they would change a discarded copy.
        /// </summary>
        public ArrivalStats Heartbeat;
        public ArrivalStats FrameGap;

        public double LastHeard { get; set; }
        public double? LastHeartbeat { get; set; }
        public string RemoteHost { get; set; }
        public double Opened { get; set; }
        public double? AdvertisedInterval { get; set; }
        public Guid? DeviceId { get; set; }
        public bool MonitorOnly { get; set; }
        public bool VideoAdmitted { get; set; }
        public bool Encrypted { get; set; }
        public bool Paused { get; set; }
        public bool VideoSuspended { get; set; }
        public double? LastFrame { get; set; }
        public int FrameCount { get; set; }
        public bool Stalled { get; set; }

        /// <summary>
        /// Records a frame arriving at <paramref name="now"/>. The gap since the
        /// previous frame is learned unless video was suspended in between.
        /// </summary>
        public void NoteFrame(double now)
        {
            // A gap spanning a suspension is not learned, but LastFrame still moves to now, so the
            // next gap is measured from this frame.
            if (LastFrame is { } last && !VideoSuspended)
                FrameGap.AddClamped(now - last, 3d);
            LastFrame = now;
            FrameCount++;
            // Clearing the suspension lets the next gap be learned again.
            VideoSuspended = false;
            Stalled = false;
        }

        /// <summary>Forgets all frame history.</summary>
        public void ResetVideo()
        {
            // Stalled is left as it is; only NoteFrame clears it.
            LastFrame = null;
            FrameGap.Reset();
            FrameCount = 0;
            VideoSuspended = false;
        }

        /// <summary>
        /// A shallow copy; the ArrivalStats structs are copied with it, so a snapshot's statistics
        /// do not change with later updates.
        /// </summary>
        public CompanionLivenessEntry Clone()
            => (CompanionLivenessEntry)MemberwiseClone();
    }

    /// <summary>
    /// Thread-safe registry of control-plane clients and the devices they are
    /// bound to, timed on a monotonic clock in seconds.
    /// </summary>
    public sealed class CompanionLiveness
    {
        private readonly TimeProvider _time;
        private readonly object _gate;
        private readonly Dictionary<Guid, CompanionLivenessEntry> _entries;
        private readonly Dictionary<Guid, Guid> _clientByDevice;

        public CompanionLiveness(TimeProvider time = null)
        {
            // A null provider falls back to the system clock.
            _time = time ?? TimeProvider.System;
            _gate = new object();
            _entries = new Dictionary<Guid, CompanionLivenessEntry>();
            _clientByDevice = new Dictionary<Guid, Guid>();
        }

        /// <summary>
        /// Seconds on the provider's monotonic timestamp; only differences between readings are
        /// meaningful.
        /// </summary>
        public double Now => MonotonicClock.Seconds(_time);

        public void Begin(Guid clientId, string remoteHost = null, bool encrypted = false)
        {
            // The time is read before the lock, so the stored time can be earlier than the update
            // by the time spent waiting for the lock.
            var now = Now;
            lock (_gate)
            {
                // A repeated Begin for the same client replaces its entry, so all its statistics
                // start over.
                _entries[clientId] = new CompanionLivenessEntry
                {
                    LastHeard = now,
                    RemoteHost = remoteHost,
                    Opened = now,
                    Encrypted = encrypted,
                };
            }
        }

        public bool IsEncrypted(Guid clientId)
        {
            lock (_gate)
            {
                return _entries.TryGetValue(clientId, out var entry) && entry.Encrypted;
            }
        }

        /// <summary>Whether the client is bound to a device, that is its registration went through.</summary>
        public bool IsRegistered(Guid clientId)
        {
            lock (_gate)
            {
                return _entries.TryGetValue(clientId, out var entry) && entry.DeviceId.HasValue;
            }
        }

        /// <summary>Clients not bound to any device, oldest connection first.</summary>
        public IReadOnlyList<Guid> UnregisteredClientsOldestFirst()
        {
            lock (_gate)
            {
                // The result is built as a list inside the lock, so callers can enumerate it
                // without holding the lock.
                return _entries
                    .Where(p => !p.Value.DeviceId.HasValue)
                    .OrderBy(p => p.Value.Opened)
                    .Select(p => p.Key)
                    .ToList();
            }
        }

        public Guid? BoundClient(Guid deviceId)
        {
            lock (_gate)
            {
                return _clientByDevice.TryGetValue(deviceId, out var clientId) ? clientId : null;
            }
        }

        public void SetVideoAdmitted(bool admitted, Guid deviceId)
        {
            lock (_gate)
            {
                // Device-keyed calls do nothing when the device is unbound or its client is gone.
                if (_clientByDevice.TryGetValue(deviceId, out var clientId) && _entries.TryGetValue(clientId, out var entry))
                    entry.VideoAdmitted = admitted;
            }
        }

        public bool IsVideoAdmitted(Guid deviceId)
        {
            lock (_gate)
            {
                return _clientByDevice.TryGetValue(deviceId, out var clientId)
                    && _entries.TryGetValue(clientId, out var entry)
                    && entry.VideoAdmitted;
            }
        }

        public string ControlHost(Guid deviceId)
        {
            lock (_gate)
            {
                return _clientByDevice.TryGetValue(deviceId, out var clientId) && _entries.TryGetValue(clientId, out var entry)
                    ? entry.RemoteHost
                    : null;
            }
        }

        /// <summary>
        /// A video handshake is allowed only for an admitted device and only from
        /// the host its control connection came from.
        /// </summary>
        public bool VideoHandshakeAllowed(Guid deviceId, EndPoint from)
            => IsVideoAdmitted(deviceId) && VideoHandshakeAllowed(NormalizedHost(from), ControlHost(deviceId));

        /// <summary>
        /// Ordinal string equality; a null on either side refuses.
        /// </summary>
        public static bool VideoHandshakeAllowed(string videoHost, string controlHost)
            => videoHost != null && controlHost != null && videoHost == controlHost;

        /// <summary>
        /// A DnsEndPoint is compared by name and never resolved, so it matches only a control host
        /// recorded as the same name. Any other endpoint type yields null, which refuses the
        /// handshake.
        /// </summary>
        public static string NormalizedHost(EndPoint endpoint) => endpoint switch
        {
            IPEndPoint ip => NormalizedHost(ip.Address.ToString()),
            DnsEndPoint dns => NormalizedHost(dns.Host),
            _ => null,
        };

        /// <summary>
        /// Lower-cases the host, drops an IPv6 zone index and unwraps an
        /// IPv4-mapped IPv6 address.
        /// </summary>
        public static string NormalizedHost(string raw)
        {
            // raw must not be null; a null raw throws here.
            var host = raw.ToLowerInvariant();
            var zone = host.IndexOf('%');
            if (zone >= 0)
                host = host.Substring(0, zone);
            if (host.StartsWith("::ffff:", StringComparison.Ordinal) && host.Substring(7).Contains('.'))
                host = host.Substring(7);
            return host;
        }

        public static string NormalizedHost(IPAddress address)
        {
            if (address == null) return null;
            if (address.IsIPv4MappedToIPv6)
                address = address.MapToIPv4();
            return NormalizedHost(address.ToString());
        }

        /// <summary>
        /// Records traffic from a client; a heartbeat also feeds the heartbeat
        /// interval statistics.
        /// </summary>
        public void Touch(Guid clientId, bool isHeartbeat)
        {
            var now = Now;
            lock (_gate)
            {
                if (!_entries.TryGetValue(clientId, out var entry)) return;
                entry.LastHeard = now;
                if (isHeartbeat)
                {
                    if (entry.LastHeartbeat is { } previous)
                        entry.Heartbeat.AddClamped(now - previous, 4d);
                    entry.LastHeartbeat = now;
                }
            }
        }

        public void SetAdvertisedInterval(double interval, Guid clientId)
        {
            lock (_gate)
            {
                if (_entries.TryGetValue(clientId, out var entry))
                    entry.AdvertisedInterval = interval;
            }
        }

        /// <summary>
        /// Binds a client to a device, taking the device away from any other
        /// client it was bound to, and starts its video history afresh.
        /// </summary>
        public void Bind(Guid clientId, Guid deviceId, bool monitorOnly)
        {
            lock (_gate)
            {
                if (!_entries.TryGetValue(clientId, out var entry)) return;
                // The displaced client is kept but loses its DeviceId, so it is listed as
                // unregistered again and its later Remove leaves the new binding alone.
                if (_clientByDevice.TryGetValue(deviceId, out var previousClient)
                    && previousClient != clientId
                    && _entries.TryGetValue(previousClient, out var previousEntry))
                {
                    previousEntry.DeviceId = null;
                }
                if (entry.DeviceId is { } oldDevice
                    && oldDevice != deviceId
                    && _clientByDevice.TryGetValue(oldDevice, out var oldClient)
                    && oldClient == clientId)
                {
                    _clientByDevice.Remove(oldDevice);
                }
                entry.DeviceId = deviceId;
                entry.MonitorOnly = monitorOnly;
                // Only video history restarts; VideoAdmitted, Paused, Stalled and heartbeat
                // statistics carry over from before the bind.
                entry.ResetVideo();
                _clientByDevice[deviceId] = clientId;
            }
        }

        public void FrameArrived(Guid deviceId)
        {
            var now = Now;
            lock (_gate)
            {
                if (_clientByDevice.TryGetValue(deviceId, out var clientId) && _entries.TryGetValue(clientId, out var entry))
                    entry.NoteFrame(now);
            }
        }

        public void MarkStalled(Guid clientId)
        {
            lock (_gate)
            {
                if (_entries.TryGetValue(clientId, out var entry))
                    entry.Stalled = true;
            }
        }

        public void SetPaused(bool paused, Guid deviceId)
        {
            lock (_gate)
            {
                if (_clientByDevice.TryGetValue(deviceId, out var clientId) && _entries.TryGetValue(clientId, out var entry))
                    entry.Paused = paused;
            }
        }

        public void SuspendVideo(Guid deviceId)
        {
            lock (_gate)
            {
                if (_clientByDevice.TryGetValue(deviceId, out var clientId) && _entries.TryGetValue(clientId, out var entry))
                    entry.VideoSuspended = true;
            }
        }

        public void SetMonitorOnly(bool monitorOnly, Guid deviceId)
        {
            lock (_gate)
            {
                if (_clientByDevice.TryGetValue(deviceId, out var clientId) && _entries.TryGetValue(clientId, out var entry))
                    entry.MonitorOnly = monitorOnly;
            }
        }

        public void ResetVideo(Guid deviceId)
        {
            lock (_gate)
            {
                if (_clientByDevice.TryGetValue(deviceId, out var clientId) && _entries.TryGetValue(clientId, out var entry))
                    entry.ResetVideo();
            }
        }

        /// <summary>
        /// Drops a client, and its device binding if the device is still bound to it.
        /// </summary>
        public void Remove(Guid clientId)
        {
            lock (_gate)
            {
                // The device mapping is dropped only if it still points at this client, since Bind
                // may have handed the device to another client.
                if (_entries.TryGetValue(clientId, out var entry)
                    && entry.DeviceId is { } deviceId
                    && _clientByDevice.TryGetValue(deviceId, out var boundClient)
                    && boundClient == clientId)
                {
                    _clientByDevice.Remove(deviceId);
                }
                _entries.Remove(clientId);
            }
        }

        /// <summary>A copy of every entry, safe to read outside the lock.</summary>
        public IReadOnlyDictionary<Guid, CompanionLivenessEntry> Snapshot()
        {
            lock (_gate)
            {
                // The entries are cloned inside the lock so no copy sees a half-applied update.
                return _entries.ToDictionary(p => p.Key, p => p.Value.Clone());
            }
        }
    }

    /// <summary>
    /// Arrival statistics of one duration: an exponentially weighted mean with an
    /// exponentially weighted mean absolute deviation, both in seconds. The
    /// weight is fixed rather than derived.
    /// </summary>
    public struct ArrivalStats
    {
        public double Mean { get; private set; }
        public double Deviation { get; private set; }
        public int Samples { get; private set; }

        /// <summary>Weight of each new mean sample.</summary>
        public const double MeanWeight = 1.0 / 5.0;

        /// <summary>Weight of each new deviation sample.</summary>
        public const double DeviationWeight = 1.0 / 5.0;

        /// <summary>
        /// Records one duration, in seconds. A non-finite or negative one is
        /// dropped — it cannot come off a monotonic clock, so skipping it
        /// beats folding garbage into the estimator (NaN would poison both
        /// weighted sums).
        /// </summary>
        public void Add(double gap)
        {
            // A zero gap is accepted; only negative and non-finite gaps are skipped.
            if (!double.IsFinite(gap) || gap < 0d) return;
            if (Samples == 0)
            {
                Mean = gap;
                Deviation = 0d;
            }
            else
            {
                // A gap shorter than the mean is weighted down by its ratio to it.
                var correction = Mean > 0d ? Math.Min(1d, gap / Mean) : 1d;
                // Deviation is updated before Mean because it measures the gap against the old
                // mean. Example: Mean 1.0, Deviation 0, gap 0.5 gives correction 0.5, Deviation
                // 0.05, Mean 0.95; a gap of 2.0 instead gives Deviation 0.2, Mean 1.2.
                Deviation += DeviationWeight * correction * (Math.Abs(gap - Mean) - Deviation);
                Mean += MeanWeight * correction * (gap - Mean);
            }
            Samples++;
        }

        /// <summary>
        /// Adds a duration capped at <paramref name="limit"/> x Mean, so one
        /// absurd delta (a timer suspended, a process frozen) enters at most
        /// <c>limit x Mean</c>. Before anything is learned there is nothing to
        /// judge the anomaly against, so the sample lands unclamped.
        /// </summary>
        public void AddClamped(double gap, double limit)
        {
            // Without the Mean > 0 check, a learned mean of zero would clamp every later gap to
            // zero.
            if (Samples > 0 && Mean > 0d)
                Add(Math.Min(gap, Mean * limit));
            else
                Add(gap);
        }

        /// <summary>Forgets everything.</summary>
        public void Reset()
        {
            Mean = 0d;
            Deviation = 0d;
            Samples = 0;
        }
    }

    /// <summary>
    /// The facts the frame-loss decision needs, reduced for
    /// <see cref="CompanionLossMath"/>. Ages are in monotonic seconds; a
    /// <c>null</c> heartbeat interval means no heartbeat rate is known yet.
    /// </summary>
    public readonly record struct FrameInput(
        bool Enabled,
        bool Paused,
        bool MonitorOnly,
        bool VideoSuspended,
        int FrameCount,
        double FrameGap,
        double SinceLastFrame,
        double Multiplier,
        double SinceLastControl,
        double? HeartbeatInterval,
        double HeartbeatJitter,
        double Transit = 0d);

    /// <summary>
    /// Outcome of the frame-loss decision: lost, excluded and why, or when to
    /// check again.
    /// </summary>
    public readonly record struct FrameVerdict(
        bool Lost,
        FrameExclusion? Exclusion,
        double? RecheckIn,
        double FrameThreshold);

    /// <summary>
    /// The pure half of the loss decision — no clock, no dependencies, no
    /// registry state. The caller derives the ages from its own clock, so
    /// <see cref="FrameInput"/> records can be built directly.
    /// </summary>
    public static class CompanionLossMath
    {
        public const int MinFramesForGap = 5;

        /// <summary>
        /// The loss window for a heartbeat stream: <paramref name="missedBeats"/>
        /// baselines plus four deviations (as in RFC 6298's <c>SRTT + 4·RTTVAR</c>),
        /// floored at the larger of <paramref name="minimum"/> and twice the
        /// baseline, and capped at the larger of <paramref name="maximum"/> and
        /// <paramref name="missedBeats"/> baselines. The baseline is the larger of
        /// the observed mean and <paramref name="priorInterval"/>.
        ///
        /// Before <paramref name="minSamples"/> samples are learned, the window is
        /// the larger of <paramref name="maximum"/> and <paramref name="missedBeats"/>
        /// times the prior interval (or the mean if there is none). A non-negative
        /// <paramref name="transit"/> allowance is added on top in both cases.
        /// </summary>
        public static double ControlWindow(
            ArrivalStats stats, double? priorInterval, double minimum, double maximum,
            int missedBeats = 3, int minSamples = 4, double transit = 0d)
        {
            var shift = Math.Max(0d, transit);
            // Warm-up window. Example: maximum 10, missedBeats 3, prior 2 gives 10; with no prior
            // and no samples the mean is 0, so the result is maximum.
            if (stats.Samples < minSamples || stats.Mean <= 0d)
                return Math.Max(maximum, missedBeats * (priorInterval ?? stats.Mean)) + shift;
            var baseline = Math.Max(stats.Mean, priorInterval ?? 0d);

            // The deviation term grows the window when arrivals wobble; the floor
            // keeps a slow but steady link from being declared lost between beats.
            var raw = missedBeats * baseline + 4d * stats.Deviation;
            var ceiling = Math.Max(maximum, missedBeats * baseline);
            // The floor is capped at the ceiling, so a minimum above the maximum cannot push the
            // window past the ceiling.
            var floor = Math.Min(Math.Max(minimum, 2d * baseline), ceiling);
            return Math.Min(Math.Max(raw, floor), ceiling) + shift;
        }

        /// <summary>
        /// The client's monotonic silence — the SMALLEST of
        /// <paramref name="sinceControl"/> and
        /// <paramref name="sinceFrame"/>: while datagrams are still arriving the
        /// heartbeats may legitimately be absent, so every datagram restarts the
        /// silence too; only when both clocks run out does the client count as gone.
        /// A missing or negative frame age falls back to the control age.
        /// </summary>
        public static double Silence(double sinceControl, double? sinceFrame)
            => sinceFrame is { } f && f >= 0 ? Math.Min(sinceControl, f) : sinceControl;

        /// <summary>
        /// The whole decision over an already-reduced <see cref="FrameInput"/>.
        /// The caller supplies ages already computed on whatever monotonic
        /// convention it uses; this method is clock-free.
        ///
        /// The frame threshold is <c>Multiplier x FrameGap</c>; the control
        /// threshold is the heartbeat interval plus its jitter plus the
        /// non-negative transit allowance. A client is lost only when both ages
        /// are past their thresholds; otherwise the verdict says when to recheck.
        /// </summary>
        public static FrameVerdict Verdict(FrameInput i)
        {
            // The threshold is computed before the gates so excluded verdicts still report it.
            double threshold = i.Multiplier * i.FrameGap;

            // State gates: these sessions are not judged for loss.
            FrameVerdict Excluded(FrameExclusion k) =>
                new(false, k, null, threshold);
            if (!i.Enabled) return Excluded(FrameExclusion.Disabled);
            if (i.Paused) return Excluded(FrameExclusion.Paused);
            if (i.MonitorOnly) return Excluded(FrameExclusion.MonitorOnly);
            if (i.VideoSuspended) return Excluded(FrameExclusion.VideoSuspended);
            // The first frame yields no gap, so five frames give at most four learned gaps, fewer
            // if video was suspended.
            if (i.FrameCount < MinFramesForGap || i.FrameGap <= 0)
                return Excluded(FrameExclusion.NoFramesYet);

            // Without a known heartbeat interval there is no control bound to fire.
            if (i.HeartbeatInterval is not { } baseline || baseline <= 0)
                return Excluded(FrameExclusion.NoFramesYet);

            // A negative transit is treated as zero, as in ControlWindow.
            double controlThreshold = baseline + i.HeartbeatJitter + Math.Max(0d, i.Transit);
            double checkIn1 = threshold - i.SinceLastFrame;
            double checkIn2 = controlThreshold - i.SinceLastControl;
            // Loss needs both ages strictly past their thresholds; an age exactly at its threshold
            // is not lost.
            if (checkIn1 < 0 && checkIn2 < 0) return new(true, null, null, threshold);
            // The recheck is the later of the two remaining times, never negative. Example:
            // threshold 3 x 0.04 = 0.12 with 0.2 s since the last frame, and control threshold 1.1
            // with 0.5 s since the last control message, gives a recheck in 0.6 s.
            return new(false, null, Math.Max(Math.Max(checkIn1, checkIn2), 0), threshold);
        }
    }
}
