namespace PelvaLia.Core.Audio;

/// <summary>
/// How a parametric band is used, named by the character of what it treats
/// and the frequency it treats it at.
/// </summary>
public abstract record ParametricUse
{
    public sealed record Resonance(double Frequency) : ParametricUse;
    public sealed record Harshness(double Frequency) : ParametricUse;
    public sealed record Sibilance(double Frequency) : ParametricUse;
    public sealed record LowMid(double Frequency) : ParametricUse;
    public sealed record None : ParametricUse;
}
