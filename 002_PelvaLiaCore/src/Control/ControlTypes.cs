using System.Text.Json;
using System.Text.Json.Nodes;

using PelvaLia.Core.Models;

namespace PelvaLia.Core.Control;

/// <summary>Outcome of a control method: a JSON payload or an error (code → envelope error).</summary>
public readonly record struct ControlResult(JsonObject Value, string? Code, string? Message)
{
    public bool IsOk => Code is null;

    public static ControlResult Ok(JsonObject? value = null) => new(value ?? [], null, null);

    public static ControlResult Ok(params (string Key, object? Value)[] fields)
    {
        JsonObject o = [];
        // Duplicate keys overwrite each other, so the last pair wins.
        foreach ((string k, object? v) in fields)
            o[k] = ToNode(v);
        return new(o, null, null);
    }

    /// <summary>
    /// A failed result carries a null Value, so read Value only when IsOk.
    /// </summary>
    public static ControlResult Fail(string code, string message) => new(null!, code, message);

    /// <summary>
    /// JsonNode inputs are deep-cloned because a node can belong to only one parent; Guids become
    /// uppercase strings, and null becomes JSON null.
    /// </summary>
    public static JsonNode? ToNode(object? v) => v switch
    {
        null => null,
        JsonNode n => n.DeepClone(),
        Guid g => JsonValue.Create(g.ToString().ToUpperInvariant()),
        _ => JsonSerializer.SerializeToNode(v, v.GetType()),
    };

    /// <summary>
    /// Value is null for default(ControlResult), which counts as ok and is sent as an empty result.
    /// </summary>
    internal JsonObject ToEnvelope() =>
        IsOk ? new JsonObject { ["ok"] = true, ["result"] = Value ?? [] }
             : ControlEnvelope.Failure(Code!, Message ?? "");
}

/// <summary>The <c>{ok, result|error}</c> envelope build.</summary>
public static class ControlEnvelope
{
    public static JsonObject Success(JsonObject result) =>
        new() { ["ok"] = true, ["result"] = result };

    public static JsonObject Failure(string code, string message) =>
        new() { ["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}

/// <summary>A desk seat's control grant: On-air methods only
/// when <see cref="AllowsOnAir"/>; optionally a per-method allow-set.</summary>
public sealed record ControlGrant(
    string Token,
    string Client,
    string Reason,
    DateTimeOffset GrantedAt,
    DateTimeOffset ExpiresAt,
    bool AllowsOnAir,
    IReadOnlySet<string>? AllowedMethods = null)
{
    /// <summary>
    /// Clamped so it never goes negative; at exactly ExpiresAt the grant is expired with zero
    /// remaining.
    /// </summary>
    public TimeSpan Remaining(DateTimeOffset now) => ExpiresAt > now ? ExpiresAt - now : TimeSpan.Zero;
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;
}

/// <summary>One grant/deny/revoke line in the control journal.</summary>
public sealed record ControlAuditEntry(DateTimeOffset At, string Text);

/// <summary>A request parked for explicit operator approval.</summary>
public sealed record PendingControlRequest(
    string Client,
    string Reason,
    TimeSpan RequestedDuration,
    DateTimeOffset ArrivedAt);

/// <summary>A camera input as a desk seat sees it.</summary>
public sealed record ControlCamera(Guid Id, string Label, string Name, string Kind = "", int Fps = 0,
    bool OnAir = false, bool OnDeck = false, bool PtzCapable = false);
