/*
 * Exercises two studio rules end to end through an AppFixture. Switching the limiter on in the
 * Main Mix FX chain stores it in the main mix profile and not in the selected microphone's
 * profile. Caption final lines reach a session transcript only while a recording runs and a
 * visible captions overlay has its save setting on. The transcript tests attach a recording
 * service whose writers accept every frame and create no files. Each test then reads the
 * transcript back directly, through the recording archive scan, or by searching for transcript
 * files.
 */
using PelvaLia.Core.Audio;
using PelvaLia.Core.Models;
using PelvaLia.Core.Recording;
using PelvaLia.Core.ViewModels.Audio;
using PelvaLia.Core.ViewModels.Captions;
using PelvaLia.Core.ViewModels.Overlays;

namespace PelvaLia.Core.Tests.State;

/// <summary>The Main Mix FX panel's chain is the main mix's own, which the audio engine reads, not
/// the selected microphone's.</summary>
public class MainMixProfileRuleTests
{
    [Fact]
    public async Task The_main_mix_limiter_is_saved_in_the_main_mix_profile_and_leaves_the_microphone_alone()
    {
        await using var app = new AppFixture();
        var s = app.Studio;
        // A microphone is selected so the test can show that turning on the main mix limiter
        // creates no profile for it.
        s.Settings.SelectedAudioDeviceName = "Desk Mic";

        EffectChainViewModel.ForMainMix(s).SetOn(ChainEffect.Limiter, true);

        // The setting is checked four ways: the stored main mix profile JSON, the absence of a
        // per-device profile, the main input chain still off, and the main mix chain reading on.
        Assert.True(DeviceAudioProfile.FromJson(s.Settings.MainMixProfile).LimiterEnabled);
        Assert.Null(DeviceAudioProfile.Get(s.Settings, "Desk Mic"));
        Assert.False(EffectChainViewModel.ForMainInput(s).IsOn(ChainEffect.Limiter));
        Assert.True(EffectChainViewModel.ForMainMix(s).IsOn(ChainEffect.Limiter));
    }
}

/// <summary>The transcript as the captions hand it final lines: written into the session folder
/// only while a recording runs and a shown Live Captions overlay has "Save Transcript to Disk" on.</summary>
public class TranscriptRuleTests
{
    [Fact]
    public async Task Final_lines_during_a_recording_become_the_sessions_transcript_that_the_archive_reads()
    {
        await using var app = new AppFixture();
        var s = app.Studio;
        var root = Recorder(app);
        var captions = s.AddOverlay(OverlayFactory.LiveCaptions());
        captions.IsVisible = true;
        // Setting the editor's property turns the save option on, and the overlay is already
        // visible before the recording starts.
        new LiveCaptionsEditorViewModel(app.Shell, captions).SaveTranscriptToDisk = true;
        Assert.True(s.StartRecording(skipDiskCheck: true));

        s.WriteTranscriptLine("Welcome everyone.");
        // A whitespace-only line sits between two real lines, and the assertion below checks only
        // selected words, in order.
        s.WriteTranscriptLine("   ");
        s.WriteTranscriptLine("Let us begin.");
        // The session folder and program path are read while the recording is current, because the
        // file and its header are checked after it stops.
        var (folder, programPath) = (s.Recording!.SessionFolder!, s.Recording.ProgramPath!);
        s.StopRecording();
        // This line is written after the stop, so the word benediction must not appear in the
        // archive entry.
        s.WriteTranscriptLine("Benediction.");

        var program = Path.GetFileNameWithoutExtension(programPath);
        var file = File.ReadAllText(Path.Combine(folder, RecordingNaming.Transcript(program)));
        Assert.StartsWith("# PelvaLia Live Captions Transcript\n# Recording: " + Path.GetFileName(programPath), file);
        var entry = Assert.Single(RecordingArchiveIndex.Scan(root));
        Assert.Equal(program, entry.Name);
        // Only the four chosen lower-case words are kept from the indexed words, so the expected
        // sequence shows both line order and that nothing after the stop was indexed.
        Assert.Equal(["welcome", "everyone", "begin"], entry.Words.Where(w => w is "welcome" or "everyone" or "begin" or "benediction"));
    }

