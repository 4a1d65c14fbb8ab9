using System.Globalization;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// A Panasonic PTZ head driven over its CGI: Aw_PTZ commands for the head
/// and lens, Aw_CAM commands for the picture settings. Builds the commands,
/// sends them and folds the replies into a state.
/// </summary>
public sealed class PanasonicCamera
{
    /// <summary>
    /// Auto lies outside the dB codes, which under the plus-8 rule run from 2 (-6 dB) to 56 (48
    /// dB), so the two never collide.
    /// </summary>
    public const int GainAuto = 128;
    public const int WhiteBalanceAtw = 0;
    public const int WhiteBalanceAwcA = 1;
    public const int WhiteBalanceAwcB = 2;
    public const int WhiteBalanceVar = 9;
    public const int SceneCount = 4;
    public const int PresetCount = 100;
    /// <summary>
    /// Lens positions 0 through 1365 travel as 1365 through 2730. 2730 is AAA in hex, so three
    /// digits suffice after the clamp, and replies subtract the same offset.
    /// </summary>
    public const int AxisOffset = 1365;
    public const int AxisSpan = 1365;
    public const int ColorTemperatureKelvinMin = 2000;
    public const int ColorTemperatureKelvinMax = 15000;
    /// <summary>
    /// Index 0 through 75 becomes 2400 through 9900 K. Only the Kelvin command reaches the full
    /// 2000 to 15000 K range.
    /// </summary>
    public const int ColorTemperatureIndexCount = 76;
    public const int PresetSpeedMax = 31;
    public const int PresetSpeedMin = 1;

    private readonly ICameraHttpClient _client;

    public const string KeyPresetSpeed = "presetSpeed";
    public const string KeyIris = "iris";
    public const string KeyFocus = "focus";
    public const string KeyColorTemperature = "colorTemperature";

    // ---- Model families --------------------------------------------------

    private static readonly Dictionary<string, PanasonicFamily> ModelFamilies = BuildFamilies();

    private static Dictionary<string, PanasonicFamily> BuildFamilies()
    {
        // Keys are bare uppercase names because FamilyForModel looks them up in that form. The
        // indexer lets a repeated model keep its last family instead of throwing.
        var families = new Dictionary<string, PanasonicFamily>();
        foreach (var model in new[] { "HE35", "HE38", "HE40", "HE42", "HE48", "HE58", "HE65", "HE68", "HE70", "HE75", "HN38", "HN40", "HN65", "UE63", "UE65", "UE70", "UN70" })
            families[model] = PanasonicFamily.He40;
        foreach (var model in new[] { "HE130", "HN130" })
            families[model] = PanasonicFamily.He130;
        foreach (var model in new[] { "UE30", "UE40", "UE50" })
            families[model] = PanasonicFamily.Ue50;
        families["UE100"] = PanasonicFamily.Ue100;
        foreach (var model in new[] { "HE145", "UN145", "UE150", "UE150A", "UE155" })
            families[model] = PanasonicFamily.Ue150;

        // UE160 is its own family.
        families["UE160"] = PanasonicFamily.Ue160;
        return families;
    }

    // Strip the AW- prefix, so AW-UE160 and UE160 name the same family
    public static PanasonicFamily FamilyForModel(string model)
    {
        // " aw-ue150 " ends up as UE150, so case, spaces and the prefix do not matter.
        var key = model.Trim().ToUpperInvariant();
        if (key.StartsWith("AW-", StringComparison.Ordinal))
            key = key[3..];
        // An unknown model falls back to Generic, which gets no green tally, gain, shutter, colour
        // temperature or scenes.
        return ModelFamilies.GetValueOrDefault(key, PanasonicFamily.Generic);
    }

    // Auto first, then one option per dB step; the code is the dB value plus 8
    public static IReadOnlyList<PanasonicOption> BuildGainOptions(int low, int high, int step)
    {
        var options = new List<PanasonicOption> { new(GainAuto, "Auto") };
        // High is included only when a step lands on it, and step must be positive or the loop
        // never ends. UE150: -3 to 42 dB gives codes 5 through 50.
        for (int db = low; db <= high; db += step)
            options.Add(new PanasonicOption(db + 8, $"{db} dB"));
        return options;
    }

