/*
 * Turns a finished recording into a recap, a 9:16 vertical cut, a ranked thumbnail shortlist or a
 * silence report, using the video file and the WebVTT transcript that sit together in one folder.
 * Each public method runs its work inside Task.Run and gets both inputs from Locate. Decoding goes
 * through the nested MfFileReader, a Media Foundation source reader that yields packed BGRA frames
 * and 48 kHz float stereo. The recap and vertical cut stream those frames and samples into a
 * TranscodeSink, which must be finished before the output path is returned. Planning draws on the
 * transcript and, when they are ready, the vision analyzer's person and face detectors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Captions;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Media.Jpeg;
using PelvaLia.Media.Vision;
using Vortice.MediaFoundation;
using TranscriptRow = PelvaLia.Core.Recording.TranscriptRow;
using AudioBuffer = PelvaLia.Core.Recording.AudioBuffer;

namespace PelvaLia.Media.Recording;

/// <summary>
/// Post-recording tools running on Media Foundation: the recap, the vertical cut, the thumbnail
/// shortlist and the silence report. The vertical cut follows the people the vision analyzer
/// finds in the recording.
/// </summary>
public sealed class MfRecordingTools : IRecordingTools
{
    /// <summary>
    /// Extensions Locate accepts for the recording's video, compared case-insensitively.
    /// </summary>
    private static readonly string[] VideoExtensions = [".mov", ".mp4", ".m4v"];

    /// <summary>
    /// Invoked on each vertical cut and thumbnail pass, so the analyzer can be null or not yet
    /// ready. Both passes then carry on without any detections.
    /// </summary>
    private readonly Func<OnnxVisionAnalyzer?> _vision;
    /// <summary>
    /// Read each time a TranscodeSink is created. The sink passes it to the writer's Finish, both
    /// when finishing normally and on Dispose.
    /// </summary>
    private readonly Func<TimeSpan> _finishTimeout;
    private readonly ILog _log;

    /// <summary>
    /// Returned when Locate found no transcript rows. The silence report also uses it as its note.
    /// </summary>
    private const string NoTranscript =
        "That recording has no transcript, so there is nothing to choose moments from. " +
        "A recap needs captions to have been running.";
    private const string NoVideoFile =
        "The video file for that recording could not be found next to its transcript.";
    private const string NoVideoTrack =
        "That recording has no video track this build can read.";

    public MfRecordingTools(Func<OnnxVisionAnalyzer?> vision, Func<TimeSpan> finishTimeout, ILog? log = null)
    {
        _vision = vision;
        _finishTimeout = finishTimeout;
        // Falls back to NullLog so the Warn calls below need no null checks.
        _log = log ?? NullLog.Instance;
    }

    /// <summary>
    /// Picks moments from the transcript for a target length of at least 5 seconds and turns them
    /// into clips. It copies each clip's video and audio back to back into a Recap file beside the
    /// recording. Returns the output path, or null with a message for a missing input, nothing to
    /// recap, cancellation or any failure.
    /// </summary>
    public Task<ToolResult> BuildRecapAsync(string folder, string name, double targetSeconds, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                var located = Locate(folder, name);
                var rows = located.Rows;
                if (rows is not { Count: > 0 }) return new ToolResult(null, NoTranscript);
                var videoPath = located.Video;
                if (videoPath is null) return new ToolResult(null, NoVideoFile);
                using var source = MfFileReader.Open(videoPath, withAudio: true);
                if (source is null) return new ToolResult(null, NoVideoTrack);
                // Prefers the container's duration. When that is 0, the start of the last caption
                // stands in, which leaves out whatever follows it.
                var total = source.Duration > 0 ? source.Duration : located.RowsDuration;

                var moments = RecordingRecap.Moments(rows, total, Math.Max(5, targetSeconds));
                if (moments.Count == 0)
                    return new ToolResult(null, "Nothing in that transcript stood out enough to build a recap from.");
                var clips = RecapPlan.Clips(moments, total, 0.6);
                if (clips.Count == 0) return new ToolResult(null, "There was nothing to put in the recap.");

                var output = Path.Combine(folder, RecapPlan.FileName(name));
                // & ~1 rounds each dimension down to an even number, so 1281×721 becomes 1280×720.
                // AddVideo then trims each full-size source frame to that size.
                using var sink = new TranscodeSink(output, WriterRole.Recap,
                    source.Width & ~1, source.Height & ~1, source.FrameRate,
                    source.HasAudio, _finishTimeout());
                // The output time at which the current clip begins, equal to the sum of earlier
                // clip durations. Example with clips at 10–14 s and 30–33 s: a frame at 31 s lands
                // at 4 + 31 − 30 = 5 s.
                double stamp = 0;
                foreach (var clip in clips)
                {
                    ct.ThrowIfCancellationRequested();
                    // The seek may land before the requested time, so frames earlier than the clip
                    // start are skipped below rather than written.
                    source.Seek(clip.Start);
                    var stop = clip.Start + clip.Duration;
                    // NextVideo returns null at the first frame at or past stop, which ends this
                    // clip. That frame is consumed and not written.
                    while (source.NextVideo(stop, ct) is { } frame)
                    {
                        if (frame.Time < clip.Start) continue;
                        sink.AddVideo(frame.Bgra, source.Width, source.Height, stamp + frame.Time - clip.Start, null);
                    }
                    if (source.HasAudio)
                    {
                        // Reading the video left the reader past the clip, so it seeks back to the
                        // clip start before pulling the audio.
                        source.Seek(clip.Start);
                        double heard = 0;
                        // heard counts the seconds already written, with each float pair being one
                        // 48 kHz stereo frame: 9,600 floats add 0.1 s. The loop stops at the clip
                        // duration or at the first chunk stamped at or past the clip end.
                        while (heard < clip.Duration && source.NextAudio(clip.Start + clip.Duration, ct) is { } samples)
                        {
                            sink.AddAudio(samples);
                            heard += samples.Length / 2.0 / 48_000.0;
                        }
                    }
                    // Advances by the planned duration, not by what was read. A clip whose frames
                    // or audio ran short still keeps its whole slot on the output timeline.
                    stamp += clip.Duration;
                }
                // Throws when the writer cannot close within the timeout. The catch below turns
                // that into a failure message.
                sink.Finish();
                return new ToolResult(output, null);
            }
            catch (OperationCanceledException) { return new ToolResult(null, "Canceled."); }
            catch (Exception e)
            {
                _log.Warn("Recording", $"Recap failed: {e.Message}");
                return new ToolResult(null, e.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Renders the whole recording at 9:16. Each frame is cut to a column window that pans toward
    /// the largest person the analyzer saw near that time, and all of the audio is passed to the
    /// writer. Returns the output path or null with a message.
    /// </summary>
    public Task<ToolResult> BuildVerticalCutAsync(string folder, string name, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                var videoPath = Locate(folder, name).Video;
                if (videoPath is null) return new ToolResult(null, NoVideoFile);
                using var source = MfFileReader.Open(videoPath, withAudio: true);
                if (source is null) return new ToolResult(null, NoVideoTrack);

                // The crop is a 9:16 window inside the source. The render size is what the encoder
                // is opened at and what AddVideo copies out of each frame.
                var (cropW, cropH) = VerticalCropPlan.CropSize(source.Width, source.Height, 9, 16);
                var (outW, outH) = VerticalCropPlan.RenderSize((cropW, cropH));
                if (outW < 2 || outH < 2) return new ToolResult(null, "That recording is too small to cut a vertical version from.");

                // Sample the recording to find someone to point at with the analyzer's person detector.
                var observations = new List<VerticalCropPlan.Observation>();
                var analyzer = _vision.Invoke();
                // Samples one frame every half second of the recording.
                var interval = Math.Max(0.05, 0.5);
                if (analyzer is { ObjectsReady: true })
                {
                    foreach (var at in VerticalCropPlan.SampleTimes(source.Duration, interval))
                    {
                        ct.ThrowIfCancellationRequested();
                        source.Seek(at);
                        // Takes one frame per sample time. When no frame comes back, that sample
                        // time is skipped.
                        if (source.NextVideo(double.MaxValue, ct, single: true) is not { } frame) continue;
                        var persons = analyzer.DetectPersons(new BgraFrame(frame.Bgra, source.Width, source.Height,
                            source.Width * 4, PixelOrder.Bgra));
                        if (persons.Count == 0) continue;
                        // Keeps only the largest box by area, so with several people in view the
                        // crop follows whoever appears biggest.
                        var biggest = persons.OrderByDescending(p => p.Width * p.Height).First();
                        observations.Add(new VerticalCropPlan.Observation(at,
                            new CropRect(biggest.X, biggest.Y, biggest.Width, biggest.Height)));
                    }
                }
                // When no keyframes come back, the cut is abandoned with the NoVideoTrack message.
                // This also guarantees CropX a non-empty list.
                var keys = VerticalCropPlan.Keyframes(observations, source.Width, source.Height, 5);
                if (keys.Count == 0) return new ToolResult(null, NoVideoTrack);

                var output = Path.Combine(folder, VerticalCropPlan.FileName(name));
                using var sink = new TranscodeSink(output, WriterRole.VerticalCut,
                    outW, outH, source.FrameRate, source.HasAudio, _finishTimeout());
                // Rewinds after the sampling seeks so the entire file is encoded from its start.
                source.Seek(0);
                while (source.NextVideo(double.MaxValue, ct) is { } frame)
                {
                    // AddVideo copies outW columns starting at x from each of the first outH
                    // source rows.
                    var x = CropX(keys, frame.Time, source.Width, cropW);
                    sink.AddVideo(frame.Bgra, source.Width, source.Height, frame.Time, (x, outW, outH));
                }
                if (source.HasAudio)
                {
                    // Reading the video left the reader at the end, so it rewinds before copying
                    // the audio.
                    source.Seek(0);
                    while (source.NextAudio(double.MaxValue, ct) is { } samples) sink.AddAudio(samples);
                }
                sink.Finish();
                return new ToolResult(output, null);
            }
            catch (OperationCanceledException) { return new ToolResult(null, "Canceled."); }
            catch (Exception e)
            {
                _log.Warn("Recording", $"Vertical cut failed: {e.Message}");
                return new ToolResult(null, e.Message);
            }
        }, ct);
    }

    /// <summary>
    /// Returns the crop's left edge at a time. Before the first keyframe it holds that keyframe's
    /// X, and after the last it holds the last keyframe's X. Between them it interpolates linearly
    /// between the two surrounding keyframes. Example: keys at 2 s with X 100 and at 4 s with X 300
    /// give X 200 at 3 s. The result is rounded and clamped to 0..sourceW − cropW. keys must be
    /// non-empty.
    /// </summary>
    private static int CropX(IReadOnlyList<VerticalCropPlan.Keyframe> keys, double time, double sourceW, double cropW)
    {
        double x;
        if (time <= keys[0].At) x = keys[0].Crop.X;
        else if (time >= keys[^1].At) x = keys[^1].Crop.X;
        else
        {
            var i = 0;
            while (i + 1 < keys.Count && keys[i + 1].At <= time) i++;
            var span = keys[i + 1].At - keys[i].At;
            // Two keyframes at the same time give a span of 0, and t is then 0 instead of a
            // division by zero.
            var t = span <= 0 ? 0 : (time - keys[i].At) / span;
            x = keys[i].Crop.X + (keys[i + 1].Crop.X - keys[i].Crop.X) * t;
        }
        return (int)Math.Clamp(Math.Round(x), 0, Math.Max(0, sourceW - cropW));
    }

    /// <summary>
    /// Samples one frame every 5 seconds and scores each one for sharpness, brightness and faces.
    /// When a transcript exists, frames are filtered against its dead air. Returns up to six ranked
    /// choices, each carrying its JPEG bytes. Cancellation or any failure yields an empty list.
    /// </summary>
    public Task<IReadOnlyList<ThumbnailChoice>> ThumbnailShortlistAsync(string folder, string name, CancellationToken ct)
    {
        return Task.Run<IReadOnlyList<ThumbnailChoice>>(async () =>
        {
            try
            {
                var located = Locate(folder, name);
                var videoPath = located.Video;
                if (videoPath is null) return Array.Empty<ThumbnailChoice>();
                using var source = MfFileReader.Open(videoPath, withAudio: false);
                if (source is null) return Array.Empty<ThumbnailChoice>();
                var total = source.Duration > 0 ? source.Duration : located.RowsDuration;

                var interval = Math.Max(5.0, 0.5);
                var analyzer = _vision.Invoke();
                var frames = new List<ThumbnailCandidates.Frame>();
                // JPEGs are keyed by sample time so each ranked candidate can find its image again
                // through its frame's At.
                var jpegs = new Dictionary<double, byte[]>();
                for (var at = 0.0; at < total; at += interval)
                {
                    ct.ThrowIfCancellationRequested();
                    source.Seek(at);
                    if (source.NextVideo(double.MaxValue, ct, single: true) is not { } frame) continue;
                    // Sharpness and exposure from a small grayscale.
                    const int gw = 320;
                    // Keeps the source aspect ratio at 320 wide, with at least 3 rows: a 1920×1080
                    // frame gives 180 rows.
                    var gh = Math.Max(3, (int)Math.Round(gw * (double)source.Height / source.Width));
                    var gray = Gray(frame.Bgra, source.Width, source.Height, gw, gh);
                    var faces = analyzer is not { FacesReady: true }
                        ? Array.Empty<PelvaLia.Core.AutoSwitcher.FaceObservation>()
                        : analyzer.DetectFaces(new BgraFrame(frame.Bgra, source.Width, source.Height,
                            source.Width * 4, PixelOrder.Bgra));
                    // Height of the tallest face box divided by the frame height. It is 0 when no
                    // face was found or detection is not ready.
                    var face = faces.Count == 0 ? 0 : faces.Max(x => x.Box.Height) / source.Height;
                    frames.Add(new ThumbnailCandidates.Frame(at, ThumbnailCandidates.Sharpness(gray, gw, gh),
                        ThumbnailCandidates.Brightness(gray), faces.Count, face));
                    // Every sampled frame is encoded at full size with quality 0.9 before ranking,
                    // not just the frames that are kept.
                    jpegs[at] = await WicJpeg.EncodeAsync(frame.Bgra, source.Width, source.Height,
                        source.Width, source.Height, 0.9);
                }

                var rows = located.Rows;
                // Without transcript rows there is no dead air to test against, so every sampled
                // frame stays usable.
                var usable = rows is not { Count: > 0 }
                    ? frames
                    : ThumbnailCandidates.Usable(frames, ThumbnailCandidates.DeadAir(rows, total, 5));
                return ThumbnailCandidates.Ranked(usable, 1, 0.6, 0.8).Take(6)
                    .Select(c => new ThumbnailChoice(c.Frame.At, c.Score, c.Reasons, jpegs[c.Frame.At]))
                    .ToList();
            }
            catch (OperationCanceledException) { return Array.Empty<ThumbnailChoice>(); }
            catch (Exception e)
            {
                _log.Warn("Recording", $"Thumbnails failed: {e.Message}");
                return Array.Empty<ThumbnailChoice>();
            }
        }, ct);
    }

    /// <summary>
    /// Writes the chosen frame's JPEG bytes to Thumbnail-{name}.jpg in the folder, replacing any
    /// existing file of that name. IO and access errors come back as messages, and other exceptions
    /// fault the task.
    /// </summary>
    public Task<ToolResult> SaveThumbnailAsync(string folder, string name, ThumbnailChoice choice, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            try
            {
                var path = Path.Combine(folder, $"Thumbnail-{name}.jpg");
                File.WriteAllBytes(path, choice.Jpeg);
                return new ToolResult(path, null);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new ToolResult(null, e.Message);
            }
        }, ct);
    }

    /// <summary>Gray downsample for scoring, nearest neighbour, BGRA in.</summary>
    private static byte[] Gray(ReadOnlyMemory<byte> bgra, int w, int h, int gw, int gh)
    {
        var gray = new byte[gw * gh];
        var span = bgra.Span;
        for (var y = 0; y < gh; y++)
        {
            // Nearest-neighbour source row, clamped to the last row. The column below is chosen
            // the same way.
            var sy = Math.Min(h - 1, y * h / gh);
            for (var x = 0; x < gw; x++)
            {
                var sx = Math.Min(w - 1, x * w / gw);
                var o = (sy * w + sx) * 4;
                // The weights 29, 150 and 77 apply to B, G and R and sum to 256, so >> 8 divides
                // by 256. Pure white stays 255 and pure black stays 0.
                gray[y * gw + x] = (byte)((span[o] * 29 + span[o + 1] * 150 + span[o + 2] * 77) >> 8);
            }
        }
        return gray;
    }

    /// <summary>
    /// Lists the silent stretches of a recording from its transcript and, when the audio can be
    /// read, its measured levels. Without transcript rows it returns an empty report carrying the
    /// NoTranscript note.
    /// </summary>
    public Task<SilenceReport> SilenceReviewAsync(string folder, string name, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            var located = Locate(folder, name);
            var rows = located.Rows;
            if (rows is not { Count: > 0 })
                return new SilenceReport([], NoTranscript);

            // The recording's own duration, so the stretch between the last caption and the end
            // of the file is judged as silence rather than ignored. Falls back to the rows if
            // the file will not open.
            var total = located.RowsDuration;
            // Stays null when there is no video file or reading the levels throws. Stretches then
            // works from the transcript alone.
            IReadOnlyList<RecordingSilence.LevelSample>? levels = null;
            if (located.Video is { } video)
            {
                try
                {
                    levels = ReadLevels(video, ct, out var fileDuration);
                    // The file's duration only ever lengthens total, never shortens it.
                    if (fileDuration > total) total = fileDuration;
                }
                catch (OperationCanceledException) { return new SilenceReport([], "Canceled."); }
                catch (Exception e) { _log.Warn("Recording", $"Silence levels failed: {e.Message}"); }
            }
            var stretches = RecordingSilence.Stretches(rows, total, levels, 8, 18);
            string? note = null;
            // Both a failed read (null) and a non-float audio format (empty list) produce this
            // note.
            if (levels is null or { Count: 0 })
                note = "The audio could not be measured, so every gap is listed as a bookmark " +
                       "rather than offered as a cut.";
            return new SilenceReport(stretches, note);
        }, ct);
    }

    /// <summary>
    /// Quarter-second RMS levels in dB for the silence pass, read through NAudio as float
    /// samples. Empty when the reader does not hand out floats.
    /// </summary>
    private static IReadOnlyList<RecordingSilence.LevelSample> ReadLevels(
        string path, CancellationToken ct, out double duration)
    {
        // Starts NAudio's Media Foundation support before the reader is created.
        NAudio.MediaFoundation.MediaFoundationApi.Startup();
        using var reader = new MediaFoundationReader(path,
            new MediaFoundationReader.MediaFoundationReaderSettings { RequestFloatOutput = true });
        var format = reader.WaveFormat;
        duration = reader.TotalTime.TotalSeconds;

        var window = 0.25;
        // Bytes in a quarter second of interleaved float samples. At 48 kHz stereo that is 12,000
        // × 2 × 4 = 96,000.
        var bytesPerWindow = (int)(format.SampleRate * window) * format.Channels * sizeof(float);
        var raw = new byte[bytesPerWindow];
        var floats = new float[bytesPerWindow / sizeof(float)];
        var samples = new List<RecordingSilence.LevelSample>();
        // A non-float format returns the empty list, and duration has already been set.
        if (format.Encoding != WaveFormatEncoding.IeeeFloat) return samples;

        double at = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // count is in floats and spans all channels together.
            var count = reader.Read(raw, 0, raw.Length) / sizeof(float);
            if (count <= 0) break;
            Buffer.BlockCopy(raw, 0, floats, 0, count * sizeof(float));
            double sum = 0;
            // The RMS is taken over every interleaved sample in the chunk, so both channels are
            // mixed into one level.
            for (var i = 0; i < count; i++) sum += (double)floats[i] * floats[i];
            var rms = Math.Sqrt(sum / count);
            samples.Add(new RecordingSilence.LevelSample(at,
                rms <= 0 ? -160 : Math.Max(-160, 20 * Math.Log10(rms))));
            // Advances by one window per read, so each level is labelled with the start of its
            // quarter second.
            at += window;
        }
        return samples;
    }

    /// <summary>
    /// The video file and transcript rows beside a recording, with the start of the last row.
    /// Either may be absent.
    /// </summary>
    private sealed record Located(string? Video, IReadOnlyList<TranscriptRow>? Rows, double RowsDuration);

    /// <summary>
    /// Reads Transcript-{name}.txt from the folder as WebVTT and looks for a video named exactly
    /// name (case-sensitive) with one of the VideoExtensions. An IOException while reading leaves
    /// rows null, and a missing folder leaves video null. When several files match, whichever the
    /// enumeration yields first is taken.
    /// </summary>
    private static Located Locate(string folder, string name)
    {
        var path = Path.Combine(folder, $"Transcript-{name}.txt");
        IReadOnlyList<TranscriptRow>? rows = null;
        if (File.Exists(path))
        {
            try
            {
                rows = TranscriptWebVTT.ParseRows(File.ReadAllText(path))
                    .Select(r => new TranscriptRow(r.Start, r.Text)).ToList();
            }
            catch (IOException) { }
        }
        string? video = null;
        if (Directory.Exists(folder))
        {
            video = Directory.EnumerateFiles(folder)
                .FirstOrDefault(f => VideoExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)
                                     && string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.Ordinal));
        }
        double duration = 0;
        // Start of the last row, or 0 without rows. Callers use it as a fallback length for the
        // recording.
        if (rows is { Count: > 0 }) duration = rows[^1].Start;
        return new Located(video, rows, duration);
    }

    /// <summary>The slice of a recording file the tools need: decoded frames and float PCM.</summary>
    internal sealed class MfFileReader : IDisposable
    {
        /// <summary>
        /// Shared with TranscodeSink's audio spec and the sample arithmetic in the callers, which
        /// assume 48 kHz stereo.
        /// </summary>
        public const int AudioRate = 48_000;

        private readonly IMFSourceReader _reader;
        /// <summary>
        /// Bytes per row in the decoded buffer, always stored as a positive value. _bottomUp
        /// records whether the source stride was negative, in which case frames are flipped on
        /// copy.
        /// </summary>
        private readonly int _stride;
        private readonly bool _bottomUp;

        public int Width { get; }
        public int Height { get; }
        public double Duration { get; }
        public int FrameRate { get; }
        public bool HasAudio { get; }

        private MfFileReader(IMFSourceReader reader, int w, int h, int stride, bool bottomUp,
            double duration, int fps, bool audio)
        {
            _reader = reader;
            Width = w;
            Height = h;
            _stride = Math.Abs(stride);
            _bottomUp = bottomUp;
            Duration = duration;
            FrameRate = fps;
            HasAudio = audio;
        }

        /// <summary>
        /// Opens a recording file, asking the source reader for RGB32 frames and, when wanted,
        /// float stereo PCM at 48 kHz. Null when the file cannot be read.
        /// </summary>
        public static MfFileReader? Open(string path, bool withAudio = false)
        {
            try
            {
                // Video processing lets the source reader convert decoded frames to the RGB32 type
                // requested below. DXVA is turned off.
                using var attrs = MediaFactory.MFCreateAttributes(2);
                attrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
                attrs.Set(SourceReaderAttributeKeys.DisableDxva, 1u);
                var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);

                var fps = 30;
                using (var native = reader.GetNativeMediaType((int)SourceReaderIndex.FirstVideoStream, 0))
                {
                    try
                    {
                        // Media Foundation packs the frame rate as numerator in the high 32 bits
                        // and denominator in the low 32 bits, so 30000/1001 rounds to 30. When the
                        // attribute is missing, fps stays at 30.
                        var rate = native.GetUInt64(MediaTypeAttributeKeys.FrameRate);
                        var n = (int)(rate >> 32);
                        var d = (int)(rate & 0xFFFFFFFF);
                        if (n > 0 && d > 0) fps = (int)Math.Round((double)n / d);
                    }
                    catch (SharpGen.Runtime.SharpGenException) { }
                }

                using var media = MediaFactory.MFCreateMediaType();
                media.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                media.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                // Set before reading FrameSize and DefaultStride, so those values describe the
                // RGB32 output rather than the native format.
                reader.SetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream, media);

                using var current = reader.GetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream);
                // Packs width in the high 32 bits and height in the low 32 bits.
                var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                var w = (int)(size >> 32);
                var h = (int)(size & 0xFFFFFFFF);
                var stride = unchecked(w * 4);
                // DefaultStride can be negative for bottom-up images. When it is absent, the
                // stride falls back to w·4.
                try { stride = (int)current.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
                catch (SharpGen.Runtime.SharpGenException) { }

                double duration = 0;
                try
                {
                    var value = reader.GetPresentationAttribute(SourceReaderIndex.MediaSource,
                        PresentationDescriptionAttributeKeys.Duration);
                    // Media Foundation durations are in 100-nanosecond units. The value stays 0
                    // when unavailable, and callers then fall back to the transcript.
                    duration = Convert.ToInt64(value.Value) / 10_000_000.0;
                }
                catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or InvalidCastException or NullReferenceException)
                { }

                var audio = false;
                if (withAudio)
                {
                    try
                    {
                        using var pcm = MediaFactory.MFCreateMediaType();
                        pcm.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                        pcm.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Float);
                        pcm.Set(MediaTypeAttributeKeys.AudioNumChannels, 2u);
                        pcm.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)AudioRate);
                        pcm.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 32u);
                        // A block alignment of 8 is 2 channels × 4 bytes, so the average rate is
                        // 48,000 × 8 = 384,000 bytes per second.
                        pcm.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 8u);
                        pcm.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(AudioRate * 8));
                        reader.SetCurrentMediaType((int)SourceReaderIndex.FirstAudioStream, pcm);
                        reader.SetStreamSelection((int)SourceReaderIndex.FirstAudioStream, true);
                        // Set only when both the type and the selection succeed. Otherwise the
                        // reader opens for video only.
                        audio = true;
                    }
                    catch (SharpGen.Runtime.SharpGenException) { }
                }

                // The frame rate is clamped to 1..120 before it reaches the encoder.
                return new MfFileReader(reader, w, h, stride, stride < 0,
                    duration, Math.Clamp(fps, 1, 120), audio);
            }
            catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or COMException)
            {
                // Only SharpGen and COM failures become null. Any other exception propagates to
                // the caller.
                return null;
            }
        }

        public void Seek(double seconds)
        {
            // Converts seconds to 100-nanosecond units, with negative times clamped to 0.
            _reader.SetCurrentPosition((long)(Math.Max(0, seconds) * 10_000_000));
        }

        /// <summary>
        /// Next video frame before <paramref name="end"/>, as packed BGRA with the buffer's stride
        /// folded away, or null at the end of the stream.
        /// </summary>
        public unsafe VideoFrame? NextVideo(double end, CancellationToken ct, bool single = false)
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                using var sample = _reader.ReadSample((int)SourceReaderIndex.FirstVideoStream, 0,
                    out _, out var flags, out var timestamp);
                // End of stream and a read error both return null, and callers treat either one as
                // the end.
                if (flags.HasFlag(SourceReaderFlag.EndOfStream) ||
                    flags.HasFlag(SourceReaderFlag.Error))
                    return null;
                // A sample can be null with no end flag set. The loop keeps reading in that case.
                if (sample is null) continue;
                var time = timestamp / 10_000_000.0;
                // A frame at or past end is read and dropped, so a caller wanting more must seek
                // again.
                if (!single && time >= end) return null;

                using var buffer = sample.ConvertToContiguousBuffer();
                buffer.Lock(out var pointer, out _, out var currentLength);
                try
                {
                    // A buffer shorter than a full frame is skipped. The finally block still
                    // unlocks it on continue.
                    if (currentLength < _stride * Height) continue;
                    var pixels = new byte[Width * Height * 4];
                    // Strips the row padding, forces alpha opaque and flips bottom-up images into
                    // a freshly allocated array.
                    PixelConvert.BgraFromBgrx(new ReadOnlySpan<byte>((void*)pointer, _stride * Height),
                        _stride, Width, Height, pixels, forceOpaque: true, flipVertical: _bottomUp);
                    return new VideoFrame(pixels, time);
                }
                finally { buffer.Unlock(); }
            }
        }

        /// <summary>Next float32 stereo chunk before <paramref name="end"/>, or null at the end.</summary>
        public unsafe float[]? NextAudio(double end, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            using var sample = _reader.ReadSample((int)SourceReaderIndex.FirstAudioStream, 0,
                out _, out var flags, out var timestamp);
            if (flags.HasFlag(SourceReaderFlag.EndOfStream) ||
                flags.HasFlag(SourceReaderFlag.Error) ||
                sample is null)
                return null;
            // A chunk at or past end is consumed and reported as null.
            if (timestamp / 10_000_000.0 >= end) return null;
            using var buffer = sample.ConvertToContiguousBuffer();
            buffer.Lock(out var pointer, out _, out var currentLength);
            try
            {
                // The float count is rounded down to an even number so stereo pairs stay whole:
                // 38,404 bytes give 9,601 floats, which become 9,600.
                var floats = new float[currentLength / sizeof(float) / 2 * 2];
                new ReadOnlySpan<float>((void*)pointer, floats.Length).CopyTo(floats);
                return floats;
            }
            finally { buffer.Unlock(); }
        }

        public void Dispose() => _reader.Dispose();
    }

    internal sealed record VideoFrame(byte[] Bgra, double Time);

    /// <summary>
    /// One output file: the FFmpeg writer fed with time-stamped BGRA frames and float PCM, and
    /// closed within the finish timeout.
    /// </summary>
    internal sealed class TranscodeSink : IDisposable
    {
        private readonly IRecordingFileWriter _writer;
        private readonly int _width;
        private readonly int _height;
        private readonly TimeSpan _finishTimeout;
        /// <summary>
        /// Running count of audio frames per channel, used as the position of the next chunk. Audio
        /// positions are therefore continuous and independent of video timestamps.
        /// </summary>
        private long _audioSamples;

        public TranscodeSink(string path, WriterRole role, int width, int height, int frameRate,
            bool audio, TimeSpan finishTimeout)
        {
            _width = width;
            _height = height;
            _finishTimeout = finishTimeout;
            // Output is H.264 in MP4, with 192 kbps AAC stereo at AudioRate when audio is wanted.
            var spec = new WriterSpec(role, Path: path, RecordingCodec.H264, RecordingContainer.Mp4,
                Width: width, Height: height, FrameRate: frameRate,
                Plan: null, Hdr: false,
                Audio: audio
                    ? new AudioFileSpec(SeparateAudioFormat.Aac, 192_000, MfFileReader.AudioRate, 2)
                    : null,
                5.0, null);
            _writer = new FfmpegFileWriter(spec, 6);
        }

        /// <summary>
        /// Appends one BGRA frame, cut to the given columns when cropping, or else cut down to
        /// the size the encoder was opened at.
        /// </summary>
        public void AddVideo(byte[] bgra, int sourceW, int sourceH, double seconds,
            (int X, int Width, int Height)? crop = null)
        {
            var frame = bgra;
            if (crop is { } c)
            {
                // Copies c.Width pixels starting at column c.X from each of the first c.Height
                // source rows.
                frame = new byte[c.Width * c.Height * 4];
                for (var y = 0; y < c.Height; y++)
                {
                    Buffer.BlockCopy(bgra, (y * sourceW + c.X) * 4, frame, y * c.Width * 4, c.Width * 4);
                }
            }
            else if (sourceW != _width || sourceH != _height)
            {
                // Copies the first _width columns of the first _height rows, which drops the odd
                // column or row removed by the even rounding.
                frame = new byte[_width * _height * 4];
                for (var y = 0; y < _height; y++)
                {
                    Buffer.BlockCopy(bgra, y * sourceW * 4, frame, y * _width * 4, _width * 4);
                }
            }
            var buffer = new BufferFrame(frame, _width, _height);
            // Timestamps are in 90 kHz ticks, so 1.5 s becomes 135,000.
            var ts = (long)(Math.Max(0, seconds) * 90_000);
            // A false return means the frame was not accepted yet. The loop yields and retries
            // until the frame is taken or the writer reports Failed, which becomes an IOException.
            while (!_writer.AppendVideo(buffer, ts))
            {
                if (_writer.Status == WriterStatus.Failed)
                    throw new IOException(_writer.Error ?? "The encoder failed.");
                Thread.Sleep(0);
            }
        }

        public void AddAudio(float[] interleaved)
        {
            var buffer = new AudioBuffer(interleaved, MfFileReader.AudioRate, 2, 0);
            _writer.AppendAudio(buffer, _audioSamples);
            // Advances by stereo frames, so 9,600 floats move the position by 4,800.
            _audioSamples += interleaved.Length / 2;
        }

        public void Finish()
        {
            if (!_writer.Finish(_finishTimeout))
                throw new IOException(_writer.Error ?? "The file could not be finished.");
        }

        // A sink left before Finish (canceled or failed) still finishes its writer, which closes
        // the encoder and the output file.
        public void Dispose() { if (_writer.Status != WriterStatus.Finished) _writer.Finish(_finishTimeout); }
    }

    /// <summary>
    /// Wraps one BGRA array for the writer. Retain returns the same instance and Dispose does
    /// nothing, so the array stays alive through the writer's reference. The sink never writes to a
    /// frame's array again after handing it over.
    /// </summary>
    private sealed class BufferFrame : Encode.IMediaFrame, IVideoFrameHandle, Encode.IRetainedFrame, IDisposable
    {
        private readonly byte[] _data;
        private readonly int _width;
        private readonly int _height;

        public BufferFrame(byte[] data, int width, int height)
        {
            _data = data;
            _width = width;
            _height = height;
        }

        public int Width => _width;
        public int Height => _height;
        public Encode.IRetainedFrame Retain() => this;
        public ReadOnlyMemory<byte> ReadBgra() => _data;
        public void Dispose() { }
    }
}
