using System.Text.Json;
using System.Text.Json.Serialization;
using PelvaLia.Core.Json;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Audio;

/// <summary>
/// Per-physical-channel routing for an input device. Keys are 1-based device channel numbers, the
/// same numbering the engine uses when opening the stream.
/// Serialization must stay byte-compatible with SwiftSpeak's InputChannelRouting (keys are
/// rendered as strings, exactly as Swift's [Int: InputChannelMode] does) so mixed installs can
/// share one settings.json.
/// </summary>
public sealed class InputChannelRouting
{
    [JsonPropertyName("modes")] public Dictionary<int, InputChannelMode> Modes { get; set; } = new();

    public InputChannelRouting() { }
    public InputChannelRouting(Dictionary<int, InputChannelMode> modes) { Modes = modes; }

    /// <summary>Channel 1 left, channel 2 right — the zero-config default; the user adds named inputs to route more.</summary>
    public static InputChannelRouting DefaultStereo =>
        new(new Dictionary<int, InputChannelMode> { [1] = InputChannelMode.Left, [2] = InputChannelMode.Right });

    /// <summary>
    /// Up to two channels start from the stereo default. More than two channels start as all-mono,
    /// so every input is heard on both ears; explicit pair routing can still be selected afterwards.
    /// </summary>
    public static InputChannelRouting DefaultFor(int channelCount)
    {
        // One- and two-channel devices get the same fixed 1-left/2-right map. For one channel, key
        // 2 lies outside the ranges callers walk.
        if (channelCount <= 2) return DefaultStereo;
        var modes = new Dictionary<int, InputChannelMode>();
        for (var c = 1; c <= channelCount; c++) modes[c] = InputChannelMode.Mono;
        return new(modes);
    }

    /// <summary>
    /// Missing keys 1 and 2 fall back to Left and Right even when other keys exist, so {3: Mono}
    /// still routes 1 left and 2 right. Turning them off needs an explicit Off entry.
    /// </summary>
    public InputChannelMode Mode(int channel) =>
        Modes.TryGetValue(channel, out var m) ? m
        : channel == 2 ? InputChannelMode.Right
        : channel == 1 ? InputChannelMode.Left
        : InputChannelMode.Off;

    /// <summary>Channels feeding the left monitor ear — explicit left and mono both.</summary>
    public int[] LeftChannels(int maxChannel) =>
        Enumerable.Range(1, Math.Max(maxChannel, 1)).Where(c => Mode(c) is InputChannelMode.Left or InputChannelMode.Mono).ToArray();

    /// <summary>Right ear, with mono fallback so a mono-only mic still reaches both ears.</summary>
    public int[] RightChannels(int maxChannel) =>
        Enumerable.Range(1, Math.Max(maxChannel, 1)).Where(c => Mode(c) is InputChannelMode.Mono or InputChannelMode.Right).ToArray();

    /// <summary>Legacy iOS pair (1-based ints) lifted into a routing, used when migrating old settings.</summary>
    public static InputChannelRouting FromPair(int left, int right) =>
        new(new Dictionary<int, InputChannelMode> { [left] = InputChannelMode.Left, [right] = InputChannelMode.Right });

    /// <summary>Round-trip decode. Null on malformed input so callers can fall back rather than crash.</summary>
    public static InputChannelRouting? FromJson(JsonElement e)
    {
        try { return JsonSerializer.Deserialize<InputChannelRouting>(e, Options); }
        catch (JsonException) { return null; }
    }

    public JsonElement ToJson() => JsonSerializer.SerializeToElement(this, Options);

