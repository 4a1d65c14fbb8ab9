/*
 * Wires the sports replay tools into the studio when a compositor and video overlays exist. A
 * programme replay ring, a replay player and per-camera replay feeds are each built through Try,
 * so a failure leaves that property null. Only when both the ring and the player exist does one
 * SportsMediaHooks object get built and handed to the replay, speed ramp, game flow and play
 * review hosts, and only then is crowd audio routed into the ring. The booth audio, when it opens,
 * gets the programme mix through a mixer tap and sends talkback back to the return feed.
 */
using PelvaLia.Core.Audio;
using PelvaLia.Core.Models;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Media.Encode;
using PelvaLia.Media.Sports;
using System;
using System.Collections.Generic;
using System.Linq;
using StudioModel = PelvaLia.Core.State.Studio;

namespace PelvaLia.Media.Platform;

/// <summary>
/// The MediaServices partial wiring the sports package: the replay buffer and player, the per-camera replay feeds,
/// the crowd-audio taps, the board text recognizer and the commentary booth.
/// </summary>
public sealed partial class MediaServices
{
    public ProgramReplayBuffer ReplayBuffer { get; private set; }
    public ReplayLayerPlayer ReplayPlayer { get; private set; }
    public WasapiBoothAudio Booth { get; private set; }
    public CameraReplayFeeds CameraFeeds { get; private set; }

    /// <summary>Adds the replay ring to the per-source audio sinks and to the per-camera recorder tap.</summary>
    void WireCrowdAudio(ProgramReplayBuffer ring)
    {
        // Without the audio engine neither the per-source tee nor the camera tap is installed, so
        // the ring then gets no crowd audio.
        var audio = Audio;
        if (audio is null) return;
        var sinks = new List<IIsoAudioSink>();
        // The recorder feed goes first so it keeps getting each per-source buffer ahead of the
        // ring.
        if (SourceAudioFeed is { } feed) sinks.Add(feed);
        sinks.Add(ring);
        audio.Pipeline.SetIso(new IsoAudioTee(sinks.ToArray()));
        if (CameraAudio is { } cameras)
        {
            // The tap already in place is captured and called first, so adding the ring's copy
            // does not cut off the earlier receiver.
            var prior = cameras.RecordTap;
            cameras.RecordTap = (id, planar, frames, rate) =>
            {
                prior?.Invoke(id, planar, frames, rate);
                ring.SubmitCamera(id, planar, frames, rate);
            };
        }
    }

