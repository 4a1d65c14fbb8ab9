/*
 * Drives a review from opening to delivery: StartAsync writes one full-quality clip per camera for
 * a single shared time window, hands the clips to the mirror and marks the review Ready. Pump then
 * keeps each connected tablet in step. It triggers MakeProxies once a device is present and sends
 * at most one proxy at a time per reviewer through SendAsync, whose finally calls Pump again so
 * angles go out one after another. Slow steps run under WithDeadline, tied to the shared
 * cancellation source. After each await the code checks that Current still has the same id,
 * because Finish clears it when the review ends.
 */
using System.Globalization;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

public sealed partial class PlayReviewController
{
    /// <summary>Open a review on the play just played. Returns why it could not open, or null.</summary>
    public async Task<string?> StartAsync(PlayReviewCaller caller)
    {
        var settings = _host.Settings.Clamped();
        // Refusals go through Refuse so the reason is also kept in LastProblem for the status
        // report.
        if (StartRefusal(caller) is { } reason) return Refuse(reason);

        // At most MaxAngles cameras are taken; an empty list is refused before any review state is
        // set.
        var cameras = _host.ReplayCameras(settings.MaxAngles);
        if (cameras.Count == 0)
            return Refuse(L10n.Get("No camera has anything in the replay buffer yet."));

        // Every angle is the same play: one shared window.
        var now = _host.Now;
        var markedStart = _host.LatestActionStart;
        // The window is built from the first camera's oldest buffered time only; when Window gives
        // null the review is refused with the same message as having no cameras.
        var window = PlayReviewWindow.Window(now, markedStart,
            settings.PreRollSeconds, settings.LookbackSeconds,
            _host.Buffer.OldestTime(cameras[0].SourceId));
        if (window is null)
            return Refuse(L10n.Get("No camera has anything in the replay buffer yet."));

        var id = Guid.NewGuid();
        var callerName = CallerName(caller);
        // Setting Current here is what makes StartRefusal turn away a second start, and its Id is
        // what every later await compares against.
        Current = new Active
        {
            Id = id,
            Caller = caller,
            CallerName = callerName,
            StartedAt = _host.UtcNow,
            Clock = new PlayReviewClock(now, settings.ClockSeconds),
        };
        LastProblem = null;
        // A fresh source for each review: Finish cancels the previous one and never replaces it,
        // so a linked token made from the old one would start out cancelled.
        _cts = new CancellationTokenSource();

        var reviewFolder = _host.ReviewFolder();
        var stamp = _host.LocalStamp;
        var angles = new List<PlayReviewAngle>();
        var skipped = new List<string>();

        // Done counts cameras handled, not angles written: a camera skipped for lack of video or a
        // failed write still moves Done on.
        Current.CurrentStage = new Stage.Writing(0, cameras.Count);
        for (var i = 0; i < cameras.Count; i++)
        {
            var camera = cameras[i];
            // All angles share the stamp and differ by camera name; a slash in a name becomes a
            // dash so Path.Combine can't read it as a folder.
            var path = Path.Combine(reviewFolder, $"Review {stamp} {camera.Name.Replace('/', '-')}.mov");
            // A camera with nothing inside the window is dropped without being listed among the
            // skipped.
            if (!_host.Buffer.HasVideo(camera.SourceId, window.Value.Start, window.Value.End))
            {
                Current.CurrentStage = new Stage.Writing(i + 1, cameras.Count);
                continue;
            }

            double? written;
            try
            {
                // Each write may take up to the whole review clock; a timeout surfaces as
                // StepTimedOut and lands in the catch below like any other failure.
                written = await WithDeadline(settings.ClockSeconds,
                    ct => _host.WriteFullQualityAsync(camera.SourceId, new ReplaySpan(window.Value.Start,
                        window.Value.End), path, ct));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures other than cancellation are collected per camera and the loop carries
                // on; an OperationCanceledException escapes StartAsync.
                skipped.Add(L10n.Get("%@: %@", camera.Name, ex.Message));
                if (Current?.Id == id) Current.CurrentStage = new Stage.Writing(i + 1, cameras.Count);
                continue;
            }
            // Finish clears Current, so a missing or different id means this start no longer owns
            // anything and stops quietly without a refusal.
            if (Current?.Id != id) return null;   // cancelled while writing
            Current.CurrentStage = new Stage.Writing(i + 1, cameras.Count);

            // Lead is how far the written clip starts before the window start, never negative:
            // with the window starting at 100.0 and the write returning 98.5, lead is 1.5;
            // returning 101 or null gives 0.
            var lead = Math.Max(0.0, window.Value.Start - (written ?? window.Value.Start));
            // Indexes follow the written angles, not camera positions: with camera 2 of 3 skipped,
            // the angles are 0 and 1.
            angles.Add(new PlayReviewAngle(angles.Count, camera.Name, path, lead));
        }
        if (Current?.Id != id) return null;
        if (angles.Count == 0)
        {
            // The half-made review is torn down before refusing, so no Current is left behind.
            Finish();
            return skipped.Count > 0
                ? Refuse(L10n.Get("No angle could be written — %@.", string.Join("; ", skipped)))
                : Refuse(L10n.Get(
                    "The buffer had no video for that play, so there is nothing to review."));
        }
        // With some angles written the review goes on, and the missing cameras are only reported.
        if (skipped.Count > 0) LastProblem = L10n.Get("Left out: %@.", string.Join("; ", skipped));

        var duration = window.Value.End - window.Value.Start;
        // The mark becomes an offset into the clip, clamped at 0 and dropped when past the end:
        // for a window of 100 to 112, a mark at 104 gives 4, at 95 gives 0, at 115 gives null.
        var markOffset = markedStart is { } ms ? Math.Max(0, ms - window.Value.Start) is var m && m <= duration ? (double?)m : null : null;
        Current.Angles = angles;
        Current.Duration = duration;
        Current.MarkOffset = markOffset;

        // The mirror receives each angle's clip and lead keyed by angle index.
        var initialAngles = angles.ToDictionary(a => a.Index, a => (a.ClipPath, a.Lead));
        var mirror = await _host.CreateMirrorAsync(initialAngles, duration, settings.StateReportSeconds);
        // If the review ended while the mirror was being made, it is disposed here because nothing
        // else holds it.
        if (Current?.Id != id) { mirror.Dispose(); return null; }
        // Opens on angle 0 at the mark, or at the clip start when there is no mark.
        mirror.ShowAlone(0, markOffset ?? 0, id);
        _mirror = mirror;
        Current.CurrentStage = new Stage.Ready();
        // With no tablet connected nobody can acknowledge the angles, so the clock starts now;
        // otherwise ReceiveAck starts it once a reviewer has every angle.
        if (_host.ReviewDevices().Count == 0) StartClock();

        // Opens the review on any tablet already connected and, through Pump, starts the proxies.
        Pump();
        return null;
    }

