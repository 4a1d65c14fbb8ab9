/*
 * Converts the Command Deck between the store and the settings document: Load parses the saved
 * deck and preset JSON into models and hands them, with the stored preset links, to
 * CommandDeckStore.Load, while Save rebuilds all three settings collections from the store. An
 * entry that does not parse is dropped on load, so a later Save writes back only the entries that
 * survived.
 */
#pragma warning disable CA1031
using System.Text.Json;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Moves the Command Deck between its in-memory form and the app settings
/// document. The store stays storage-agnostic; this class does the conversion
/// in both directions.
/// </summary>
public static class CommandDeckPersistence
{
    public static void Load(CommandDeckStore store, AppSettings settings)
    {
        var decks = new Dictionary<string, CommandDeckModel>();

        foreach (var (key, element) in settings.CompanionCommandDecks)
        {
            // A deck that FromJson rejects is left out, so its key does not reach the store.
            if (CommandDeckModel.FromJson(element.GetRawText()) is { } deck)
            {
                decks[key] = deck;
            }
        }

        var presets = new List<CommandDeckPreset>();

        foreach (var element in settings.CommandDeckPresets)
        {
            try
            {
                if (CommandDeckModel.FromJson(element.GetProperty("deck").GetRawText()) is not { } deck)
                {
                    continue;
                }

                // modifiedAt holds seconds since Reference, so 86400 reads back as one day after
                // it; a missing or non-numeric value falls back to the moment of loading.
                var modifiedAt = element.TryGetProperty("modifiedAt", out var modified)
                    && modified.ValueKind == JsonValueKind.Number
                        ? Reference.AddSeconds(modified.GetDouble())
                        : DateTime.UtcNow;

                presets.Add(new CommandDeckPreset(
                    Guid.Parse(element.GetProperty("id").GetString()!),
                    element.GetProperty("name").GetString()!,
                    deck,
                    new DateTimeOffset(modifiedAt)));
            }
            catch (Exception exception) when (exception is KeyNotFoundException
                or FormatException or InvalidOperationException)
            {
                // Skip the one preset that does not parse rather than the whole
                // settings file.
            }
        }

        store.Load(decks, presets, settings.CompanionCommandDeckPresetIds);
    }

    public static void Save(CommandDeckStore store, AppSettings settings)
    {
        // Clone keeps each element usable after the JsonDocument it was parsed from is gone.
        settings.CompanionCommandDecks = store.AllDecks.ToDictionary(
            p => p.Key,
            p => JsonDocument.Parse(p.Value.ToJson()).RootElement.Clone());

        // The sorted dictionary writes keys in ordinal order, so every preset object comes out as
        // deck, id, modifiedAt, name; the id is uppercased GUID text, which Guid.Parse reads back
        // on load.
        settings.CommandDeckPresets = store.Presets.Select(p => JsonSerializer.SerializeToElement(new SortedDictionary<string, object?>
        {
            ["id"] = p.Id.ToString().ToUpperInvariant(),
            ["name"] = p.Name,
            ["deck"] = JsonDocument.Parse(p.Deck.ToJson()).RootElement.Clone(),
            ["modifiedAt"] = (p.ModifiedAt.UtcDateTime - Reference).TotalSeconds
        })).ToList();

        settings.CompanionCommandDeckPresetIds =
            store.PresetLinks.ToDictionary(p => p.Key, p => p.Value);
    }

    private static readonly DateTime Reference = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
}
#pragma warning restore CA1031
