using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Creators;

/// <summary>
/// One camera, read at the moment a target evaluated it.
/// </summary>
/// <remarks>
/// Occupancy and face-frontality are the zone reads; on-program and moving come
/// from the switching model; muted is the outbound flag. The host maps its own
/// per-source state onto this record — the tracker never imports the host's
/// camera view model.
/// </remarks>
public sealed record CueCameraFacts(
    Guid SourceId,
    string ActiveZoneName,
    bool Occupied,
    bool FaceFrontal,
    bool OnProgram,
    bool Moving,
    bool Muted,
    bool Healthy = true,
    double SecondsSinceLastOnProgram = double.MaxValue);

/// <summary>
/// Everything the tracker needs to act on a camera.
/// </summary>
public sealed class CueTargetHost
{
    /// <summary>The cameras to evaluate, read at the moment of the tick.</summary>
    public Func<IReadOnlyList<CueCameraFacts>> Cameras { get; set; } =
        () => Array.Empty<CueCameraFacts>();

    /// <summary>What is on program now. Null when nothing is.</summary>
    public Func<Guid?> ProgramSourceId { get; set; } = () => null;

    /// <summary>Take a camera. The reason is a display string for the switch log.</summary>
    public Action<Guid, string> Take { get; set; } = (_, _) => { };

    /// <summary>
    /// Release anything pending that would undo this.
    /// </summary>
    public Action CancelPendingTakes { get; set; } = () => { };

    /// <summary>A candidate for a fallback target, if it resolves.</summary>
    public Func<string, Guid?> ResolveFallback { get; set; } = _ => null;

    /// <summary>Resume automatic switching.</summary>
    public Action ResumeAutoSwitchers { get; set; } = () => { };

    /// <summary>A camera's name for the switch log and status line.</summary>
    public Func<Guid, string> Label { get; set; } = id => id.ToString("D");

    /// <summary>How often a following target is evaluated.</summary>
    public Func<double> EvaluationSeconds { get; set; } = () => 0.5;

    /// <summary>How long a camera holds program before it may be released.</summary>
    public Func<double> MinimumShotSeconds { get; set; } = () => 4;

    /// <summary>How long a once-true target may be absent before no-match applies.</summary>
    public Func<double> LossGraceSeconds { get; set; } = () => 2;
}

/// <summary>
/// Evaluates a <see cref="CueTarget"/> on demand or on a timer, and applies the
/// switch only at a safe moment.
/// </summary>
/// <remarks>
/// <para>
/// A live target is followed by time rather than by an event because nothing signals
/// when a person stops matching a zone: occupancy is polled, face-frontality flaps on
/// every head turn.
/// </para>
/// <para>
/// Every check of <see cref="CueCameraFacts.ActiveZoneName"/> compares
/// case-insensitively.
/// </para>
/// </remarks>
public sealed class CueTargetTracker : IDisposable
{
    /// <summary>
    /// Fires Tick on the timer; each tick re-arms the timer itself, so follow timing depends on
    /// Tick calling StartTicking.
    /// </summary>
    private readonly CueTargetHost _host;
    private readonly PelvaLia.Core.Platform.IClock _clock;
    private readonly PelvaLia.Core.Platform.IAppTimer _ticker;
    private TimeSpan? _lastCutAt;  // Monotonic, so it survives a wall-clock change

    /// <summary>The target being followed, or null when none is set.</summary>
    public CueTarget? Target { get; private set; }

    /// <summary>The cameras as the last evaluation saw them. Empty until then.</summary>
    public IReadOnlyList<TargetCandidate> Candidates { get; private set; } = Array.Empty<TargetCandidate>();

    /// <summary>Why the last evaluation did what it did, for display.</summary>
    public string Status { get; private set; } = "";

    /// <summary>Fires after a switch or a status change, so the inspector can refresh.</summary>
    public event Action? Changed;

    public CueTargetTracker(CueTargetHost host, PelvaLia.Core.Platform.IClock clock,
        PelvaLia.Core.Platform.ITimerFactory timers)
    {
        _host = host;
        _clock = clock;
        _ticker = timers.Create(Tick);
    }

    /// <summary>True while following a target in real time.</summary>
    public bool IsFollowing => Target is { Mode: CueTarget.TargetMode.Follow };

    /// <summary>A one-line account of the current shot, or null with no target. For the inspector.</summary>
    public string? Summary =>
        Target is { } t
            ? L10n.Get("%@ — %lld camera(s), %@", t.Name,
                Candidates.Count(static c => c.IsEligible),
                t.Mode == CueTarget.TargetMode.Follow ? "following" : "one shot")
            : null;

