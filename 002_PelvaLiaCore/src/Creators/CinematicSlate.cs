using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Recording;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.Creators
{
    /// <summary>How the slate reads.</summary>
    public sealed class CinematicSlateSettings : ITolerant, ITolerantFixup
    {
        public bool IsOn { get; set; } = false;
        /// <summary>Whether the slate is switched on; the pack action is ready only then.</summary>
        public bool Enabled => IsOn;
        public string Production { get; set; } = "";
        public string Scene { get; set; } = "";
        public int Take { get; set; } = 1;
        public string Roll { get; set; } = "";
        public string Note { get; set; } = "";

        /// <summary>A fresh slate before each take, not only the first.</summary>
        public bool OnEachTake { get; set; } = false;

        /// <summary>The same card held once more at the very end, showing the
        /// take just recorded, before the file closes.</summary>
        public bool TailSlate { get; set; } = false;

        /// <summary>
        /// A stored take of 0 or a negative take reads as 1.
        /// </summary>
        public void AfterRead(JsonElement source) => Take = Math.Max(1, Take);

        public static CinematicSlateSettings From(JsonElement? cinematicStage)
        {
            // With no stage object or no "slate" key, the defaults apply, so the slate is off.
            if (cinematicStage is not { ValueKind: JsonValueKind.Object } stage ||
                !stage.TryGetProperty("slate", out var slate))
            {
                return new CinematicSlateSettings();
            }
            return TolerantJson.Read<CinematicSlateSettings>(slate);
        }
    }

    /// <summary>How the clapperboard behaves — the durations, the beep, the
    /// flash — which unlike the written details are not the Studio's to want.
    /// Kept apart from <see cref="CinematicSlateSettings"/> so the things a
    /// host can personalise stay a small stable set.</summary>
    public sealed class CinematicSlateTuning : ITolerant, ITolerantFixup
    {
        public double SlateHoldSeconds { get; set; } = 3.0;
        public double SlateTailHoldSeconds { get; set; } = 2.0;
        public double SlateClapFlashSeconds { get; set; } = 0.08;
        public bool SlateBeepEnabled { get; set; } = true;
        public double SlateBeepVolume { get; set; } = 0.6;
        public double SlateBeepSeconds { get; set; } = 0.12;

        public void AfterRead(JsonElement source)
        {
            // The holds have floors so a card can never flash by unreadably. The volume is kept to
            // 0..1 and the beep to 0.02..1 seconds.
            SlateHoldSeconds = Math.Max(0.5, SlateHoldSeconds);
            SlateTailHoldSeconds = Math.Max(0.5, SlateTailHoldSeconds);
            SlateClapFlashSeconds = Math.Max(0.02, SlateClapFlashSeconds);
            SlateBeepVolume = TolerantJson.Clamp(SlateBeepVolume, 0, 1);
            SlateBeepSeconds = TolerantJson.Clamp(SlateBeepSeconds, 0.02, 1);
        }

        public static CinematicSlateTuning From(JsonElement? tuning) =>
            TolerantJson.Read<CinematicSlateTuning>(tuning);
    }

    /// <summary>
    /// The one rule that makes the slate official: the take number for a
    /// recording that has not started yet is strictly higher than every take
    /// this history says has started, and never below the typed number.
    /// </summary>
    public static class SlateMath
    {
        /// <summary>
        /// With field 5 and 7 takes started, the result is 8. With field 12 and 7 started, it is
        /// 12. With field 0 and none started, it is 1.
        /// </summary>
        public static int Take(int field, int takesStartedSoFar) =>
            Math.Max(Math.Max(1, field), takesStartedSoFar + 1);

        /// <summary>What the field reads once a take has started: the next
        /// take, so a host who types nothing still produces 101, 102, 103.</summary>
        public static int FieldAfter(int used) => used + 1;

        /// <summary>Each detail as its printed label beside its value. An empty
        /// field reads as the dash the slate uses, so no row of the card is
        /// ever hollow.</summary>
        public static IReadOnlyList<(string Key, string Value)> Rows(
            string production, string scene, int take, string roll, string camera, string date, string timecode)
        {
            // A whitespace-only value also reads as the dash.
            string Clean(string s)
            {
                var trimmed = s.Trim();
                return trimmed.Length == 0 ? "—" : trimmed;
            }

            return new[]
            {
                ("PRODUCTION", Clean(production)),
                ("SCENE", Clean(scene)),
                ("TAKE", Math.Max(1, take).ToString(CultureInfo.InvariantCulture)),
                ("ROLL", Clean(roll)),
                ("CAMERA", Clean(camera)),
                ("DATE", Clean(date)),
                ("TIMECODE", Clean(timecode)),
            };
        }

        /// <summary>
        /// The detail a take marker carries. An empty field is written empty on
        /// purpose: a marker that wrote the person's earlier number would turn
        /// the take list into a lie.
        /// </summary>
        public static IReadOnlyDictionary<string, string> MarkerDetail(
            string production, string scene, int take, string roll) =>
            new Dictionary<string, string>
            {
                ["production"] = production,
                ["scene"] = scene,
                ["take"] = take.ToString(CultureInfo.InvariantCulture),
                ["roll"] = roll,
            };
    }

    /// <summary>One slate frame: <see cref="Kind"/> Card with the rows to
    /// print — holding — or Flash with none — the clap. The empty frame is
    /// <see cref="None"/>, so no caller allocates one per frame.</summary>
    public sealed record CinematicSlateFrame(
        CinematicSlateFrameKind Kind,
        IReadOnlyList<(string Key, string Value)>? Rows = null,
        bool UpsideDown = false)
    {
        /// <summary>Nothing to say: the panel shows the show, and no host scene
        /// wears a still card.</summary>
        public static readonly CinematicSlateFrame None =
            new(CinematicSlateFrameKind.None);
    }

    /// <summary>The Studio's handles for the slate.
    /// <see cref="CameraReference"/> and <see cref="Now"/> are read as frames
    /// are composed, not when the host is wired, so the slate prints the
    /// camera the next take will have rather than the one a recording began
    /// with. <see cref="PauseAutoSwitcher"/> returning false is the normal
    /// case, not an error.</summary>
    public sealed class CinematicSlateHost
    {
        /// <summary>
        /// Every handle defaults to a no-op, so an unwired host still runs the slate. It never
        /// reports a pause, never reports being live (so the beep is played), and gives an empty
        /// camera name, which prints as the dash.
        /// </summary>
        public Func<bool> PauseAutoSwitcher { get; set; } = () => false;
        public Action ResumeAutoSwitcherIfPaused { get; set; } = () => { };
        public Action<double, double> PlayBeep { get; set; } = (_, _) => { };
        public Action StopRecording { get; set; } = () => { };
        public Func<bool> IsLive { get; set; } = () => false;
        public Func<string> CameraReference { get; set; } = () => "";
        public Func<DateTime> Now { get; set; } = () => DateTime.Now;
    }

    /// <summary>
    /// Creators' Studio cinematic slate. The clapperboard on the screen, in the
    /// Studio's file, and on the desk at broadcast audio level: every recording
    /// opens on it, and the take number on the card is written from the
    /// recorder's own take count.
    /// </summary>
    public sealed class CinematicSlate
    {
        private MovieHost _movie;
        private CinematicSlateHost _host;
        private Func<string, bool> _isUnlocked;
        private Func<CinematicSlateSettings> _settings;
        private Func<CinematicSlateTuning> _tuning;
        private Action _settingsChanged;
        private Run? _run;
        private bool _bypassTail;

        public CinematicSlate(
            MovieHost movie, CinematicSlateHost host, Func<string, bool> isUnlocked,
            Func<CinematicSlateSettings> settings, Func<CinematicSlateTuning> tuning,
            Action settingsChanged)
        {
            _movie = movie;
            _host = host;
            _isUnlocked = isUnlocked;
            _settings = settings;
            _tuning = tuning;
            _settingsChanged = settingsChanged;
        }

        /// <summary>Whether a slate is on the screen — the caller watches this
        /// to repaint, since <see cref="Frame"/> can decide to take it down.</summary>
        public bool IsShowing => _run != null;

        /// <summary>
        /// This is re-read on every call. Turning the slate off stops new cards but does not take
        /// down one already running.
        /// </summary>
        private bool Active =>
            _isUnlocked("cinematicMotion") && _settings().IsOn;

        /// <summary>
        /// This counts every TakeStart marker in the movie, whoever wrote it.
        /// </summary>
        private int TakesStarted() =>
            _movie.Markers().Count(m => m.Kind == MarkerKind.TakeStart);

        /// <summary>
        /// The take number to write into the next recording's header, or null
        /// when no slate is on — the call site then records the binary default
        /// and the header says exactly what was known. Call this only for a
        /// recording that is genuinely starting.
        /// </summary>
        public int? TakeNumber()
        {
            // The history is counted here, so the header number is above every take already
            // started.
            if (!Active) return null;
            return SlateMath.Take(_settings().Take, TakesStarted());
        }

        /// <summary>What the take marker carries for this take, so the named
        /// takes panel can show it under the scene that produced it.</summary>
        public IReadOnlyDictionary<string, string> MarkerDetail(int take)
        {
            // When inactive, a new empty dictionary is returned on each call.
            if (!Active) return new Dictionary<string, string>();
            var s = _settings();
            return SlateMath.MarkerDetail(s.Production, s.Scene, take, s.Roll);
        }

        /// <summary>A recording started. A slate already in progress is
        /// replaced by the head card for this recording.</summary>
        public void RecordingStarted()
        {
            if (!Active) return;
            // The history is counted here as in TakeNumber, so the head card matches the header.
            // Any slate already running is replaced.
            Replace(new Run { Kind = CinematicSlateKind.Head, Take = SlateMath.Take(_settings().Take, TakesStarted()), WritesMarker = true });
        }

        /// <summary>A follow-up take of a recording already on the air: a fresh
        /// card where the settings say each take wears one. No marker is
        /// written — the take boundary at that moment is the marker.</summary>
        public void TakeStarted(int take)
        {
            if (!Active) return;
            // The field moves past this take even when no card follows, so the next recording
            // numbers after it.
            _settings().Take = SlateMath.FieldAfter(take);
            _settingsChanged();

            // No card is shown unless each take is set to get one and the movie is actually
            // recording.
            if (!_settings().OnEachTake || !_movie.IsRecording()) return;
            Replace(new Run { Kind = CinematicSlateKind.Head, Take = take, WritesMarker = false });
        }

        /// <summary>True once: the tail slate has been decided on and must play
        /// before the file closes. Call <see cref="Frame"/> until
        /// <see cref="IsShowing"/> is false, then let the stop proceed.</summary>
        public bool HoldsStop()
        {
            // This is set only while Frame itself stops the recording, so that stop is let through
            // rather than held a second time.
            if (_bypassTail) return false;

            // A second stop request while the tail card is up cancels the card and lets the stop
            // through, so a stop is never held twice.
            if (_run is { Kind: CinematicSlateKind.Tail })
            {
                Replace(null);
                return false;
            }

            var s = _settings();
            if (!s.IsOn || !s.TailSlate) return false;

            Replace(new Run
            {
                Kind = CinematicSlateKind.Tail,
                Take = Math.Max(1, s.Take - 1),
                WritesMarker = false,
            });
            // The caller now keeps drawing frames, and Frame performs the stop itself once the
            // clap is over.
            return true;
        }

        /// <summary>The slate the operator raised by hand; <see cref="Tick"/> applies it.</summary>
        public CinematicSlateMode Requested { get; set; }

        /// <summary>Applies <see cref="Requested"/>: a preview puts the head card up now for the
        /// take the field names; off takes a hand-raised card down.</summary>
        public void Tick()
        {
            if (Requested == CinematicSlateMode.Preview)
            {
                if (_run == null)
                    Replace(new Run { Kind = CinematicSlateKind.Head, Take = SlateMath.Take(_settings().Take, TakesStarted()), WritesMarker = false });
            }
            else if (_run is { Kind: CinematicSlateKind.Head, WritesMarker: false })
            {
                Replace(null);
            }
        }

        /// <summary>Swaps in the next slate, resuming the autoswitcher where the
        /// slate going away had paused it and the next one has not.</summary>
        private void Replace(Run? next)
        {
            var previous = _run;
            _run = next;
            if (previous != null && previous.PausedAutoSwitcher)
            {
                // A fresh Run has not paused anything yet, because that happens on its first
                // frame. So swapping a running slate for a new one resumes the autoswitcher here,
                // and the new slate pauses it again when first drawn.
                if (next == null || !next.PausedAutoSwitcher)
                {
                    _host.ResumeAutoSwitcherIfPaused();
                }
            }
        }

        /// <summary>The slate to compose over cinematic program now. Runs the
        /// machine too: the hold is measured from the first frame actually
        /// drawn — the autoswitcher is paused at that moment, so the
        /// presenter's working amenities never ride under the cards.</summary>
        public CinematicSlateFrame Frame(double nowSeconds)
        {
            // This is a local copy because Replace below clears _run while this run's frame is
            // still being finished.
            var run = _run;
            if (run == null) return CinematicSlateFrame.None;
            var tuning = _tuning();

            if (run.Start == null)
            {
                run.Start = nowSeconds;
                // Only a run that actually paused the autoswitcher will resume it in Replace.
                run.PausedAutoSwitcher = _host.PauseAutoSwitcher();
                // The rows are built once, so the date and timecode printed are those of the first
                // drawn frame and stay fixed while the card is held.
                run.Rows = BuildRows(run.Take);

                // Written only where no take is already rolling, so the
                // Studio's marker never doubles one.
                if (run.Kind == CinematicSlateKind.Head && run.WritesMarker &&
                    !TakeLog.IsTakeRolling(_movie.Markers()))
                {
                    var s = _settings();
                    _movie.Mark(
                        MarkerKind.TakeStart,
                        L10n.Get("Take %lld", run.Take),
                        SlateMath.MarkerDetail(s.Production, s.Scene, run.Take, s.Roll));
                    // The field is moved past the take just marked and saved, so the next slate
                    // and the tail's Take - 1 both follow from it.
                    s.Take = SlateMath.FieldAfter(run.Take);
                    _settingsChanged();
                }
            }

            var shown = tuning.SlateHoldSeconds;
            var tailHeld = tuning.SlateTailHoldSeconds;
            // A head card uses the hold; a tail card uses the tail hold.
            var hold = run.Kind == CinematicSlateKind.Head ? shown : tailHeld;

            // Start was set on the first frame, so it is never null here. With a 3 s hold starting
            // at 10.0, the card shows until 13.0.
            if (nowSeconds - run.Start < hold)
            {
                return new CinematicSlateFrame(
                    CinematicSlateFrameKind.Card, run.Rows, UpsideDown: run.Kind == CinematicSlateKind.Tail);
            }

            if (run.ClapStart == null)
            {
                run.ClapStart = nowSeconds;
                // This runs once per run, when the clap begins. No beep is played while live.
                if (tuning.SlateBeepEnabled && !_host.IsLive())
                {
                    _host.PlayBeep(tuning.SlateBeepVolume, tuning.SlateBeepSeconds);
                }
            }

            // With the default of 0.08 s, the flash lasts roughly two to five frames, depending on
            // the frame rate.
            if (nowSeconds - run.ClapStart < tuning.SlateClapFlashSeconds)
            {
                return new CinematicSlateFrame(CinematicSlateFrameKind.Flash);
            }

            // The run is cleared first, so IsShowing is already false and the autoswitcher resumed
            // before the recording is stopped.
            Replace(null);
            if (run.Kind == CinematicSlateKind.Tail)
            {
                // The hold is over and the file is about to close: stop it
                // below this check, which is what HoldsStop was waiting for.
                _bypassTail = true;
                // The finally clears the bypass even if the stop throws, so later stops are held
                // as usual.
                try { _host.StopRecording(); }
                finally { _bypassTail = false; }
            }
            return CinematicSlateFrame.None;
        }

        private IReadOnlyList<(string Key, string Value)> BuildRows(int take)
        {
            var s = _settings();
            var now = _host.Now();
            // The timecode is the time of day: seconds since local midnight by the host's clock.
            var secondOfDay = (now - now.Date).TotalSeconds;
            var rate = _movie.TimecodeRate();
            var timecode = Timecode.FromSeconds(secondOfDay, rate).Label;
            return SlateMath.Rows(
                s.Production, s.Scene, take, s.Roll, _host.CameraReference(),
                now.ToString("MMM d, yyyy", CultureInfo.CurrentCulture), timecode);
        }

        /// <summary>One take's slate, carried from its first frame to the desk.</summary>
        private sealed class Run
        {
            public CinematicSlateKind Kind;
            public int Take;
            public bool WritesMarker;
            /// <summary>
            /// Start and ClapStart stay null until their phase's first frame, which is what marks
            /// the phase as begun.
            /// </summary>
            public double? Start;
            public double? ClapStart;
            public IReadOnlyList<(string Key, string Value)>? Rows;
            public bool PausedAutoSwitcher;
        }
    }
}
