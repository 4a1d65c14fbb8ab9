using PelvaLia.Core.Net;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Core.Suite;
using PelvaLia.Core.Scripture;
using System;
using System.Diagnostics;
using System.Text.Json.Nodes;
using PelvaLia.Core.ViewModels.Scripture;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.App.Platform;

/// <summary>
/// Joins the suite: the scripture mesh that shares a heard verse with
/// sibling apps, and the SnapPresenter bridge.
/// Wires the suite links to live studio state.
/// </summary>
public sealed class SuiteLinks
{
    private readonly Studio _studio;
    private readonly StudioConnectClient _connect;
    private readonly ILog _log;
    private string? _lastMesh;

    /// <summary>The scripture mesh, once it started.</summary>
    public ScriptureMesh? Mesh { get; private set; }

    /// <summary>The SnapPresenter bridge, while the studio is on.</summary>
    public SnapPresenterClient? Presenter { get; private set; }

    /// <summary>The live-audio relay SnapPresenter fetches from.</summary>
    public DynamicMediaRelay Relay { get; }

    /// <summary>The end the hub dials — cues in, state out.</summary>
    public SnapPresenterEvents Events { get; }

    /// <summary>Builds the mesh and the SnapPresenter bridge.</summary>
    /// <param name="presenterPairing">
    /// How this studio's bridge to SnapPresenter authenticates and negotiates TLS.
    /// </param>
    public SuiteLinks(Studio studio, SuiteOptions options, StudioConnectClient connect, StudioConnectTlsStatus tls, ILog log, DynamicMediaRelay relay, SnapPresenterPairing presenterPairing)
    {
        _studio = studio;
        _connect = connect;
        _log = log;
        Relay = relay;
        Events = new SnapPresenterEvents(studio, SnapPresenterHub.State, relay)
        {
            // A camera asked on takes program and one asked off gives it back, each only when it
            // does not already stand so.
            CameraRequested = (camera, on) =>
            {
                if (Guid.TryParse(camera, out var id) && (studio.CommandOverrideSourceId == id) != on)
                    PelvaLia.App.Panels.Cameras.CameraHub.Commands?.ToggleOverride(id);
            },
            // Companions hear it once the companion link has started.
            CompanionBroadcast = (type, payload) =>
            {
                if (studio.Companion is { Server: var server })
                    server.Broadcast(PelvaLia.Core.Companion.Wire.NetworkMessage.Create(type, server.LaunchId, payload));
            },
        };
        // Events is set on the hub before the client is built, so the hub has it even if the
        // bridge fails to construct.
        SnapPresenterHub.Events = Events;

        // Each link is built in its own try, so a failing mesh still leaves the SnapPresenter
        // bridge, and the reverse. A link that failed leaves its property null.
        try
        {
            var mesh = new ScriptureMesh("PelvaLia", options,
                _ => new MdnsBrowser(_),
                tls,
                (type, name, port) => new MdnsAdvertiser(type, name, port),
                log: line => log.Debug("Mesh", line));
            mesh.ScriptureReceived += OnMeshScripture;
            mesh.Cleared += (_, source) => _studio.ScriptureCallouts.HandleRemoteClear(source);
            mesh.PeersChanged += _ => _studio.SnapPresenterOnMesh = mesh.PeerAppNames.Contains("SnapPresenter");
            Mesh = mesh;
        }
        catch (Exception ex)
        {
            log.Warn("Mesh", $"The scripture mesh is not available: {ex.Message}");
        }

        try
        {
            var state = new SnapPresenterStudioState(studio);
            var presenter = new SnapPresenterClient(options, SnapPresenterHub.State, log: line => log.Debug("SnapPresenter", line))
            {
                IsModuleUnlocked = () => studio.ModuleUnlocked("snapPresenter"),
                Handler = Events,
                Cues = studio.CueDispatcher,
                Dispatch = studio.Dispatcher.Post,
                StudioStateProvider = state.Build,
                TimersProvider = state.Timers,
                Pairing = presenterPairing,
                Discovery = new SnapPresenterDiscovery(() => new MdnsBrowser("_snappresenter-bridge._tcp")),
                PresenterRunsHere = PresenterRunsHere
            };
            SnapPresenterSettingsViewModel.Load(studio.Preferences, SnapPresenterHub.State);
            SnapPresenterHub.Client = presenter;
            // Timer broadcasts go through the studio dispatcher rather than running on the thread
            // that raised ClocksChanged.
            studio.ClocksChanged += () => studio.Dispatcher.Post(presenter.BroadcastTimers);
            Presenter = presenter;
            // Always disconnects first, and reconnects only while enabled, so restarting after
            // disabling leaves the bridge off.
            SnapPresenterHub.Restart = () =>
            {
                presenter.Disconnect();
                if (SnapPresenterHub.State.Enabled) presenter.Connect();
            };
        }
        catch (Exception ex)
        {
            log.Warn("SnapPresenter", $"The SnapPresenter bridge is not available: {ex.Message}");
        }
    }

