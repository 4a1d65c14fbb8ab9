using PelvaLia.Core.Platform;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Media.Compositor;
using PelvaLia.Media.Encode;

namespace PelvaLia.Media.Recording;

/// <summary>
/// Production <see cref="IRecordingWriterFactory"/>. Chooses an encoder per file and falls back between
/// engines rather than surfacing a single engine's failure to the user.
/// </summary>
public sealed class RecordingWriterFactory : IRecordingWriterFactory
{
    /// <summary>
    /// Keyed by codec, width and height, and guarded by locking on the dictionary itself.
    /// </summary>
    private readonly Dictionary<(VideoCodec, int, int), bool> _available = [];
    private readonly ProgramCompositor? _compositor;
    private readonly ILog _log;

    public RecordingWriterFactory(ProgramCompositor? compositor, ILog? log = null, string? ffmpegRoot = null)
    {
        _compositor = compositor;
        _log = log ?? NullLog.Instance;
        // Only this call passes the root; later parameterless EnsureLoaded calls in this class
        // pass none.
        FfmpegRuntime.EnsureLoaded(ffmpegRoot);
    }

    /// <summary>
    /// When true, side-car files that FFmpeg does not always take first are tried on Media Foundation
    /// before FFmpeg. FFmpeg remains the automatic fallback.
    /// </summary>
    public bool PreferMediaFoundation { get; set; } = true;

    public IRecordingFileWriter Create(WriterSpec spec)
    {
        var ffmpegReady = FfmpegRuntime.EnsureLoaded();
        // Side-car means a non-MP4 container or an audio-only writer, so the main MP4 never is.
        var sideCar = spec.Container != RecordingContainer.Mp4 || spec.Role == WriterRole.SeparateAudio;
        // Only side-cars can go to Media Foundation first, and only when they are not ProRes, not
        // HDR and not non-FLAC separate audio.
        var ffmpegFirst = !sideCar
            || EncodeQualityPolicy.IsProRes(spec.Codec)
            || spec.Hdr
            || (spec.Role == WriterRole.SeparateAudio && spec.Audio?.Format != SeparateAudioFormat.Flac)
            || !PreferMediaFoundation;
        // Compositor-fed roles can only go through Media Foundation when a compositor is present.
        var needsCompositor = spec.Role is WriterRole.Program or WriterRole.Clean or WriterRole.Vertical;
        // WAV and raw PCM audio rule out Media Foundation. A spec with no audio settings still
        // qualifies.
        var canUseMf = (!needsCompositor || _compositor is not null)
            && spec.Audio?.Format is not SeparateAudioFormat.Wav
                and not SeparateAudioFormat.RawPcm;

        // If FFmpeg did not load, an FFmpeg-first spec still tries Media Foundation before giving
        // up.
        if (ffmpegFirst && ffmpegReady) return new FfmpegFileWriter(spec);

        if (canUseMf)
        {
            try { return new MfSinkWriterWriter(spec, _compositor); }
            catch (Exception ex)
            {
                _log.Warn("Recording", $"Media Foundation writer failed for {Path.GetFileName(spec.Path)}: {ex.Message}");
                // The original exception propagates only when there is no FFmpeg to fall back to.
                if (!ffmpegReady) throw;
            }
        }

        if (ffmpegReady) return new FfmpegFileWriter(spec);
        // Reached only with FFmpeg unloaded and Media Foundation unusable. The message prefers
        // FFmpeg's load error.
        throw new IOException("No encoder is available for this recording: " + (FfmpegRuntime.Error ?? "Media Foundation could not start"));
    }

    /// <summary>True when the requested codec/resolution can be encoded on this machine.</summary>
    public bool IsCodecAvailable(VideoCodec codec, int width, int height)
    {
        // Probe each (codec, size) at most once and reuse the cached answer afterwards.
        lock (_available)
        {
            if (_available.TryGetValue((codec, width, height), out var cached)) return cached;
            // The Media Foundation check ignores size, but the answer is cached per size. Raw
            // uncompressed always counts as available.
            var result = MfEncoders.Exists(codec)
                || (FfmpegRuntime.EnsureLoaded() && FfmpegVideoEncoder.Probe(codec, width, height) is not null)
                || codec == VideoCodec.RawUncompressed;
            return _available[(codec, width, height)] = result;
        }
    }

    /// <summary>Human-readable encoder description for the settings summary and quality estimate.</summary>
    public static string Summary(VideoCodec codec, int width, int height)
        => FfmpegVideoEncoder.Probe(codec, width, height)?.Summary ?? $"{codec} {width}x{height} · unavailable";
}
