/*
 * Keeps the current thermal level and the mitigations shed because of it. Each reported level goes
 * to ThermalMitigationPlan.Decide along with the previous level, the shed list and fresh
 * candidates. The decision's Shed and Restore lists are applied to the list, and LastAction and
 * Changed report the result.
 */
namespace PelvaLia.Core.Cameras;

/// <summary>
/// Follows the reported thermal level and keeps the list of optional subsystems that
/// are currently shed to relieve it.
/// </summary>
public sealed class ThermalAdaptationState
{
    private readonly List<ThermalMitigation> _shed = new();

    public ThermalAdaptationState(ThermalLevel initial = ThermalLevel.Nominal)
    {
        Level = initial;
    }

    public ThermalLevel Level { get; private set; }

    public IReadOnlyList<ThermalMitigation> Shed => _shed;

    public string? LastAction { get; private set; }

    public bool IsEnabled { get; private set; } = true;

    /// <summary>Supplies the current candidates whenever a decision is made.</summary>
    public Func<IReadOnlyList<ThermalCandidate>>? CandidatesProvider { get; set; }

    public event Action? Changed;

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        // Disabling clears the list at once and raises Changed only if something was shed;
        // enabling decides nothing until the next Handle.
        if (!enabled && _shed.Count > 0)
        {
            _shed.Clear();
            LastAction = "Thermal relief turned off — everything is back to your settings.";
            Changed?.Invoke();
        }
    }

    public void Handle(ThermalLevel reported)
    {
        var previous = Level;
        // Level is stored even while disabled, so the first decision after re-enabling compares
        // against the latest reading.
        Level = reported;
        if (!IsEnabled) return;

        var decision = ThermalMitigationPlan.Decide(previous, reported, _shed,
            CandidatesProvider?.Invoke() ?? Array.Empty<ThermalCandidate>());
        if (decision.IsNoOp) return;

        foreach (var mitigation in decision.Shed)
            if (!_shed.Contains(mitigation))
                _shed.Add(mitigation);

        foreach (var mitigation in decision.Restore)
            _shed.RemoveAll(x => x == mitigation);

        LastAction = ThermalMitigationPlan.Describe(reported, _shed, decision.Shed, decision.Restore);
        Changed?.Invoke();
    }

    public bool IsShed(ThermalMitigation m) => _shed.Contains(m);
}
