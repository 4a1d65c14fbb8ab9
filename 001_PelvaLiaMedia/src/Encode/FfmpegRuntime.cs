/*
 * Loads the FFmpeg bindings once per process and turns negative FFmpeg return codes into
 * exceptions with readable text.
 */
using FFmpeg.AutoGen;

namespace PelvaLia.Media.Encode;

/// <summary>
/// One-time FFmpeg binding setup: points AutoGen at the bundled FFmpeg shared libraries
/// under <c>ffmpeg/</c> next to the application, when that folder exists.
/// </summary>
public static class FfmpegRuntime
{
    private static readonly object Gate = new();
    private static bool _tried;
    private static bool _ok;
    private static string? _error;

    public static string? Error => _error;

    public static string DefaultRoot => Path.Combine(AppContext.BaseDirectory, "ffmpeg");

    public static bool EnsureLoaded(string? root = null)
    {
        lock (Gate)
        {
            // Only the first call does any work, and later calls return the cached result even if
            // they pass a different root.
            if (_tried) return _ok;
            _tried = true;
            try
            {
                var dir = root ?? DefaultRoot;
                // When the folder is missing, RootPath is left as it was.
                if (Directory.Exists(dir)) ffmpeg.RootPath = dir;
                DynamicallyLoadedBindings.Initialize();
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_ERROR);
                _ok = ffmpeg.avcodec_version() != 0;
            }
            catch (Exception e)
            {
                _error = e.Message;
                _ok = false;
            }
            return _ok;
        }
    }

    public static unsafe string Describe(int error)
    {
        var buf = stackalloc byte[256];
        ffmpeg.av_strerror(error, buf, 256);
        // The message is NUL-terminated, and with no terminator in the buffer all 256 bytes are
        // decoded.
        var n = new Span<byte>(buf, 256).IndexOf((byte)0);
        return System.Text.Encoding.UTF8.GetString(buf, n < 0 ? 256 : n);
    }

    public static int Check(int result, string what)
    {
        // Non-negative results such as sample counts pass through, so calls can be wrapped inline.
        if (result < 0) throw new FfmpegException($"{what}: {Describe(result)} ({result})");
        return result;
    }
}
