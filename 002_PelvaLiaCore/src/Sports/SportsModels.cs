using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Sports;

/// <summary>The `Extra` bag stores unknown fields as JsonElement; Microsoft's serializer needs to be asked
/// for plain JSON values, not its own internal element shape.</summary>
public static class SportsFiles
{
    /// Dates stay ISO-8601 text.
    public static JsonSerializerOptions Options { get; } = SwiftJson.Create(SwiftDateStyle.Iso8601, false);

    public static string Serialize<T>(T value)
    {
        // Pretty-printed with Swift's escaping and fraction rules for parity.
        JsonNode? node = JsonSerializer.SerializeToNode(value, Options);
        // The node tree is turned into plain dictionaries, lists and primitives first, because the
        // pretty writer is handed those rather than JsonNode.
        return Recording.SwiftPrettyJson.Write(ToTree(node));
    }

    public static void Save<T>(string path, T value)
    {
        string? directory = System.IO.Path.GetDirectoryName(path);
        // The path needs a directory part, and that folder is created before the write.
        System.IO.Directory.CreateDirectory(directory!);
        Recording.AtomicFile.WriteAllText(path, Serialize(value));
    }

    public static JsonElement? LoadElement(string path)
    {
        // A missing file gives null rather than an exception. Unreadable JSON still throws.
        if (!System.IO.File.Exists(path)) return null;
        using JsonDocument document = JsonDocument.Parse(System.IO.File.ReadAllText(path));
        // Only an object or array root counts as a settings file; anything else is corrupt.
        if (document.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)) throw new JsonException("Unexpected JSON root");
        // The clone is needed because the document is disposed when the method returns, and an
        // element taken from it would no longer be readable.
        return document.RootElement.Clone();
    }

    /// Round-tripping through JsonNode would change number types (int64 → double); Extra
    /// values only ever come from this same serializer shape, so converting both ways keeps
    /// the element's own shape intact.
    static object? ToTree(JsonNode? node) => node switch
    {
        null => null,
        JsonObject obj => obj.ToDictionary(p => p.Key, p => ToTree(p.Value), StringComparer.Ordinal),
        JsonArray array => array.Select(ToTree).ToList(),
        JsonValue value => value.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => value.TryGetValue<long>(out long i) ? i : (object)value.GetValue<double>(),
            _ => null,
        },
        _ => null,
    };

    /// Replaces path characters with a dash, with a default for names that end up blank.
    public static string SafeName(string name)
    {
        // Each reserved character is swapped one for one, so the length never changes. For
        // example, "A/B:C" becomes "A-B-C". Only an empty name falls back to "Game", and a name of
        // spaces is kept.
        string cleaned = new(name.Select(c => "/:\\?%*|\"<>".Contains(c) ? '-' : c).ToArray());
        return cleaned.Length > 0 ? cleaned : "Game";
    }
}

/// <summary>Runs the scoring machine link, the camera board reader and the serial capture
/// from the current sports settings.</summary>
public sealed class SportsMachines : IDisposable
{
    readonly Func<SportsScoreboardSettings> _scoreboard;
    readonly Func<SportsMultiStripSettings> _strips;
    readonly Func<SportsBoardReaderSettings> _reader;
    readonly Func<SportKind> _sport;
    readonly ScoreboardController _board;
    readonly MultiStripController _multi;
    readonly Func<Guid, BgraFrame?> _frameOf;
    readonly Func<IBoardTextRecognizer> _ocr;
    readonly Action<string> _message;
    readonly Func<DateTime> _utcNow;
    readonly Func<string> _capturesFolder;
    readonly ITimerFactory _timers;
    readonly Func<double> _now;
    readonly CyranoLink _link;
    IAppTimer? _readTimer;
    IDisposable? _serial;
    readonly SerialCapture _capture = new();
    readonly BoardDriftTracker _drift = new();
    string _linkKey = "";
    string _readKey = "";
    double _lastDriftAt = double.NegativeInfinity;

