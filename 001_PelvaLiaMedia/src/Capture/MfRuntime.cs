using Vortice.MediaFoundation;

namespace PelvaLia.Media.Capture;

/// <summary>
/// Reference-counted Media Foundation startup: the first <see cref="Acquire"/> starts the runtime,
/// the last <see cref="Release"/> shuts it down. Every Media Foundation user holds one reference.
/// </summary>
public static class MfRuntime
{
    private static readonly object Gate = new();
    private static int _count;

    public static void Acquire()
    {
        lock (Gate)
        {
            // Counted only once startup succeeded, so a failed start leaves nothing to release.
            if (_count == 0) MediaFactory.MFStartup();
            _count++;
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            if (_count == 0) return;
            if (--_count == 0) MediaFactory.MFShutdown();
        }
    }
}
