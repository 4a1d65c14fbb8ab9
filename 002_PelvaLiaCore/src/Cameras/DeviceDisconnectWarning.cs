namespace PelvaLia.Core.Cameras;

using System;

/// Decides when a device-disconnect warning should be cleared.
public static class DeviceDisconnectWarning
{
    /// True once a reconnect of the device the warning is about has appeared — matched
    /// by name. Empty reconnect names are ignored.
    public static bool ShouldClear(string warning, string reconnectedName)
    {
        // This is an ordinal, case-sensitive substring match. An empty warning or an empty name
        // never clears.
        return !string.IsNullOrEmpty(warning)
            && !string.IsNullOrEmpty(reconnectedName)
            && warning.Contains(reconnectedName, StringComparison.Ordinal);
    }
}
