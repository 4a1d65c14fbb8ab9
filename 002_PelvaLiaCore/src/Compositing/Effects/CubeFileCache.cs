using System.Collections.Concurrent;

namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// Parsed LUT cache: the first touch of a path starts one background parse (concurrent callers
/// share the pending task, no duplicate parse); callers poll and get null until it has settled.
/// A path that fails to read latches null.
/// </summary>
public static class CubeFileCache
{
    private static readonly ConcurrentDictionary<string, Lazy<Task<ColorCube?>>> Loads = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, ColorCube?> Done = new(StringComparer.Ordinal);

    public static ColorCube? Get(string path)
    {
        if (Done.TryGetValue(path, out var hit)) return hit;
        // Lazy keeps a lost GetOrAdd race from starting a second parse; only the stored entry's
        // task ever runs.
        _ = Loads.GetOrAdd(path, p => new Lazy<Task<ColorCube?>>(() => Task.Run(() =>
        {
            ColorCube? c = null;
            try { c = CubeFileParser.Parse(File.ReadAllText(p)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            Done[p] = c;
            return c;
        }))).Value;
        // The first call usually returns null because the parse is still running.
        return Done.TryGetValue(path, out var r) ? r : null;
    }
}
