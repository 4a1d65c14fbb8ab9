/*
 * Exercises the audio mixer's media side with real timing. A SoundPadPlayer plays a WAV into the
 * pads source and stops on a second toggle. CameraAudioFeeds creates one mixer source per camera
 * only while the engine runs and removes it on Release. MixClock renders blocks only when no
 * output drives the mix, and VideoAudioFilters leaves overlay video sound unchanged unless a
 * filter is on. Eventually polls for up to three seconds because buffers fill on other threads.
 */
using NAudio.Wave;
using PelvaLia.Core.Audio;
using PelvaLia.Media.Audio;
using PelvaLia.Media.Graphics;

namespace PelvaLia.Media.Tests;

/// <summary>The audio mixer's media side (job 15): sound pads, camera audio, the mix clock, and the
/// clean-up of an overlay video's sound (job 9).</summary>
public class AudioTests
{
    /// <summary>
    /// Polls every 10 ms until the deadline, then checks once more, so a condition met at the last
    /// moment still counts.
    /// </summary>
    private static bool Eventually(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow.AddSeconds(3); DateTime.UtcNow < end; Thread.Sleep(10))
            if (condition()) return true;
        return condition();
    }

    [Fact]
    public void A_sound_pad_plays_its_file_into_the_pads_source_and_a_missing_file_is_reported()
    {
        var path = Path.Combine(Path.GetTempPath(), $"pad-{Guid.NewGuid():N}.wav");
        // One second of mono 44.1 kHz sine at half scale, while the mixer and deck run at 48 kHz.
        using (var wav = new WaveFileWriter(path, new WaveFormat(44100, 16, 1)))
            for (int i = 0; i < 44100; i++) wav.WriteSample(0.5f * MathF.Sin(i * 0.05f));
        var mixer = new AudioMixer(48000);
        var source = mixer.AddSource("pads", SourceKind.SoundPads);
        var deck = new SoundPadDeck(48000);
        using var player = new SoundPadPlayer(mixer, source, deck, () => new SportsAudioSettings(), () => null);
        var pad = new SoundPad { Name = "Horn", Path = path };

        // Toggle returns null on success and a message on failure. The first call starts the pad
        // and the second stops it.
        Assert.Null(player.Toggle(pad, p => p.Path));
        Assert.True(deck.IsPlaying(pad.Id));
        Assert.True(Eventually(() => source.BufferedFrames > 0));
        Assert.Null(player.Toggle(pad, p => p.Path));
        Assert.False(deck.IsPlaying(pad.Id));

        var lost = new SoundPad { Name = "Gone", Path = path + ".missing" };
        // A missing file gives a message naming the pad, and the deck does not mark it playing.
        Assert.Contains("“Gone” could not be played", player.Toggle(lost, p => p.Path));
        Assert.False(deck.IsPlaying(lost.Id));
        File.Delete(path);
    }

    [Fact]
    public void Camera_audio_gets_one_mixer_source_per_camera_only_while_the_engine_runs()
    {
        var mixer = new AudioMixer(48000);
        bool running = false;
        var applied = new List<Guid>();
        var recorded = new List<Guid>();
        // The running flag is read through a lambda, the dispatch action runs inline, and each
        // apply call records its camera id.
        using var feeds = new CameraAudioFeeds(mixer, () => running, a => a(), (id, _) => applied.Add(id));
        feeds.RecordTap = (id, _, _, _) => recorded.Add(id);
        var camera = Guid.NewGuid();
        // The mixer source key is the camera Guid in upper case.
        var key = camera.ToString().ToUpperInvariant();
        float[][] block = [new float[480], new float[480]];

        // While the engine is not running, a write creates no source.
        feeds.Write(camera, SourceKind.NdiCamera, block, 480, 48000);
        Assert.Null(mixer.Source(key));
        running = true;
        feeds.Write(camera, SourceKind.NdiCamera, block, 480, 48000);
        feeds.Write(camera, SourceKind.NdiCamera, block, 480, 48000);
        // Two 480-frame blocks buffer 960 frames and the 0-frame write adds none. RecordTap still
        // sees all three running writes, while apply fires once, for the new source.
        feeds.Write(camera, SourceKind.NdiCamera, block, 0, 48000);

        var source = mixer.Source(key)!;
        Assert.Equal((SourceKind.NdiCamera, 960), (source.Kind, source.BufferedFrames));
        Assert.Equal([camera], applied);
        Assert.Equal(3, recorded.Count);
        feeds.Release(camera);
        Assert.Null(mixer.Source(key));
    }

    /// <summary>
    /// Counts program blocks handed to the tap, with Interlocked because the mix clock calls it
    /// from its own thread.
    /// </summary>
    private sealed class BlockCounter : IProgramTap
    {
        public int Blocks;
        public void OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info) =>
            Interlocked.Increment(ref Blocks);
    }

    [Fact]
    public void The_mix_clock_renders_blocks_only_while_no_output_drives_the_mix()
    {
        var mixer = new AudioMixer(48000);
        var counter = new BlockCounter();
        mixer.AddTap(counter);
        bool driven = true;
        // The driven flag starts true, so for 150 ms no block may render. Once it turns false, at
        // least five 480-frame blocks must appear within three seconds.
        using var clock = new MixClock(mixer, 480, () => Volatile.Read(ref driven));
        clock.Start();
        Thread.Sleep(150);
        Assert.Equal(0, Volatile.Read(ref counter.Blocks));
        Volatile.Write(ref driven, false);
        Assert.True(Eventually(() => Volatile.Read(ref counter.Blocks) >= 5));
    }

    [Fact]
    public void Overlay_video_audio_passes_untouched_unless_a_filter_is_on()
    {
        // Tone builds 4800 stereo frames with i/2 giving left and right the same sample, and Rms
        // skips the first 4800 samples so the filter's start-up is not measured.
        float[] Tone(double hz) => Enumerable.Range(0, 4800 * 2)
            .Select(i => (float)(0.5 * Math.Sin(2 * Math.PI * hz * (i / 2) / 48000))).ToArray();
        double Rms(float[] s) => Math.Sqrt(s.Skip(4800).Average(v => v * v));

        var plain = Tone(10000);
        new VideoAudioFilters(new AudioFilterParameters(), 48000, 2).Process(plain);
        // With default parameters, Process must leave every sample exactly equal.
        Assert.Equal(Tone(10000), plain);

        var cut = Tone(10000);
        new VideoAudioFilters(new AudioFilterParameters { HighCut = true, HighCutHz = 1000 }, 48000, 2).Process(cut);
        // A 1 kHz high cut on a 10 kHz tone must bring its RMS below a tenth of the unfiltered
        // tone.
        Assert.True(Rms(cut) < Rms(plain) / 10);

        // Volume returns 0 when its first argument is false, and also when its second is negative.
        Assert.Equal(0, VideoAudioFilters.Volume(false, 1, 1, 1));
        Assert.Equal(0, VideoAudioFilters.Volume(true, -0.5, 1, 1));
    }
}
