using System.Text.Json;
using PelvaLia.Core.Companion.Modes;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Remembers what each companion may be asked, in app settings.
/// Keys are the device's id as its GUID, uppercased, without braces, so one device
/// maps to one grant. An empty grant removes the entry.
/// </summary>
public sealed class AppSettingsModeStore : ICompanionModeStore
{
    private readonly Func<AppSettings> current;

    private readonly Action requestSave;

    public AppSettingsModeStore(Func<AppSettings> current, Action requestSave)
    {
        this.current = current;
        this.requestSave = requestSave;
    }

    /// <summary>
    /// Guid.ToString() gives the hyphenated digits without braces. Uppercasing fixes the one key
    /// form that every read and write here uses.
    /// </summary>
    private static string Key(Guid id) => id.ToString().ToUpperInvariant();

    public IReadOnlyList<string> GetStored(Guid deviceId)
    {
        // Returns a new list, so a caller cannot change the stored grant through it.
        return current().CompanionModeGrants.TryGetValue(Key(deviceId), out var modes)
            ? [.. modes]
            : [];
    }

    public void Store(Guid deviceId, IReadOnlyList<string> modes)
    {
        var grants = current().CompanionModeGrants;

        // An empty grant deletes the key instead of storing an empty list. A missing key reads
        // back as empty, so both cases look the same.
        if (modes.Count == 0)
        {
            grants.Remove(Key(deviceId));
        }
        else
        {
            // Copied, so later changes to the caller's list do not reach settings.
            grants[Key(deviceId)] = [.. modes];
        }

        requestSave();
    }
}