    /// <summary>
    /// Make a proxy of each angle for the tablets, in the background, once the review is ready. An angle
    /// whose proxy cannot be made is reported and left out of what the tablets are sent.
    /// </summary>
    private void MakeProxies()
    {
        var active = Current;
        // Runs once per review and only after it is Ready; Pump calls it as soon as any device is
        // connected.
        if (active is not { CurrentStage: Stage.Ready } || active.ProxiesStarted) return;
        active.ProxiesStarted = true;
        var id = active.Id;
        var settings = _host.Settings.Clamped();
        // A copy, so the loop doesn't depend on the Angles list it started from being kept.
        var angles = active.Angles.ToList();
        // Started on the caller's thread, not the thread pool: the proxy work runs in the host's
        // own tasks, and each await comes back to the thread that drives the review, so Proxies,
        // LastProblem, the reviewers and their sends are never changed from two threads at once.
        _ = new Func<Task>(async () =>
        {
            foreach (var angle in angles)
            {
                if (Current?.Id != id) return;
                try
                {
                    var source = (await _host.DescribeProxySourceAsync(angle.ClipPath)).Value;
                    var plan = PlayReviewProxyPlan.Make(source.Width, source.Height, source.Duration,
                        source.FrameRate, settings.ProxyLongSide, settings.ProxyBudgetBytes);
                    // The proxy sits next to its clip: a clip ending .mov gets a sibling ending
                    // .proxy.mp4.
                    var proxy = Path.ChangeExtension(angle.ClipPath, null) + ".proxy.mp4";
                    await WithDeadline<object?>(settings.ClockSeconds,
                        async ct =>
                        {
                            await _host.WriteProxyAsync(angle.ClipPath, proxy, plan,
                                settings.ProxyKeyframeSeconds, ct);
                            return null;
                        });
                    if (Current?.Id != id) return;
                    // Pump offers only angles listed in Proxies, so an angle that failed here is
                    // never sent.
                    Current.Proxies[angle.Index] = proxy;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    LastProblem = L10n.Get(
                        "%@ could not be prepared for the tablets: %@.", angle.CameraName, ex.Message);
                }
                // Counted whether the proxy was made or failed, so the progress in Status reaches
                // the total either way.
                if (Current?.Id == id) Current.ProxiesMade++;
                // An angle ready is worth offering now, not only at the end.
                Pump();
            }
        })();
    }

