namespace PelvaLia.Core.Sports;

/// <summary>
/// Shows a playing review on the program: each frame the mirror is rendered
/// at its natural size and handed to the program image layer. Platform-free:
/// the clock is given.
/// </summary>
public sealed class ReviewImagePump
{
    private readonly IProgramImageLayer _layer;
    private readonly IPlayReviewMirror _mirror;
    private readonly Func<double, CancellationToken, Task> _delay;
    private CancellationTokenSource? _cts;

    public ReviewImagePump(IProgramImageLayer layer, IPlayReviewMirror mirror,
        Func<double, CancellationToken, Task> delay)
    {
        _layer = layer;
        _mirror = mirror;
        _delay = delay;
    }

    /// <summary>
    /// True while a clock is driving the layer — i.e. a review is on the
    /// program. Only then may something else take the layer back.
    /// </summary>
    public bool Running => _cts is { IsCancellationRequested: false };

    public void Start(Guid id)
    {
        // Stop first, so only one loop ever drives the layer.
        Stop();
        // The loop captures its own token source, so after Stop and a new Start the old loop still
        // sees its cancelled token and exits, while the new one runs on a fresh source.
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var (w, h) = _mirror.NaturalSize;
                    // While the mirror reports no size, nothing is shown, but polling goes on at
                    // the frame interval.
                    if (w > 0 && h > 0)
                    {
                        // Rendered at its own natural size.
                        if (_mirror.Render(w, h) is { } bgra)
                            _layer.Show(id, new BgraImage(bgra, w, h));
                    }
                    // The 5 ms floor keeps a zero or negative frame duration from spinning the
                    // loop. The token lets Stop end the wait early.
                    await _delay(Math.Max(0.005, _mirror.FrameDuration), cts.Token);
                }
            }
            catch (OperationCanceledException) { }
        });
    }

    public void Stop()
    {
        _cts?.Cancel();
        _cts = null;
    }
}
