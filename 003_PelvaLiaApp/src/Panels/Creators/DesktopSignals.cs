using System.Diagnostics;
using System.Runtime.InteropServices;
using PelvaLia.Core.State;

namespace PelvaLia.App.Panels.Creators;

/// <summary>Real Windows inputs for the monitor-independent props eligibility gate: cursor position, the system-wide last-input timestamp (keystroke or click, anywhere), and the foreground process.</summary>
internal static class DesktopSignals
{
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    private static uint _lastInput;
    private static (double X, double Y)? _lastPointForKeys;
    private static uint _cachedPid;
    private static string? _cachedName;

    public static void Attach(Studio studio)
    {
        // Yields null whenever the cursor position cannot be read.
        studio.DesktopPointer = () => GetCursorPos(out var p) ? (p.X, p.Y) : null;
        studio.ForegroundAppName = ForegroundApp;
        studio.DesktopKeyOrClick = KeyOrClick;
    }

    private static string? ForegroundApp()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == nint.Zero || GetWindowThreadProcessId(hwnd, out var pid) == 0) return null;
        if (pid == _cachedPid) return _cachedName;                         // the foreground app rarely changes between polls
        try
        {
            using var p = Process.GetProcessById((int)pid);
            // The studio's own process is always reported under the fixed name, not its process
            // name.
            _cachedName = pid == Environment.ProcessId ? "PelvaLia" : p.ProcessName;
        }
        catch (ArgumentException) { _cachedName = null; }                  // exited mid-poll
        catch (InvalidOperationException) { _cachedName = null; }          // exited / access denied
        // The pid is cached even when the lookup failed, so a null name is reused until the
        // foreground pid changes.
        _cachedPid = pid;
        return _cachedName;
    }

    /// <summary>True only when the last system input (key / mouse button) happened since the previous poll AND the pointer hasn't moved — so mouse motion alone doesn't count.</summary>
    private static bool KeyOrClick()
    {
        // GetLastInputInfo requires cbSize to be set to the struct size before the call, or it
        // fails.
        var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref li)) return false;
        var pt = GetCursorPos(out var p) ? (p.X, p.Y) : ((double, double)?)null;
        // The first poll only records a baseline. After that, input counts only if the cursor sits
        // exactly where it was at the previous poll, so pointer motion alone never reports true.
        var fresh = _lastInput != 0 && li.dwTime != _lastInput && pt.Equals(_lastPointForKeys);
        _lastInput = li.dwTime;
        _lastPointForKeys = pt;
        return fresh;
    }

    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct LASTINPUTINFO { public uint cbSize, dwTime; }
}