    /// <summary>
    /// LastMatchedAt and the loss grace are measured on this wall clock, while the minimum shot is
    /// measured on Monotonic.
    /// </summary>
    private DateTime Utc() => _clock.UtcNow;

    /// <summary>Set a target, cut to it at once, and keep following when asked.</summary>
    public (Guid? SwitchedTo, string Status) Begin(CueTarget target)
    {
        Target = target;
        // Without this reset, a cut made for a previous target could impose the minimum-shot hold
        // on this one's first cut. The forced first evaluation ignores the hold, but the ticks
        // after it would not.
        _lastCutAt = null;
        var first = Evaluate(force: true);
        if (target.Mode == CueTarget.TargetMode.Follow)
            StartTicking();
        else
        {
            // Evaluate may already have cleared the target through NoMatchAction.Clear. Setting it
            // again is harmless.
            Target = null;               // one shot: the switch is done
            _ticker.Stop();
        }
        return first;
    }

    /// <summary>
    /// Stop the sequence.
    /// </summary>
    /// <remarks>
    /// Deliberately does not resume the switchers. Stop releases and <i>holds</i>:
    /// the last shot stays on program until the operator takes over or resumes. A
    /// target that should hand back to auto asks with
    /// <see cref="CueTarget.NoMatchAction.ReturnAuto"/>.
    /// </remarks>
    public void Clear(string reason = "")
    {
        // With no target this does nothing: no Changed event fires, and the last status is kept.
        if (Target is null) return;
        Target = null;
        Candidates = Array.Empty<TargetCandidate>();
        _ticker.Stop();
        Status = reason;
        Changed?.Invoke();
    }

    /// <summary>A person on the switcher took a camera; the target stops at once.</summary>
    public void OperatorTookControl()
    {
        // Pending takes are cancelled before the release so none can land afterwards. This happens
        // even when no target is set, because Clear returns early only after this call.
        _host.CancelPendingTakes();
        Clear(L10n.Get("Operator took a camera — target released."));
    }

    /// <summary>
    /// Floors the interval at 0.1 s, so a zero or negative setting ticks every 100 ms instead of
    /// continuously. The setting is re-read on each re-arm, so a change applies from the next tick.
    /// </summary>
    private void StartTicking() =>
        _ticker.Start(TimeSpan.FromSeconds(Math.Max(0.1, _host.EvaluationSeconds())));

    private void Tick()
    {
        // The timer can fire after Clear has run, so a stale tick must do nothing.
        if (Target is null) return;
        Evaluate(force: false);
        // Re-arms only while a target remains, because Evaluate drops it when NoMatchAction.Clear
        // applies.
        if (Target is not null) StartTicking();
    }

    /// <summary>Evaluate once, now.</summary>
    /// <param name="force">
    /// Cut even inside the minimum shot.
    /// </param>
    public (Guid? SwitchedTo, string Status) Evaluate(bool force)
    {
        // With no target, Status is left unchanged and Changed does not fire.
        if (Target is not { } target) return (null, "");

        // Candidates are rebuilt on every evaluation, including one with no match, so
        // ExplainNoMatch and Summary describe the current cameras.
        Candidates = BuildCandidates(target.Name, _host.Cameras());
        var eligible = TargetSelection.Eligible(Candidates, Window());

        if (eligible.Count == 0)
        {
            var message = HandleNoMatch(target);
            // Clear ends the sequence: a person who chose "clear target" must not
            // have it re-created by the next tick, and a one-shot target must not
            // sit waiting on a camera that may never appear.
            if (target.NoMatch == CueTarget.NoMatchAction.Clear) Target = null;
            Status = message;
            Changed?.Invoke();
            return (null, message);
        }

        // The first eligible entry is taken. Which camera comes first is decided by
        // TargetSelection.Eligible's ordering.
        var chosen = eligible[0];
        // A match restarts the loss grace. It also re-arms the fallback, so a later loss can fall
        // back again.
        target.LastMatchedAt = Utc();
        target.HasFallenBack = false;

        var program = _host.ProgramSourceId();
        // Already on program: nothing to cut, and the shot is still running.
        if (chosen.SourceId == program)
        {
            Status = L10n.Get("%@ on %@.", target.Name, _host.Label(chosen.SourceId));
            Changed?.Invoke();
            return (chosen.SourceId, Status);
        }

        // With no cut yet (_lastCutAt null) nothing is held. For example, with a 4 s minimum and
        // the last cut 2.5 s ago, the shot is held. The value returned is what is on program,
        // which may be null.
        if (!force && _lastCutAt is { } lastCut
            && (_clock.Monotonic - lastCut).TotalSeconds < _host.MinimumShotSeconds())
        {
            Status = L10n.Get("%@ also on %@; holding the current shot.",
                target.Name, _host.Label(chosen.SourceId));
            Changed?.Invoke();
            return (program, Status);
        }

        _host.Take(chosen.SourceId, L10n.Get("%@ has %@.", _host.Label(chosen.SourceId), target.Name));
        // Recorded after the take, on the monotonic clock, because this is the moment the next
        // minimum shot is measured from.
        _lastCutAt = _clock.Monotonic;

        var others = eligible.Count - 1;
        Status = others > 0
            ? L10n.Get("%@ on %@; %lld other camera(s) also have them.",
                target.Name, _host.Label(chosen.SourceId), others)
            : L10n.Get("%@ on %@.", target.Name, _host.Label(chosen.SourceId));
        Changed?.Invoke();
        return (chosen.SourceId, Status);
    }

