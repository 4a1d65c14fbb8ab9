using System.Diagnostics;
using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Audio;

/// <summary>
/// Keeps the mix running in real time when no output device drives it: a high-priority thread
/// renders one block per block period (the monitor samples are discarded), and stands aside while
/// <c>isDriven</c> reports that the monitor output is pulling blocks itself.
/// </summary>
public sealed class MixClock : IDisposable
{
    private readonly AudioMixer _mixer;
    private readonly int _blockFrames;
    private readonly Func<bool> _isDriven;
    private readonly float[] _left, _right;
    private Thread? _thread;
    private volatile bool _stop;

    public MixClock(AudioMixer mixer, int blockFrames, Func<bool> isDriven)
    {
        _mixer = mixer;
        _blockFrames = blockFrames;
        _isDriven = isDriven;
        _left = new float[blockFrames];
        _right = new float[blockFrames];
    }

    public void Start()
    {
        if (_thread is not null) return;
        _stop = false;
        _thread = new Thread(Run) { IsBackground = true, Name = "Mix clock", Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    private void Run()
    {
        double period = (double)_blockFrames / _mixer.SampleRate;
        var clock = Stopwatch.StartNew();
        double due = 0;
        while (!_stop)
        {
            double now = clock.Elapsed.TotalSeconds;
            if (now < due)
            {
                Thread.Sleep(TimeSpan.FromSeconds(Math.Min(period, due - now)));
                continue;
            }
            // More than a few blocks late (a stall, or the monitor just stopped): the schedule
            // restarts from now rather than rendering a burst.
            if (now - due > 4 * period) due = now;
            due += period;
            if (_isDriven()) continue;
            Array.Clear(_left); Array.Clear(_right);
            _mixer.Process(_blockFrames, _left, _right);
        }
    }

    public void Dispose()
    {
        _stop = true;
        _thread?.Join();
        _thread = null;
    }
}