    void BuildSports(StudioModel studio)
    {
        var compositor = Compositor;
        if (compositor is { } composer && VideoOverlays is { } video)
        {
            // Try turns a throwing constructor into null, so each of these can be missing on its
            // own; the camera feeds are only attempted when the ring exists.
            ReplayBuffer = Try("Replay buffer", () => Own(new ProgramReplayBuffer(composer, () => EngineSettings.ProgramFps(studio.Settings))));
            ReplayPlayer = Try("Replay player", () => Own(new ReplayLayerPlayer(video)));
            // Only cameras with an assigned group that are not graphic content get a replay feed.
            // The frame period is 1/fps, so 30 fps gives about 0.0333 s.
            if (ReplayBuffer is { } ring)
                CameraFeeds = Try("Replay camera feeds", () => Own(new CameraReplayFeeds(ring,
                    () => studio.Cameras.Where(c => c.Group.IsAssigned() && !c.IsGraphicContent).Select(c => c.Id).ToList(),
                    id => studio.Source(id),
                    id => FrameOf(id),
                    () => 1.0 / EngineSettings.ProgramFps(studio.Settings))));
        }

        // Everything below in this block needs both the ring and the player. Without either one,
        // no replay, flow or review host is attached.
        if (ReplayBuffer is { } replayRing && ReplayPlayer is { } replayPlayer)
        {
            var media = new SportsMediaHooks
            {
                Buffer = replayRing,
                Player = replayPlayer,
                WriteClip = replayRing.WriteClipAsync,
                DescribeProxy = PlayReviewMedia.DescribeAsync,
                WriteProxy = (source, target, plan, keyframe, cancellationToken) =>
                    PlayReviewMedia.WriteProxyAsync(source, target, plan, keyframe,
                        () => studio.Engine.Recording.FinishTimeout, cancellationToken),
                CreateMirror = (clips, duration, anchor) => new PlayReviewMirror(clips, duration,
                    () => studio.Clock.Monotonic.TotalSeconds),
                SavePng = PlayReviewMedia.SavePng,
                ProgramImage = ProgramImage,
                BuildHeldStill = new HeldStillBuilder(frameId => HeldFrameOf(frameId)?.ReadCpuCopy(),
                        replayRing, replayRing.WriteClipAsync, () => Vision,
                        () => studio.SportsReplay?.Host.ReplaysFolder() ?? System.IO.Path.GetTempPath(),
                        () => studio.Clock.Monotonic.TotalSeconds,
                        () => studio.Preferences.GetDouble("sports.heldStillLookBackSeconds", 2),
                        _log).BuildAsync
            };
            studio.SpeedRampRenderer = (src, dst, profile, fps, cancellationToken)
                => SpeedRampMedia.RenderAsync(src, dst, profile, fps,
                    studio.Engine.Recording.FinishTimeout, cancellationToken);
            // What the on-air rendering is made from — the clip when one is up, else the still.
            studio.ReplayContentKey = () => replayPlayer.ContentKey ?? ProgramImage?.ContentKey;
            // One host instance serves both the replay and the speed ramp, and all of the hosts
            // share the same media hooks.
            var host = new StudioReplayHost(studio, media);
            studio.AttachSportsReplay(host);
            studio.AttachSpeedRamp(host, media);
            studio.AttachSportsFlow(new StudioGameFlowHost(studio, media));
            studio.AttachSportsReview(new StudioPlayReviewHost(studio, media, () => studio.SportsCompanion));
            // The replay is synced once now against the memory budget, then again after every
            // engine settings change.
            studio.SportsReplay?.Sync(null, SportsMemory.Budget());
            studio.EngineSettingsChanged += _ => studio.SportsReplay?.Sync(null, SportsMemory.Budget());
            WireCrowdAudio(replayRing);
            studio.RecycleFile = RecycleBin.Recycle;
        }
        studio.SponsorMedia = new WicSponsorMedia();
        studio.VerticalClips = new CenteredVerticalClipWriter(() => studio.Engine.Recording.FinishTimeout);
        studio.SportsBoardOcr = Try("Board text recognition", () =>
        {
            var ocr = new WindowsBoardOcr();
            // A recognizer that reports itself unavailable is stored as null, the same as one
            // whose constructor threw.
            return ocr is not null && ocr.IsAvailable ? ocr : null;
        });
        studio.SportsMachines.OpenSerial = SerialCaptureOpener.Open;
        studio.SportsMachines.Sync();

        Booth = Try("Booth audio", () => Own(new WasapiBoothAudio()));
        if (Booth is { } booth)
        {
            Audio?.Mixer.AddTap(new ProgramTapAdapter(booth.Write));
            studio.AttachSportsBooth(booth);
            var ifb = studio.SportsReturnFeed;
            // The booth's talkback arrives interleaved stereo; the return feed takes it split.
            booth.Talkback = (interleaved, count, rate) =>
            {
                // Count is the total number of interleaved samples. For example, 960 samples give
                // 480 frames: left takes the even indices and right the odd ones. With an odd
                // count the last sample is dropped.
                var frames = count / 2;
                var left = new float[frames];
                var right = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    left[i] = interleaved[i * 2];
                    right[i] = interleaved[i * 2 + 1];
                }
                ifb.WriteTalkback(left, right, rate);
            };
            // Commentary is resynced only when the booth opened, and it is passed the scoreboard
            // module's current unlock state.
            studio.EngineSettingsChanged += _ => studio.SportsCommentary?.Sync(studio.ModuleUnlocked("sportsScoreboard"));
        }
    }

    /// <summary>Hands each per-source audio buffer to every sink in turn.</summary>
    sealed class IsoAudioTee : IIsoAudioSink
    {
        /// <summary>
        /// Sinks run in array order and all receive the same spans. If one sink throws, the
        /// exception propagates and the later sinks miss that buffer.
        /// </summary>
        readonly IIsoAudioSink[] _sinks;

        public IsoAudioTee(IIsoAudioSink[] sinks)
        {
            _sinks = sinks;
        }

        public void Submit(string key, ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
        {
            foreach (var sink in _sinks)
                sink.Submit(key, left, right, sampleRate);
        }
    }
}
