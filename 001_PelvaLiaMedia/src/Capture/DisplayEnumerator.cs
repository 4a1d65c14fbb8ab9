/*
 * Lists the attached monitors through the Win32 monitor enumeration callback. For each one it
 * records the handle, a display label, a device key and its pixel size, and the key is what the
 * monitor's Id is derived from.
 */
using System.Runtime.InteropServices;

namespace PelvaLia.Media.Capture;

public sealed record DisplayMonitor(nint Handle, string Name, string DeviceKey, int Width, int Height)
{
    public Guid Id => Core.Cameras.SourceIdentity.DisplayId(DeviceKey);
}

public static class DisplayEnumerator
{
    public static List<DisplayMonitor> Enumerate()
    {
        var monitors = new List<DisplayMonitor>();
        var index = 0;
        DisplayNative.EnumDisplayMonitors(nint.Zero, nint.Zero,
            (nint handle, nint _, nint _, nint _) =>
            {
                // The counter advances before the info check, so a monitor whose info can't be
                // read still uses up its number. With three monitors and the second failing, the
                // labels read Display 1 and Display 3.
                index++;
                var info = new DisplayNative.MonitorInfoEx
                { Size = Marshal.SizeOf<DisplayNative.MonitorInfoEx>() };
                // Returning true skips this monitor but keeps enumeration going.
                if (!DisplayNative.GetMonitorInfoW(handle, ref info)) return true;
                var device = new DisplayNative.DisplayDevice
                { Cb = Marshal.SizeOf<DisplayNative.DisplayDevice>() };
                var key = info.Device;
                var name = $"Display {index}";
                // On success, a non-blank device id and description replace the fallback key and
                // the generic label.
                if (DisplayNative.EnumDisplayDevicesW(info.Device, 0, ref device, 1))
                {
                    if (!string.IsNullOrWhiteSpace(device.DeviceId)) key = device.DeviceId;
                    if (!string.IsNullOrWhiteSpace(device.DeviceString)) name = $"{device.DeviceString} ({index})";
                }
                // Size comes from the monitor rectangle: left 1920 and right 3840 give a width of
                // 1920.
                monitors.Add(new DisplayMonitor(handle, name, key,
                    info.Right - info.Left, info.Bottom - info.Top));
                return true;
            }, nint.Zero);
        return monitors;
    }
}