    /// <summary>Lift the old DeviceName→{left,right} pair map into per-device routings. True when anything changed.</summary>
    public static bool MigrateLegacyPairs(PelvaLia.Core.Settings.AppSettings settings)
    {
        // Returns true whenever a legacy map existed, even if no entry converted, because clearing
        // it is itself a change to save.
        if (settings.InputChannelPairs.Count == 0) return false;
        // An existing routing for the device wins. Entries that are not objects with integer left
        // and right are dropped rather than kept.
        foreach (var (name, pair) in settings.InputChannelPairs)
            if (!settings.InputChannelRoutings.ContainsKey(name) && pair.ValueKind == JsonValueKind.Object &&
                pair.TryGetProperty("left", out var l) && pair.TryGetProperty("right", out var r) &&
                l.TryGetInt32(out var left) && r.TryGetInt32(out var right))
                settings.InputChannelRoutings[name] = FromPair(left, right).ToJson();
        // Cleared unconditionally, so the migration runs only once.
        settings.InputChannelPairs.Clear();
        return true;
    }

    static readonly JsonSerializerOptions Options = SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, false);
}

/// <summary>
/// A named input: one device and a set of channels that one voice can be heard on (e.g. a podcast
/// desk that is XLR 1 + XLR 7 but not XLR 2 on a UMC1820). A device always has its always-present
/// Main Input. Routing is split by <see cref="VoiceName"/>: channels are per device (one physical
/// wire can only serve one of them), the voice posture is per hearer.
/// Serialization matches SwiftSpeak's NamedInput so mixed installs can share one settings.json.
/// </summary>
public sealed class NamedInput
{
    /// <summary>
    /// Replaced on decode when the JSON has an id. A document without one gets a new id each time
    /// it is loaded.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public Dictionary<int, InputChannelMode> Channels { get; set; } = new(); // 1-based device channels in play
    public bool IsMuted { get; set; }
    public float Gain { get; set; } = 1f;
    public JsonElement? Profile { get; set; }

    /// <summary>
    /// Which shared voice this input borrows its posture from. The voice stays one reusable
    /// entity; the input keeps its own way of being heard (see <see cref="ResolvedProfile"/>).
    /// Null = the voice comes from <see cref="Profile"/>, exactly as before. A deleted voice
    /// resolves to the stored posture instead of going silent, so a lost sharing link can never
    /// mute someone's monitoring.
    /// </summary>
    public string? VoiceName { get; set; }

    public int SortIndex { get; set; } // explicit, not list position — resolution order must survive serialization

    /// <summary>
    /// Keeps properties this model does not declare, so a save does not strip fields written by the
    /// companion app.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    [JsonIgnore]
    public DeviceAudioProfile ProfileValue
    {
        // Decodes Profile on every read.
        get => DeviceAudioProfile.FromJson(Profile);
        set => Profile = value.ToJson();
    }

    /// <summary>
    /// Ascending, with Off entries excluded. ChannelSummary relies on this order.
    /// </summary>
    [JsonIgnore]
    public int[] ActiveChannels =>
        Channels.Where(p => p.Value != InputChannelMode.Off).Select(p => p.Key).Order().ToArray();

    [JsonIgnore]
    public string ChannelSummary
    {
        get
        {
            var channels = ActiveChannels;
            if (channels.Length == 0) return "no channels";
            if (channels.Length == 1) return $"ch {channels[0]}";
            var contiguous = true;
            // {1,2,3} renders as "ch 1-3", and {1,7} as "ch 1, 7".
            for (var i = 1; i < channels.Length; i++) if (channels[i] != channels[i - 1] + 1) { contiguous = false; break; }
            return contiguous ? $"ch {channels[0]}-{channels[^1]}" : "ch " + string.Join(", ", channels);
        }
    }

    /// <summary>
    /// The monitoring posture this input should actually run on: the stored per-device profile,
    /// with the side parameters of a borrowed VoiceName applied on top. Because the overlay is
    /// computed at resolution time, editing the voice re-tunes every borrowing input on the next
    /// reconcile with no migration and nothing to keep in sync.
    /// An unknown voice (deleted remotely, hand-edited file) falls back to the stored posture.
    /// </summary>
    public DeviceAudioProfile ResolvedProfile(IReadOnlyDictionary<string, VoiceAdjustment> voices) =>
        VoiceName is { } name && voices.TryGetValue(name.ToUpperInvariant(), out var adjustment)
            ? ProfileValue.Applying(adjustment)
            : ProfileValue;