    public SportsMachines(Func<SportsScoreboardSettings> scoreboard, Func<SportsMultiStripSettings> strips,
        Func<SportsBoardReaderSettings> reader, Func<SportKind> sport, ScoreboardController board,
        MultiStripController multi, Func<Guid, BgraFrame?> frameOf, Func<IBoardTextRecognizer> ocr,
        Action<string> message, Func<DateTime> utcNow, Func<string> capturesFolder, ITimerFactory timers,
        Func<double> now)
    {
        _scoreboard = scoreboard;
        _strips = strips;
        _reader = reader;
        _sport = sport;
        _board = board;
        _multi = multi;
        _frameOf = frameOf;
        _ocr = ocr;
        _message = message;
        _utcNow = utcNow;
        _capturesFolder = capturesFolder;
        _timers = timers;
        _now = now;
        // Problems from the link are stored here, and OnMessage clears them again once a message
        // arrives.
        _link = new CyranoLink(OnMessage, p => MachineProblem = p);
    }

    /// Opens a serial port at a baud rate and feeds its bytes to the callback; null where the
    /// platform cannot open one.
    public Func<string, int, Action<byte[]>, IDisposable>? OpenSerial { get; set; }

    public string? MachineProblem { get; private set; }
    public DateTime? LastMachineMessageAt { get; private set; }
    public string? SerialStatus { get; private set; }
    public bool IsCapturing => _serial is not null;

    public string? MachineStatus
    {
        get
        {
            // A reported problem takes precedence over the computed status. Disabling the link
            // through Sync clears it.
            if (MachineProblem is { } problem) return problem;
            if (!_scoreboard().CyranoEnabled) return null;
            return CyranoLink.Status(_scoreboard());
        }
    }

    public BoardDriftStatus Drift => _drift.Published;
    public BoardDriftStatus LastDrift => _drift.Last;

    void OnMessage(CyranoMessage message)
    {
        LastMachineMessageAt = _utcNow();
        MachineProblem = null;
        // The multi-strip controller gets first claim on each message. A message it accepts never
        // reaches the single scoreboard.
        if (_multi.Receive(message, _strips())) return;
        _board.Receive(message);
    }

    /// Restarts the machine link and the board reader only when their settings changed.
    public void Sync()
    {
        SportsScoreboardSettings settings = _scoreboard();
        // Every link setting goes into the key, so a change to any one of them restarts the link.
        // A disabled link gives an empty key, and because _linkKey starts empty, syncing while
        // disabled does nothing.
        string key = settings.CyranoEnabled
            ? $"{settings.CyranoPort}|{settings.CyranoHost}|{settings.CyranoPiste}|{settings.CyranoCompetition}|{settings.CyranoHelloSeconds}"
            : "";
        // With an unchanged key, Sync can be called repeatedly without reconnecting.
        if (key != _linkKey)
        {
            _linkKey = key;
            if (key.Length == 0)
            {
                _link.Stop();
                MachineProblem = null;
            }
            else
            {
                _link.Start(settings.CyranoPort, settings.CyranoHost, settings.CyranoPiste, settings.CyranoCompetition, settings.CyranoHelloSeconds);
            }
        }
        SyncReader();
    }

    void SyncReader()
    {
        SportsBoardReaderSettings reader = _reader();
        BoardVenue? venue = reader.IsEnabled ? reader.ActiveVenue : null;
        // The reader runs only with a camera and at least one region. The key holds just the venue
        // id and the read interval, so editing regions inside the same venue does not restart the
        // timer.
        string key = venue is { CameraID: not null, Regions: { Count: > 0 } } ? $"{venue.Id}|{reader.ReadSeconds}" : "";
        if (key == _readKey) return;
        _readKey = key;
        _readTimer?.Dispose();
        _readTimer = null;
        // Changing the reader drops any drift state from the previous setup. The negative-infinity
        // time makes the first read after that check drift straight away.
        _drift.Reset();
        _lastDriftAt = double.NegativeInfinity;
        if (key.Length == 0) return;
        _readTimer = _timers.Create(ReadOnce);
        // The first tick and each later one use the same clamped interval.
        TimeSpan interval = TimeSpan.FromSeconds(Math.Clamp(reader.ReadSeconds, SportsBoardReaderSettings.ReadRange.Item1, SportsBoardReaderSettings.ReadRange.Item2));
        _readTimer.Start(interval, interval);
    }

