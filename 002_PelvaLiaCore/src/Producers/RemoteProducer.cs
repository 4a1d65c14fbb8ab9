using System.Globalization;
using System.Text.Json.Nodes;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Producers;

/// <summary>
/// One approved remote producer: who they are, the shared secret their messages are sealed
/// with, their role and abilities, and whether they are paused or revoked. Kept in the secret
/// store as JSON (<see cref="ToJson"/>, <see cref="FromJson"/>).
/// </summary>
public sealed class RemoteProducer
{
    private HashSet<ProducerAbility> _abilities = [];

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The shared secret (base64) derived at pairing.</summary>
    public string Secret { get; set; } = "";
    /// <summary>The producer device's public key (base64); empty when none is known.</summary>
    public string PublicKey { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? RevokedAt { get; set; }
    public bool IsRevoked => RevokedAt is not null;
    /// <summary>Disconnected for now; keeps the pairing.</summary>
    public bool IsPaused { get; set; }
    public ProducerRole Role { get; private set; } = ProducerRole.Custom;
    public IReadOnlySet<ProducerAbility> Abilities => _abilities;

    /// <summary>Sets the role and the abilities granted with it.</summary>
    public void Set(ProducerRole role, IEnumerable<ProducerAbility> abilities)
    {
        Role = role;
        _abilities = [.. abilities];
    }

    /// <summary>A Senior producer holding every ability; only a lead may go live or patch settings.</summary>
    public bool IsLead => ProducerAbilities.IsLead(Role, _abilities);

    /// <summary>The command methods this producer may call.</summary>
    public IReadOnlySet<string> AllowedMethods
    {
        get
        {
            var methods = new HashSet<string>(StringComparer.Ordinal);
            foreach (var ability in _abilities) methods.UnionWith(ability.Methods());
            if (IsLead)
            {
                methods.UnionWith(ProducerAbilities.LeadOnlyMethods);
                methods.UnionWith(ProducerAbilities.GoLiveMethods);
            }
            return methods;
        }
    }

    /// <summary>"Sr. Producer: Camera Switching, Graphics", for the producer list.</summary>
    public string AbilitySummary =>
        IsLead
            ? L10n.Get("%@: everything, including going live", Role.Title())
            : _abilities.Count == 0
                ? L10n.Get("%@: no abilities", Role.Title())
                : Role.Title() + ": " + string.Join(", ", ProducerAbilities.All.Where(_abilities.Contains).Select(a => a.Title()));

    public JsonObject ToJson()
    {
        var abilities = new JsonArray();
        foreach (var ability in ProducerAbilities.All.Where(_abilities.Contains)) abilities.Add(ability.Raw());
        var json = new JsonObject
        {
            ["id"] = Id,
            ["name"] = Name,
            ["secret"] = Secret,
            ["publicKey"] = PublicKey,
            ["createdAt"] = CreatedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            ["role"] = Role.Raw(),
            ["abilities"] = abilities,
            ["paused"] = IsPaused,
        };
        if (RevokedAt is { } revoked)
            json["revokedAt"] = revoked.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        return json;
    }

    /// <summary>Null when the id or secret is missing; unknown abilities are dropped and the
    /// legacy "sports" ability is expanded.</summary>
    public static RemoteProducer? FromJson(JsonObject json)
    {
        if (json.Str("id") is not { Length: > 0 } id || json.Str("secret") is not { Length: > 0 } secret)
            return null;
        var producer = new RemoteProducer
        {
            Id = id,
            Name = json.Str("name") ?? "",
            Secret = secret,
            PublicKey = json.Str("publicKey") ?? "",
            CreatedAt = Date(json.Str("createdAt")) ?? DateTime.UtcNow,
            RevokedAt = Date(json.Str("revokedAt")),
            IsPaused = json.Bool("paused"),
        };
        producer.Set(ProducerAbilities.ParseRole(json.Str("role") ?? "") ?? ProducerRole.Custom,
            ProducerAbilities.Migrated(json.Strs("abilities")));
        return producer;
    }

    private static DateTime? Date(string? text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var d) ? d : null;
}
