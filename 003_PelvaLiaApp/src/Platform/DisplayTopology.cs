using System.Runtime.InteropServices;

namespace PelvaLia.App.Platform;

/// <summary>Cloned display topology — several paths driving the same source.
/// QDC_ONLY_ACTIVE_PATHS so inactive paths don't count.</summary>
internal static class DisplayTopology
{
    private const uint QdcOnlyActivePaths = 0x2;
    private const int PathSize = 72;            // paths array element stride
    private const int ModeSize = 64;            // modes array element stride
    private const int SourceKeySize = 12;       // adapter id (8) + source id (4)

    public static bool IsCloned()
    {
        try
        {
            // Fewer than two active paths cannot be a clone, so the query is skipped.
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var pathCount, out var modeCount) != 0 || pathCount < 2)
                return false;
            var paths = new byte[(int)pathCount * PathSize];
            var modes = new byte[(int)modeCount * ModeSize];
            // If the path count grows between the two calls, the buffers are too small and the
            // query fails. This then reports not cloned. The loop uses the pathCount the query
            // returns.
            if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, 0) != 0)
                return false;
            var seen = new HashSet<string>();
            for (int i = 0; i < pathCount; i++)        // sourceInfo is the path's first 12 bytes
                if (!seen.Add(Convert.ToHexString(paths, i * PathSize, SourceKeySize)))
                    return true;
            return false;
        }
        catch (Exception) { return false; }
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags,
        ref uint pathCount, [Out] byte[] pathInfo, ref uint modeCount, [Out] byte[] modeInfo, nint topology);
}