    // The colour temperature index runs in 100 K steps from 2400 K.
    public static int ColorTemperatureKelvinForIndex(int index) => 2400 + (index * 100);

    // -- Commands ------------------------------------------------------------

    // Wire codes are uppercase hex with no prefix.
    private static string Hex(int value, int width)
    {
        // Negatives become 0, and width is a minimum, never a cut: Hex(12, 2) is "0C", and
        // GainAuto gives "80".
        return Math.Max(0, value).ToString("X", CultureInfo.InvariantCulture).PadLeft(width, '0');
    }

    private static int Clamp(int v, int lo, int hi) => Math.Min(Math.Max(v, lo), hi);

    private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);

    public static PanasonicCommand Power(bool on) => PanasonicCommand.Ptz(on ? "O1" : "O0");

    public static PanasonicCommand RedTallyCommand(bool on) => PanasonicCommand.Cam($"TLR:{(on ? 1 : 0)}");

    public static PanasonicCommand GreenTallyCommand(bool on) => PanasonicCommand.Cam($"TLG:{(on ? 1 : 0)}");

    // Presets are zero-padded to two digits.
    public static PanasonicCommand RecallPreset(int index) => PanasonicCommand.Ptz("R" + Clamp(index, 0, 99).ToString("D2", CultureInfo.InvariantCulture));

    public static PanasonicCommand PresetScope(int code) => PanasonicCommand.Cam($"OSE:71:{Clamp(code, 0, 2)}");

    // The wire value is 0 for the fastest speed, otherwise 275 through 999,
    // 25 per step.
    public static int PresetSpeedWire(int speed) => speed < PresetSpeedMax
        ? Math.Min(250 + (25 * Clamp(speed, 1, PresetSpeedMax - 1)), 999)
        : 0;

    // Inverse of PresetSpeedWire: the fastest answers 0 and the other speeds
    // carry 250 plus 25 per step
    public static int? PresetSpeedFromWire(int wire)
        => wire switch
        {
            0 => PresetSpeedMax,
            >= 275 and <= 999 => Clamp((wire - 250 + 12) / 25, 1, PresetSpeedMax - 1),
            _ => null,
        };

    /// <summary>
    /// Speed 1 sends UPVS275. Speed 30 would reach 1000 and is capped to UPVS999, and 31 or above
    /// sends UPVS000. Speeds below 1 go out as 1.
    /// </summary>
    public static PanasonicCommand PresetSpeed(int speed) => PanasonicCommand.Ptz("UPVS" + PresetSpeedWire(speed).ToString("D3", CultureInfo.InvariantCulture));

    public static PanasonicCommand IrisAuto(bool auto) => PanasonicCommand.Cam($"ORS:{(auto ? 1 : 0)}");

    // Lens positions go on the wire as the axis offset plus the position, in
    // three hex digits.
    public static PanasonicCommand IrisPosition(int position) => PanasonicCommand.Ptz("AXI" + Hex(AxisOffset + Clamp(position, 0, AxisSpan), 3));

    /// <summary>
    /// Two hex digits: 12 dB is code 20 and goes out as OGU:14.
    /// </summary>
    public static PanasonicCommand Gain(int code) => PanasonicCommand.Cam("OGU:" + Hex(code, 2));
    /// <summary>
    /// One hex digit holds every code in the HE40 and HE130 tables, the highest being 15 (F).
    /// </summary>
    public static PanasonicCommand ShutterStep(int code) => PanasonicCommand.Cam("OSH:" + Hex(code, 1));

    // OSJ:03 sets the shutter mode; 0 is Off, 1 Step, 2 Synchro and 3 ELC
    public static PanasonicCommand ShutterMode(int code) => PanasonicCommand.Cam($"OSJ:03:{Clamp(code, 0, 3)}");

    /// <summary>
    /// Sent in decimal and not clamped. Every WhiteBalanceModes code is a single digit, where
    /// decimal and hex agree.
    /// </summary>
    public static PanasonicCommand WhiteBalance(int code) => PanasonicCommand.Cam($"OAW:{code}");

    // OSI:20 is the colour temperature in Kelvin, 2000 through 15000 K.
    public static PanasonicCommand ColorTemperatureKelvin(int kelvin)
        => PanasonicCommand.Cam("OSI:20:" + Hex(Clamp(kelvin, ColorTemperatureKelvinMin, ColorTemperatureKelvinMax), 5));

    // OSD:B1 is the colour temperature as an index, 0 through 75
    public static PanasonicCommand ColorTemperatureIndex(int index) => PanasonicCommand.Cam("OSD:B1:" + Hex(Clamp(index, 0, ColorTemperatureIndexCount - 1), 3));

    public static PanasonicCommand FocusAuto(bool auto) => PanasonicCommand.Cam($"OAF:{(auto ? 1 : 0)}");

    public static PanasonicCommand FocusPosition(int position) => PanasonicCommand.Ptz("AXF" + Hex(AxisOffset + Clamp(position, 0, AxisSpan), 3));
    /// <summary>
    /// Recall a scene, 1 through <see cref="SceneCount"/>.
    /// </summary>
    public static PanasonicCommand Scene(int number) => PanasonicCommand.Cam($"XSF:{Clamp(number, 1, SceneCount)}");

    /// <summary>Every query worth asking of this family, in one round.</summary>
    public static IReadOnlyList<PanasonicCommand> StateQueries(PanasonicFamily family)
    {
        // Every family gets these eight. The order here is the order ReadAsync sends them.
        List<PanasonicCommand> queries =
        [
            QueryPower, QueryRedTally, QueryFocusMode, QueryIrisMode,
            QueryWhiteBalance, QueryLastPreset, QueryPresetScope, QueryPresetSpeed,
        ];
        if (family.HasGreenTally())
            queries.Add(QueryGreenTally);
        if (family.HasGain())
            queries.Add(QueryGain);
        // Only the HE40 and HE130 read the shutter as an OSH step. The UE families read it through
        // OSJ:03, and both land in Shutter.
        if (family.ShutterSteps() != null)
            queries.Add(QueryShutterStep);
        if (family.HasShutterMode())
            queries.AddRange([QueryShutterMode, QueryShutterStepValue]);
        // ColorTemperature ends up in Kelvin either way: Apply converts an OSD:B1 index and keeps
        // an OSI:20 value as it is.
        if (family.HasColorTemperature())
            // The HE40 reads the colour temperature as an index, the others in Kelvin
            queries.Add(family == PanasonicFamily.He40 ? QueryColorTemperatureIndex : QueryColorTemperatureKelvin);
        if (family.HasScenes())
            queries.Add(QueryScene);

        return queries;
    }

    /// <summary>
    /// The queries that read the head and lens positions for this family.
    /// </summary>
    public static IReadOnlyList<PanasonicCommand> PositionQueries(PanasonicFamily family)
        => family.ReadsPositionsWithPtv()
            ? [QueryPositionsPtv]
            : [QueryPanTilt, QueryLens];

    /// <summary>
    /// The refusal a reply carries, if it is a refusal at all: ER1 through
    /// ER3, in either case.
    /// </summary>
    public static PanasonicRefusal? RefusalIn(string reply)
    {
        var head = reply.Trim();
        if (head.Length < 3)
            return null;
        // Only the first three characters count, upper-cased, so er2 is a refusal too.
        var error = head[..3].ToUpperInvariant();
        if (!error.StartsWith("ER", StringComparison.Ordinal) || !char.IsAsciiDigit(error[2]))
            return null;
        int reason = error[2] - '0';
        // ER0, ER4 and above read as ordinary replies, not refusals.
        return reason is >= 1 and <= 3 ? (PanasonicRefusal)reason : null;
    }

    /// <summary>
    /// Hex may carry a 0x prefix; an empty or unparseable text reads as null.
    /// </summary>
    private static int? ParseHex(string text)
    {
        var s = text.Trim();
        // AllowHexSpecifier accepts neither a 0x prefix nor surrounding spaces, so both are
        // removed before parsing.
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            s = s[2..];
        return s.Length > 0 && long.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long value)
            ? (int)value
            : null;
    }

    /// <summary>
    /// A slice of the reply, or null when the reply is too short to hold it.
    /// </summary>
    private static string? Slice(string text, int start, int length)
        => text.Length >= start + length
            ? text.Substring(start, length)
            : null;

    /// <summary>Optional field: an absent or unparseable one leaves that reading unknown.</summary>
    private static int? Hx(string? s) => s != null ? ParseHex(s) : null;

    /// <summary>
    /// Folds one reply into the state. The first token names the reply; a
    /// refusal or an unknown reply leaves the state unchanged.
    /// </summary>
    public static PanasonicState Apply(string reply, PanasonicState state)
    {
        var head = reply.Trim();
        // Refusals are checked before any verb, so an ERn reply never sets a field.
        if (head.Length == 0 || RefusalIn(head) != null)
            return state;

        // Verbs compare ordinally, so case matters: pTV and PTV are different tokens.
        var tokens = head.Split(':');
        var verb = tokens[0];

        if (verb.StartsWith("pTV", StringComparison.Ordinal))
        {
            // pTV packs fixed-width hex fields: pan and tilt in four digits at 3 and 7, and zoom,
            // focus and iris in three at 11, 14 and 17. All five must parse or nothing changes.
            // Pan and tilt centre on 8000 hex, so a pan field of 9000 reads as 4096.
            if (Hx(Slice(verb, 3, 4)) is int pp &&
                Hx(Slice(verb, 7, 4)) is int pt &&
                Hx(Slice(verb, 11, 3)) is int pz &&
                Hx(Slice(verb, 14, 3)) is int pf &&
                Hx(Slice(verb, 17, 3)) is int pi)
            {
                return state with
                {
                    Pan = pp - 32768,
                    Tilt = pt - 32768,
                    Zoom = pz - AxisOffset,
                    Focus = pf - AxisOffset,
                    Iris = pi - AxisOffset,
                };
            }
        }
        else if (verb.StartsWith("aPC", StringComparison.Ordinal))
        {
            if (Hx(Slice(verb, 3, 4)) is int pan &&
                Hx(Slice(verb, 7, 4)) is int tilt)
                return state with
                {
                    Pan = pan - 32768,
                    Tilt = tilt - 32768,
                };
        }
        else if (verb.StartsWith("lPI", StringComparison.Ordinal))
        {
            // These are the lens fields of pTV alone, so 555 hex reads as position 0.
            if (Hx(Slice(verb, 3, 3)) is int zoom &&
                Hx(Slice(verb, 6, 3)) is int focus &&
                Hx(Slice(verb, 9, 3)) is int iris)
                return state with
                {
                    Zoom = zoom - AxisOffset,
                    Focus = focus - AxisOffset,
                    Iris = iris - AxisOffset,
                };
        }
        else if (verb.StartsWith("uPVS", StringComparison.Ordinal))
        {
            // Unlike the other fields, the speed is decimal. A number outside 0 and 275 through
            // 999 clears PresetSpeed to unknown rather than keeping the old value.
            return int.TryParse(verb.AsSpan(4), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int wire)
                ? state with { PresetSpeed = PresetSpeedFromWire(wire) }
                : state;
        }
        else if (verb.Length == 3 && verb[0] == 's' &&
            int.TryParse(verb.AsSpan(1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int bank))
            return state with
            {
                LastPreset = bank,
            };

        // p0 and p4 read as off, and p1, p3 and p5 as on. Any other p code leaves IsOn as it was.
        switch (verb)
        {
            case "p0":
            case "p4":
                return state with { IsOn = false };
            case "p1":
            case "p3":
            case "p5":
                return state with { IsOn = true };
            case "dA0":
                return state with { RedTally = false };
            case "dA1":
                return state with { RedTally = true };
        }

        // Everything below keys off the command token.

        var answer = tokens.Length > 1 ? tokens[1] : "";

        switch (verb)
        {
            case "OID":
                return state with { Model = answer };
            case "OLR" or "TLR":
                // Compared with 1, so an unparseable answer reads as off rather than unknown.
                // Gain, Shutter and Scene become null instead.
                return state with { RedTally = ParseHex(answer) == 1 };
            case "OLG" or "TLG":
                return state with { GreenTally = ParseHex(answer) == 1 };
            case "OAF":
                return state with { FocusAuto = ParseHex(answer) == 1 };
            case "ORS":
                return state with { IrisAuto = ParseHex(answer) == 1 };
            case "OAW":
            {
                // The reply numbers AWC A as 2 and AWC B as 3, one above the codes OAW takes, so
                // both are mapped back. An unparseable answer keeps the old mode.
                return ParseHex(answer) is not { } b
                    ? state
                    : state with
                    {
                        WhiteBalance = b switch
                        {
                            3 => WhiteBalanceAwcB,
                            2 => WhiteBalanceAwcA,
                            _ => b,
                        },
                    };
            }

            case "OGS":
            case "OGU":
                return state with { Gain = ParseHex(answer) };
            case "OSH":
                return state with { Shutter = ParseHex(answer) };
            case "OSF":
                return state with { Scene = ParseHex(answer) };
            case "OSD":
                // Only the B1 index is read. It is hex, so OSD:B1:01A is index 26, stored as 5000
                // K.
                return answer == "B1" && tokens.Length > 2 && ParseHex(tokens[2]) is { } idx
                    ? state with { ColorTemperature = ColorTemperatureKelvinForIndex(idx) }
                    : state;
            case "OSE":
                // Only OSE:71 carries the preset scope.
                return answer == "71" && tokens.Length > 2 ? state with { PresetScope = ParseHex(tokens[2]) } : state;
            // Shutter holds the OSJ:03 mode here and the OSH step code on the HE40 and HE130.
            // StateQueries asks each family for only one of the two.
            case "OSJ" when tokens.Length > 2:
                // OSJ:03 is the shutter mode, OSJ:06 the current shutter step.
                if (answer == "03")
                    state = state with { Shutter = ParseHex(tokens[2]) };
                if (answer == "06" && ParseHex(tokens[2]) is { } stepped)
                    state = state with { ShutterStep = stepped };
                return state;
            case "OSI" when answer == "20" && tokens.Length > 2 && ParseHex(tokens[2]) is { } kelvins:
                return state with { ColorTemperature = kelvins };
            default:
                return state;
        }
    }

    // ---- Sending ------------------------------------------------------------

    private readonly KeyedLatestQueue _sender = new();

    public PanasonicCamera(ICameraHttpClient client)
    {
        _client = client;
    }

    /// <summary>Sends one command and returns the trimmed reply; a refusal throws.</summary>
    public async Task<string> SendAsync(PanasonicCommand command, CancellationToken ct = default)
    {
        var response = await _client.GetAsync(command.Path, ct).ConfigureAwait(false);
        var text = response.Text.Trim();
        if (RefusalIn(text) is { } refusal)
            throw new PanasonicRefusedException(refusal);
        return text;
    }

    /// <summary>Sends each query in turn and folds its reply into the state; a refused query is skipped.</summary>
    public async Task<PanasonicState> ReadAsync(IEnumerable<PanasonicCommand> commands, PanasonicState state, CancellationToken ct = default)
    {
        // Queries go one at a time in list order. Only refusals are swallowed, and a network error
        // or cancellation ends the read without returning the state gathered so far.
        foreach (var command in commands)
        {
            try
            {
                var text = await SendAsync(command, ct).ConfigureAwait(false);
                state = Apply(text, state);
            }
            catch (PanasonicRefusedException)
            {
            }
        }

        return state;
    }

    public bool SenderBusy => _sender.IsBusy;

    public Task WhenSenderIdle => _sender.WhenIdle;

    public void CancelSender() => _sender.Cancel();

    public void Queue(PanasonicCommand command, string? key = null)
        => _sender.Enqueue(key, ct => SendAsync(command, ct));

    public void QueuePresetSpeed(PanasonicFamily family, int speed)
    {
        // The unit command goes in first and has no key. Only the speed itself carries
        // KeyPresetSpeed.
        if (family.HasPresetSpeedUnit())
            Queue(PresetSpeedUnitSpeed);
        Queue(PresetSpeed(speed), KeyPresetSpeed);
    }

    // ---- Options --------------------------------------------------------------

    /// <summary>
    /// Shutter speeds for the HE40 family (OSH codes), first step off.
    /// </summary>
    public static readonly IReadOnlyList<PanasonicOption> ShutterHe40 =
    [
        new(0, "Off"), new(3, "1/100"), new(5, "1/250"), new(6, "1/500"), new(7, "1/1000"), new(8, "1/2000"), new(9, "1/4000"), new(10, "1/10000"), new(11, "Synchro Scan"),
    ];

    /// <summary>Shutter speeds for the HE130 family, first step off.</summary>
    public static readonly IReadOnlyList<PanasonicOption> ShutterHe130 =
    [
        new(0, "Off"), new(2, "1/60"), new(3, "1/100"), new(4, "1/120"), new(5, "1/250"), new(6, "1/500"), new(7, "1/1000"), new(8, "1/2000"),
        new(9, "1/4000"), new(10, "1/10000"), new(11, "Synchro Scan"), new(12, "ELC"), new(13, "1/24"), new(14, "1/25"), new(15, "1/30"),
    ];

    public static readonly IReadOnlyList<PanasonicOption> ShutterModes =
    [
        new(0, "Off"), new(1, "Step"), new(2, "Synchro"), new(3, "ELC"),
    ];

    // Six modes, sent to OAW as they are.
    public static readonly IReadOnlyList<PanasonicOption> WhiteBalanceModes =
    [
        new(0, "ATW"), new(1, "AWC A"), new(2, "AWC B"), new(4, "3200K"), new(5, "5600K"), new(9, "VAR"),
    ];

    /// <summary>
    /// OSE:71 modes.
    /// </summary>
    public static readonly IReadOnlyList<PanasonicOption> PresetScopes =
        [new(0, "Mode A"), new(1, "Mode B"), new(2, "Mode C")];

    // ---- Command set --------------------------------------------------------

    public static readonly PanasonicCommand QueryPower = PanasonicCommand.Ptz("O");
    public static readonly PanasonicCommand QueryRedTally = PanasonicCommand.Cam("QLR");
    public static readonly PanasonicCommand QueryGreenTally = PanasonicCommand.Cam("QLG");
    public static readonly PanasonicCommand QueryLastPreset = PanasonicCommand.Ptz("S");
    public static readonly PanasonicCommand QueryPresetScope = PanasonicCommand.Cam("QSE:71");
    public static readonly PanasonicCommand PresetSpeedUnitSpeed = PanasonicCommand.Cam("OSJ:29:0");
    public static readonly PanasonicCommand QueryPresetSpeed = PanasonicCommand.Ptz("UPVS");
    public static readonly PanasonicCommand QueryIrisMode = PanasonicCommand.Cam("QRS");
    public static readonly PanasonicCommand QueryGain = PanasonicCommand.Cam("QGU");
    public static readonly PanasonicCommand QueryShutterStep = PanasonicCommand.Cam("QSH");
    public static readonly PanasonicCommand QueryShutterMode = PanasonicCommand.Cam("QSJ:03");
    public static readonly PanasonicCommand ShutterStepUp = PanasonicCommand.Cam("OSJ:04:01");
    public static readonly PanasonicCommand ShutterStepDown = PanasonicCommand.Cam("OSJ:05:01");

    /// <summary>The current shutter step, answered as OSJ:06.</summary>
    public static readonly PanasonicCommand QueryShutterStepValue = PanasonicCommand.Cam("QSJ:06");
    public static readonly PanasonicCommand QueryWhiteBalance = PanasonicCommand.Cam("QAW");
    public static readonly PanasonicCommand ExecuteAwb = PanasonicCommand.Cam("OWS");
    public static readonly PanasonicCommand QueryColorTemperatureKelvin = PanasonicCommand.Cam("QSI:20");
    public static readonly PanasonicCommand QueryColorTemperatureIndex = PanasonicCommand.Cam("QSD:B1");

    public static readonly PanasonicCommand QueryFocusMode = PanasonicCommand.Cam("QAF");
    public static readonly PanasonicCommand PushAutoFocus = PanasonicCommand.Cam("OSE:69:1");
    public static readonly PanasonicCommand QueryScene = PanasonicCommand.Cam("QSF");
    public static readonly PanasonicCommand QueryModel = PanasonicCommand.Cam("QID");
    /// <summary>
    /// PTV reads head and lens in one reply on the UE50, UE100, UE150 and UE160. The others need
    /// APC and LPI.
    /// </summary>
    public static readonly PanasonicCommand QueryPositionsPtv = PanasonicCommand.Ptz("PTV");
    public static readonly PanasonicCommand QueryPanTilt = PanasonicCommand.Ptz("APC");
    public static readonly PanasonicCommand QueryLens = PanasonicCommand.Ptz("LPI");
}
