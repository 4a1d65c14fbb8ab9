/*
 * Registers the PTZ and Cinematic tray panels when the module loads, each built for the source id
 * parsed from the current tray surface id, and showing a "not detected" text when no id parses.
 * Once the shell is ready, it sets up the camera brand transports and discovery, attaches the
 * calibration overlay, and registers the stop-movement and preset export/import commands.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Cinematic;
using PelvaLia.App.Shell;
using PelvaLia.Core.Net;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

internal static class Registration
{
    // Tray surface ids are dot-separated; parse the requested part as the source id.
    internal static Guid? SourceOf(ShellViewModel shell, int part)
    {
        // With no current surface the id is empty, and splitting it gives a single empty part, so
        // asking for part 1 returns null.
        var parts = (shell.Tray.Current?.Id ?? "").Split('.');
        // For example, "x.<guid>" with part 1 yields that guid, while a missing part or a non-guid
        // text yields null.
        return parts.Length > part && Guid.TryParse(parts[part], out var id) ? id : null;
    }

    /// <summary>
    /// This runs at module load, before any shell exists, so the work that needs the shell is
    /// deferred to WhenReady.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        TrayPanelRegistry.Register(TraySurfaceKind.PtzController,
            shell => SourceOf(shell, 1) is { } src
                ? new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new PtzControlPanel(shell, src) }
                : new TextBlock { Text = PtzText.Get("PTZ Not Detected") },
            "PTZ");
        TrayPanelRegistry.Register(TraySurfaceKind.Cinematic,
            shell => SourceOf(shell, 1) is { } src
                ? new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new CinematicSurfaceView(shell, src) }
                : new TextBlock { Text = PtzText.Get("PTZ Not Detected") },
            "Cinematic");

        ShellSlots.WhenReady(shell =>
        {
            // The other hub entries keep any value already set through ??=, but the VISCA factory
            // is always replaced.
            BrandHub.ViscaFactory = new DefaultViscaTransportFactory();
            BrandHub.LineFactory ??= TcpLineConnectionFactory.Instance;
            // Host and port come from the target camera; port defaults to 80.
            BrandHub.JvcHttp = (t, login, timeout) =>
                new JvcHttp(t.Host, t.Port ?? 80, login, timeout);
            BrandHub.MevoTransport ??= new MevoTlsTransport();
            BrandHub.MevoDiscovery ??= new MevoMdnsDiscovery();
            CalibrationOverlay.Attach(shell);

            // Stop every camera movement and report how many were stopped.
            shell.Router.Register("live.cameras.stopMovement", () =>
            {
                // With no PTZ service the count is 0, which shows the plural message. The second
                // delegate enables the command only while Ptz is present.
                var stopped = shell.Studio.Ptz?.StopAllMovements() ?? 0;
                shell.ShowTransient(stopped == 1
                    ? PtzText.Get("Stopped 1 camera movement.")
                    : PtzText.Get("Stopped %lld camera movements.", stopped));
            }, () => shell.Studio.Ptz is not null);
            shell.Router.Register("file.exportPresets", () => PresetTransferCommands.Export(shell));
            shell.Router.Register("file.importPresets", () => PresetTransferCommands.Import(shell));
        });
    }
}
