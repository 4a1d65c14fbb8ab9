/*
 * Wraps one reply frame, reading its common fields in the constructor with MevoProtocol's lenient
 * readers, so missing or oddly typed fields fall back to defaults. Raw keeps the whole frame for
 * command-specific data. SynthesizedSuccess builds a frame that passes through the same
 * constructor, so a synthesized reply reads exactly like a real success.
 */
using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>A <c>*_result</c> frame of the Mevo protocol.</summary>
public sealed class MevoReply
{
    public string Command { get; set; }
    public bool Result { get; set; }
    public int ErrorCode { get; set; }
    public string ErrorDescription { get; set; }
    public int? ProtocolVersion { get; set; }
    public JsonObject Raw { get; set; }
    public bool Unsupported { get; set; }
    /// <summary>notifications received before this reply</summary>
    public List<string> Notifications { get; set; } = new();
    /// <summary>connection closed during the exchange</summary>
    public bool Closed { get; set; }

    public MevoReply(JsonObject frame)
    {
        Raw = frame;
        Command = BrandJson.AsString(frame["command"]) ?? "";
        // A missing or unreadable error_code counts as 0.
        ErrorCode = MevoProtocol.IntValue(frame["error_code"]) ?? 0;
        ErrorDescription = BrandJson.AsString(frame["error_description"]) ?? "";
        ProtocolVersion = MevoProtocol.IntValue(frame["protocol_version"]);
        // A readable "result" field wins. Otherwise success means error_code is 0 or absent, so a
        // frame with only error_code 5 gives Result false.
        Result = MevoProtocol.BoolValue(frame["result"]) ?? ErrorCode == 0;
    }

    /// <summary>Successful result for a power-off command whose connection closed.</summary>
    public static MevoReply SynthesizedSuccess(string command, List<string> notifications, bool closed) =>
        new(new JsonObject
        {
            ["command"] = command + "_result",
            ["result"] = true,
            ["error_code"] = 0,
            ["error_description"] = "",
        })
        { Notifications = notifications, Closed = closed };
}
