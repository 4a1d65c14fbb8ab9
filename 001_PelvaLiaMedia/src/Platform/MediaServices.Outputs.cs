using PelvaLia.Core.Cameras;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Streaming;
using PelvaLia.Media.Recording;
using PelvaLia.Media.VirtualCamera;
using System;
using System.Linq;
using StudioModel = PelvaLia.Core.State.Studio;

namespace PelvaLia.Media.Platform;

/// <summary>
/// The MediaServices partial covering the recording tools, the stream sync hold, and the streaming and outputs
/// hubs the Core's screens read through.
/// </summary>
public sealed partial class MediaServices
{
    void BuildRecordingTools(StudioModel studio)
    {
        // A static hub that the recording screens read through.
        PelvaLia.Core.ViewModels.Recording.RecordingHub.Tools = new MfRecordingTools(
            () => Vision, () => studio.Engine.Recording.FinishTimeout, _log);
    }

    /// <summary>One hold shared by the program audio and the camera frames, so both are delayed by the same amount.</summary>
    void BuildStreamSync(StudioModel studio, BroadcastService service, BroadcastCoordinator coordinator)
    {
        _sync = new StreamSyncHost(
            () => studio.Settings.StreamSyncEnabled,
            () => coordinator.IsStarting || coordinator.IsBroadcasting,
            () => Recording?.IsRecording == true,
            () => studio.Settings.StreamSyncMaxHoldSeconds,
            () => studio.Settings.StreamSyncSoundOffsetMs,
            () => 1.0 / EngineSettings.ProgramFps(studio.Settings),
            hold => { if (Recording is { } rec) rec.SoundHold = hold; },
            buffer => service.SubmitAudio(buffer));
        // The chip reads the same host the frames are held by, so it can never name a hold that is not applied.
        StreamingHub.StreamHold = () => _sync?.Hold;
        // A change to the sync settings resets the hold.
        StreamingHub.StreamSyncChanged = () => _sync?.Reset();
    }

    /// <summary>The frame for a camera as the stream hold delays it, or the live frame when no hold applies.</summary>
    IVideoFrame HeldFrameOf(Guid id)
    {
        var frame = FrameOf(id);
        // Falls back to the live frame when the hold returns none.
        return frame is not null && _sync is { } hold && _studio is { } studio
            ? hold.Held(id, studio.Settings.CameraDisplayName(id), frame) ?? frame
            : frame;
    }

    void WireStreamingHubs(StudioModel studio, StreamingService streaming, BroadcastCoordinator coordinator)
    {
        var http = _http;
        StreamingHub.SpeedTest = async (required, ct) =>
        {
            // A missing speed-test server is logged; the settings show the test as failed.
            try { return await new UploadSpeedTest(http).RunAsync(required, studio.Engine.Streaming.SpeedTestTimeout, 3, ct); }
            catch (InvalidOperationException ex) { _log.Warn("Streaming", ex.Message); throw; }
        };
        StreamingHub.CurrentDetails = () => coordinator.Details;
        StreamingHub.Schedule = async (start, ct) =>
        {
            // One book for the readiness check and the coordinator — a second instance would reload the file and
            // drop the repairs and credential refreshes made here.
            var result = await streaming.ScheduleAsync(StreamingHub.BookFor(studio).Items, coordinator.Details,
                start.ToUniversalTime(), ct);
            // Saves the same book instance, so the repairs and credential refreshes made during
            // scheduling persist.
            StreamingHub.BookFor(studio).Save();
            coordinator.PublishLinks(result.Links);
            return result.Message;
        };
        StreamingHub.UpdateLive = ct => streaming.UpdateLiveAsync(StreamingHub.BookFor(studio).Items, coordinator.Details, ct);
        StreamingHub.UpcomingEvents = async ct => (await streaming.UpcomingAsync(StreamingHub.BookFor(studio).Items, ct))
            .Select(u => new UpcomingEvent(u.Id, u.Title, (u.ScheduledStart ?? DateTime.MaxValue).ToLocalTime(),
                u.PrivacyStatus ?? "", u.CanAcceptStreamingSoftware)).ToList();
        WireOutputsHub(studio);
        StreamingHub.AttachEvent = async (id, ct) =>
        {
            var book = StreamingHub.BookFor(studio);
            var upcoming = await streaming.UpcomingAsync(book.Items, ct);
            var chosen = upcoming.FirstOrDefault(e => e.Id == id)
                ?? throw new StreamingApiException("That event is no longer upcoming on this channel.");
            var message = await streaming.AttachUpcomingAsync(book.Items, chosen, ct);
            book.Save();
            // Only the first enabled YouTube destination on OAuth gets the watch link. When there
            // is none, no link is published.
            var bound = book.Items.FirstOrDefault(d => d.IsEnabled
                && d.Platform == StreamingPlatform.YouTube && d.UsesYouTubeOAuth);
            if (bound is not null)
                coordinator.PublishLinks(new[] { new BroadcastLink(bound.Id, bound.Name, bound.Platform,
                    YouTubeLiveApi.WatchUrl(chosen.Id)) });
            return message;
        };

        // The chat watcher starts with the broadcast when the summary is enabled and stops with it.
        var chat = new StreamChatWatcher(streaming.YouTube);
        StreamingHub.Chat = chat;
        coordinator.Changed += () =>
        {
            // Starts only when not already running, so repeated Changed events do not restart the
            // watcher.
            if (coordinator.IsBroadcasting && studio.Settings.StreamChatSummaryEnabled && !chat.IsRunning)
                chat.Start(StreamingHub.BookFor(studio).Items,
                    // Refreshes the destination's OAuth token and hands back the current one.
                    async d =>
                    {
                        await streaming.EnsureYouTubeTokenAsync(d, false);
                        // An empty string stands for no token.
                        return d.AccessToken ?? "";
                    },
                    // The interval is read live, every cycle.
                    () => studio.Settings.StreamChatCheckSeconds,
                    DateTime.UtcNow);
            else if (!coordinator.IsBroadcasting && chat.IsRunning)
                chat.Stop();
        };
    }

    void WireOutputsHub(StudioModel studio)
    {
        OutputsHub.SetNdi = SetNdiOutput;
        OutputsHub.NdiName = () => NdiProgramName;
        OutputsHub.NdiConnections = () => _ndiProgram?.ConnectionCount ?? 0;
        OutputsHub.VirtualCameraSupported = () => VirtualCameraRegistration.IsSupported;
        OutputsHub.VirtualCameraInstalled = () => VirtualCameraRegistration.IsDllRegistered(null);
        // True when the filter is already registered. It registers only when the platform supports
        // it.
        OutputsHub.InstallVirtualCamera = async () =>
            VirtualCameraRegistration.IsSupported
            && (VirtualCameraRegistration.IsDllRegistered(null)
                || await VirtualCameraRegistration.RegisterDllAsync(null, false).ConfigureAwait(false));
        OutputsHub.SetVirtualCamera = SetVirtualCameraAsync;
        OutputsHub.VirtualCameraMissing = () => File.Exists(VirtualCameraIds.DefaultDllPath) ? null : Path.GetFileName(VirtualCameraIds.DefaultDllPath);
        OutputsHub.VirtualCameraName = () => "PelvaLia Output";
    }
}
