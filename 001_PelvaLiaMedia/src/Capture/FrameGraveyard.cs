using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Cameras;

namespace PelvaLia.Media.Capture;

/// <summary>
/// Defers disposal of captured frames until they are <see cref="Depth"/> generations old.
/// </summary>
internal sealed class FrameGraveyard
{
    private readonly Queue<IVideoFrame> _q = new();
    private readonly object _gate = new();

    public int Depth { get; set; } = 4;

    /// <summary>
    /// Stores <paramref name="frame"/> and disposes frames that have fallen out of the window.
    /// Disposal happens outside the lock.
    /// </summary>
    public void Bury(IVideoFrame frame)
    {
        if (frame == null)
        {
            return;
        }

        // Allocated only when a frame is evicted, so the usual call allocates nothing.
        List<IVideoFrame> tombs = null;
        lock (_gate)
        {
            _q.Enqueue(frame);
            // A loop rather than one dequeue, since lowering Depth evicts several frames at once;
            // a Depth of zero or less disposes the frame just added.
            while (_q.Count > Depth)
            {
                (tombs ??= new List<IVideoFrame>()).Add(_q.Dequeue());
            }
        }

        if (tombs != null)
        {
            foreach (var tomb in tombs)
            {
                tomb.Dispose();
            }
        }
    }

    /// <summary>Disposes every buried frame.</summary>
    public void Flush()
    {
        List<IVideoFrame> tombs;
        lock (_gate)
        {
            tombs = _q.ToList();
            _q.Clear();
        }

        foreach (var tomb in tombs)
        {
            tomb.Dispose();
        }
    }
}
