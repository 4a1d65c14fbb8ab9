/*
 * Writes a video stream, an audio stream or both into an MP4 file through a Media Foundation sink
 * writer. The constructor acquires the MF runtime, builds the GPU texture ring for video roles,
 * configures the streams, begins writing and only then starts a background thread. AppendVideo and
 * AppendAudio run on callers' threads and push work records into one blocking queue, which Run
 * drains in order; a Stop record makes Run finalize the file. Finish enqueues Stop, closes the
 * queue, waits for Run to signal _done and then releases the writer, device manager, ring textures
 * and runtime reference exactly once. _videoQueued is shared by both sides through Interlocked to
 * bound pending video.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Media.Capture;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Encode;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.MediaFoundation;
using D3D11 = Vortice.Direct3D11.D3D11;

namespace PelvaLia.Media.Recording;

// Media Foundation sink writer. Video frames are copied into a texture ring sized
// to the output stream; audio arrives as float PCM and is converted to 16-bit on
// the worker thread.
public sealed class MfSinkWriterWriter : IRecordingFileWriter
{
    /// <summary>
    /// Keys for encoder properties, passed by Guid into the attribute store that SetInputMediaType
    /// receives for the video stream.
    /// </summary>
    private static readonly MediaAttributeKey<uint> RateControlMode =
        new("1c0608e9-370c-4710-8a58-cb6181c42423", "CODECAPI_AVEncCommonRateControlMode");
    private static readonly MediaAttributeKey<uint> CommonQuality =
        new("fcbf57a3-7ea5-4b0c-9644-69b40c39c391", "CODECAPI_AVEncCommonQuality");
    private static readonly MediaAttributeKey<uint> MeanBitRate =
        new("f7222374-2144-4815-b550-a37f8e12ee52", "CODECAPI_AVEncCommonMeanBitRate");
    private static readonly MediaAttributeKey<uint> GopSize =
        new("95f31b26-95a4-41aa-9303-246a7fc6eef1", "CODECAPI_AVEncMPVGOPSize");

    private readonly WriterSpec _spec;
    private readonly ProgramCompositor _compositor;
    /// <summary>
    /// Video, audio and Stop records share this one FIFO, so the worker writes them in the order
    /// callers added them.
    /// </summary>
    private readonly BlockingCollection<Work> _queue = new(new ConcurrentQueue<Work>());
    private readonly Thread _thread;
    /// <summary>
    /// Upper bound on video frames that are enqueued but not yet written; counted by _videoQueued.
    /// </summary>
    private readonly int _maxVideoQueue;
    private readonly ID3D11Texture2D?[] _ring;
    /// <summary>
    /// Set by Run whenever it exits, by Stop or by failure; Finish waits on it before disposing.
    /// </summary>
    private readonly ManualResetEventSlim _done = new();
    private IMFSinkWriter? _writer;
    private IMFDXGIDeviceManager? _manager;
    /// <summary>
    /// Stay -1 when the role has no such stream, which makes the matching Append method refuse
    /// input.
    /// </summary>
    private int _videoStream = -1;
    private int _audioStream = -1;
    private int _ringIndex;
    private int _videoQueued;
    private volatile WriterStatus _status;
    private string? _error;
    /// <summary>
    /// 0 until Dispose first runs, then 1; this makes repeated Dispose calls no-ops.
    /// </summary>
    private int _disposed;

    public MfSinkWriterWriter(WriterSpec spec, ProgramCompositor compositor, int maxVideoQueue = 6, int textureRing = 4)
    {
        _spec = spec;
        _compositor = compositor;
        // Both sizes are clamped, so a queue of 0 still admits one frame and the ring always has
        // at least two textures.
        _maxVideoQueue = Math.Max(1, maxVideoQueue);
        // Every Acquire here is paired with the single Release in Dispose, including the failure
        // path below.
        MfRuntime.Acquire();
        try
        {
            _ring = CreateRing(Math.Max(2, textureRing));
            Open();
        }
        catch
        {
            Dispose();  // CreateRing or Open failed: release what was taken
            throw;
        }
        // The worker starts only after Open succeeded, so Run never sees a null _writer.
        _thread = new Thread(Run) { IsBackground = true, Name = "MF writer " + System.IO.Path.GetFileName(spec.Path) };
        _thread.Start();
    }

    public string Path => _spec.Path;
    public WriterStatus Status => _status;
    public string? Error => _error;

    private ID3D11Texture2D?[] CreateRing(int n)
    {
        // Audio-only roles get an empty ring, and WriteVideo is never reached for them because
        // _videoStream stays -1.
        if (!_spec.Role.IsVideo()) return [];
        var ring = new ID3D11Texture2D?[n];
        // Texture creation holds the compositor's gate, like every other use of its device in this
        // class.
        lock (_compositor.Gate)
            for (var i = 0; i < n; i++)
                ring[i] = _compositor.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)_spec.Width, Height = (uint)_spec.Height, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
                });
        return ring;
    }

    private void Open()
    {
        using var attributes = MediaFactory.MFCreateAttributes(4);
        // The attributes are set before the sink writer is created because it reads them only at
        // creation.
        attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        attributes.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Fmpeg4);
        if (_spec.Role.IsVideo())
        {
            // For video roles the compositor's D3D11 device is handed to the writer, so the ring
            // textures can be passed as DXGI surface buffers in WriteVideo.
            _manager = MediaFactory.MFCreateDXGIDeviceManager();
            _manager.ResetDevice(_compositor.Device);
            attributes.Set(SinkWriterAttributeKeys.D3DManager, _manager);
        }
        _writer = MediaFactory.MFCreateSinkWriterFromURL(_spec.Path, null, attributes);
        if (_spec.Role.IsVideo())
        {
            var plan = _spec.Plan;
            // An HDR file is never H.264.
            var hevc = _spec.Codec == RecordingCodec.Hevc || _spec.Hdr;
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                output.Set(MediaTypeAttributeKeys.Subtype, hevc ? VideoFormatGuids.Hevc : VideoFormatGuids.H264);
                // The plan's rate control is authoritative; otherwise the default
                // average bitrate applies.
                var bits = plan?.RateControl is RateControlPlan.AverageBitrate ab
                    ? ab.BitsPerSecond
                    : EncodeQualityPolicy.DefaultAverageBitrate(_spec.Width, _spec.Height);
                output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bits);
                output.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
                output.Set(MediaTypeAttributeKeys.FrameSize, Pack(_spec.Width, _spec.Height));
                output.Set(MediaTypeAttributeKeys.FrameRate, Pack(_spec.FrameRate, 1));
                output.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
                // H.264 uses the High profile unless the plan turns it off.
                if (!hevc && (plan?.H264HighProfile ?? true)) output.Set(MediaTypeAttributeKeys.Mpeg2Profile, 100u);
                _videoStream = _writer.AddStream(output);
                using var input = MediaFactory.MFCreateMediaType();
                input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Argb32);
                input.Set(MediaTypeAttributeKeys.InterlaceMode, 2u);
                input.Set(MediaTypeAttributeKeys.FrameSize, Pack(_spec.Width, _spec.Height));
                input.Set(MediaTypeAttributeKeys.FrameRate, Pack(_spec.FrameRate, 1));
                input.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
                using var encoder = MediaFactory.MFCreateAttributes(4);
                // A constant-quality plan selects quality mode; CBR stays the default.
                if (plan?.RateControl is RateControlPlan.ConstantQuality cq)
                {
                    encoder.Set(RateControlMode.Guid, 3u);  // eAVEncCommonRateControlMode_Quality
                    // A Quality of 0.75 becomes 75.
                    encoder.Set(CommonQuality.Guid, (uint)Math.Round(cq.Quality * 100));
                }
                else
                {
                    encoder.Set(RateControlMode.Guid, 0u);  // eAVEncCommonRateControlMode_CBR
                    encoder.Set(MeanBitRate.Guid, (uint)bits);
                }
                // With no positive keyframe interval in the plan, the GOP is two seconds of
                // frames, e.g. 60 frames at 30 fps.
                encoder.Set(GopSize.Guid, (uint)(plan?.KeyframeIntervalFrames is > 0
                    ? plan.KeyframeIntervalFrames : _spec.FrameRate * 2));
                _writer.SetInputMediaType(_videoStream, input, encoder);
            }
        }
        if (_spec.Audio is { } audio)
        {
            using (var output = MediaFactory.MFCreateMediaType())
            {
                output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                output.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                output.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)audio.Channels);
                output.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)audio.SampleRate);
                output.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                // The bit rate is given in bits, so 128,000 becomes 16,000 bytes per second.
                output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audio.BitRate / 8));
                output.Set(MediaTypeAttributeKeys.AacPayloadType, 0u);  // raw AAC
                _audioStream = _writer.AddStream(output);
                using var input = MediaFactory.MFCreateMediaType();
                input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                input.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                input.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)audio.Channels);
                input.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)audio.SampleRate);
                input.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                // Input is interleaved 16-bit PCM: for stereo at 48,000 Hz one frame is 4 bytes
                // and a second is 192,000 bytes, which matches the bytes WriteAudio produces.
                input.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)(audio.Channels * 2));
                input.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)(audio.SampleRate * audio.Channels * 2));
                _writer.SetInputMediaType(_audioStream, input, null);
            }
        }
        _writer.BeginWriting();
    }

    /// <summary>
    /// Puts two 32-bit values in one 64-bit attribute, high part first: Pack(1920, 1080) is 1920
    /// shifted left 32 bits, ORed with 1080.
    /// </summary>
    private static ulong Pack(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    public bool AppendVideo(IVideoFrameHandle frame, long pts90k)
    {
        // False is returned for an unhealthy writer, an audio-only role, a frame that cannot be
        // retained, a size mismatch, a full queue or a closed queue.
        if (_status != WriterStatus.Healthy || _videoStream < 0 || frame is not IMediaFrame retainable) return false;
        if (frame.Width != _spec.Width || frame.Height != _spec.Height) return false;
        // The queue bound is the writer's backpressure: a frame over it is
        // dropped here.
        if (Interlocked.Increment(ref _videoQueued) > _maxVideoQueue)
        {
            Interlocked.Decrement(ref _videoQueued);
            return false;
        }
        // The queue holds its own retained reference; the worker disposes it after writing and
        // also frees the queue slot there.
        var retained = retainable.Retain();
        try { _queue.Add(new VideoWork(retained, pts90k)); }
        catch (InvalidOperationException)
        {
            // Adding is already complete while the writer finishes; the frame is not taken.
            retained.Dispose();
            Interlocked.Decrement(ref _videoQueued);
            return false;
        }
        return true;
    }

    public void AppendAudio(AudioBuffer buffer, long ptsSamples)
    {
        // Audio is dropped without a return value, and unlike video it has no queue bound.
        if (_status != WriterStatus.Healthy || _audioStream < 0) return;
        // The buffer is borrowed; the queue keeps a copy.
        try { _queue.Add(new AudioWork(buffer.Samples.ToArray(), ptsSamples)); }
        catch (InvalidOperationException) { }  // adding is already complete while the writer finishes
    }

    private void Run()
    {
        try
        {
            // Blocks until work arrives, and ends after Stop or once CompleteAdding was called and
            // the queue is empty.
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                switch (item)
                {
                    case VideoWork video:
                        try { WriteVideo(video); }
                        finally { video.Frame.Dispose(); Interlocked.Decrement(ref _videoQueued); }
                        break;
                    case AudioWork audio:
                        WriteAudio(audio);
                        break;
                    case Stop:
                        _writer!.Finalize();
                        _status = WriterStatus.Finished;
                        return;
                }
            }
        }
        catch (Exception ex)
        {
            // Stop taking work and release every queued frame.
            _error = ex.Message;
            _status = WriterStatus.Failed;
            while (_queue.TryTake(out var leftover))
                if (leftover is VideoWork v) v.Frame.Dispose();
        }
        finally { _done.Set(); }
    }

    private void WriteVideo(VideoWork video)
    {
        // Frame duration in 100-nanosecond units: at 30 fps this is 10,000,000 / 30 = 333,333.
        var duration = 10_000_000L / Math.Max(1, _spec.FrameRate);
        using var sample = MediaFactory.MFCreateSample();
        IMFMediaBuffer? buffer;
        // Program-backed frames are copied on the GPU into the next ring texture.
        if (video.Frame is { } retained && TryProgramFrame(retained, out var program))
        {
            // The ring index advances per program frame, so with four textures the fifth frame
            // reuses the first texture.
            var texture = _ring[_ringIndex++ % _ring.Length]!;
            lock (_compositor.Gate)  // composites must not interleave mid-copy
                _compositor.Device.ImmediateContext.CopyResource(texture, program.Texture);
            buffer = MediaFactory.MFCreateDXGISurfaceBuffer(typeof(ID3D11Texture2D).GUID, texture, 0, false);
            // BGRA has 4 bytes per pixel, so a 1920 by 1080 frame reports 8,294,400 bytes.
            buffer.CurrentLength = _spec.Width * _spec.Height * 4;
        }
        else
        {
            // Other frames are read back as BGRA bytes into a memory buffer.
            var pixels = video.Frame.ReadBgra();
            buffer = MediaFactory.MFCreateMemoryBuffer(pixels.Length);
            buffer.Lock(out var destination, out _, out _);
            try { Marshal.Copy(pixels.ToArray(), 0, destination, pixels.Length); }
            finally { buffer.Unlock(); }
            buffer.CurrentLength = pixels.Length;
        }
        using (buffer) sample.AddBuffer(buffer);
        // Converts the 90 kHz clock to 100-nanosecond units: 90,000 becomes 10,000,000, one
        // second.
        sample.SampleTime = video.Pts90k * 10_000_000 / 90_000;
        sample.SampleDuration = duration;
        _writer!.WriteSample(_videoStream, sample);
    }

    private static bool TryProgramFrame(IRetainedFrame retained, out ProgramFrame frame)
    {
        // Only frames implementing IProgramBacked yield a frame; all others take the read-back
        // path.
        frame = (retained as IProgramBacked)?.Frame!;
        return frame is not null;
    }

    private void WriteAudio(AudioWork audio)
    {
        // Float samples become 16-bit PCM on the writer thread.
        var channels = _spec.Audio!.Channels;
        var pcm = new byte[audio.Samples.Length * 2];
        for (var i = 0; i < audio.Samples.Length; i++)
        {
            // Scales to the 16-bit range and clamps out-of-range input: 1.0 gives 32767 and -1.5
            // rounds to -49150, then clamps to -32768.
            var v = (short)Math.Clamp((int)Math.Round(audio.Samples[i] * 32767f), short.MinValue, short.MaxValue);
            // Little-endian order, low byte first, as PCM expects.
            pcm[i * 2] = (byte)v;
            pcm[i * 2 + 1] = (byte)(v >> 8);
        }
        using var buffer = MediaFactory.MFCreateMemoryBuffer(pcm.Length);
        buffer.Lock(out var destination, out _, out _);
        try { Marshal.Copy(pcm, 0, destination, pcm.Length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = pcm.Length;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = audio.PtsSamples * 10_000_000 / _spec.Audio!.SampleRate;
        // The duration counts frames, not samples: 960 stereo samples are 480 frames, which is
        // 100,000 units (10 ms) at 48,000 Hz.
        sample.SampleDuration = (audio.Samples.Length / channels) * 10_000_000L / _spec.Audio.SampleRate;
        _writer!.WriteSample(_audioStream, sample);
    }

    public bool Finish(TimeSpan timeout)
    {
        // A writer that already finished is only disposed again, which the _disposed guard turns
        // into a no-op after the first time.
        if (_status == WriterStatus.Finished) { Dispose(); return true; }
        try { _queue.Add(new Stop()); }
        catch (InvalidOperationException) { }
        // Closing the queue after Stop makes later Append calls fail their Add and give the frame
        // back.
        _queue.CompleteAdding();
        // A zero timeout becomes one millisecond; if Run has not signalled by then, nothing is
        // disposed and false is returned.
        var done = _done.Wait(timeout == TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : timeout);
        // True only when Run reached Stop and finalized; a failed run still disposes but reports
        // false.
        var finished = done && _status == WriterStatus.Finished;
        if (done) Dispose();
        return finished;
    }

    private void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _writer?.Dispose();
        _writer = null;
        _manager?.Dispose();
        _manager = null;
        if (_ring is not null) foreach (var texture in _ring) texture?.Dispose();
        MfRuntime.Release();
    }

    private abstract record Work;
    private sealed record VideoWork(IRetainedFrame Frame, long Pts90k) : Work;
    private sealed record AudioWork(float[] Samples, long PtsSamples) : Work;
    private sealed record Stop : Work;
}

internal static class WriterRoleExtensions
{
    /// <summary>
    /// Every role other than SeparateAudio carries video.
    /// </summary>
    public static bool IsVideo(this WriterRole r) => r != WriterRole.SeparateAudio;
}
