using System.Diagnostics;
using PelvaLia.App.Panels.AutoSwitcher;
using PelvaLia.App.Panels.Audio;
using PelvaLia.App.Panels.Companion;
using PelvaLia.App.Panels.Cameras;
using PelvaLia.App.Panels.Captions;
using PelvaLia.App.Panels.Ptz;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Captions;
using PelvaLia.Core.Models;
using PelvaLia.Core.Net;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Ptz.CourtTracking;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.Suite;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Cameras;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Core.ViewModels.Captions;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Streaming;
using PelvaLia.Media.Audio;
using PelvaLia.Media.Graphics;
using PelvaLia.Media.Guests;
using PelvaLia.Media.Platform;
using PelvaLia.Media.Producers;
using PelvaLia.Media.Secrets;
using PelvaLia.Media.Vision;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Text.Json.Nodes;

namespace PelvaLia.App.Platform;

/// <summary>
/// Where the Studio engine meets the shell. The shell creates its panels lazily,
/// because they bind XAML; so every hub the shell creates gets its seam here, against
/// the app's real media services, before the first panel is created.
/// </summary>
public static partial class HubWiring
{
    /// <summary>
    /// Set by the last TurnOutputsOff to whether the virtual camera was on at that moment.
    /// RestoreOutputs reads it and then clears it.
    /// </summary>
    private static bool _outputsWereOn;

    public static SuiteLinks? Links { get; private set; }
    public static readonly ProtocolActivationHub Activations = new();

    public static void Wire(Studio studio, MediaServices media, StudioCommands commands, PelvaLia.Core.Platform.ILog log)
    {
        WireCameras(studio, media);
        WireAudio(studio, media);
        WireAutoSwitcher(studio, commands);
        WirePtz(studio, media);
        WireOverlays(studio, media);
        WireSuite(studio, media, log);
        WireGuests(studio, media);
        WireCompanionPanels(studio, commands);
        WireStreamingAndRecording(studio);
        WireOutputs(studio, media, log);
        WireCaptions(studio, media);
        WireConnectionQuality(studio);
        WireChecklist(studio, commands);
        // Only one locale is reported.
        PelvaLia.App.Panels.Captions.Registration.Locales = () => new[] { "en" };
    }

    private static void WireCameras(Studio studio, MediaServices media)
    {
        CameraHub.Live = new StudioCameraLiveState(studio);
        CameraHub.Commands = new StudioCameraCommands(studio);
        CameraHub.Previews = media.Previews;
        CameraHub.StaleSnapshot = () => StudioCameraSnapshots.Stale(studio);
        CameraHub.PendingNewSources = () => StudioCameraSnapshots.PendingNew(studio);
    }

