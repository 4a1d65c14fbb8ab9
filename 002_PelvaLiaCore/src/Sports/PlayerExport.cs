/*
 * Turns a game log and its teams into per-player export folders, and computes a vertical crop for
 * landscape frames. PlayerFolders only plans, touching no files. WritePlayerFolders then creates
 * the folders under a localized "Players" subfolder of the chosen folder, such as the one
 * GameFolder derives from the log title. VerticalCrop stands apart from the folder work.
 */
using System.IO;
using System.Text;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// One player's folder: a profile stamp and the clips named for them.
/// </summary>
public sealed record PlayerFolderPlan(string FolderName, string Profile, IReadOnlyList<string> ClipPaths);

/// <summary>
/// Lifting clips off the machine for social posting: per-player folders with
/// permission-gated profile stamps, plus 9:16 crops of landscape footage.
/// </summary>
public static class SportsArchiveExport
{
    /// <summary>The folders an export would write, without touching the file system.</summary>
    public static List<PlayerFolderPlan> PlayerFolders(GameLog log, SportsTeam first, SportsTeam second,
                                                        Func<SportsPlayer, int?> points)
    {
        var folders = new List<PlayerFolderPlan>();
        // Each team is paired with the name stored in the log, so a profile shows the name the
        // game was recorded under.
        foreach (var (team, teamName) in new[] { (first, log.FirstName), (second, log.SecondName) })
        {
            // A null team is skipped, so an export works with one team or none.
            if (team == null)
            {
                continue;
            }
            foreach (var player in team.Players.Where(p => p.HasExportConsent && p.Number.Length > 0))
            {
                var numbered = player.Number;
                // Numbers match by exact string equality, so "7" and "07" never match each other.
                var clips = log.Clips.Where(c => c.PlayerNumbers.Contains(numbered))
                               .Select(c => c.Path).ToList();
                // A player named in no clip gets no folder.
                if (clips.Count == 0)
                {
                    continue;
                }
                var lines = new List<string> { $"{player.DisplayName} #{player.Number}", teamName };
                foreach (var (label, value) in new[]
                {
                    (L10n.Get("Position"), player.Position),
                    (L10n.Get("Class"), player.ClassYear),
                    (L10n.Get("Hometown"), player.Hometown),
                    (L10n.Get("Club"), player.Club),
                })
                {
                    // Empty fields are left out, not printed with a blank value.
                    if (value.Length > 0)
                    {
                        lines.Add($"{label}: {value}");
                    }
                }
                // A null from the callback drops the points line, while zero still prints.
                if (points(player) is { } scored)
                {
                    lines.Add(L10n.Get("Points this game: %lld", (long)scored));
                }
                // A blank line separates the player's details from the game's.
                lines.Add("");
                lines.Add(log.Title);
                lines.Add(L10n.Get("Final score: %@ %lld – %@ %lld",
                                   log.FirstName, (long)log.FirstScore, log.SecondName, (long)log.SecondScore));
                folders.Add(new PlayerFolderPlan(
                    SportsFiles.SafeName($"#{player.Number} {player.DisplayName}"),
                    string.Join("\n", lines), clips));
            }
        }
        return folders;
    }

    public static string GameFolder(GameLog log, string baseFolder)
        => Path.Combine(baseFolder, "PelvaLia Game Exports",
                        SportsFiles.SafeName(log.Title.Replace(" · ", " - ")));

    public static int WritePlayerFolders(IReadOnlyList<PlayerFolderPlan> plans, string folder)
    {
        var players = Path.Combine(folder, L10n.Get("Players"));
        foreach (var plan in plans)
        {
            var playerFolder = Path.Combine(players, plan.FolderName);
            Directory.CreateDirectory(playerFolder);
            // UTF8Encoding(false) writes the text without a byte-order mark.
            File.WriteAllText(Path.Combine(playerFolder, "Profile.txt"), plan.Profile, new UTF8Encoding(false));
            // Clip paths that no longer exist on disk are skipped without error.
            foreach (var path in plan.ClipPaths.Where(File.Exists))
            {
                var destination = Path.Combine(playerFolder, Path.GetFileName(path));
                // An existing file is never overwritten, so a rerun copies only new clips, and of
                // two clips sharing a file name only the first is kept.
                if (!File.Exists(destination))
                {
                    File.Copy(path, destination);
                }
            }
        }
        // Counts plans, including any whose clips were all missing.
        return plans.Count;
    }

    /// <summary>
    /// Largest centered 9:16 region of a width × height frame.
    /// </summary>
    public static RectD VerticalCrop(double width, double height)
    {
        if (width <= 0 || height <= 0)
        {
            return new RectD(0, 0, 0, 0);
        }
        const double aspect = 9d / 16d;
        // For a 1920×1080 frame, 1.78 > 0.5625, so cropWidth = floor(607.5) = 607 and x =
        // floor(1313 / 2) = 656.
        if (width / height > aspect)
        {
            var cropWidth = Math.Floor(height * aspect);
            return new RectD(Math.Floor((width - cropWidth) / 2), 0, cropWidth, height);
        }
        // A frame narrower than 9:16, such as 900×2000, keeps its width with height 1600 and y =
        // 200.
        var cropHeight = Math.Floor(width / aspect);
        return new RectD(0, Math.Floor((height - cropHeight) / 2), width, cropHeight);
    }
}
