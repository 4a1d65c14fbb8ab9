/*
 * Tracks whether anyone can see the screen, meaning the session is unlocked and the displays are
 * on, and keeps the mitigations shed while nobody can. Both setters fold their flag into one idle
 * state and pass it to Handle. Handle asks IdleMitigationPlan for a decision only when that state
 * changes, applies it to the list and raises Changed.
 */
namespace PelvaLia.Core.Cameras;

/// <summary>
/// Sheds optional subsystems while nobody can see the screen — the session is locked
/// or the displays are off — and restores them when someone can again.
/// </summary>
public sealed class IdleAdaptationState
{
    private readonly List<ThermalMitigation> _shed = new();
    private bool _locked;
    private bool _displaysOff;

    public bool IsIdle { get; private set; }

    public IReadOnlyList<ThermalMitigation> Shed => _shed;

    public string? LastAction { get; private set; }

    public bool IsEnabled { get; private set; } = true;

    /// <summary>Supplies the current candidates whenever a decision is made.</summary>
    public Func<IReadOnlyList<ThermalCandidate>>? CandidatesProvider { get; set; }

    public event Action? Changed;

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        if (!enabled && _shed.Count > 0)
        {
            _shed.Clear();
            LastAction = "Idle relief turned off — everything is back to your settings.";
            Changed?.Invoke();
        }
    }

    public void SetSessionLocked(bool locked)
    {
        _locked = locked;
        // Idle is the OR of both flags, so unlocking while the displays are still off keeps it
        // idle.
        Handle(_locked || _displaysOff);
    }

    public void SetDisplaysOff(bool off)
    {
        _displaysOff = off;
        Handle(_locked || _displaysOff);
    }

    public void Handle(bool reported)
    {
        var previous = IsIdle;
        IsIdle = reported;
        // IsIdle is set before this return, so it stays current while disabled; but re-enabling
        // while idle sheds nothing until the state next changes.
        if (!IsEnabled || previous == reported) return;

        var decision = IdleMitigationPlan.Decide(reported, _shed,
            CandidatesProvider?.Invoke() ?? Array.Empty<ThermalCandidate>());
        if (decision.IsNoOp) return;

        // Shed is added only if absent and Restore removes every copy, so the list holds each
        // mitigation at most once.
        foreach (var mitigation in decision.Shed)
            if (!_shed.Contains(mitigation))
                _shed.Add(mitigation);

        foreach (var mitigation in decision.Restore)
            _shed.RemoveAll(x => x == mitigation);

        LastAction = IdleMitigationPlan.Describe(_shed);
        Changed?.Invoke();
    }

    public bool IsShed(ThermalMitigation m) => _shed.Contains(m);
}
