using System.Text.Json;

namespace PelvaLia.Core.Sports;

/// <summary>The sport's archived games: one JSON file per game, which is what turns a scoreboard into a
/// history of games rather than a history of files.</summary>
public sealed class GameArchiveStore
{
    public GameArchiveStore(string folder)
    {
        Folder = folder;
    }

    public string Folder { get; }

    /// <summary>The library's <c>Sports/Archive</c> folder.</summary>
    public static string DefaultFolder(string appDataDirectory) =>
        Path.Combine(appDataDirectory, "Sports", "Archive");

    /// <summary>Writes the game as its upper-case id with a <c>.json</c> extension.</summary>
    public void Save(GameLog log) =>
        SportsFiles.Save(Path.Combine(Folder, log.Id.ToString("D").ToUpperInvariant() + ".json"), log);

    /// <summary>Newest first, with the number of files that could not be read.</summary>
    public (List<GameLog> Games, int Problems) LoadAll()
    {
        var games = new List<GameLog>();
        int problems = 0;
        // A missing folder is an empty archive, not a problem.
        if (!Directory.Exists(Folder))
        {
            return (games, 0);
        }

        foreach (var file in Directory.GetFiles(Folder, "*.json"))
        {
            try
            {
                // A file holding JSON null is counted as a problem rather than added as a game.
                games.Add(JsonSerializer.Deserialize<GameLog>(File.ReadAllText(file), SportsFiles.Options)
                          ?? throw new JsonException("empty"));
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                problems++;
            }
        }

        // Games are ordered by when the window opened, not by file dates.
        return (games.OrderByDescending(g => g.StartedAt).ToList(), problems);
    }
}
