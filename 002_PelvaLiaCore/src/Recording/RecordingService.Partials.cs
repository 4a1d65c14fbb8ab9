/*
 * Holds the private per-session helper types that RecordingService uses: a record of what Prepare
 * built, one slot per source audio file, and one isolated video file per feed. An IsoFeed builds
 * its H.264 writer lazily from the size of the first frame it sees and drops frames until that
 * writer exists. After that, each frame is stamped through NextPts using the service's epoch and
 * accumulated pause, which are read under the service's _gate lock. Refresh is driven by the
 * health poll and turns the frame counters and writer status into a displayed state.
 */
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

public sealed partial class RecordingService
{
    private sealed record PreparedSession(string Folder, string ProgramPath, DateTime Local);

    /// <summary>
    /// Recorder stays null until the first buffer for this source arrives. Closed is set once
    /// opening fails or the session fails, and later buffers are then ignored.
    /// </summary>
    private sealed class SourceAudioFile(string key, string name)
    {
        public string Key { get; } = key;
        public string Name { get; } = name;
        public IsoAudioRecorder? Recorder;
        public bool Closed;
    }

    private sealed class IsoFeed
    {
        /// <summary>
        /// _last starts at -1 so that the first NextPts call can return 0.
        /// </summary>
        public IsoFeed(string id, string name, string path) { Id = id; Name = name; Path = path; _last = -1; }
        public string Id { get; }
        public string Name { get; }
        public string Path { get; }
        public IRecordingFileWriter? Writer;
        public IsoFeedState State { get; set; }
        public bool Failed;
        private long _last;
        private long _framesTotal, _framesAtLastCheck;
        /// <summary>
        /// A once-only guard set through Interlocked.Exchange. Only the first thread that sees a
        /// null Writer builds it. The guard is never cleared, so a failed build is not attempted
        /// again.
        /// </summary>
        private int _building;
        private long _dropped;

        public void Submit(RecordingService svc, IVideoFrameHandle frame, double hostTime,
            RecordingSessionConfig cfg)
        {
            Interlocked.Increment(ref _framesTotal);
            var w = Writer;
            if (w == null)
            {
                if (Interlocked.Exchange(ref _building, 1) == 0)
                {
                    try
                    {
                        // The plan is fixed H.264 at a 6,000,000 average bitrate, whatever codec
                        // the session uses. Its size comes from the first frame submitted.
                        var container = EncodeQualityPolicy.ResolveContainer(
                            cfg.Container, RecordingCodec.H264);
                        var plan = new EncodePlan(VideoCodec.H264, RecordingCodec.H264,
                            new RateControlPlan.AverageBitrate(6_000_000), cfg.FrameRate * 2,
                            H264HighProfile: false, Hdr: false,
                            frame.Width, frame.Height, cfg.FrameRate);
                        Writer = svc.CreateWriter(new WriterSpec(WriterRole.Iso, Path,
                            RecordingCodec.H264, container, frame.Width, frame.Height,
                            cfg.FrameRate, plan, Hdr: false,
                            new AudioFileSpec(SeparateAudioFormat.Aac, AacBitrate, 48_000, 2),
                            svc._timings.FragmentSeconds, Name: Name), required: false);
                        // CreateWriter returns null instead of throwing for optional writers, so
                        // both a null result and an exception mark the feed failed. SubmitIsoFrame
                        // then stops routing frames here.
                        if (Writer == null) { Failed = true; State = IsoFeedState.Failed; }
                    }
                    catch (Exception)
                    {
                        Failed = true;
                        State = IsoFeedState.Failed;
                    }
                }
                // The frame that triggered the build is counted as dropped, and so is any frame
                // that arrives while another thread is still building.
                Interlocked.Increment(ref _dropped);
                return;
            }
            double paused, epoch;
            // The pause total and the epoch are read together under the service lock, so a
            // concurrent Resume or Commit cannot hand this frame a mismatched pair.
            lock (svc._gate) { paused = svc._pausedAccum; epoch = svc._epoch; }
            w.AppendVideo(frame, NextPts(hostTime, epoch, paused, ref _last));
        }

        public void Refresh()
        {
            // Feeds recorded on the phone keep that state for the whole session.
            if (State == IsoFeedState.OnPhone) return;
            if (Failed) { State = IsoFeedState.Failed; return; }
            var w = Writer;
            if (w != null && w.Status == WriterStatus.Failed)
            {
                Failed = true;
                State = IsoFeedState.Failed;
                Writer = null;
                return;
            }
            var total = Interlocked.Read(ref _framesTotal);
            // Each call compares against the count seen at the previous call. For example, 0
            // frames gives Idle, 120 after 90 gives Recording, and 120 again gives Stalled.
            State = total == 0 ? IsoFeedState.Idle
                : total > _framesAtLastCheck ? IsoFeedState.Recording : IsoFeedState.Stalled;
            _framesAtLastCheck = total;
        }
    }
}