    /// <summary>The always-present input a device gets with its existing routing; channels carried over verbatim.</summary>
    public static NamedInput MainInput(string deviceName, InputChannelRouting routing, int channelCount)
    {
        var channels = new Dictionary<int, InputChannelMode>();
        for (var c = 1; c <= channelCount; c++)
        {
            // Mode's channel 1/2 fallback applies here, so an empty routing still yields ch 1 Left
            // and ch 2 Right. Channels above channelCount are not carried over.
            var mode = routing.Mode(c);
            if (mode != InputChannelMode.Off) channels[c] = mode;
        }
        return new NamedInput { Name = "Main Input", DeviceName = deviceName, Channels = channels, SortIndex = 0 };
    }

    /// <summary>
    /// Starts Mono so the one channel reaches both ears. This does not take the channel from other
    /// inputs; only Assign does that.
    /// </summary>
    public static NamedInput New(string name, string deviceName, int channel, int sortIndex) =>
        new() { Name = name, DeviceName = deviceName, Channels = new Dictionary<int, InputChannelMode> { [channel] = InputChannelMode.Mono }, SortIndex = sortIndex };
}

/// <summary>
/// A device's inputs as one ordered list. Invariant maintained by construction rather than by
/// validation: each device channel belongs to at most one input. The Main Input entry may end up
/// with no channels while others own everything — that is allowed and renders as Off.
/// </summary>
public sealed class NamedInputSet
{
    public List<NamedInput> Inputs { get; set; } = new();

    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// SortIndex orders this view, while Owners and CombinedRouting still go by list order.
    /// </summary>
    [JsonIgnore] public IEnumerable<NamedInput> Sorted => Inputs.OrderBy(i => i.SortIndex);

    /// <summary>Channel → owning input id; the last input in list order wins.</summary>
    public Dictionary<int, Guid> Owners(int channelCount)
    {
        var map = new Dictionary<int, Guid>();
        foreach (var input in Inputs)
            foreach (var channel in input.ActiveChannels)
                if (channel <= channelCount) map[channel] = input.Id;
        return map;
    }

    /// <summary>The one place new assignments are written, so the at-most-one-owner invariant holds.</summary>
    public void Assign(int channel, InputChannelMode mode, Guid inputId)
    {
        foreach (var input in Inputs)
        {
            if (input.Id == inputId)
            {
                // Off removes the channel from the target too, leaving it unowned. An id not in
                // the list clears the channel from every input.
                if (mode == InputChannelMode.Off) input.Channels.Remove(channel);
                else input.Channels[channel] = mode;
            }
            else input.Channels.Remove(channel);
        }
    }

    /// <summary>The engine only ever sees this flattened union of non-muted inputs.</summary>
    public InputChannelRouting CombinedRouting(int channelCount)
    {
        var modes = new InputChannelRouting();
        // Channels 1 and 2 start explicitly Off so Mode's Left/Right fallback does not apply to them.
        for (var c = 1; c <= Math.Min(channelCount, 2); c++) modes.Modes[c] = InputChannelMode.Off;
        // Muted inputs contribute nothing. Where two inputs share a channel, the later one in list
        // order wins.
        foreach (var input in Inputs.Where(i => !i.IsMuted))
            foreach (var (channel, mode) in input.Channels)
                if (channel <= channelCount) modes.Modes[channel] = mode;
        return modes;
    }

    /// <summary>Round-trip decode. Null on malformed input so callers can fall back rather than crash.</summary>
    public static NamedInputSet? FromJson(JsonElement e)
    {
        try { return JsonSerializer.Deserialize<NamedInputSet>(e, Options); }
        catch (JsonException) { return null; }
    }

    public JsonElement ToJson() => JsonSerializer.SerializeToElement(this, Options);

    static readonly JsonSerializerOptions Options = SwiftJson.Create(SwiftDateStyle.ReferenceSeconds, false);
}