    /// <summary>When the clock starts, and so when reviewers who opened late are told it has.</summary>
    private void StartClock()
    {
        var active = Current;
        if (active == null || active.ClockStarted) return;
        // The clock is rebuilt from now with the same length, so time spent writing and sending
        // doesn't come off it.
        active.Clock = new PlayReviewClock(_host.Now, active.Clock.LengthSeconds);
        active.ClockStarted = true;
        var settings = _host.Settings.Clamped();
        // Opened reviewers get a fresh open payload whose clockRunning and clockRemaining show the
        // running clock; unopened ones get it later from Pump.
        foreach (var reviewer in Reviewers.Values.Where(r => r.Opened))
            if (_host.ReviewDevices().FirstOrDefault(d => d.DeviceId == reviewer.DeviceId) is { } device)
                _host.SendToConnection("companionReviewOpen", OpenPayload(active, settings), device.ConnectionId);
    }

    /// <summary>Run <paramref name="work"/> with the <paramref name="seconds"/> clock as a hard deadline.</summary>
    public async Task<T> WithDeadline<T>(double seconds, Func<CancellationToken, Task<T>> work)
    {
        // Linked to the review's source, so Finish cancelling that source stops both the work and
        // the timer.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var worker = work(stop.Token);
        var hit = _host.DelayAsync(seconds, stop.Token);
        // Awaiting the finished worker again returns its result or rethrows its own exception.
        if (await Task.WhenAny(worker, hit) == worker) return await worker;
        // On timeout the work is cancelled before StepTimedOut is thrown.
        stop.Cancel();
        throw new StepTimedOut(seconds);
    }

    /// <summary>
    /// Bring every connected tablet up to date: open the review on it, and send it the next angle whose
    /// proxy is ready and that it has not had yet.
    /// </summary>
    public void Pump()
    {
        var active = Current;
        // Nothing is sent while angles are being written, since Angles is only filled once writing
        // ends.
        if (active == null || active.Angles.Count == 0) return;
        var settings = _host.Settings.Clamped();
        var devices = _host.ReviewDevices();
        // Proxies are made only once some tablet is connected.
        if (devices.Count > 0 && !active.ProxiesStarted) MakeProxies();
        foreach (var device in devices)
        {
            // Reviewers are keyed by device id and keep their record across reconnects; only the
            // connection fields below are reset.
            if (!_reviewers.TryGetValue(device.DeviceId, out var reviewer))
                _reviewers[device.DeviceId] = reviewer = new PlayReviewReviewer(device.DeviceId, device.Name);
            reviewer.Name = device.Name;
            // A new connection starts the tablet over.
            if (reviewer.ConnectionId != device.ConnectionId)
            {
                reviewer.ConnectionId = device.ConnectionId;
                reviewer.Opened = false;
                reviewer.AnglesSent = new HashSet<int>();
                reviewer.AnglesReceived = new HashSet<int>();
            }
            // The open message goes once per connection, before any clip for it.
            if (!reviewer.Opened)
            {
                _host.SendToConnection("companionReviewOpen", OpenPayload(active, settings), device.ConnectionId);
                reviewer.Opened = true;
            }
            // One proxy in flight per reviewer: the next is the first angle in Angles order with a
            // ready proxy not yet sent, and another only follows after SendAsync's finally clears
            // IsSending and calls Pump.
            if (!reviewer.IsSending)
            {
                var next = active.Angles.FirstOrDefault(a =>
                    active.Proxies.ContainsKey(a.Index) && !reviewer.AnglesSent.Contains(a.Index));
                if (next != null)
                {
                    reviewer.IsSending = true;
                    _ = SendAsync(active.Proxies[next.Index], next.Index, active.Id, device.DeviceId, settings.ChunkBytes);
                }
            }
        }
    }