    private double Window() => TargetSelection.JustLeftWindow(_host.MinimumShotSeconds());

    private string HandleNoMatch(CueTarget target)
    {
        // Within the loss grace, a target that was seen a moment ago and is not seen
        // now is a person shifting or a face turning — not a camera with nothing in
        // the zone.
        if (target.LastMatchedAt is { } seen && (Utc() - seen).TotalSeconds < _host.LossGraceSeconds())
            return L10n.Get("%@ lost for a moment — holding.", target.Name);

        switch (target.NoMatch)
        {
            case CueTarget.NoMatchAction.Fallback:
                // Falls back at most once per loss. Without HasFallenBack, every tick would take
                // the fallback camera again until the target reappears.
                if (target.HasFallenBack || target.FallbackTarget is not { } fallback)
                    return TargetSelection.ExplainNoMatch(Candidates, target.Name);
                var resolved = _host.ResolveFallback(fallback);
                if (resolved is not { } sid)
                    return L10n.Get("No %@, and the fallback %@ does not resolve either.", target.Name, fallback);
                _host.Take(sid, L10n.Get("Fell back to %@.", _host.Label(sid)));
                target.HasFallenBack = true;
                // A fallback cut starts a minimum shot too, so a returning target is held until
                // that shot has run, unless forced.
                _lastCutAt = _clock.Monotonic;
                return L10n.Get("No %@ — fell back to %@.", target.Name, _host.Label(sid));

            case CueTarget.NoMatchAction.ReturnAuto:
                // The target stays set, so this runs again on every tick while nothing matches.
                _host.ResumeAutoSwitchers();
                return L10n.Get("No %@ — automatic switching resumed.", target.Name);

            case CueTarget.NoMatchAction.Clear:
                return L10n.Get("No %@ — target dropped.", target.Name);
        }
        // Reached for any NoMatch value the switch does not handle.
        return TargetSelection.ExplainNoMatch(Candidates, target.Name);
    }

    /// <summary>
    /// Evaluate a zone against every camera, eligible or not.
    /// </summary>
    /// <remarks>
    /// Kept separate from <see cref="TargetSelection.Eligible"/> so the inspector
    /// can show <i>why</i> a camera was skipped — occupied but muted, say — which
    /// the eligible list alone cannot.
    /// </remarks>
    public static IReadOnlyList<TargetCandidate> BuildCandidates(string name, IEnumerable<CueCameraFacts> cameras)
    {
        // name must not be null. Comparing upper-invariant forms is what makes zone matching
        // case-insensitive.
        var upper = name.ToUpperInvariant();
        var result = new List<TargetCandidate>();
        foreach (var cam in cameras)
        {
            // A null zone name never equals the upper-cased target, so unzoned cameras are always
            // skipped.
            if (cam.ActiveZoneName?.ToUpperInvariant() != upper) continue;  // unzoned: leave off
            result.Add(new TargetCandidate
            {
                SourceId = cam.SourceId,
                ZoneExistsInCurrentPosition = true,
                PersonPresent = cam.Occupied,
                OccupancyConfidence = cam.Occupied ? (cam.FaceFrontal ? 1.0 : 0.75) : 0.0,
                IsOnProgram = cam.OnProgram,
                IsMoving = cam.Moving,
                IsExcluded = cam.Muted,
                IsHealthy = cam.Healthy,
                SecondsSinceLastUse = cam.SecondsSinceLastOnProgram,
            });
        }
        return result;
    }

    public void Dispose()
    {
        _ticker.Dispose();
    }
}
