using System.Runtime.InteropServices;

namespace PelvaLia.App.Platform;

/// <summary>Keeps the machine (and its display) awake while the studio runs.</summary>
internal static class PowerManager
{
    private const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Holds off sleep and the display timeout until the process ends (the state is per thread: call on
    /// the UI thread, which lives as long as the app).</summary>
    public static void PreventSleep() => SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
}
