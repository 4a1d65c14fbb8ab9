/*
 * Drives the studio through the control API and view models and checks which camera the program
 * switcher lands on, how the fallback phase moves frame by frame, and how group mix, interval and
 * concert settings reach the running switcher. Commands go through app.Call and are checked with
 * the Ok, Error and Result helpers from AppFixture. Start attaches three NDI sources, marks only
 * two of them active and puts all three in group A. FakeSources starts each requested source as a
 * Running object that reports a frame at once, so every started source counts as having a picture.
 * Each test builds its own fixture and disposes it through await using, so no studio state passes
 * between tests.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.AutoSwitcher;
using PelvaLia.Core.ViewModels.Cameras;
using static PelvaLia.Core.Tests.AppFixture;

namespace PelvaLia.Core.Tests.State;

/// <summary>Cameras from the source provider to the program: what starts when the sources are
/// attached, which cameras the switcher may cut to, how long the operator's default screen holds,
/// and the concert switch.</summary>
public class CameraSwitchingRuleTests
{
    /// <summary>
    /// Static readonly and shared by every test, but each test attaches them to its own studio, so
    /// only their names and Ids are reused.
    /// </summary>
    static readonly DiscoveredNdiSource Left = new("STAGE (Stage Left)", ""), Right = new("STAGE (Stage Right)", ""), Pulpit = new("STAGE (Pulpit)", "");

    /// <summary>Started as the App starts, with the NDI sources on the network, attached as
    /// StudioHost.StartAsync attaches a platform's. Stage Left and Right run; the Pulpit is placed
    /// in group A too but was never switched on.</summary>
    static async Task<AppFixture> Start()
    {
        var app = await StartedAsync();
        var s = app.Studio;
        s.AttachSources(new FakeSources { NdiSources = [Left, Right, Pulpit] });
        // Only Left and Right are marked active; Pulpit stays attached but is never started, which
        // gives the switcher one group-A camera without a picture.
        s.MarkNdiSourceActive(Left.Id);
        s.MarkNdiSourceActive(Right.Id);
        // All three go into group A, so a cut to group A has to skip Pulpit by itself.
        foreach (var n in new[] { Left, Right, Pulpit }) s.AssignCamera(n.Id, CameraGroup.GroupA);
        return app;
    }

    [Fact]
    public async Task The_switcher_rotates_between_running_cameras_off_air_and_never_cuts_to_one_without_a_picture()
    {
        await using var app = await Start();
        var s = app.Studio;
        var engine = s.ProgramAutoSwitcher!;

        // With only two running cameras, two steps must alternate: if the first lands on Left the
        // second must land on Right, and the other way round.
        Assert.True(Ok(await app.Call("next_camera")));
        var first = engine.CurrentSourceId;
        Assert.Contains(first, new Guid?[] { Left.Id, Right.Id });
        Assert.True(Ok(await app.Call("next_camera")));
        Assert.Equal(first == Left.Id ? Right.Id : Left.Id, engine.CurrentSourceId);
        // After those two steps the switcher sits on the other camera, and a cut to group A takes
        // it back to the first one.
        Assert.Equal("A", (string?)Result(await app.Call("cut_to_group", new JsonObject { ["group"] = "A" }), "group"));
        Assert.Equal(first, engine.CurrentSourceId);

        // Group B holds no camera, and a scene without a switcher cannot advance.
        Assert.Equal("no_camera", Error(await app.Call("cut_to_group", new JsonObject { ["group"] = "B" })));
        // The new Interview scene has no switcher overlay, so next_camera has nothing to advance.
        s.ActivateScene(s.AddScene("Interview").Id);
        Assert.Equal("no_autoswitcher", Error(await app.Call("next_camera")));
    }

    [Fact]
    public async Task Attaching_the_sources_restarts_saved_network_cameras_and_offers_a_webcam_but_not_a_hidden_one()
    {
        await using var app = new AppFixture();
        var rtsp = new SavedNetworkCamera { Name = "Balcony", RtspUrl = "rtsp://balcony.local/stream" };
        app.Studio.Settings.NetworkCameras.Add(rtsp);
        // Listed as active so that starting the host restarts it instead of offering it as new.
        app.Studio.Settings.ActiveLocalCameraIds.Add(rtsp.SourceId);
        app.Secrets.Set(rtsp.SecretKey, "s3cret");
        var webcam = new DiscoveredLocalCamera(Guid.NewGuid(), "USB Webcam", "usb-1", LocalCameraType.Webcam, true);
        var hidden = new DiscoveredLocalCamera(Guid.NewGuid(), "Laptop Camera", "usb-2", LocalCameraType.Webcam, true);
        app.Studio.Settings.HiddenLocalCameraIds.Add(hidden.Id);
        var sources = new FakeSources { Webcams = [webcam, hidden] };
        // Companion and control server are off, so StartAsync here only attaches the sources and
        // restarts saved cameras.
        await using var host = new StudioHost(app.Studio, new StudioPlatform { Sources = sources, StartCompanion = false, StartControlServer = false });
        await host.StartAsync();

        Assert.Equal(("rtsp://balcony.local/stream", "s3cret"), (sources.Network.Single().Camera.RtspUrl, sources.Network.Single().Password));
        Assert.True(app.Studio.IsSourceUsable(rtsp.SourceId));
        // OrderBy sorts false before true, so the webcam comes first whatever order PendingNew
        // returns; the hidden camera must not be in the list at all.
        Assert.Equal(new[] { webcam.Id, rtsp.SourceId }, StudioCameraSnapshots.PendingNew(app.Studio).Select(p => p.Id).OrderBy(id => id != webcam.Id));

        var offer = new NewCameraDetectedViewModel(app.Studio, StudioCameraSnapshots.PendingNew(app.Studio));
        // Unchecking the network camera's card leaves only the webcam to be added.
        offer.Cards.Single(c => c.Id == rtsp.SourceId).IsChecked = false;
        Assert.True(offer.AddSelected());
        Assert.True(app.Studio.IsSourceUsable(webcam.Id));
        Assert.Contains(webcam.Id, app.Studio.Settings.ActiveLocalCameraIds);
        var auto = app.Studio.Scenes.First(sc => sc.IsAutoScene);
        Assert.True(auto.IsSourceInAutoScene(webcam.Id));
        Assert.Contains(auto.Sources, row => row.SourceId == webcam.Id);
        // A hidden camera never becomes a studio source, even though the provider lists it.
        Assert.Null(app.Studio.Source(hidden.Id));
    }

    [Fact]
    public async Task A_new_camera_added_to_an_auto_switcher_alone_joins_that_switchers_pool()
    {
        await using var app = await Start();
        var s = app.Studio;
        var overlay = s.ProgramAutoSwitcherOverlay()!;
        var editor = AutoSwitcherSettingsEditor.ForActiveScene(s, overlay);
        editor.AddToPool(Left.Id);
        editor.AddToPool(Right.Id);

        var offer = new NewCameraDetectedViewModel(s, [(Pulpit.Id, Pulpit.Name)]);
        offer.SelectedSceneIds.Clear();
        offer.SelectedAutoSwitcherIds.Add(overlay.Id);
        Assert.True(offer.AddSelected());
        Assert.Equal(new[] { Left.Id, Right.Id, Pulpit.Id }, s.ProgramAutoSwitcher!.EffectiveSettings.SourcePool);
    }

    [Fact]
    public async Task The_operators_default_screen_holds_through_camera_frames_until_lowered_or_cut_while_the_studios_own_leaves_on_a_picture()
    {
        await using var app = await Start();
        var s = app.Studio;
        s.ProgramAutoSwitcher!.CutTo(Left.Id);
        double now = 0;
        // Each call moves the clock one second forward and renders one landscape program frame,
        // which is what advances the fallback state.
        FallbackPhase Frame() { s.BuildProgramRenderList(ProgrammeTarget.Landscape, now += 1); return s.Fallback.Phase; }

        Assert.True(Ok(await app.Call("fallback_now")));
        // Both cameras have pictures, yet the operator's default screen holds across these frames.
        Assert.Equal(FallbackPhase.DefaultScreen, Frame());
        Assert.Equal(FallbackPhase.DefaultScreen, Frame());
        Assert.True(Ok(await app.Call("default_screen", new JsonObject { ["visible"] = false })));
        Assert.Equal(FallbackPhase.Live, Frame());

        // With crossfade off, the phase changes on the very next frame.
        Assert.True(Ok(await app.Call("default_screen", new JsonObject { ["crossfade"] = false })));
        Assert.Equal(FallbackPhase.DefaultScreen, Frame());
        s.ProgramAutoSwitcher!.CutTo(Right.Id);
        Assert.Equal(FallbackPhase.Live, Frame());

        // A default screen the studio went to by itself leaves once the camera has a picture again.
        s.Fallback.ShowFallbackScreen(false, now);
        // Left and Right always report a frame, so the studio's own default screen gives way on
        // the next frame.
        Assert.Equal(FallbackPhase.Live, Frame());

        // The operator's tile click (as the palette's camera row) and digit key cut too; a key with nothing on it does not.
        Assert.True(Ok(await app.Call("default_screen", new JsonObject { ["crossfade"] = false })));
        new StudioCameraCommands(s).ToggleOverride(Left.Id);
        Assert.Equal((FallbackPhase.Live, (Guid?)Left.Id), (Frame(), s.ProgramSourceId));
        Assert.True(Ok(await app.Call("default_screen", new JsonObject { ["crossfade"] = false })));
        Assert.Equal("unassigned", Error(await app.Call("shortcut_key", new JsonObject { ["digit"] = 9 })));
        Assert.Equal(FallbackPhase.DefaultScreen, Frame());
        // Digit 2 lands on Right, as the tuple on the next line expects.
        Assert.True(Ok(await app.Call("shortcut_key", new JsonObject { ["digit"] = 2 })));
        Assert.Equal((FallbackPhase.Live, (Guid?)Right.Id), (Frame(), s.ProgramSourceId));
        // A phone's cut in Master Mode as well.
        Assert.True(Ok(await app.Call("default_screen", new JsonObject { ["crossfade"] = false })));
        ((IMasterModeStudio)s.DeckStudio).SetMasterModeOverride(Left.Id);
        Assert.Equal((FallbackPhase.Live, (Guid?)Left.Id), (Frame(), s.ProgramSourceId));
    }

    [Fact]
    public async Task The_decks_timing_and_group_mix_and_the_group_mix_command_reach_the_switcher_through_the_scenes_snapshot()
    {
        await using var app = await Start();
        var deck = new AutoSwitcherPaneViewModel(app.Studio).Decks[0].Editor;

        deck.SetFixedInterval(7);   // Cut every 30s
        deck.SetGroup(CameraGroup.GroupA, 40);
        Assert.True(Ok(await app.Call("group_mix", new JsonObject { ["group"] = "B", ["percentage"] = 30 })));
        // Group E is outside the known groups, so the command is refused as bad_params.
        Assert.Equal("bad_params", Error(await app.Call("group_mix", new JsonObject { ["group"] = "E", ["percentage"] = 30 })));
        var engine = app.Studio.ProgramAutoSwitcher!.EffectiveSettings;
        // Read from the engine's effective settings, so both the deck edits and the group_mix
        // command had to pass through the scene snapshot.
        Assert.Equal(("30", 40, 30), (engine.IntervalRawValue, engine.GroupAPercentage, engine.GroupBPercentage));
        // The status and the companion deck read back what the switcher runs.
        Assert.Equal(40, (int)(await app.Call("status"))["result"]!["autoSwitcher"]!["groupMix"]!["A"]!);
        // Index 1 of the deck's mix array is group B.
        Assert.Equal(30, app.Studio.DeckStudio.GroupMix()[1]);
    }

    [Fact]
    public async Task Setting_or_nudging_group_C_keeps_the_group_mix_at_100()
    {
        await using var app = await StartedAsync();
        var s = app.Studio;
        Assert.True(s.SetGroupMix(CameraGroup.GroupA, 40));
        Assert.True(s.SetGroupMix(CameraGroup.GroupB, 30));
        Assert.True(s.SetGroupMix(CameraGroup.GroupD, 10));

        // A 40, B 30 and C 25 leave 5 for D, so the total stays at 100.
        Assert.True(Ok(await app.Call("group_mix", new JsonObject { ["group"] = "C", ["percentage"] = 25 })));
        Assert.Equal([40, 30, 25, 5], s.DeckStudio.GroupMix()!);
        // C gets only what A and B leave.
        Assert.True(s.NudgeGroupMix(CameraGroup.GroupC, 10));
        Assert.Equal([40, 30, 30, 0], s.DeckStudio.GroupMix()!);
    }

    [Fact]
    public async Task Concert_mode_from_the_panel_and_the_control_api_reaches_the_switcher_through_the_scenes_snapshot()
    {
        await using var app = await StartedAsync();
        var s = app.Studio;
        var overlay = s.ProgramAutoSwitcherOverlay()!;
        // Copies the overlay's settings into the active scene's overrides, so the concert editor
        // and the switcher both work on the scene's copy.
        s.ActiveScene!.Overlays.First(po => po.OverlayId == overlay.Id).AutoSwitcherOverrides = overlay.AutoSwitcherSettings!.AsSceneOverrides();
        var concert = AutoSwitcherSettingsEditor.ForProgram(s)!.Concert!;

        concert.Enabled = true;
        Assert.True(s.ProgramAutoSwitcher!.MusicAwarenessActive);
        concert.Enabled = false;
        Assert.False(s.ProgramAutoSwitcher!.MusicAwarenessActive);
        Assert.True(Ok(await app.Call("awareness", new JsonObject { ["kind"] = "music", ["enabled"] = true })));
        Assert.True(s.ProgramAutoSwitcher!.MusicAwarenessActive);
        Assert.True(concert.Enabled);
    }

    [Fact]
    public void An_ndi_reconnect_step_still_running_is_neither_counted_again_nor_moved_to_the_other_address()
    {
        var t = new NdiTimings();
        var policy = new NdiReconnectPolicy();
        // The first call at second 4 begins attempt 1.
        Assert.True(policy.TryBegin(t, 4, hasUrl: true, lowBandwidth: false));
        // The step hangs for a minute while the health sweep keeps asking every two seconds.
        for (double now = 6; now <= 60; now += t.HealthSweepSeconds)
            Assert.False(policy.TryBegin(t, now, hasUrl: true, lowBandwidth: false));
        Assert.Equal((1, false), (policy.Attempts, policy.PreferUrlAddress));

        policy.Completed(62);
        // Only after Completed does a later call begin attempt 2, and with a URL available it now
        // prefers the URL address.
        Assert.True(policy.TryBegin(t, 66, hasUrl: true, lowBandwidth: false));
        Assert.Equal((2, true), (policy.Attempts, policy.PreferUrlAddress));
    }

    /// <summary>A source provider that behaves as the Windows one: it lists its webcams on
    /// RefreshLocalCameras, the network cameras it is handed after them, and each source it starts
    /// runs with a picture.</summary>
    internal sealed class FakeSources : IVideoSourceProvider, INetworkCameraHost, ISourceRefresh
    {
        /// <summary>
        /// Sources started by id; GetSource reads them back and Stop removes them.
        /// </summary>
        private readonly Dictionary<Guid, IVideoSource> _running = new();
        /// <summary>
        /// Empty until RefreshLocalCameras runs, so webcams show up only once the studio asks for a
        /// refresh.
        /// </summary>
        private IReadOnlyList<DiscoveredLocalCamera> _listed = [];
        public IReadOnlyList<DiscoveredLocalCamera> Webcams { get; init; } = [];
        public IReadOnlyList<NetworkCameraEntry> Network { get; private set; } = [];
        public IReadOnlyList<DiscoveredNdiSource> NdiSources { get; init; } = [];
        /// <summary>
        /// Listed webcams come first, then each handed network camera as a NetworkCamera entry
        /// under its SourceId.
        /// </summary>
        public IReadOnlyList<DiscoveredLocalCamera> LocalCameras =>
            [.. _listed, .. Network.Select(e => new DiscoveredLocalCamera(e.Camera.SourceId, e.Camera.Name, e.Camera.DeviceId, LocalCameraType.NetworkCamera, true))];
        public IReadOnlyList<DiscoveredDisplay> Displays => [];
        /// <summary>
        /// Raised by RefreshLocalCameras and SetNetworkCameras; the other events have empty
        /// accessors, so their handlers are never called.
        /// </summary>
        public event Action<VideoSourceChange>? SourcesChanged;
        public event Action<string>? DeviceDisconnected { add { } remove { } }
        public event Action<string>? DeviceReconnected { add { } remove { } }
        public event Action<Guid, NetworkCameraStatus>? NetworkCameraStatusChanged { add { } remove { } }

        public void RefreshLocalCameras() { _listed = Webcams; SourcesChanged?.Invoke(VideoSourceChange.LocalCameras); }
        public void RefreshDisplays() { }
        /// <summary>
        /// The reconnect and timeout delegates are ignored; only the list is kept and announced.
        /// </summary>
        public void SetNetworkCameras(IReadOnlyList<NetworkCameraEntry> cameras, Func<double> reconnectSeconds, Func<double> timeoutSeconds)
        {
            Network = cameras;
            SourcesChanged?.Invoke(VideoSourceChange.LocalCameras);
        }

        public void StartNdiDiscovery() { }
        public void StopNdiDiscovery() { }
        /// <summary>
        /// Keyed by the id SourceIdentity derives from the NDI name, the same key StopNdiReceiver
        /// removes; the URL and bandwidth flag are ignored.
        /// </summary>
        public IVideoSource StartNdiReceiver(string ndiName, string urlAddress, bool lowBandwidth) => Run(SourceIdentity.NdiSourceId(ndiName));
        public void RestartNdiReceiver(string ndiName, bool lowBandwidth) { }
        public void StopNdiReceiver(string ndiName) => Stop(SourceIdentity.NdiSourceId(ndiName));
        public IVideoSource? GetSource(Guid id) => _running.GetValueOrDefault(id);
        public IVideoSource StartLocalCamera(Guid id) => Run(id);
        public IVideoSource StartDisplay(Guid id) => Run(id);
        public void Stop(Guid id) => _running.Remove(id);
        public void Dispose() { }
        /// <summary>
        /// The indexer replaces any source already running under the same id.
        /// </summary>
        private IVideoSource Run(Guid id) => _running[id] = new Running(id);
    }

    /// <summary>A started source whose latest frame is itself.</summary>
    sealed class Running(Guid id) : IVideoSource, IVideoFrame
    {
        public Guid Id => id;
        public string Name => id.ToString();
        public SourceKind Kind => default;
        public SourceStatus Status => default;
        public bool IsRunning => true;
        /// <summary>
        /// Together with IsRunning and LatestFrame, this makes the studio treat the source as
        /// having a picture from the moment it starts.
        /// </summary>
        public bool HasEverReceivedFrame => true;
        public double CurrentFps => 30;
        public IVideoFrame? LatestFrame => this;
        public event Action<IVideoFrame>? FrameArrived { add { } remove { } }
        public event Action<SourceAudioBuffer>? AudioArrived { add { } remove { } }
        public event Action<SourceStatus>? StatusChanged { add { } remove { } }
        public void Start() { }
        public void Stop() { }
        public int Width => 1920;
        public int Height => 1080;
        public double CaptureTimeSeconds => 0;
        public long Sequence => 1;
        public object NativeTexture => this;
        /// <summary>
        /// No CPU copy is ever produced; callers get null.
        /// </summary>
        public BgraFrame? ReadCpuCopy() => null;
        public void Dispose() { }
    }
}
