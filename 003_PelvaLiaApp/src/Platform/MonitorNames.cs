using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;

namespace PelvaLia.App.Platform;

/// <summary>Friendly monitor names from the display configuration, keyed by the GDI device
/// name ("\\.\DISPLAY3").</summary>
internal static class MonitorNames
{
    private const uint QdcOnlyActivePaths = 0x2;
    private const int PathSize = 72;            // paths array element stride
    private const int ModeSize = 64;            // modes array element stride
    private const int HeaderSize = 20;          // type + size + adapter (8) + id
    private const int SourceNameSize = 84;      // header + view gdi name (32 wchars)
    private const int TargetNameSize = 420;     // header + flags + connector + friendly (64 wchars)
    private const uint GetSourceName = 1;
    private const uint GetTargetName = 2;
    private const int FriendlyOffset = 36;      // header + flags + technology + EDID ids + connector instance
    private const int FriendlyChars = 64;

    /// <summary>GDI device name ("\\.\DISPLAY3") → the monitor's friendly name. Empty on failure.</summary>
    public static Dictionary<string, string> ByGdiDevice()
    {
        // Device names from GetMonitorInfo are looked up here, so case differences between the two
        // APIs still match.
        var byDevice = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (GetDisplayConfigBufferSizes(QdcOnlyActivePaths, out var pathCount, out var modeCount) != 0)
                return byDevice;
            var paths = new byte[(int)pathCount * PathSize];
            var modes = new byte[(int)modeCount * ModeSize];
            if (QueryDisplayConfig(QdcOnlyActivePaths, ref pathCount, paths, ref modeCount, modes, 0) != 0)
                return byDevice;
            for (int i = 0; i < pathCount; i++)
            {
                int off = i * PathSize;
                // The source request copies the adapter and id from the path's first 12 bytes.
                var source = Packet(GetSourceName, SourceNameSize, paths, off);
                if (DisplayConfigGetDeviceInfo(source) != 0) continue;
                var device = Text(source, HeaderSize, 32);
                // HeaderSize doubles as the offset of the target info inside each path element.
                var target = Packet(GetTargetName, TargetNameSize, paths, off + HeaderSize);
                if (DisplayConfigGetDeviceInfo(target) != 0) continue;
                var friendly = Text(target, FriendlyOffset, FriendlyChars);
                // Paths with an empty device or friendly name are skipped. When two paths share a
                // device, as in a clone, the later path's name wins.
                if (device.Length > 0 && friendly.Length > 0) byDevice[device] = friendly;
            }
        }
        catch (Exception) { } // friendly names are cosmetic — the caller falls back to geometry
        return byDevice;
    }

    /// <summary>A request packet: {type, size, adapter (8), id}, with adapter and id copied from
    /// the path, padded to the declared size.</summary>
    private static byte[] Packet(uint type, int size, byte[] paths, int pathOffset)
    {
        var p = new byte[size];
        BitConverter.GetBytes(type).CopyTo(p, 0);
        // The size field must equal the packet length, because the call fills only that much.
        BitConverter.GetBytes((uint)size).CopyTo(p, 4);
        Array.Copy(paths, pathOffset, p, 8, 12);
        return p;
    }

    private static string Text(byte[] packet, int offset, int chars)
    {
        // The field is fixed-width UTF-16, so 32 chars means 64 bytes. The text is cut at the
        // first NUL.
        var s = System.Text.Encoding.Unicode.GetString(packet, offset, chars * 2);
        int nul = s.IndexOf('\0');
        return (nul >= 0 ? s[..nul] : s).Trim();
    }

    /// <summary>The display behind a WinUI <see cref="DisplayArea"/> → GDI device → friendly name.
    /// Null if any step fails — callers keep their geometry-derived label.</summary>
    public static string? Friendly(DisplayArea area, Dictionary<string, string> names)
    {
        try
        {
            var hMonitor = Win32Interop.GetMonitorFromDisplayId(area.DisplayId);
            // A zero handle means no monitor maps to this display id.
            if (hMonitor == 0) return null;
            var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
            // Device is a GDI name such as "\\.\DISPLAY3", the same form as the keys in names.
            return GetMonitorInfo(hMonitor, ref info) && names.TryGetValue(info.Device, out var f) ? f : null;
        }
        catch (Exception) { return null; }
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags,
        ref uint pathCount, [Out] byte[] pathInfo, ref uint modeCount, [Out] byte[] modeInfo, nint topology);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(byte[] packet);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public int L1, T1, R1, B1, L2, T2, R2, B2;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfoEx info);
}
