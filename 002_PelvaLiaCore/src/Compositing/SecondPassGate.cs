namespace PelvaLia.Core.Compositing;

/// <summary>Shields the sync-mode second pass (design §8.2.4): it runs only when the
/// preceding on-vsync output took at most budget_fraction of the wall-vsync interval;
/// an overrun skips it for one vsync and re-enables it automatically.</summary>
public sealed class SecondPassGate
{
    private readonly Double _budgetFraction;
    private Boolean _overran;

    public SecondPassGate(Double budgetFraction = 0.5) => _budgetFraction = budgetFraction;

    /// <summary>
    /// At 30 fps with fraction 0.5 the budget is 16.7 ms.
    /// </summary>
    public static Double Budget(Double targetInterval, Double fraction)
        => targetInterval * fraction;

    /// <summary>False = one-vsync skip this threshold (the skip itself clears the flag).</summary>
    public Boolean Begin()
    {
        // An overrun costs exactly one skipped pass: the flag clears here, so the next Begin runs
        // even if no new Record came in. Record overwrites the flag, so only the latest output
        // counts.
        if (!_overran) return true;
        _overran = false;
        return false;
    }

    /// <summary>Records the on-vsync output time against the wall-vsync interval base.</summary>
    public void Record(Double durationSeconds, Double targetInterval)
        => _overran = durationSeconds > Budget(targetInterval, _budgetFraction);

    public void Reset() => _overran = false;
}
