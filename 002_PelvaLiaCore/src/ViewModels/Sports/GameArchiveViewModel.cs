/*
 * Lists the studio's saved games, filters them by a query that can also match the players of both
 * teams, formats row text and exports a game's clips. Both exports write into a per-game folder
 * under the recording directory and return a message together with the folder to open, which is
 * null when nothing was written. Player folders carry live point counts only when the game is the
 * archive's current one. The vertical export runs asynchronously, one clip at a time, and counts a
 * failure for each clip that fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>The saved games, what each can be done with, and the exports.</summary>
public sealed class GameArchiveViewModel
{
    private readonly Studio _state;

    public GameArchiveViewModel(Studio studio)
    {
        _state = studio;
        Query = "";
    }

    private GameArchive Archive => _state.SportsArchive;
    public string Query { get; set; }

    public void Reload() => Archive.Reload();
    public int Unreadable => Archive.Unreadable;
    public string UnreadableText => L10n.Get("%lld saved games could not be read", Archive.Unreadable);

    private IEnumerable<string> PlayerNames(GameLog log)
    {
        // OfType drops any null from TeamById, so a game whose team cannot be resolved still
        // matches on the other team's players.
        return new[] { log.FirstTeamID, log.SecondTeamID }.Select(id => _state.SportsTeams.TeamById(id))
            .OfType<SportsTeam>().SelectMany(t => t.Players).Select(p => p.DisplayName);
    }

    /// <summary>
    /// Rebuilt on every read: each game gets a fresh team lookup for its player names.
    /// </summary>
    public IReadOnlyList<GameLog> Shown => Archive.Games.Where(g => g.Matches(Query, PlayerNames(g))).ToList();
    public GameLog? Game(Guid? id) => id is { } g ? Archive.Games.FirstOrDefault(x => x.Id == g) : null;

    public string RowTitle(GameLog log) => $"{log.FirstName} {log.FirstScore} – {log.SecondScore} {log.SecondName}";

    public string RowDetail(GameLog log) => SportKindInfo.DisplayName(log.Sport) + " · " + log.StartedAt.ToLocalTime().ToString("g");

    public string Chapters(GameLog log) => GameChapters.Text(log);

    public bool ClipExists(ArchivedClip clip) => File.Exists(clip.Path);

    /// <summary>"#7 #3": the archive shows the numbers, not the names.</summary>
    public static string PlayerNumbers(ArchivedClip clip) => string.Join(" ", clip.PlayerNumbers.Select(n => "#" + n));

    private string ExportFolder(GameLog log)
    {
        // When no recording directory resolves, the user's Videos folder is the root.
        string root = PelvaLia.Core.Recording.RecordingConfigFactory.ResolveDirectory(_state.Settings)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        return SportsArchiveExport.GameFolder(log, root);
    }

    public bool CanExportVertical => _state.VerticalClips != null;

    /// <summary>One folder per player with tagged clips.</summary>
    public (string message, string? openFolder) ExportPlayerFolders(GameLog log)
    {
        var players = _state.SportsTeams;
        // The team store's points belong to the game in progress, so for any other game every
        // player's points come back null.
        var isCurrent = Archive.Current?.Id == log.Id;
        var plans = SportsArchiveExport.PlayerFolders(log, players.TeamById(log.FirstTeamID), players.TeamById(log.SecondTeamID),
            p => isCurrent && players.Points.TryGetValue(p.Id, out var n) ? n : null);
        try
        {
            string folder = ExportFolder(log);
            int written = SportsArchiveExport.WritePlayerFolders(plans, folder);
            // With nothing written there is no folder worth opening, so the second item is null.
            return written == 0
                ? (L10n.Get("No player folders written: no clips are tagged with a consenting player's number."), null)
                : (L10n.Get("%lld player folders written.", written), folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (L10n.Get("Player folders could not be written: %@", ex.Message), null);
        }
    }

    /// <summary>A 9x16 file per clip, in a "For SnapAggie" folder of its own.</summary>
    public async Task<(string message, string? openFolder)> ExportVerticalClips(GameLog log, CancellationToken ct = default)
    {
        if (_state.VerticalClips is not { } writer)
            return (L10n.Get("Vertical clips are not available on this PC."), null);
        string folder = Path.Combine(ExportFolder(log), "For SnapAggie");
        try
        {
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (L10n.Get("The folder could not be made: %@", ex.Message), null);
        }
        int written = 0, failed = 0;
        // Clips whose file no longer exists are skipped, so they count as neither written nor
        // failed.
        foreach (var clip in log.Clips.Where(ClipExists))
        {
            string destination = Path.Combine(folder, Path.GetFileNameWithoutExtension(clip.Path) + " 9x16.mov");
            try
            {
                await writer.WriteAsync(clip.Path, destination, ct);
                written++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One failed clip does not stop the others; cancellation is not caught, so it ends
                // the loop and leaves the method as an exception.
                failed++;
                _state.Log.Warn("Sports", "Vertical clip failed: " + ex.Message);
            }
        }
        // For example, 3 written and 1 failed gives the longer message and the folder, while 0
        // written and 2 failed gives no folder.
        return (failed == 0
                ? L10n.Get("%lld vertical clips written.", written)
                : L10n.Get("%lld vertical clips written, %lld could not be.", written, failed),
            written > 0 ? folder : null);
    }
}
