/*
 * Backs the disconnect sheet for one companion camera: the sheet offers a choice only when the
 * device has stored allowed modes, and Run disconnects the camera and then, if asked, forgets the
 * device.
 */
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Localization;
using System;

namespace PelvaLia.Core.ViewModels.Companion;

public sealed class CompanionDisconnect(
    CompanionCameraManager manager,
    Guid deviceId,
    string deviceName)
{
    // Stored allowed modes decide whether the sheet asks at all.
    public bool NeedsChoice => manager.Modes.StoredModes(deviceId).Count > 0;
    public string Title => L10n.Get("Disconnect %@?", deviceName);

    public string Message => L10n.Get(
        "This device's allowed modes are remembered, " +
        "so it reconnects without asking. Keep them, " +
        "or forget the device?");

    public static string KeepLabel => L10n.Get("Disconnect and Keep Allowed Modes");
    public static string ForgetLabel => L10n.Get("Disconnect and Forget This Device");

    public void Run(bool forget)
    {
        manager.DisconnectCamera(deviceId);
        // Only a true forget also calls ForgetDevice; with false, the stored allowed modes are
        // left in place.
        if (forget)
            manager.Modes.ForgetDevice(deviceId);
    }
}