    public void ReadOnce()
    {
        SportsBoardReaderSettings reader = _reader();
        // The same conditions are checked again here because this is public and the timer can fire
        // after the settings change but before Sync runs.
        if (!reader.IsEnabled || reader.ActiveVenue is not { } venue || venue.CameraID is not { } cameraID || venue.Regions.Count == 0) return;
        if (_frameOf(cameraID) is not { } frame) return;
        List<BoardReading> readings = BoardFrameAnalyzer.Read(frame, venue, reader.MaxScore(_sport()), _ocr());
        _board.ApplyReadings(readings, reader);
        double now = _now();
        // Drift is measured only for a venue with an anchor, and at most once per clamped
        // DriftCheckSeconds of the injected clock.
        if (venue.Anchor is { } anchor
            && now - _lastDriftAt >= Math.Clamp(reader.DriftCheckSeconds, SportsBoardReaderSettings.DriftCheckRange.Item1, SportsBoardReaderSettings.DriftCheckRange.Item2))
        {
            _lastDriftAt = now;
            if (_drift.Apply(BoardFrameAnalyzer.BoardShift(frame, anchor), reader))
            {
                // The message goes out only when Apply reports a change, not on every check.
                _message(BoardDriftTracker.Message(_drift.Published));
            }
        }
    }

    /// Stores the brightness of both lamp boxes while the lamps are off.
    public string CalibrateLampsOff()
    {
        BoardVenue? venue = _reader().ActiveVenue;
        if (venue is null || venue.CameraID is not { } cameraID) return L10n.Get("Choose the camera that sees the board first.");
        if (_frameOf(cameraID) is not { } frame) return L10n.Get("No picture from the board camera yet.");
        foreach (BoardField field in new[] { BoardField.FirstLamp, BoardField.SecondLamp })
        {
            if (venue.Region(field) is { } region && BoardFrameAnalyzer.AverageColor(frame, region) is { } color)
            {
                // The baseline is the mean of the three channels. For example, 30, 60 and 90 give
                // 60. A lamp without a region or colour keeps its old baseline.
                venue.LampBaseline[field] = (color.Item1 + color.Item2 + color.Item3) / 3.0;
            }
        }
        return L10n.Get("Calibrated");
    }

    /// Moves the boxes by the last measured shift when the board has moved.
    public void RealignBoxes()
    {
        BoardVenue? venue = _reader().ActiveVenue;
        // Boxes move only when the last result is Moved. The reset afterwards stops the same shift
        // from being applied twice.
        if (venue is null || _drift.Last.Kind != BoardDriftKind.Moved) return;
        venue.ShiftBoxes(_drift.Last.ShiftX, _drift.Last.ShiftY);
        _drift.Reset();
    }

    public void StartSerialCapture()
    {
        // An earlier capture is closed first, so only one port and one file are ever open.
        StopSerialCapture();
        SportsScoreboardSettings settings = _scoreboard();
        if (settings.SerialPort.Length == 0) return;
        if (OpenSerial is not { } open)
        {
            SerialStatus = L10n.Get("This PC cannot open the serial port.");
            return;
        }
        try
        {
            string folder = _capturesFolder();
            System.IO.Directory.CreateDirectory(folder);
            // The file name uses local time, not the injected UTC clock.
            string path = System.IO.Path.Combine(folder, SerialCapture.FileName(DateTime.Now));
            // The file is started before the port opens, so the first bytes already have somewhere
            // to go. If opening throws, _serial stays null and the file is stopped below.
            _capture.Start(path);
            _serial = open(settings.SerialPort, settings.SerialBaud, bytes => _capture.Append(bytes));
            SerialStatus = L10n.Get("Recording to %@", path);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _capture.Stop();
            SerialStatus = e.Message;
        }
    }

    public void StopSerialCapture()
    {
        _serial?.Dispose();
        _serial = null;
        _capture.Stop();
        // If stopping yields no status, the previous one is kept, for example an error text from a
        // failed start.
        SerialStatus = _capture.StatusAfterStop() ?? SerialStatus;
    }