    /// <summary>
    /// Output windows and their displays. The host is shell-side WinUI; the Core
    /// never sees a window. If the host can't be created, the failure is logged;
    /// it doesn't crash the app.
    /// </summary>
    private static void WireOutputs(Studio studio, MediaServices media, ILog log)
    {
        try
        {
            // GetForCurrentThread returns null on a thread without a dispatcher queue, so Wire has
            // to run on the UI thread for the host to get one.
            var host = new OutputWindowHost(media, studio, log,
                Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            // The external outputs start with the studio's live sources as their cameras, and
            // follow screen changes from the host.
            var external = new ExternalOutputs(host)
            {
                Cameras = studio.LiveSources,
            };
            host.ScreensChanged += external.ScreensChanged;
            OutputsHub.External = external;
        }
        catch (Exception ex)
        {
            log.Warn("Outputs", "External display outputs are not available", ex);
        }
    }

    private static void WireAudio(Studio studio, MediaServices media)
    {
        AudioHub.Walkie = new StudioWalkieCommands(() => studio.Companion?.Walkie);
        AudioHub.Pads = studio.SoundPads;

        // App audio is only wired when both the capture and the audio engine exist.
        var appCapture = media.AppAudio;
        var audio = media.Audio;
        if (appCapture != null && audio != null)
        {
            AudioHub.AppCapture = appCapture;
            AudioHub.AppAudioSink = (left, right) =>
            {
                audio.AppSource.Write(left, right);
                // The feed is optional. It is tagged "app" and given the mixer's sample rate.
                media.SourceAudioFeed?.Submit("app", left, right, audio.Mixer.SampleRate);
            };
        }
    }

    private static void WireAutoSwitcher(Studio studio, StudioCommands commands)
    {
        AutoSwitcherHub.Health = new CameraHealthMonitor(
            () => studio.CameraPool(),
            studio.SourceFps,
            id => studio.ProgramSources is { } sources &&
                  sources.TryGetFrameSize(id, out _, out _));
        AutoSwitcherHub.StageZones = commands.StageZoneCards;
        AutoSwitcherHub.RecallStageZone = commands.RecallStageZoneById;
        AutoSwitcherHub.ZoneCoverage = commands.ZoneCoverage;
        AutoSwitcherHub.SetStaticSceneOverride = commands.SetStaticSceneOverride;
        // The concert detector's tempo, while it has one.
        AutoSwitcherHub.Bpm = () => studio.Concert.DetectedBpm is > 0 and var bpm ? (int)Math.Round(bpm) : null;
        // The director exists once the control server has started; its reply is the last turn it wrote.
        AutoSwitcherHub.DirectorSend = async text =>
        {
            if (AppHost.Instance?.Services.Director is not { } director) return "";
            await director.InstructAsync(text);
            return director.Transcript.LastOrDefault(t => t.Speaker != DirectorSpeaker.Operator)?.Text ?? "";
        };
    }

    private static void WirePtz(Studio studio, MediaServices media)
    {
        PtzHub.OverlayPresets = new StudioOverlayPresets(studio);
        PtzHub.CourtTracking = () => studio.CourtTracking;
        // Thumbnails are requested at 320.
        PtzHub.CaptureThumbnail = id => media.CaptureThumbnail(id, 320);

        // Outputs are turned off while the PTZ panel asks for it and restored
        // afterwards exactly as they were found.
        PtzHub.TurnOutputsOff = async () =>
        {
            _outputsWereOn = media.VirtualCameraOn;
            if (_outputsWereOn) await media.SetVirtualCameraAsync(false);
        };
        PtzHub.RestoreOutputs = async () =>
        {
            if (_outputsWereOn) await media.SetVirtualCameraAsync(true);
            // Cleared after restoring, so a second RestoreOutputs call does not turn the virtual
            // camera back on.
            _outputsWereOn = false;
        };

        PtzHub.LivePreview = id =>
        {
            // No panel is built when there is no preview service or the surface can't be created.
            // The caller gets null.
            if (media.Previews?.Create(id) is not { } surface) return null;
            var panel = new Microsoft.UI.Xaml.Controls.SwapChainPanel
            {
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
                MinHeight = 90,
            };
            double scale = 1;
            // The scale is read again on every resize because XamlRoot can be null before the
            // panel is in the tree. In that case it falls back to 1.
            panel.SizeChanged += (_, e) =>
            {
                scale = panel.XamlRoot?.RasterizationScale ?? 1;
                // A zero width or height means the panel has not been measured or is collapsed, so
                // the surface is not attached at that size. Example: 400×225 DIP at scale 1.5
                // attaches at 600×337, because 337.5 is truncated.
                if (e.NewSize.Width > 0 && e.NewSize.Height > 0)
                    surface.Attach(panel, (int)(e.NewSize.Width * scale),
                        (int)(e.NewSize.Height * scale));
            };
            // Each Attach is paired with a Detach on unload, so the surface does not keep drawing
            // into a panel that has left the tree.
            panel.Unloaded += (_, _) => surface.Detach(panel);
            return panel;
        };
    }

    private static void WireOverlays(Studio studio, MediaServices media)
        => OverlaySources.Catalog = new OverlayCatalog(studio, media);

    private static void WireSuite(Studio studio, MediaServices media, ILog log)
    {
        var options = studio.Engine.Suite;
        var preferences = new JsonSuitePreferences(media.SuitePreferencesFile);
        // With the in-memory fallback, pairing secrets last only as long as the process.
        var secrets = media.SuiteSecrets ?? new InMemorySuiteSecretStore();
        CompanionHub.SuiteOptions = options;
        var meshPairings = new SuiteMeshPairingStore(preferences, secrets);
        CompanionHub.SuiteMesh = new SuiteMeshPairingClient(meshPairings, options);

        // The trust store behind the Studio Connect TLS prompt.
        var tlsStatus = new StudioConnectTlsStatus
        {
            Log = line => log.Debug("StudioConnect", line),
        };
        CompanionHub.TlsStatus = tlsStatus;

        // Payloads pushed from the lobby, and the relay that puts them on air.
        var relay = new DynamicMediaRelay(studio, () => SnapPresenterHub.State.IsBlackout);
        var pushSink = new PushedContentReceiver(options,
            relay.PushedMediaDirectory,
            log: line => log.Debug("WordOnTop", line));
        // Replace runs on the studio dispatcher rather than on whichever thread raises ItemReady.
        pushSink.ItemReady += item => studio.Dispatcher.Post(() =>
            relay.Replace(item.Kind, item.Text, item.Path, item.Title));

        var client = new StudioConnectClient(
            options,
            preferences,
            new StudioConnectPairingStore(preferences, secrets),
            type => new MdnsBrowser(type),
            status: tlsStatus,
            pushed: pushSink,
            deviceName: () => Environment.MachineName,
            log: line => log.Debug("StudioConnect", line));
        CompanionHub.StudioConnect = client;
        // Scripture called out or cleared over the studio link reaches the call-outs on the studio's thread.
        client.ScriptureAnnouncementReceived += callout => studio.Dispatcher.Post(() => studio.ScriptureCallouts.HandleCallout(callout));
        client.ScriptureCleared += source => studio.Dispatcher.Post(() => studio.ScriptureCallouts.HandleRemoteClear(source));

        Links = new SuiteLinks(studio, options, client, tlsStatus, log, relay,
            new SnapPresenterPairing(preferences, secrets));
        // The mesh pairs through the pairing client, and dials and accepts TLS with the secrets it stored.
        if (Links.Mesh is { } mesh)
        {
            mesh.PairingSecretProvider = name => meshPairings.PairingFor(name)?.Secret;
            mesh.AllPairingsProvider = () => meshPairings.PairedPeerNames.Select(meshPairings.PairingFor)
                .OfType<SuitePairing>().Select(p => (p.PeerIdentifier, p.Secret)).ToList();
            CompanionHub.SuiteMesh.Attach(mesh);
        }

        // Live › Scenes › Purge Pushed Dynamic Scenes…, while the show holds any.
        Shell.ShellSlots.WhenReady(shell => shell.Router.Register("live.scenes.purgePushed",
            () => relay.PurgePushedDynamicScenes(), () => relay.PushedDynamicSceneCount > 0));

        // Scripture display announcements go out to the paired lobby.
        studio.ScriptureAnnounce = (kind, id, reference) =>
        {
            // A clear goes to the mesh; any other kind is ignored.
            if (kind == "displayed") client.AnnounceScriptureDisplayed(id, reference);
            else if (kind == "faded") client.AnnounceScriptureFaded(id, reference);
            else if (kind.StartsWith("clear:", StringComparison.Ordinal)) Links?.Mesh?.Clear(id.ToString().ToUpperInvariant());
        };

        // Verses heard go out through the suite links; nothing happens without them.
        studio.ScriptureHeardAnnounce = verse => Links?.AnnounceHeard(verse);
    }

    /// <summary>
    /// Guest media, producers and the presenter link for the guest screen.
    /// </summary>
    private static void WireGuests(Studio studio, MediaServices media)
    {
        GuestMedia.Bind(studio, media);
        ProducerMedia.Bind(studio);

        // Without a presenter link, sending reports false.
        studio.GuestPresenterSend = message => Links?.Presenter?.Send(message) ?? false;

        // When the presenter connects, resend the projector cue so the guest
        // screen is never left blank.
        var bridge = SnapPresenterHub.State;
        bridge.PresenterStateChanged += () =>
        {
            if (bridge.IsConnected) studio.Guests.ResendProjectorCue();
        };
    }

    private static void WireCaptions(Studio studio, MediaServices media)
    {
        PelvaLia.App.Panels.Captions.Registration.PushVocabulary = vocabulary => media.PushVocabulary(studio, vocabulary);

        // Readability is checked against the last service transcript in the
        // recording folder, or against an empty one when there is none.
        LiveCaptionsEditorPane.ReadabilityCheck = vm =>
        {
            var transcript = MediaServices.LastServiceTranscript(
                RecordingConfigFactory.ResolveDirectory(studio.Settings));
            if (transcript is { } last)
                return vm.CheckReadability(
                    last.Rows.Select(r => new PelvaLia.Core.Captions.TranscriptRow(r.Start, r.Text)).ToList(),
                    last.Seconds, last.Service);
            // With no transcript, the check runs on no rows, zero duration and an empty language.
            return vm.CheckReadability(Array.Empty<PelvaLia.Core.Captions.TranscriptRow>(), 0, "");
        };
    }

    /// <summary>
    /// Streaming gets a browser launcher and protocol activations; recording gets
    /// a reveal action and its list of recordable feeds.
    /// </summary>
    private static void WireStreamingAndRecording(Studio studio)
    {
        StreamingHub.Browser = new BrowserLauncher();
        StreamingHub.Activations = Activations;
        // The launch is not awaited, so its result is not observed. A malformed url still throws
        // from the Uri constructor to the caller.
        StreamingHub.OpenUrl = url => _ = Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        RecordingHub.Reveal = path =>
        {
            // The path is quoted so that one containing spaces reaches explorer as a single
            // argument. A failure is logged and not thrown.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true }); }
            catch (Exception ex) { studio.Log.Warn("Recording", $"Could not open {path}: {ex.Message}"); }
        };
        // Only cameras with an assigned group that are not graphic content are recordable. The
        // companion flag is false when the studio has no companion source list.
        RecordingHubBridge.Feeds = () => studio.Cameras
            .Where(c => c.Group.IsAssigned() && !c.IsGraphicContent)
            .Select(c => new RecordingFeedOption(
                c.Id,
                studio.Settings.CameraDisplayName(c.Id),
                studio.CompanionSourceIds?.Invoke().Contains(c.Id) ?? false))
            .ToList();
    }

    private static void WireCompanionPanels(Studio studio, StudioCommands commands)
    {
        // This does nothing if CameraHub.Commands is unset. WireCameras runs first in Wire and
        // sets it.
        CompanionHub.AddToPool = id => CameraHub.Commands?.AddToAutoSwitcherPool(id);
        CompanionHub.PackCatalog = studio.PackActionKeys;
        CompanionHub.PackActionItems = () => studio.PackActionKeys.All
            .Select(d => (d.Group.ToString(), d.Key, d.Title, d.Detail))
            .ToList();
        CompanionHub.Zones = () => commands.StageZoneCards()
            .Select(c => (c.CameraId, c.ZoneId, c.ZoneName + " · " + c.CameraReference))
            .ToList();
    }

    private sealed class BrowserLauncher : IBrowserLauncher
    {
        public async Task OpenAsync(string url)
            => await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
    }

    private sealed class OverlayCatalog : IOverlaySourceCatalog
    {
        private readonly Studio studio;

        public OverlayCatalog(Studio studio, MediaServices media)
        {
            this.studio = studio;
        }

        /// <summary>
        /// Each source is listed by its Id and Name.
        /// </summary>
        public IReadOnlyList<(Guid Id, string Name)> NdiSources()
            => studio.Sources?.NdiSources.Select(n => (n.Id, n.Name)).ToList()
               ?? new List<(Guid Id, string Name)>();

        public IReadOnlyList<(Guid Id, string Name)> Windows()
            => WindowEnumerator.Enumerate().Select(w => (w.Id, w.Title)).ToList();

        public void Refresh()
        {
            // NDI sources are discovered in the background; recycling the
            // discovery re-announces the set.
            studio.Sources?.StopNdiDiscovery();
            studio.Sources?.StartNdiDiscovery();
        }
    }

    public static void AfterStart(Studio studio, MediaServices media, DispatcherQueue queue)
    {
        // Runs after the studio has started. Pads and Walkie are assigned again here so the hubs
        // take the studio's values as they are after start.
        CompanionHub.DeckStudio = studio.DeckStudio;
        // Does nothing if WireSuite never set Links.
        Links?.Start();
        AudioHub.Pads = studio.SoundPads;
        AudioHub.Walkie = new StudioWalkieCommands(() => studio.Companion?.Walkie);

        // Until the vision models are ready the factory asks for them and returns
        // null, which tracking treats as "not ready yet" rather than as a failure.
        studio.CourtDetectorFactory = () =>
        {
            var vision = media.Vision;
            if (vision is { ObjectsReady: true })
                return new CourtModelDetector(vision!.CourtRunner);
            // Called on every factory call until the objects model is ready.
            media.EnsureVision("Follow the Play");
            return null;
        };

        // Only once the shell slots are filled.
        if (ShellSlotsReady() is { } shell)
            queue.TryEnqueue(() => CompanionHub.WatchRequests(shell));

        // Audio health warnings are handed to the studio on the UI queue.
        if (media.Audio is { } audio)
            audio.HealthWarningChanged += warning =>
                queue.TryEnqueue(() => studio.AudioHealthWarning = warning);
    }

    // The shell view model once the shell slots are filled; null before that.
    private static ShellViewModel? ShellSlotsReady()
        => Shell.ShellSlots.IsReady ? Shell.ShellSlots.Shell : null;
}
