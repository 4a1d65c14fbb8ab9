namespace PelvaLia.Core.AutoSwitcher;

public static class RandomSourceExtensions
{
    /// <summary>A Double in [lower, upper).</summary>
    public static double NextDouble(this IRandomSource r, double lower, double upper) =>
        lower + (upper - lower) * r.NextUnit();

    /// <summary>A random element of the list; null for an empty list.</summary>
    public static T? RandomElement<T>(this IRandomSource r, IReadOnlyList<T> items)
        where T : struct => items.Count == 0 ? null : items[r.NextInt(items.Count)];
}

/// <summary>Production source: the OS CSPRNG.</summary>
public sealed class SystemRandomSource : IRandomSource
{
    /// <summary>
    /// The class holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly SystemRandomSource Instance = new();
    /// <summary>
    /// GetInt32 throws for a bound of 0 or below, so this returns 0 instead, like the seeded
    /// source.
    /// </summary>
    public int NextInt(int upperExclusive) =>
        upperExclusive > 0 ? System.Security.Cryptography.RandomNumberGenerator.GetInt32(upperExclusive) : 0;

    /// <summary>
    /// Two draws form a two-digit number in base int.MaxValue, divided by its square. The largest
    /// result is (M²−1)/M², which stays below 1.
    /// </summary>
    public double NextUnit() => ((System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue) * 2.147483647e9
        + System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue)) / 4.6116860141324206e18);
}

/// <summary>
/// SplitMix64 — a small, fast, seedable generator with a FIXED-LENGTH draw: every NextInt
/// and NextUnit costs exactly one 64-bit step, so a given seed always yields the same
/// sequence. NextInt reduces the step by plain modulo.
/// </summary>
public sealed class SeededRandomSource : IRandomSource
{
    private ulong _state;
    public SeededRandomSource(ulong seed) => _state = seed;

    private ulong Next()
    {
        // The steps must wrap modulo 2^64; in a checked context they would throw.
        unchecked
        {
            _state += 0x9E3779B97F4A7C15UL;
            var z = _state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }

    /// <summary>
    /// A bound of 0 or below returns 0 without advancing the state.
    /// </summary>
    public int NextInt(int upperExclusive) =>
        upperExclusive > 0 ? (int)(Next() % (ulong)upperExclusive) : 0;

    public double NextUnit() => (Next() >> 11) * (1.0 / (1UL << 53)); // top 53 bits → [0,1)
}