    /// <summary>What this review tells a tablet: enough to run it and to time it, nothing about playing.</summary>
    public Dictionary<string, string> OpenPayload(Active active, PlayReviewSettings settings)
    {
        string N(double v) => PlayReviewWire.Number(v);
        // Officials get a fixed title; a team's challenge is titled with its caller name.
        var title = active.Caller.IsOfficial ? L10n.Get("Official Review")
                                             : L10n.Get("%@ Challenge", active.CallerName);
        // Numbers all go through PlayReviewWire.Number, and names are joined by newlines with any
        // newline inside a name turned into a space, so each name stays on one line in Angles
        // order.
        return new Dictionary<string, string>
        {
            ["reviewId"] = active.Id.ToString("D").ToUpperInvariant(),
            ["caller"] = active.Caller.Wire,
            ["title"] = title,
            ["angles"] = active.Angles.Count.ToString(CultureInfo.InvariantCulture),
            ["names"] = string.Join("\n", active.Angles.Select(a => a.CameraName.Replace('\n', ' '))),
            ["leads"] = string.Join(",", active.Angles.Select(a => N(a.Lead))),
            ["duration"] = N(active.Duration),
            ["markOffset"] = active.MarkOffset is { } m ? N(m) : "",
            ["stateSeconds"] = N(settings.StateReportSeconds),
            ["clockSeconds"] = N(active.Clock.LengthSeconds),
            ["clockRemaining"] = N(active.ClockRemaining(_host.Now)),
            ["clockRunning"] = active.ClockStarted ? "true" : "false",
        };
    }

    // ------- sending proxies --------------------------------------------------------------

    private async Task SendAsync(string path, int angle, Guid reviewId, Guid deviceId, int chunkBytes)
    {
        // The connection at the start is the one this send belongs to.
        var sentTo = _reviewers.TryGetValue(deviceId, out var reviewer) ? reviewer.ConnectionId : null;
        try
        {
            byte[] data;
            try { data = _host.ReadFile(path); }
            catch (IOException)
            {
                // An unreadable proxy is not offered to this connection again.
                reviewer?.AnglesSent.Add(angle);
                return;
            }
            // Each chunk message carries its index, the chunk count and the file's byte total,
            // with bytes from up to but not including to as base64.
            var ranges = PlayReviewChunks.Ranges(data.Length, chunkBytes);
            for (var n = 0; n < ranges.Count; n++)
            {
                if (Current?.Id != reviewId) return;     // cancelled mid-way
                var device = _host.ReviewDevices().FirstOrDefault(d => d.DeviceId == deviceId);
                // A reconnect partway through stops the send without marking the angle, leaving it
                // for the new connection.
                if (device is null || device.ConnectionId != sentTo) return;
                var (from, to) = ranges[n];
                var sent = await _host.SendAsync("companionReviewClip", new Dictionary<string, string>
                {
                    ["reviewId"] = reviewId.ToString("D").ToUpperInvariant(),
                    ["angle"] = angle.ToString(CultureInfo.InvariantCulture),
                    ["index"] = n.ToString(CultureInfo.InvariantCulture),
                    ["count"] = ranges.Count.ToString(CultureInfo.InvariantCulture),
                    ["bytes"] = data.Length.ToString(CultureInfo.InvariantCulture),
                    ["data"] = Convert.ToBase64String(data, from, to - from),
                }, device.ConnectionId);
                // A failed send stops without marking the angle sent, so it stays eligible the
                // next time Pump runs.
                if (!sent) return;
            }
            // Marked sent only if the connection is unchanged, since a new connection starts with
            // fresh sets.
            if (_reviewers.TryGetValue(deviceId, out var r) && r.ConnectionId == sentTo)
                r.AnglesSent.Add(angle);
        }
        finally
        {
            // Looked up again because Finish may have cleared the reviewers meanwhile; this
            // release is what lets Pump start the next send.
            if (_reviewers.TryGetValue(deviceId, out var r)) r.IsSending = false;
            // Chains the next ready angle, only while this review is still the current one.
            if (Current?.Id == reviewId) Pump();
        }
    }
}
