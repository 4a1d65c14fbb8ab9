using System.Runtime.InteropServices;

namespace PelvaLia.App.Platform;

/// <summary>The Win32 calls the shell makes directly: DPI, window activation and ownership, taskbar flashing and the
/// system's animation and double-click settings.</summary>
internal static class NativeMethods
{
    public const int SW_RESTORE = 9;
    public const uint FLASHW_STOP = 0;
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
    private const int GWLP_HWNDPARENT = -8;

    [StructLayout(LayoutKind.Sequential)]
    public struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    public static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr hwnd, int cmdShow);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    public static extern bool FlashWindowEx(ref FLASHWINFO info);

    [DllImport("user32.dll")]
    public static extern uint GetDoubleClickTime();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint action, uint param, out bool value, uint winIni);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    /// <summary>Whether Windows' "Animation effects" setting is on; true when it cannot be read.</summary>
    public static bool AnimationsEnabled()
    {
        try { return !SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, out bool on, 0) || on; }
        catch (Exception) { return true; }
    }

    /// <summary>Makes <paramref name="owner"/> own the window (it stays above it and minimizes with it); zero un-owns.</summary>
    public static void SetWindowOwner(IntPtr hwnd, IntPtr owner) => SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, owner);
}