    public void Dispose()
    {
        _link.Dispose();
        _readTimer?.Dispose();
        // The link and timer stop before the capture, so no new readings arrive during shutdown.
        StopSerialCapture();
    }
}

/// <summary>All sport sections in one file with one Codable enum and tolerant decoding, so a
/// corrupt or missing sports file just means "not configured" instead of losing the rest of the app.</summary>
public sealed class SportsScoreboardSettings : ITolerant
{
    /// Short names are what a fencing strip has room for: 15 glyphs is the longest any real
    /// club or nation name that matters on a strip gets.
    public const int ShortNameLimit = 15;

    public SportKind Sport { get; set; }
    public ScorebugStyle Style { get; set; }

    ScorebugCorner _corner;
    /// <summary>Choosing a corner clears any dragged position: the two belong together, so a
    /// stale coordinate never sits behind a corner setting nobody can see.</summary>
    public ScorebugCorner Corner
    {
        get => _corner;
        set { _corner = value; ScorebugPosition = null; }
    }

    /// <summary>Where the graphic actually sits, as the top-left fraction of the frame. Null
    /// leaves it in its corner.</summary>
    public PointD? ScorebugPosition { get; set; }

    public bool CyranoEnabled { get; set; }
    public double WidthFraction { get; set; } = 0.34;
    public static readonly (double Min, double Max) WidthRange = (0.18, 0.6);

    /// <summary>
    /// This is derived from WidthFraction and is never written to the file.
    /// </summary>
    [JsonIgnore]
    public double ClampedWidth => TolerantJson.Clamp(WidthFraction, WidthRange.Item1, WidthRange.Item2);

    public string FirstName { get; set; } = "";
    public string SecondName { get; set; } = "";
    public string FirstShortName { get; set; } = "HOME";
    public string SecondShortName { get; set; } = "AWAY";
    public string FirstColorHex { get; set; } = "#1E3A8A";
    public string SecondColorHex { get; set; } = "#B91C1C";

    public Guid? FirstTeamID { get; set; }
    public Guid? SecondTeamID { get; set; }
    public bool ScorebugVisible { get; set; }
    public bool ScorebugHiddenFromPane { get; set; }

    /// Editor-made graphic. Null - the baked-in graphic for the style.
    public Guid? CustomDesignID { get; set; }

    [JsonIgnore]
    public ScorebugDesign ActiveDesign
    {
        get
        {
            // A design id that is no longer in CustomDesigns falls back to the built-in graphic
            // for the style.
            if (CustomDesignID is { } id && CustomDesigns.FirstOrDefault(d => d.Id == id) is { } design) return design;
            return ScorebugDesign.BuiltIn(Style);
        }
    }

    public string CyranoHost { get; set; } = "";
    public int CyranoPort { get; set; } = 50100;
    public string CyranoPiste { get; set; } = "1";
    public string CyranoCompetition { get; set; } = "";
    public double CyranoHelloSeconds { get; set; } = 15;
    public static readonly (double Min, double Max) HelloRange = (2.0, 40.0);

    /// How long the end-of-point and red-card indications stay on the graphic after the
    /// machine fires them.
    public double LampHoldSeconds { get; set; } = 6;
    public static readonly (double Min, double Max) HoldRange = (0, 20);

    public double ReplayAfterLampSeconds { get; set; } = 6;

    /// How long the changed score is marked after the machine sends it.
    public double ScoreFlashSeconds { get; set; } = 1.5;
    public static readonly (double Min, double Max) FlashRange = (0, 5);

    public double ShotClockFullSeconds { get; set; } = 24;
    public double ShotClockShortSeconds { get; set; } = 14;
    public string SerialPort { get; set; } = "";
    public int SerialBaud { get; set; } = 38400;

    public double CompanionUpdateSeconds { get; set; } = 0.5;

    /// Graphics designed in the editor; a sport without one falls back to its baked-in
    /// graphic, so this starts empty.
    public List<ScorebugDesign> CustomDesigns { get; set; } = new();

    public Dictionary<string, List<string>> RoleGrants { get; set; } = new();

