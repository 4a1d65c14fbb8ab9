/*
 * Checks ProgramFrameSync, which keeps recent copies of each camera's frames so a camera can be
 * shown delayed by a shared hold. It also checks StreamSyncHost, which starts or ends picture and
 * sound holds as a broadcast begins or ends. Times are seconds on one clock. Feed labels each
 * frame by camera and capture time, and its copy function adds a prime, so the assertions can tell
 * stored copies apart from the originals. Copies the sync lets go are passed to the callback given
 * to its constructor.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Recording;
using PelvaLia.Media.Capture;
using PelvaLia.Media.Platform;

namespace PelvaLia.Media.Tests;

/// <summary>Holding cameras of different latency back to a common delay (jobs 7, 18: stream sync).</summary>
public class StreamSyncTests
{
    private static readonly Guid Fast = Guid.NewGuid(), Slow = Guid.NewGuid();
    private const double Period = 0.05;

    private static void Feed(ProgramFrameSync<string> sync, Guid id, double capture, double now) =>
        sync.Observe(id, id == Fast ? "fast" : "slow", $"{id}@{capture}", capture, now, Period, f => f + "'", false);

    [Fact]
    public void The_held_frame_is_the_newest_copy_at_least_the_hold_old()
    {
        var sync = new ProgramFrameSync<string>(null);
        Feed(sync, Fast, 0.0, 0.01);
        // Slow is left out of the latency count, so Fast stays the slowest camera even though Slow
        // arrives 0.30 s late.
        sync.Observe(Slow, "slow", "s", 0.0, 0.30, Period, f => f, excludeFromLatency: true);
        // No hold is set yet, so no held frame exists.
        Assert.Null(sync.Frame(Fast, 0.01));
        Assert.Equal(["fast"], [sync.SlowestCamera!.Value.Item1]);

        sync.SetHold(0.1);
        foreach (var t in new[] { 0.0, 0.05, 0.10, 0.15, 0.20 }) Feed(sync, Fast, t, t + 0.01);
        // At 0.21 with a 0.1 hold, the newest copy captured at or before 0.11 is the one from
        // 0.10.
        Assert.Equal($"{Fast}@{0.1}'", sync.Frame(Fast, 0.21));
        // While no copy is old enough the oldest is shown.
        Assert.Equal($"{Fast}@0'", sync.Frame(Fast, 0.05));
        Assert.Equal(0.1, sync.Hold);
        // A negative hold clears the hold instead of storing it.
        sync.SetHold(-1);
        Assert.Null(sync.Hold);
    }

    [Fact]
    public void Dropped_copies_are_released_when_they_age_out_the_hold_ends_or_the_camera_goes()
    {
        var released = new List<string>();
        var sync = new ProgramFrameSync<string>(released.Add);
        sync.SetHold(0.1);
        foreach (var t in new[] { 0.0, 0.1, 0.2, 0.3, 0.4 }) Feed(sync, Fast, t, t);
        // At 0.4 the hold needs nothing older than the copy at 0.2 (0.4 - 0.1 - 2 frames).
        Assert.Equal([$"{Fast}@0'", $"{Fast}@{0.1}'"], released);

        Feed(sync, Slow, 0.4, 0.4);
        // Slow is not fed during this pass, so EndPass releases its copy and forgets the camera.
        sync.BeginPass();
        Feed(sync, Fast, 0.5, 0.5);
        sync.EndPass();
        Assert.Contains($"{Slow}@{0.4}'", released);
        Assert.Null(sync.Frame(Slow, 1.0));

        released.Clear();
        // Ending the hold releases the three Fast copies still kept (0.3, 0.4 and 0.5), since the
        // copy from 0.2 aged out when 0.5 arrived.
        sync.SetHold(null);
        Assert.Equal(3, released.Count);
        Assert.Null(sync.Frame(Fast, 1.0));
    }

    [Fact]
    public void A_broadcast_holds_picture_and_sound_to_the_slowest_camera_and_releases_them_when_it_ends()
    {
        bool sending = false, recording = true;
        var soundHolds = new List<TimeSpan>();
        var sent = new List<AudioBuffer>();
        var host = new StreamSyncHost(() => true, () => sending, () => recording, () => 0.5, () => 20, () => 1.0 / 30,
            soundHolds.Add, sent.Add);
        var camera = Guid.NewGuid();
        // Each live frame is stamped 0.08 s before now, so the camera shows 0.08 s of latency.
        IVideoFrame Live() => new CpuVideoFrame(FramePool.Rent(16), 2, 2, HostClock.Now - 0.08, 1);

        // Recording alone starts no hold, and unheld sound goes out as it came.
        host.BeginTick();
        var buffer = new AudioBuffer(new float[960], 48000, 2, 1.0);
        host.Audio(buffer);
        Assert.Equal([buffer], sent);
        Assert.Null(host.Held(camera, "Pulpit", Live()));

        sending = true;
        host.BeginTick();
        // This call while sending records the camera's latency, and the hold only appears at the
        // next BeginTick.
        host.Held(camera, "Pulpit", Live());
        host.BeginTick();
        Assert.Equal("Pulpit", host.Hold!.Value.Camera);
        Assert.InRange(host.Hold.Value.Seconds, 0.08, 0.5);
        // The sound hold equals the picture hold plus 0.02 s, compared to three decimals.
        Assert.Equal(host.Hold.Value.Seconds + 0.02, soundHolds[^1].TotalSeconds, 3);
        var live = Live();
        var held = host.Held(camera, "Pulpit", live);
        // The held frame is a separate copy, and it can still be read after the live frame is
        // disposed.
        Assert.NotSame(live, held);
        live.Dispose();
        Assert.NotNull(held!.ReadCpuCopy());

        sending = recording = false;
        // With neither sending nor recording, the hold ends and a zero sound hold is reported.
        host.BeginTick();
        Assert.Null(host.Hold);
        Assert.Equal(TimeSpan.Zero, soundHolds[^1]);
    }
}
