namespace PelvaLia.App.Panels.Companion;

using PelvaLia.Core.ViewModels.Shell;

/// <summary>Registers the five Companion tray surfaces and the settings pane.</summary>
internal static class Registration
{
    /// <summary>
    /// This runs when the assembly loads, before the shell can open any surface.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        PelvaLia.App.Shell.TrayPanelRegistry.Register(TraySurfaceKind.CompanionRegistration, shell => new CompanionApprovalPane(shell),
            "Companion App Requests");
        PelvaLia.App.Shell.TrayPanelRegistry.Register(TraySurfaceKind.MasterModeRequest, shell => new MasterModeRequestPane(shell),
            "Master Mode Request");
        PelvaLia.App.Shell.TrayPanelRegistry.Register(TraySurfaceKind.WalkieMessages, shell => new WalkieMessagesPane(shell),
            "Messages");
        PelvaLia.App.Shell.TrayPanelRegistry.Register(TraySurfaceKind.SuiteMeshPairing, shell => new SuiteMeshPairingPane(shell),
            "Suite Mesh Pairing");
        // The device settings pane needs the surface's identifier, so it cannot be a
        // parameterless register: resolve the camera id from the current surface.
        PelvaLia.App.Shell.TrayPanelRegistry.Register(TraySurfaceKind.CompanionCameraSettings, shell =>
        {
            // The camera id is the text after the first '.'; for "a.b.c" that is "b.c". With no
            // '.', IndexOf gives -1 and the whole id is parsed. No current surface yields "",
            // which fails to parse.
            var id = shell.Tray.Current?.Id ?? "";
            var raw = id[(id.IndexOf('.') + 1)..];
            // An unparseable id opens the approval pane instead of failing.
            return System.Guid.TryParse(raw, out var cameraId)
                ? new CompanionDeviceSettingsPane(shell, cameraId)
                : new CompanionApprovalPane(shell);
        }, "Companion Camera");

        PelvaLia.App.Shell.SettingsPaneRegistry.Register("companionDevices", shell => new CompanionDevicesPane(shell));

        PelvaLia.App.Shell.ShellSlots.WhenReady(CompanionHub.WatchRequests);
    }
}