    /// How long a player graphic stays on screen.
    public double PlayerGraphicSeconds { get; set; } = 8;
    public static readonly (double Min, double Max) GraphicRange = (0, 30);
    public double PlayerGraphicFadeSeconds { get; set; } = 0.4;
    public static readonly (double Min, double Max) FadeRange = (0, 2);

    /// <summary>
    /// Unknown fields are kept here, so a file written with extra keys keeps them when it is saved
    /// again.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public static SportsScoreboardSettings FromJson(JsonElement? e) => TolerantJson.Read<SportsScoreboardSettings>(e);
    public JsonElement ToJson() => TolerantJson.ToJson(this);
}

public static class ReplayIndicatorModeInfo
{
    /// <summary>
    /// The display text is the localized enum member name.
    /// </summary>
    public static string DisplayName(this ReplayIndicatorMode m) => L10n.Get(m.ToString());
}

/// The before/after window around a mark, in seconds, for one instant; each sport keeps its own set.
public sealed class ReplayMarkWindow : ITolerant
{
    public double BeforeStart { get; set; }
    public double AfterStart { get; set; }
    public double BeforeEnd { get; set; }
    public double AfterEnd { get; set; }
    public ReplayMarkWindow() { }
    public ReplayMarkWindow(double beforeStart, double afterStart, double beforeEnd, double afterEnd)
    {
        BeforeStart = beforeStart;
        AfterStart = afterStart;
        BeforeEnd = beforeEnd;
        AfterEnd = afterEnd;
    }

    /// Each sport's own window; fencing keeps less after the start, football and soccer more
    /// before the end.
    public static ReplayMarkWindow Defaults(SportKind sport) => sport switch
    {
        SportKind.Fencing => new(1, 2, 5, 0),
        SportKind.Football => new(1, 3, 6, 0),
        SportKind.Soccer => new(1, 3, 8, 0),
        _ => new(1, 3, 5, 0),
    };

    public ReplayMarkWindow Clamped()
    {
        double C((double, double) r, double v) => TolerantJson.Clamp(v, r.Item1, r.Item2);
        return new(
            C(Range, BeforeStart), C(Range, AfterStart), TolerantJson.Clamp(BeforeEnd, BeforeEndRange.Item1, BeforeEndRange.Item2), C(Range, AfterEnd));
    }

    public static readonly (double, double) Range = (0.0, 30.0);
    /// A longer count-back is allowed than the others, so a game that was running before the
    /// recording began still gets a full replay of the period from its start.
    public static readonly (double Min, double Max) BeforeEndRange = (0.0, 300.0);

    /// <summary>
    /// Comparison is exact on all four values, and GetHashCode combines the same four.
    /// </summary>
    public override bool Equals(object? o) => o is ReplayMarkWindow m && m.BeforeStart == BeforeStart && m.AfterStart == AfterStart
        && m.BeforeEnd == BeforeEnd && m.AfterEnd == AfterEnd;
    public override int GetHashCode() => HashCode.Combine(BeforeStart, AfterStart, BeforeEnd, AfterEnd);
}

public sealed class SportsReplaySettings : ITolerant
{
    public bool IsEnabled { get; set; } = true;
    public double BufferSeconds { get; set; } = 60;
    public static readonly (double Min, double Max) BufferRange = (10.0, 300.0);

    /// How long before a mark's start and after its end the clip includes, per sport. A sport
    /// with none stored uses its defaults.
    public Dictionary<string, ReplayMarkWindow> MarkWindows { get; set; } = new();
    public bool MarkStartOnMachineStart { get; set; } = true;
    public bool MarkEndOnLamp { get; set; } = true;
    public bool MarkEndOnClockStop { get; set; }

    /// Presentation settings each play clip is edited with (the pill's slow-motion,
    /// crowd sound and angles switches).
    public double SlowMotionRate { get; set; } = 0.5;
    public double CrowdVolume { get; set; } = 0.3;
    public bool ReplayAll { get; set; }
    public bool ReplaySlow { get; set; }
    public bool ReplayAngles { get; set; }
    public string? ReplaysFolderPath { get; set; }
    public string? IntroClipPath { get; set; }
    public string? OutroClipPath { get; set; }
    public int AngleCount { get; set; } = 3;
    public double KeyframeSeconds { get; set; } = 1;
    public double PhoneSlowMotionSeconds { get; set; } = 4;
    public int PhoneSlowMotionFPS { get; set; } = 120;
    public double PhoneSlowMotionWaitSeconds { get; set; } = 20;
    public double ScrubSecondsPerTurn { get; set; } = 2;

