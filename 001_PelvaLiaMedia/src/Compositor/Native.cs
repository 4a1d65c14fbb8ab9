/*
 * Declares P/Invoke entry points only. The timer handles and task handles come back as raw nint
 * values; callers close timers with CloseHandle and undo a task registration with
 * AvRevertMmThreadCharacteristics. SetLastError lets failures be read through
 * Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;

namespace PelvaLia.Media.Compositor;

/// <summary>Win32 calls of the render thread: high-resolution waitable timers (kernel32) and the
/// Multimedia Class Scheduler task registration (avrt).</summary>
internal static class Native
{
    public const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
    public const uint TIMER_ALL_ACCESS = 0x001F0003;
    /// <summary>Waitable-timer due times count 100 ns intervals.</summary>
    public const double TICKS_PER_SECOND = 10_000_000.0;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint CreateWaitableTimerExW(nint attributes, string? name, uint flags, uint access);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetWaitableTimer(nint timer, ref long dueTime, int period, nint completion,
        nint completionArg, [MarshalAs(UnmanagedType.Bool)] bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("avrt.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern nint AvSetMmThreadCharacteristicsW(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool AvRevertMmThreadCharacteristics(nint handle);
}