    /// <summary>
    /// Whether a 'SnapPresenter' process is running on this studio's own
    /// machine; assumed so when the lookup fails.
    /// </summary>
    private static bool PresenterRunsHere()
    {
        try
        {
            var processes = Process.GetProcessesByName("SnapPresenter");
            // Only the count is needed, so each Process handle is released straight away.
            foreach (var process in processes) process.Dispose();
            return processes.Length > 0;
        }
        catch (Exception)
        {
            // A failed lookup counts as SnapPresenter running on this machine.
            return true;
        }
    }

    /// <summary>Opens the mesh and the presenter bridge, per settings.</summary>
    public void Start()
    {
        try
        {
            Mesh?.Start();
        }
        catch (Exception ex)
        {
            _log.Warn("Mesh", "The scripture mesh could not start: " + ex.Message);
        }

        // Connects only when both enabled and unlocked. A mesh start failure above does not
        // prevent this.
        if (SnapPresenterHub.State.Enabled && _studio.ModuleUnlocked("snapPresenter"))
            Presenter?.Connect();
    }

    /// <summary>A verse a sibling app heard — raise the same callout here.</summary>
    private void OnMeshScripture(MeshScripture m)
    {
        // A missing or unparseable callout id gets a fresh Guid. The callout is still raised, but
        // under a new id.
        _studio.ScriptureCallouts.HandleCallout(new ScriptureAnnouncement(
            System.Guid.TryParse(m.CalloutId, out var id) ? id : System.Guid.NewGuid(),
            m.Reference, m.Version, m.Text, m.Book, m.Chapter, m.StartVerse, m.EndVerse, m.Source));
    }

    /// <summary>PelvaLia heard a verse — every sibling app hears it too.</summary>
    public void AnnounceHeard(ScriptureVerseDisplay v)
    {
        // _lastMesh is shared with Mirror, so the same verse is not announced twice in a row from
        // either path. For example, "John 3:16|KJV|For God…" arriving again is dropped.
        var key = $"{v.Reference}|{v.Version}|{v.Text}";
        if (key == _lastMesh) return;
        _lastMesh = key;
        // Book is the text before the last space, so "1 John 3" gives "1 John". With no space, or
        // only a leading one, the whole reference is used.
        var book = v.Reference.LastIndexOf(' ') is > 0 and var ix ? v.Reference[..ix] : v.Reference;
        Mesh?.Announce(MeshScripture.Create(v.Reference, v.Version, v.Text, book, v.Chapter, v.Verse, v.Verse, source: "PelvaLia"));
    }

    /// <summary>Pushes a passage the scripture console put up elsewhere to SnapPresenter and the mesh.</summary>
    public void Mirror(ScriptureShown shown)
    {
        var reference = shown.Reference;
        if (shown.Kind == ScriptureShownKind.Passage)
        {
            // Passages go to the connect client and SnapPresenter but not to the mesh, and they
            // leave _lastMesh unchanged.
            _connect.RequestScripture(reference.BookName, reference.Chapter, reference.StartVerse, reference.EndVerse, reference.Version);
            Presenter?.Send(new JsonObject
            {
                ["type"] = "scripture",
                ["reference"] = reference.DisplayReference,
                ["version"] = reference.Version,
                ["text"] = shown.Text,
                ["source"] = "PelvaLia",
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            });
            return;
        }

        // Only the visible overlay.
        if (shown.Kind == ScriptureShownKind.Overlay && !shown.Overlay.IsVisible) return;
        // Uses the same key format as AnnounceHeard, so a verse heard and then mirrored goes out
        // once.
        var key = $"{reference.DisplayReference}|{reference.Version}|{shown.Text}";
        if (key == _lastMesh) return;
        _lastMesh = key;
        Mesh?.Announce(MeshScripture.Create(reference.DisplayReference, reference.Version, shown.Text, reference.BookName, reference.Chapter, reference.StartVerse, reference.EndVerse, source: "PelvaLia"));
    }
}