    [Fact]
    public async Task A_captions_overlay_shown_and_hidden_in_its_scene_from_the_overlays_pane_starts_and_stops_the_transcript()
    {
        await using var app = new AppFixture();
        var s = app.Studio;
        var root = Recorder(app);
        var captions = s.AddOverlay(OverlayFactory.LiveCaptions());
        new LiveCaptionsEditorViewModel(app.Shell, captions).SaveTranscriptToDisk = true;
        // The overlay is placed in the active scene hidden, so only the pane's toggle shows it
        // during the recording.
        s.AddOverlayToScene(s.ActiveScene!, captions, visible: false);
        using var pane = new OverlaysPanelViewModel(app.Shell);
        Assert.True(s.StartRecording(skipDiskCheck: true));

        Assert.True(pane.ToggleVisible(captions.Id).IsVisible);
        s.WriteTranscriptLine("Welcome everyone.");
        // Hiding it again ends the transcript, so the next line stays out even though the
        // recording continues until StopRecording.
        Assert.False(pane.ToggleVisible(captions.Id).IsVisible);
        s.WriteTranscriptLine("Benediction.");
        s.StopRecording();

        var entry = Assert.Single(RecordingArchiveIndex.Scan(root));
        Assert.Equal(["welcome", "everyone"], entry.Words.Where(w => w is "welcome" or "everyone" or "benediction"));
    }

    [Fact]
    public async Task Nothing_is_written_while_the_setting_is_off()
    {
        await using var app = new AppFixture();
        var root = Recorder(app);
        app.Studio.AddOverlay(OverlayFactory.LiveCaptions()).IsVisible = true;
        Assert.True(app.Studio.StartRecording(skipDiskCheck: true));

        app.Studio.WriteTranscriptLine("Welcome everyone.");

        // The search walks the whole recording tree for any transcript-named text file, covering
        // every session folder.
        Assert.Empty(Directory.EnumerateFiles(root, "Transcript-*.txt", SearchOption.AllDirectories));
    }

    /// <summary>A recording service attached as the media part attaches it, writing no media.</summary>
    private static string Recorder(AppFixture app)
    {
        // The recording root lives under the fixture's directory and is returned for the archive
        // scan and file search.
        app.Studio.Settings.RecordingDirectory = Path.Combine(app.Dir, "Takes");
        app.Studio.AttachRecording(new RecordingService(new NoMediaWriters(), new RoomyDisk(),
            app.Studio.Clock, app.Studio.Timers, app.Log));
        return app.Studio.Settings.RecordingDirectory;
    }

    /// <summary>
    /// Writer factory whose writers always report healthy, accept every video and audio append,
    /// finish at once and create no files, while every codec and size counts as available.
    /// </summary>
    private sealed class NoMediaWriters : IRecordingWriterFactory
    {
        public IRecordingFileWriter Create(WriterSpec spec) => new Writer(spec.Path);
        public bool IsCodecAvailable(VideoCodec codec, int width, int height) => true;

        private sealed class Writer(string path) : IRecordingFileWriter
        {
            public string Path => path;
            public WriterStatus Status => WriterStatus.Healthy;
            public string? Error => null;
            public bool AppendVideo(IVideoFrameHandle frame, long pts90k) => true;
            public void AppendAudio(AudioBuffer buffer, long ptsSamples) { }
            public bool Finish(TimeSpan timeout) => true;
        }
    }

    /// <summary>
    /// Disk probe that reports sizes of 2^40 and 2^39 bytes and never an external drive.
    /// </summary>
    private sealed class RoomyDisk : IDiskInfo
    {
        public DiskInfo Query(string path) => new(1L << 40, 1L << 39);
        public bool IsExternal(string path) => false;
    }
}
