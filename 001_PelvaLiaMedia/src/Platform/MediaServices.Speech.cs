using PelvaLia.Core.Captions;
using PelvaLia.Core.Models;
using PelvaLia.Media.Capture;
using PelvaLia.Media.Speech;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using StudioModel = PelvaLia.Core.State.Studio;

namespace PelvaLia.Media.Platform;

/// <summary>
/// The MediaServices partial for captions and vision: the live caption feed and its vocabulary, the last saved
/// transcript, and loading the detection models on demand with visible progress.
/// </summary>
public sealed partial class MediaServices
{
    LiveCaptionFeed _captionFeed;
    int _visionPreparing;

    /// <summary>Wires the Core's caption feed (its captions overlay reads this) and the recording's transcript to the recognizer.</summary>
    void WireCaptions(StudioModel studio, WhisperSpeechEngine speech)
    {
        // The same clock the program timestamps itself on.
        var feed = _captionFeed = new LiveCaptionFeed(() => PelvaLia.Media.Capture.HostClock.Now, 1920);
        speech.Progress += feed.OnProgress;
        speech.Final += feed.OnFinal;
        // A final line also becomes a row of the running recording's transcript, when its setting is on; on the UI
        // thread, which owns the overlay list it reads.
        speech.Final += text => studio.Dispatcher.Post(() => studio.WriteTranscriptLine(text));
        studio.OverlayEnv.CaptionLines = feed.Lines;
        // Pushes the vocabulary that holds at startup.
        PushVocabulary(studio, studio.Settings.LiveCaptionsGlobalVocabulary);
    }

    /// <summary>Pushes the merged vocabulary now: every visible Live Captions overlay's field, in overlay order,
    /// with the global one, together with the prompt length limit.</summary>
    public void PushVocabulary(StudioModel studio, string globalVocabulary)
    {
        if (Speech is not { } engine) return;
        var perOverlay = string.Join("\n", studio.Overlays
            .Where(o => o.Type == OverlayType.LiveCaptions && studio.IsOverlayVisible(o))
            .Select(LiveCaptionVocabulary));
        // The prompt length comes from preferences, with a default of 600 characters.
        engine.SetVocabulary(CaptionVocabulary.Terms(globalVocabulary, perOverlay, 100),
            (int)studio.Preferences.GetDouble("captions.promptCharacters", 600));
    }

    /// <summary>One overlay's field, read from its own settings node. Empty when the node is absent.</summary>
    static string LiveCaptionVocabulary(Overlay o) =>
        o.LiveCaptionsSettings is { ValueKind: JsonValueKind.Object } s
            && s.TryGetProperty("customVocabulary", out var field) && field.ValueKind == JsonValueKind.String
                ? field.GetString() ?? ""
                : "";

    /// <summary>The newest transcript file under <paramref name="root"/> or one folder below it, parsed into rows,
    /// with its last row's start and the service name taken from the file name.</summary>
    public static (IReadOnlyList<PelvaLia.Core.Recording.TranscriptRow> Rows, double Seconds, string Service)? LastServiceTranscript(string root)
    {
        if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root)) return null;
        try
        {
            // Two layouts exist: files in the root, and a folder per service. Both are read.
            var transcript = new[] { root }.Concat(System.IO.Directory.EnumerateDirectories(root))
                .SelectMany(d => System.IO.Directory.EnumerateFiles(d, "Transcript-*.txt"))
                .OrderByDescending(System.IO.File.GetCreationTimeUtc).FirstOrDefault();
            if (transcript is null) return null;
            var rows = TranscriptWebVTT.ParseRows(System.IO.File.ReadAllText(transcript))
                .Select(r => new PelvaLia.Core.Recording.TranscriptRow(r.Start, r.Text)).ToList();
            // Example: "Transcript-Main.txt" gives "Main".
            var service = System.IO.Path.GetFileNameWithoutExtension(transcript)["Transcript-".Length..];
            // Seconds is 0 when the file has no rows.
            return (rows, rows.Count > 0 ? rows[^1].Start : 0, service);
        }
        catch (IOException) { return null; }
    }

    /// <summary>Loads the detection models behind a progress message the first time a feature that needs them is
    /// enabled — unless they are ready already or a load is under way.</summary>
    public void EnsureVision(string feature)
    {
        // The exchange admits one load at a time. The continuation clears the flag whether the
        // load succeeded or failed.
        if (Vision is not { } vision || _studio is not { } studio || (vision.ObjectsReady && vision.FacesReady)
            || Interlocked.Exchange(ref _visionPreparing, 1) != 0)
            return;
        // One message per ten percent at most.
        var seconds = studio.Preferences.GetDouble("vision.toastSeconds", 3);
        // Starts at -1 so the first report always shows.
        var last = -1;
        var progress = new Progress<(string, double)>(p =>
        {
            // Rounds down to a tenth. Example: 0.37 gives 37, then 30.
            var level = (int)(p.Item2 * 100) / 10 * 10;
            if (level == last) return;
            last = level;
            studio.ShowTransientMessage($"Getting the detection model for {feature}… {level}%", seconds);
        });
        PrepareVisionAsync(progress: progress).ContinueWith(t =>
        {
            Interlocked.Exchange(ref _visionPreparing, 0);
            if (t.IsFaulted)
            {
                _log.Warn("Vision", "The detection models could not be prepared: " + t.Exception!.GetBaseException().Message);
                studio.ShowTransientMessage(
                    "The detection model could not be downloaded. Check the connection and try again.", seconds);
                return;
            }
            studio.ShowTransientMessage(feature + " is ready.", seconds);
        });
    }
    /// <summary>Hangs the detection trigger on settings changes: Auto-Frame sources or the AutoSwitcher's person
    /// detection claim the models when they are turned on.</summary>
    void WireVisionTriggers(StudioModel studio)
    {
        studio.EngineSettingsChanged += _ =>
        {
            // Auto-Frame is checked first. Because of the else, one change asks for at most one
            // load.
            if (studio.Settings.AutoFrameEnabledSources.Count > 0) EnsureVision("Auto-Frame");
            else if (studio.ProgramAutoSwitcher is not null && studio.Settings.StageZonePersonDetection)
                EnsureVision("the AutoSwitcher");
        };
    }
}