    /// The play pane's refresh rate; the bar progresses per-frame regardless.
    public double PaneRefreshSeconds { get; set; } = 0.25;
    /// How long the feedback shows when a mark lands.
    public double MarkFeedbackSeconds { get; set; } = 0.8;

    public ReplayIndicatorMode IndicatorMode { get; set; } = ReplayIndicatorMode.Text;
    public string IndicatorText { get; set; } = "REPLAY";
    public ScorebugCorner IndicatorCorner { get; set; } = ScorebugCorner.TopRight;
    /// A stored 0.14 is the old default and is read as the current one.
    public double IndicatorWidthFraction { get; set; } = 0.161;
    public const double PreviousIndicatorWidthDefault = 0.14;
    public string IndicatorColorHex { get; set; } = "#E11D2E";
    public string? IndicatorImagePath { get; set; }
    /// null - the built-in animation.
    public string? IndicatorAnimationPath { get; set; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    public static SportsReplaySettings FromJson(JsonElement? e)
    {
        var settings = TolerantJson.Read<SportsReplaySettings>(e);
        // The tolerance catches float noise around the old default. For example, 0.1403 becomes
        // 0.161, while 0.15 is kept.
        if (Math.Abs(settings.IndicatorWidthFraction - PreviousIndicatorWidthDefault) < 0.0005)
        {
            settings.IndicatorWidthFraction = new SportsReplaySettings().IndicatorWidthFraction;
        }
        return settings;
    }
    public JsonElement ToJson() => TolerantJson.ToJson(this);

    public SportsReplaySettings Clamped()
    {
        // MemberwiseClone is shallow, so MarkWindows gets a new dictionary below; Extra and any
        // other reference stay shared with the original.
        SportsReplaySettings copy = (SportsReplaySettings)MemberwiseClone();
        copy.BufferSeconds = TolerantJson.Clamp(BufferSeconds, BufferRange.Item1, BufferRange.Item2);
        // Each stored window is clamped to its own ranges.
        copy.MarkWindows = MarkWindows.ToDictionary(p => p.Key, p => p.Value.Clamped());
        copy.SlowMotionRate = TolerantJson.Clamp(SlowMotionRate, SlowMotionRange.Item1, SlowMotionRange.Item2);
        copy.CrowdVolume = TolerantJson.Clamp(CrowdVolume, 0.0, 1.0);
        copy.AngleCount = TolerantJson.Clamp(AngleCount, AngleRange.Item1, AngleRange.Item2);
        copy.KeyframeSeconds = TolerantJson.Clamp(KeyframeSeconds, KeyframeRange.Item1, KeyframeRange.Item2);
        return copy;
    }

    /// Clamped on read, so a hand-edited extreme can't make every clip's window absurd.
    public ReplayMarkWindow MarkWindow(SportKind sport)
        => (MarkWindows.TryGetValue(SportRaw(sport), out var w) ? w : ReplayMarkWindow.Defaults(sport)).Clamped();
    /// <summary>
    /// Windows are stored already clamped, so what is saved matches what MarkWindow returns.
    /// </summary>
    public void SetMarkWindow(ReplayMarkWindow window, SportKind sport) => MarkWindows[SportRaw(sport)] = window.Clamped();

    /// <summary>
    /// Dictionary keys are the raw enum names, so they must match what older files stored.
    /// </summary>
    public static string SportRaw(SportKind sport) => SwiftEnumRaw.Raw(sport);

    public static readonly (double Min, double Max) SlowMotionRange = (0.1, 0.9);
    public static readonly (double Min, double Max) KeyframeRange = (0.25, 4.0);

    public static readonly (int Min, int Max) AngleRange = (1, 6);

    /// The pill switches a clip's edit applies.
    [JsonIgnore] public ReplayOptions PillOptions => new(ReplayAll, ReplaySlow, ReplayAngles);
}
