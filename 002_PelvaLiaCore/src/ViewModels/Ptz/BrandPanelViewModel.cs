using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>A press-and-hold slot: <c>Press</c> starts the continuous move, <c>Release</c> stops it (zoom, and the same-axis focus/iris nudges).</summary>
public sealed record BrandHold(string Id, string Label, string Glyph, Action Press, Action Release) : BrandControl(Id, Label);

/// <summary>A discrete −/+ step of one value (white balance, R-gain, B-gain); <c>ValueText</c> shows the value.</summary>
public sealed record BrandStepper(string Id, string Label, string ValueText, Action Minus, Action Plus) : BrandControl(Id, Label);

/// <summary>A value with nothing to press (color temp, shutter, gain).</summary>
public sealed record BrandReadout(string Id, string Label, string Value) : BrandControl(Id, Label);

/// <summary>A line of text inside a section; <c>IsWarning</c> marks it as a warning.</summary>
public sealed record BrandNote(string Id, string Text, bool IsWarning = false) : BrandControl(Id, Text);

/// <summary>The title/message/action sheet a panel offers before a destructive control.</summary>
public sealed record BrandConfirmation(string Title, string Message, string ConfirmLabel, bool Destructive = true);

/// <summary>One titled run of a panel's controls, in the order it's laid out.</summary>
public sealed record BrandSection(string Title, IReadOnlyList<BrandControl> Controls)
{
    /// <summary>
    /// Hidden controls count as absent, so a section whose controls are all hidden is empty too.
    /// </summary>
    public bool IsEmpty => Controls.Count == 0 || Controls.All(c => !c.Visible);
}

/// <summary>
/// Everything a vendor panel is — the model every surface builds itself from, with no rendering in it at all. The owner fixes
/// <see cref="SourceId"/> at construction, names the slot as <see cref="Title"/> and lays out <see cref="Sections"/>.
/// Polling is the shell's: <see cref="StartPolling"/> refreshes per the panel's <see cref="RefreshSeconds"/>, seconds not milliseconds.
/// </summary>
public abstract partial class BrandPanelViewModel : ObservableObject, IDisposable
{
    public Guid SourceId { get; }

    /// <summary>The stack slot's own name. The shell draws it; every panel names its own.</summary>
    public abstract string Title { get; }

    /// <summary>Re-reads the camera and updates the panel's state.</summary>
    public abstract Task RefreshAsync(CancellationToken ct = default);

    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<BrandSection> _sections = Array.Empty<BrandSection>();

    /// <summary>A footnote the block's own rows can't carry.</summary>
    [ObservableProperty] private string _statusNote = "";

    /// <summary>True while the panel is waiting for its camera to connect.</summary>
    [ObservableProperty] private bool _isConnecting;

    protected BrandPanelViewModel(Guid sourceId) => SourceId = sourceId;

    /// <summary>Whether the panel needs full control of its camera; true unless a panel says otherwise.</summary>
    public virtual bool RequiresFullLevel => true;

    /// <summary>How long to wait after a refresh before the next one, against how long that refresh took: one round trip at a time,
    /// so when a refresh takes longer than the tick the next one simply comes late rather than stacking. Seconds; zero or less
    /// stops polling.</summary>
    protected virtual double RefreshSeconds => 2;

    /// <summary>How many times over the round trip counts when spacing refreshes.</summary>
    protected virtual double RoundTripFactor => 1;

    /// <summary>
    /// Null means stop polling. Otherwise the pause is the longer of the interval and the scaled
    /// round trip: with RefreshSeconds 2, a 0.8 s round trip waits 2 s, a 3.5 s one waits 3.5 s.
    /// </summary>
    protected static TimeSpan? Pause(double refreshSeconds, TimeSpan roundTrip) =>
        refreshSeconds <= 0 ? null : TimeSpan.FromSeconds(Math.Max(refreshSeconds, roundTrip.TotalSeconds));

    public void StartPolling(IPtzClock clock)
    {
        // Cancels any running loop first, so at most one loop started here runs at a time.
        StopPolling();
        // The loop holds its own source, so a later StopPolling or StartPolling replacing or
        // nulling _poll cannot redirect it.
        var cts = _poll = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.IsCancellationRequested)
                {
                    var started = clock.Now;
                    await RefreshAsync(cts.Token).ConfigureAwait(false);
                    // The round trip is measured over the injected clock and scaled by RoundTripFactor.
                    var roundTrip = (clock.Now - started) * RoundTripFactor;
                    // RefreshSeconds is read on every pass, so a change applies from the next
                    // pause. Zero or less ends the loop after the current refresh.
                    if (Pause(RefreshSeconds, roundTrip) is { } pause) await clock.DelayAsync(pause, cts.Token).ConfigureAwait(false);
                    else return;
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public virtual void StopPolling()
    {
        _poll?.Cancel();
        _poll = null;
    }

    public virtual void Dispose() => StopPolling();

    private CancellationTokenSource? _poll;
}
