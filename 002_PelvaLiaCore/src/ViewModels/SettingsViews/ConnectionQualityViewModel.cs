using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.SettingsViews
{
    /// <summary>
    /// One reading in the Connection quality tab.
    ///
    /// It exists so the verdict, the tiles and the fixes all read the same
    /// numbers, and so every string the tab shows goes through L10n without the
    /// sheet having to build them in XAML.
    /// </summary>
    public sealed record ConnectionTile(
        string Id,
        string Title,
        string Value,
        IReadOnlyList<string> Lines,
        ConnectionGrade? Grade,
        string Help);

    /// <summary>
    /// Builds the Connection quality tab from a <see cref="ConnectionSnapshot"/>.
    ///
    /// Everything here is pure: one snapshot in, tiles/summary/suggestions out.
    /// </summary>
    public sealed class ConnectionQualityViewModel
    {
        private readonly Func<ConnectionSnapshot> _snapshot;
        private readonly Func<ControlLevel> _level;

        public ConnectionSnapshot Snapshot { get; private set; } = new ConnectionSnapshot();

        /// <param name="snapshot">Captures one reading. The app supplies a closure
        /// over its own probes, caches and live cameras.</param>
        /// <param name="level">Which control tier is exposed. Decides whether the
        /// suggestions may name a "Change" button.</param>
        public ConnectionQualityViewModel(Func<ConnectionSnapshot> snapshot, Func<ControlLevel>? level = null)
        {
            _snapshot = snapshot;
            // With no level supplied, the tab behaves as the full control tier.
            _level = level ?? (() => ControlLevel.Full);
            // Refresh runs in the constructor so Snapshot and Assessment hold a real reading
            // before any getter reads them.
            Refresh();
        }

        public ConnectionAssessment Assessment { get; private set; }

        /// <summary>True when the full control tier is exposed.</summary>
        public bool IsFull => (int)_level() >= (int)ControlLevel.Full;

        /// <summary>
        /// Grades a fresh reading. The sheet calls this every time it opens and
        /// again, on the UI thread, after each tick while it is on screen.
        /// </summary>
        public void Refresh()
        {
            // The snapshot is taken first and graded from its own Inputs, so the tiles, which read
            // both Snapshot and Assessment, always describe the same reading.
            Snapshot = _snapshot();
            // Assessment changes only here, so every getter below reflects the most recent Refresh
            // until the next one.
            Assessment = ConnectionQualityGrader.Assess(Snapshot.Inputs);
        }

        /// <summary>Headline colour for the status glyph.</summary>
        public ConnectionGrade? Verdict => Assessment.Verdict;

        /// <summary>"Good" / "Fair" / "Poor" / "Critical", or "No data" when there is
        /// nothing to grade yet.</summary>
        public string VerdictLabel => Verdict switch
        {
            ConnectionGrade.Good => L10n.Get("Good"),
            ConnectionGrade.Fair => L10n.Get("Fair"),
            ConnectionGrade.Poor => L10n.Get("Poor"),
            ConnectionGrade.Critical => L10n.Get("Critical"),
            _ => L10n.Get("No data"),
        };

        /// <summary>The one-line summary at the top of the tab.</summary>
        public string Headline => L10n.Get(Assessment.Headline);

        /// <summary>The grade colour, as a hex string.</summary>
        ///
        /// <para>WinUI wants a <c>Microsoft.UI.Xaml.Media.Brush</c> and Avalonia wants
        /// a <c>Brush</c>, and the two frameworks don't share a colour type, so the
        /// view model hands out the one thing that is the same on both: the hex
        /// string. The Windows code-behind parses it as a colour literal; the
        /// macOS binding runs it through <c>Brush.Parse</c>.</para>
        public static string StatusColorHex(ConnectionGrade? g)
            => g switch
            {
                ConnectionGrade.Good => "#0CA30C",
                ConnectionGrade.Fair => "#FAB219",
                ConnectionGrade.Poor => "#EC835A",
                ConnectionGrade.Critical => "#D03B3B",
                _ => "#898781",
            };

        // ------------------------------------------------------------- tiles

        private static string Ms(double seconds)
            => string.Create(CultureInfo.InvariantCulture, $"{seconds * 1000:0} ms");

        /// <summary>
        /// The five headline readings, in reading order.
        ///
        /// Public, not private, even though the panel draws them through
        /// <see cref="TileRows"/>: the test target reaches every public member
        /// through a wrapper it compiles itself, and a private property would
        /// have to be compiled once in each place it is needed.
        /// </summary>
        public IReadOnlyList<ConnectionTile> Tiles
        {
            get
            {
                // Snapshot and Assessment are read once, so a Refresh during the build cannot mix
                // two readings. Each read of Tiles builds a new list.
                var s = Snapshot;
                var g = Assessment.Grades;
                var inputs = s.Inputs;

                // A metric missing from Grades gives a null grade, the same state as the
                // placeholder tiles below.
                ConnectionGrade? Grade(ConnectionMetric m)
                    => g.TryGetValue(m, out var x) ? x : null;

                // Drops and stalls are always shown. "0.##" in invariant culture gives 2.333 as
                // "2.33" and 0 as "0", with a dot separator whatever the locale.
                var tiles = new List<ConnectionTile>
                {
                    new ConnectionTile(
                        "drops",
                        L10n.Get("Drops per minute"),
                        inputs.DropsPerMinute.ToString("0.##", CultureInfo.InvariantCulture),
                        new[] { L10n.Get("%lld in the window", s.DropCount) },
                        Grade(ConnectionMetric.Drops),
                        L10n.Get("Times a camera was marked lost and had to reconnect.")),
                    new ConnectionTile(
                        "stalls",
                        L10n.Get("Stalls per minute"),
                        inputs.StallsPerMinute.ToString("0.##", CultureInfo.InvariantCulture),
                        new[] { L10n.Get("%lld in the window", s.StallCount) },
                        Grade(ConnectionMetric.Stalls),
                        L10n.Get("Times a camera's picture stopped and it was taken off air, link kept.")),
                };

                // Without a median round trip, the tile is a placeholder with no grade. Without a
                // slowest value, the detail line is still present but empty.
                tiles.Add(inputs.MedianRoundTrip is double rtt
                    ? new ConnectionTile(
                        "rtt", L10n.Get("Round trip"), Ms(rtt),
                        new[] { inputs.SlowestRoundTrip is double w
                                    ? L10n.Get("slowest %@", Ms(w))
                                    : "" },
                        Grade(ConnectionMetric.RoundTrip),
                        L10n.Get("Median time for a message to reach a camera and come back."))
                    : new ConnectionTile(
                        "rtt", L10n.Get("Round trip"), "—",
                        new[] { L10n.Get("No camera connected") }, null,
                        L10n.Get("Measured by pinging each connected camera.")));

                // The router has three states: unavailable, measured, or still measuring. Only a
                // measured router is graded, and unavailability is checked first, so it wins even
                // when a measurement exists.
                if (!s.RouterAvailable)
                {
                    tiles.Add(new ConnectionTile(
                        "router", L10n.Get("Router"), L10n.Get("Unavailable"),
                        new[] { L10n.Get("Can't reach the router") }, null,
                        L10n.Get("This build can't send a ping to the router.")));
                }
                else if (s.RouterMeasured)
                {
                    // The address goes into the title only when known. Loss uses P0 with the
                    // current culture, so 0.05 reads "5%" in English formatting. A missing latency
                    // shows "no reply" instead of a time.
                    tiles.Add(new ConnectionTile(
                        "router",
                        s.RouterAddress is { } addr ? L10n.Get("Router %@", addr) : L10n.Get("Router"),
                        inputs.RouterLoss is double loss ? $"{loss:P0}" : "—",
                        new[] { inputs.RouterLatency is double lat ? L10n.Get("%@ reply", Ms(lat)) : L10n.Get("no reply") },
                        Grade(ConnectionMetric.Router),
                        L10n.Get("Pings from this Mac to the router: how many go unanswered and how fast the rest return.")));
                }
                else
                {
                    tiles.Add(new ConnectionTile(
                        "router", L10n.Get("Router"), "—",
                        new[] { L10n.Get("Measuring…") }, null,
                        L10n.Get("Pings from this Mac to the router.")));
                }

                // The value prefers signal over speed over a plain "On Wi-Fi". For example, -60
                // gives "-60 dBm", or with no signal 866.7 Mbps gives "867 Mbps". The detail line
                // appears only when non-empty.
                tiles.Add(s.OnWifi
                    ? new ConnectionTile(
                        "wifi", L10n.Get("PC Wi-Fi"),
                        inputs.WifiSignal is int dbm ? $"{dbm} dBm"
                          : inputs.WifiSpeed is double mbps ? $"{mbps:0} Mbps" : L10n.Get("On Wi-Fi"),
                        s.WifiDetail is { Length: > 0 } d ? new[] { d } : Array.Empty<string>(),
                        Grade(ConnectionMetric.Wifi),
                        L10n.Get("The PC's Wi-Fi link speed and channel."))
                    : new ConnectionTile(
                        "wifi", L10n.Get("PC Wi-Fi"), L10n.Get("Not on Wi-Fi"),
                        new[] { L10n.Get("Wired, or hidden from this build") }, null,
                        L10n.Get("The PC isn't joined to Wi-Fi, so there is no signal to read."))); ;

                // The list always has exactly five tiles in this order: drops, stalls, rtt,
                // router, wifi.
                return tiles;
            }
        }

        /// <summary>The tiles, split into two rows (three, then the rest) once there
        /// are more than <paramref name="perRow"/> of them; otherwise one row.</summary>
        public IReadOnlyList<IReadOnlyList<ConnectionTile>> TileRows(int perRow = 5)
        {
            var t = Tiles;
            // With the five tiles and the default perRow of 5, this is one row. Any smaller perRow
            // splits them as 3 then 2, whatever its value.
            return t.Count <= perRow
                ? new[] { t }
                : new IReadOnlyList<ConnectionTile>[]
                {
                    t.Take(3).ToList(),
                    t.Skip(3).ToList(),
                };
        }

        // -------------------------------------------------------- suggestions

        /// <summary>The settings that would most plausibly fix what the readings show.</summary>
        public IReadOnlyList<ConnectionSuggestion> Suggestions => Assessment.Suggestions;

        /// <summary>What the panel shows when there is no change to make.</summary>
        ///
        /// <para>Distinguishes "healthy" from "nothing stands out" and from "no
        /// readings yet", so an empty list under the column titled "Suggested
        /// settings" says why.</para>
        public string? SuggestionsEmpty
        {
            get
            {
                // Any suggestion suppresses the empty text. A null verdict is checked before Good,
                // so "no readings yet" is never reported as healthy.
                if (Suggestions.Count > 0) return null;
                if (Verdict is null) return L10n.Get("Suggestions appear once there are readings.");
                return Verdict is ConnectionGrade.Good
                    ? L10n.Get("Nothing to change. The connection is healthy.")
                    : L10n.Get("No PelvaLia setting stands out as a fix for these readings.");
            }
        }

        /// <summary>The button caption for a suggestion's action.</summary>
        ///
        /// <para>The camera setting is named after the camera being changed. The
        /// parameter is the advertised name; passing null leaves the name empty.</para>
        public static string FixLabel(ConnectionFix fix, string? cameraName = null) => fix switch
        {
            ConnectionFix.LostFloor      => L10n.Get("Open Silent before marking lost"),
            ConnectionFix.ProgramPreview => L10n.Get("Open Program Preview Streaming"),
            ConnectionFix.Heartbeat      => L10n.Get("Open Heartbeat every"),
            ConnectionFix.CameraQuality  => L10n.Get("Open %@ settings", cameraName ?? ""),
            _ => "",
        };

        // ------------------------------------------------------ per camera

        /// <summary>
        /// One camera's status word.
        ///
        /// The grade colours the dot; the word has to agree with it, or the table
        /// says "Good" in green beside "Stalling a lot".
        /// </summary>
        public static string CameraStatusLabel(ConnectionCameraRow c)
            => L10n.Get(ConnectionQualityGrader.CameraStatus(
                c.Offline, c.Stalled, c.AnyDropOrStall, c.Median));

        /// <summary>The empty state of the per-camera table.</summary>
        public string NoCameras => L10n.Get("No companion cameras are connected.");

        /// <summary>What the round-trip sparkline says when there is nothing yet to
        /// draw — and says which of the two "nothing" it is.</summary>
        ///
        /// <para>Before the first reading lands there is also nothing, and a blank
        /// plot beside a table of "—" reads as a render failure rather than "still
        /// waiting", so the two are told apart.</para>
        public string RoundTripEmpty
            => Snapshot.RoundTrips.Count == 0
                ? L10n.Get("No camera has reported a round trip yet.")
                : L10n.Get("Collecting readings…");

        /// <summary>Drops as a rate, one point per reading interval.</summary>
        public IReadOnlyList<(double X, double Y)> DropRates
            => ConnectionQualityGrader.RollingRates(Snapshot.DropTimes.ToList(),
                                                    Snapshot.Now, Snapshot.WindowSeconds, 30);

        /// <summary>Stalls as a rate, one point per reading interval.</summary>
        public IReadOnlyList<(double X, double Y)> StallRates
            => ConnectionQualityGrader.RollingRates(Snapshot.StallTimes.ToList(),
                                                    Snapshot.Now, Snapshot.WindowSeconds, 30);

        /// <summary>The terms the tab uses, defined in the tab.</summary>
        ///
        /// <para>Each term is paired with a sentence that explains it, so every word
        /// the tab asks the reader to trust is defined where it appears.</para>
        public static IReadOnlyList<(string Term, string Meaning)> Glossary => new[]
        {
            (L10n.Get("Drops per minute"), L10n.Get("How often the Studio gave up on a camera because nothing arrived from it for too long, then waited for it to reconnect. Zero is healthy. Several a minute means the phone keeps losing the Studio.")),
            (L10n.Get("Stalls per minute"), L10n.Get("How often a camera's picture froze while it stayed connected, so the Studio took it off air until frames returned. Zero is healthy. Dozens a minute means video packets are being held up on the way.")),
            (L10n.Get("Round trip"), L10n.Get("How long a message takes to reach a phone and come back. Under about 50 ms is excellent. Hundreds of milliseconds means the Wi-Fi is congested. Seconds means packets are being lost and sent again.")),
            (L10n.Get("Router"), L10n.Get("Pings from this PC to your router. A few percent lost is normal on busy Wi-Fi. Above about 10%, or replies slower than about 80 ms, means the PC's own connection is part of the problem.")),
            (L10n.Get("PC Wi-Fi"), L10n.Get("How strongly the PC hears the router. Closer to zero is stronger: -55 dBm or better is strong, weaker than -67 dBm is unreliable for live video. Speed is the rate the PC and router agreed on; higher leaves room for many cameras.")),
            (L10n.Get("Jitter"), L10n.Get("How unevenly each camera's \"still here\" heartbeat arrives. Steady spacing is healthy. Wobble as large as the heartbeat itself means delivery is bunching up and loss detection has to guess.")),
        };

        /// <summary>The footer line under the tiles.</summary>
        ///
        /// <para>The window and the sampling interval are read back from the snapshot
        /// rather than repeated as constants.</para>
        public string Footer
        {
            get
            {
                // Windows of 120 seconds or more are stated in whole minutes, so 300 gives "5
                // minutes". Anything shorter uses the fixed "last minute" wording.
                var span = Snapshot.WindowSeconds >= 120
                    ? L10n.Get("%@ minutes", (Snapshot.WindowSeconds / 60).ToString("0", CultureInfo.InvariantCulture))
                    : null;
                var window = span is null ? L10n.Get("Measured over the last minute.")
                                          : L10n.Get("Measured over the last %@.", span);
                // Only an interval of exactly 1 gets the singular "second". Otherwise 2 gives "2
                // seconds" and 0.5 gives "0.5 seconds".
                var rate = Snapshot.SampleSeconds == 1
                    ? L10n.Get("second")
                    : Snapshot.SampleSeconds.ToString("0.##", CultureInfo.InvariantCulture) + " " + L10n.Get("seconds");
                return window + " " + L10n.Get("Round trips, router and Wi-Fi are read every %@ while this tab is open; drops and stalls are counted all the time. The window and interval are the Health panel's.", rate);
            }
        }
    }
}
