using System.Text.Json.Nodes;

namespace PelvaLia.Core.Suite;

/// <summary>
/// What Suite Cue sends to a Suite Cue Listener, or a listener sends back. Wire format in
/// <see cref="ToJson"/>.
///
/// <para><b>The cue carries a segment of the setlist, not a single slide.</b> <see cref="Commands"/>
/// holds that segment, pre-rolled commands among it. <see cref="CommandSourceIndices"/> lets an advance
/// report which of the setlist's commands it moved to.</para>
/// </summary>
public sealed record CueMessage
{
    /// <summary>The protocol version this build produces.</summary>
    public const int CurrentProtocolVersion = 1;

    /// <summary>The <c>type</c> a listener dispatches on.</summary>
    public const string MessageType = "cue";

    /// <summary>The version this cue was produced under.</summary>
    public int ProtocolVersion { get; init; } = CurrentProtocolVersion;

    /// <summary>The UUID a listener echoes in its ack.</summary>
    public Guid MessageId { get; init; } = Guid.NewGuid();

    /// <summary>When the cue was produced, in Unix seconds.</summary>
    public double Timestamp { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>The producing application, for logging and diagnostics.</summary>
    public string SourceApp { get; init; } = "SnapPresenter";

    /// <summary>Which deck, lyric set, or page this cue is about.</summary>
    public string? PresentationId { get; init; }

    /// <summary>Which slide this cue is about — the producer's own identifier.</summary>
    public string? SlideId { get; init; }

    /// <summary>The producer's lyric-block identifier.</summary>
    public string? LyricBlockId { get; init; }

    /// <summary>A lyric block's content as a single flat string.</summary>
    public string? Text { get; init; }

    /// <summary>The presentation style.</summary>
    public string? Style { get; init; }

    /// <summary>The ordered segment of commands this cue carries.</summary>
    public IReadOnlyList<CueCommand> Commands { get; init; } = Array.Empty<CueCommand>();

    /// <summary>Per-character emphasis / colour intent. Null → use <see cref="Text"/>.</summary>
    public CueFormattedText? Formatting { get; init; }

    /// <summary>Whether this cue asks the listener to acknowledge.</summary>
    public bool AckRequested { get; init; } = true;

    /// <summary>True when this cue is a lookahead catch-up rather than a genuinely new firing.</summary>
    public bool IsLookahead { get; init; }

    /// <summary>The setlist position each of <see cref="Commands"/> came from, parallel to it.</summary>
    public IReadOnlyList<int> CommandSourceIndices { get; init; } = Array.Empty<int>();

    /// <summary>A fresh cue with a fresh id and the current time — the normal way to build one to send.</summary>
    public static CueMessage Create(
        IReadOnlyList<CueCommand> commands,
        Guid? id = null,
        string? slideId = null,
        bool ackRequested = true,
        bool lookahead = false) => new()
        {
            Commands = commands,
            MessageId = id ?? Guid.NewGuid(),
            SlideId = slideId,
            AckRequested = ackRequested,
            IsLookahead = lookahead,
            CommandSourceIndices = Enumerable.Range(0, commands.Count).ToList(),
        };

    /// <summary>
    /// Where <see cref="Commands"/>[<paramref name="position"/>] came from in the setlist. A position
    /// outside <see cref="CommandSourceIndices"/> is returned as it is.
    /// </summary>
    public int SourceIndex(int position) =>
        position >= 0 && position < CommandSourceIndices.Count ? CommandSourceIndices[position] : position;

    /// <summary>The pre-rolled commands, in order, each at its setlist position.</summary>
    public IEnumerable<(int Index, CueCommand Command)> PreRolledCommands =>
        Commands.Select((c, i) => (SourceIndex(i), c)).Where(p => p.Item2.PreRoll is not null);

    /// <summary>JSON object form on the wire.</summary>
    public JsonObject ToJson()
    {
        // CommandSourceIndices is not written. A receiver rebuilds it from each entry's position
        // in this array, so indices the sender set itself do not survive the wire.
        var commands = new JsonArray();
        foreach (var command in Commands)
        {
            var entry = new JsonObject
            {
                ["type"] = command.WireName,
                ["verb"] = CueVerbs.Raw(command.Verb),
                ["arguments"] = new JsonArray(command.Arguments.Select(a => JsonValue.Create(a)).ToArray()),
            };
            // The key is left out when there is no pre-roll, and FromJson maps a missing or
            // non-numeric preRoll back to null.
            if (command.PreRoll is { } preRoll) entry["preRoll"] = preRoll;
            commands.Add(entry);
        }

        // The id is sent upper-case. Guid.TryParse accepts either case, so the id read back still
        // compares equal as a Guid.
        var obj = new JsonObject
        {
            ["type"] = MessageType,
            ["protocolVersion"] = ProtocolVersion,
            ["messageId"] = MessageId.ToString().ToUpperInvariant(),
            ["timestamp"] = Timestamp,
            ["sourceApp"] = SourceApp,
            ["ackRequested"] = AckRequested,
            ["isLookahead"] = IsLookahead,
            ["commands"] = commands,
        };

        // Null optional strings are left out rather than written as JSON null. An empty string is
        // still written and reads back as empty.
        if (PresentationId is not null) obj["presentationId"] = PresentationId;
        if (SlideId is not null) obj["slideId"] = SlideId;
        if (LyricBlockId is not null) obj["lyricBlockId"] = LyricBlockId;
        if (Text is not null) obj["text"] = Text;
        if (Style is not null) obj["style"] = Style;
        // A plain formatting object is dropped, so such a cue reads back with Formatting null and
        // the listener falls back to Text.
        if (Formatting is { IsPlain: false } f) obj["formatting"] = f.ToJson();
        return obj;
    }

    /// <summary>Parses an incoming cue. Returns null when the object is not a cue.</summary>
    public static CueMessage? FromJson(JsonObject obj)
    {
        // A missing or non-string type also yields null, so messages of other types are not parsed
        // as cues.
        if (CueFormattedText.Str(obj, "type") != MessageType) return null;

        var commands = new List<CueCommand>();
        var sourceIndices = new List<int>();
        if (obj["commands"] is JsonArray arr)
        {
            // src counts every slot, skipped ones too. For [A, 5, B], where 5 is not an object,
            // Commands is [A, B] and CommandSourceIndices is [0, 2].
            for (var src = 0; src < arr.Count; src++)
            {
                if (arr[src] is not JsonObject entry) continue;
                // Only verb decides the command. The entry's type field is never read, and an
                // entry whose verb does not parse is dropped.
                if (CueVerbs.Parse(CueFormattedText.Str(entry, "verb")) is not { } verb) continue;

                // Non-string arguments such as numbers are dropped, not converted, so later
                // arguments move down a position.
                var args = (entry["arguments"] as JsonArray) is { } a
                    ? a.Select(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true ? s : null).OfType<string>().ToList()
                    : new List<string>();
                var preRoll = (entry["preRoll"] as JsonValue)?.TryGetValue<double>(out var p) == true ? p : (double?)null;
                commands.Add(new CueCommand(verb, args, preRoll));

                // Skipped entries shift positions, so each command keeps the index it had in the incoming array.
                sourceIndices.Add(src);
            }
        }

        // Missing fields fall back to defaults, but AckRequested reads as false when absent,
        // unlike its true default. An unparsable messageId gets a fresh Guid, so an ack cannot
        // echo the sender's id.
        return new CueMessage
        {
            ProtocolVersion = (obj["protocolVersion"] as JsonValue)?.TryGetValue<int>(out var v) == true ? v : CurrentProtocolVersion,
            MessageId = Guid.TryParse(CueFormattedText.Str(obj, "messageId"), out var id) ? id : Guid.NewGuid(),
            Timestamp = (obj["timestamp"] as JsonValue)?.TryGetValue<double>(out var ts) == true ? ts : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0,
            SourceApp = CueFormattedText.Str(obj, "sourceApp") ?? "SnapPresenter",
            PresentationId = CueFormattedText.Str(obj, "presentationId"),
            SlideId = CueFormattedText.Str(obj, "slideId"),
            LyricBlockId = CueFormattedText.Str(obj, "lyricBlockId"),
            Text = CueFormattedText.Str(obj, "text"),
            Style = CueFormattedText.Str(obj, "style"),
            Formatting = CueFormattedText.FromJson(obj["formatting"] as JsonObject),
            AckRequested = (obj["ackRequested"] as JsonValue)?.TryGetValue<bool>(out var ack) == true && ack,
            IsLookahead = (obj["isLookahead"] as JsonValue)?.TryGetValue<bool>(out var la) == true && la,
            Commands = commands,
            CommandSourceIndices = sourceIndices,
        };
    }
}
