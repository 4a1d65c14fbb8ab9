using System.Text.Json;
using PelvaLia.Core.Companion.Policy;
using PelvaLia.Core.Control;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Remembers each capture's policy in the app settings, keyed by the source's
/// durable id. The policy is stored as its string payload; on read, only string
/// values of a stored object are handed to <c>CompanionCapturePolicy.FromPayload</c>,
/// and anything missing or malformed yields the default policy.
/// </summary>
public sealed class AppSettingsPolicyStore(
    Func<AppSettings> current,
    Action requestSave) : ICompanionPolicyStore
{
    public CompanionCapturePolicy Get(Guid stableSourceId)
    {
        // A missing entry, or a stored value that is not a JSON object, falls back to the default
        // policy.
        if (!current().CompanionCapturePolicies.TryGetValue(stableSourceId, out var element)
            || element.ValueKind != JsonValueKind.Object)
        {
            return CompanionCapturePolicy.Default;
        }

        var payload = new Dictionary<string, string>();

        foreach (var property in element.EnumerateObject())
        {
            // Numbers, booleans and nested values are skipped, not converted, so FromPayload only
            // ever sees strings.
            if (property.Value.ValueKind == JsonValueKind.String)
            {
                // If a property name repeats, the last string value wins.
                payload[property.Name] = property.Value.GetString()!;
            }
        }

        return CompanionCapturePolicy.FromPayload(payload);
    }

    public void Set(Guid stableSourceId, CompanionCapturePolicy policy)
    {
        // Replaces the whole stored element, and a save is requested after every write.
        current().CompanionCapturePolicies[stableSourceId] = JsonSerializer.SerializeToElement(policy.ToPayload());
        requestSave();
    }
}
