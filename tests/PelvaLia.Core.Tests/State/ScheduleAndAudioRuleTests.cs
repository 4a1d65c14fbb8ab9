/*
 * Checks the scheduled cut and the audio rules against the studio. The scheduled cut test hooks
 * Movie.Mark to record, at the moment of the chapter mark, which zone is active on the camera and
 * what is live; that proves the order of preset recall, chapter mark and cut. The audio tests
 * cover gain lifts in decibels, the silence check keeping an engine warning, the stream-only mute
 * event and the backup camera's standby gain.
 */
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Models;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.Tests.State;

/// <summary>The action schedule's cuts as StudioHost joins them: the zone's preset first, then the
/// chapter mark, then the cut, the pause it asks for and its announcement.</summary>
public class ScheduledCutRuleTests
{
    [Fact]
    public async Task A_scheduled_zone_cut_recalls_the_zone_marks_a_chapter_then_cuts_pauses_and_announces()
    {
        await using var app = await AppFixture.StartedAsync();
        var s = app.Studio;
        var camera = Guid.NewGuid();
        s.AssignCamera(camera, CameraGroup.GroupA);
        // A zone on preset slot 2, attached to the camera's source in the active scene as JSON.
        var zone = new PtzPositionedStageZone { PresetSlot = 2 };
        s.ActiveScene!.Sources.Add(new SceneSource { SourceId = camera, StageZones = [zone.ToJson()] });
        var engine = s.ProgramAutoSwitcher!;
        // The camera must not be live yet, or the cut could not be seen.
        Assert.NotEqual(camera, engine.CurrentSourceId);

        var marks = new List<(MarkerKind Kind, string? Source, Guid? ZoneThen, Guid? LiveThen)>();
        // Runs at the time of the mark, so it captures the state between the zone recall and the
        // cut.
        s.Movie.Mark = (kind, _, detail) =>
        {
            marks.Add((kind, detail?.GetValueOrDefault("source"),
                s.Settings.ActiveStageZoneIdsBySource.TryGetValue(camera, out var z) ? z : null, engine.CurrentSourceId));
            return null;
        };
        var notes = new List<string>();
        s.TransientMessageRaised += (text, _) => notes.Add(text);

        // Due 300 ms ahead; the pause flag set next reaches the item before it fires.
        var item = s.Schedule.ScheduleCut(camera, DateTime.UtcNow.AddMilliseconds(300), zoneId: zone.Id);
        s.Schedule.SetPausesAutoSwitcher(item.Id, true);
        // Polls up to 100 times at 50 ms, about 5 s, until the switcher is paused.
        for (var i = 0; i < 100 && !engine.IsPaused; i++) await Task.Delay(50);

        Assert.Equal(camera, engine.CurrentSourceId);
        Assert.True(engine.IsPaused);
        var mark = Assert.Single(marks);
        Assert.Equal((MarkerKind.Chapter, "actionSchedule", zone.Id), (mark.Kind, mark.Source, mark.ZoneThen));
        // The mark saw the zone already active but the camera not yet live: the zone comes first,
        // then the mark, then the cut.
        Assert.NotEqual(camera, mark.LiveThen);
        Assert.Contains(notes, n => n.Contains(s.Settings.CameraDisplayName(camera)));
        // A cut that has run leaves the schedule.
        Assert.Empty(s.Schedule.Items);
    }
}

/// <summary>The audio rules under the mixer's jobs: the input lift, the silence check beside the
/// engine's own warning, the stream-only mute and the backup camera's standby level.</summary>
public class StudioAudioRuleTests
{
    [Fact]
    public async Task The_main_input_lifts_in_6_dB_steps_and_stops_at_12_dB()
    {
        await using var app = new AppFixture();
        var s = app.Studio;
        // Starting at unity gain, 1, which is 0 dB.
        s.Settings.InputGain = 1f;

        Assert.True(s.RaiseMainInput());
        // Gain is measured as 20·log10(gain) to two decimal places; 6 dB is a factor of about
        // 1.995.
        Assert.Equal(6, 20 * Math.Log10(s.Settings.InputGain), 2);
        Assert.True(s.RaiseMainInput());
        Assert.Equal(12, 20 * Math.Log10(s.Settings.InputGain), 2);
        var top = s.Settings.InputGain;
        // At the 12 dB ceiling a further lift returns false and leaves the gain as it was.
        Assert.False(s.RaiseMainInput());
        Assert.Equal(top, s.Settings.InputGain);

        // Short of the ceiling, one lift stops at it rather than taking a whole step.
        s.Settings.InputGain = (float)Math.Pow(10, 9.0 / 20);
        Assert.True(s.RaiseMainInput());
        Assert.Equal(12, 20 * Math.Log10(s.Settings.InputGain), 2);
    }

    [Fact]
    public async Task The_silence_check_leaves_the_engines_audio_warning_standing()
    {
        await using var app = new AppFixture();
        // An engine warning is in place before the silence check runs.
        app.Studio.AudioHealthWarning = "Input device lost";
        app.Studio.EvaluateAudioSilence();
        // The check neither reports silence nor overwrites the warning.
        Assert.False(app.Studio.AudioSilentTooLong);
        Assert.Equal("Input device lost", app.Studio.AudioHealthWarning);
    }

    [Fact]
    public async Task The_stream_only_mute_reaches_engine_listeners_and_leaves_the_program_sound()
    {
        await using var app = new AppFixture();
        bool? seen = null;
        // The handler reads the settings when the event fires, so it proves the setting was
        // already changed by then.
        app.Studio.EngineSettingsChanged += _ => seen = app.Studio.Settings.StreamAudioMuted;

        app.Studio.SetStreamAudioMuted(true);
        Assert.True(seen);
        // Muting the stream leaves the broadcast mute off.
        Assert.False(app.Studio.BroadcastMuted);
        app.Studio.SetStreamAudioMuted(false);
        Assert.False(seen);
    }

    [Fact]
    public void The_backup_camera_waits_at_its_standby_level_until_engaged_and_never_boosts()
    {
        // First flag set and second clear gives the standby level 0.25; setting the second flag or
        // clearing the first gives 1, and a level of 1.5 gives 1, so the result never exceeds 1.
        Assert.Equal(0.25f, ChainResolver.BackupStandbyGain(true, false, 0.25f));
        Assert.Equal(1f, ChainResolver.BackupStandbyGain(true, true, 0.25f));
        Assert.Equal(1f, ChainResolver.BackupStandbyGain(false, false, 0.25f));
        Assert.Equal(1f, ChainResolver.BackupStandbyGain(true, false, 1.5f));
    }
}
