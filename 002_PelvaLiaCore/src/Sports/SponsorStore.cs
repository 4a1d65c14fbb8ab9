using System.Text.Json;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The vault of sponsorship files for the sports engine:
/// AppData\Sports\Sponsors\Sponsors.json + \Logos\ and \Commercials\. There is ONE vault per
/// user, and logos and commercial videos live INSIDE that folder next to Sponsors.json - portable
/// and backup-friendly.
///
/// File-name persistence: the library stores names, never paths - the editor browses the vault for
/// imports, and merged edits must keep working across restarts.
/// </summary>
public sealed class SponsorStore(string folder)
{
    public string Folder { get; } = folder;

    /// <summary>The per-user vault folder (AppData\Sports\Sponsors).</summary>
    public static string DefaultFolder(string appDataDirectory)
        => Path.Combine(appDataDirectory, "Sports", "Sponsors");

    /// <remarks>The library file: the list of every sponsor, with its contract and placements.</remarks>
    public string LibraryPath => Path.Combine(Folder, "Sponsors.json");
    public string LogosFolder => Path.Combine(Folder, "Logos");
    public string CommercialsFolder => Path.Combine(Folder, "Commercials");
    /// <summary>Thumbnails of the commercial videos.</summary>
    public string ThumbnailsFolder => Path.Combine(CommercialsFolder, "Thumbnails");
    /// <summary>One JSON log per game: <see cref="LogPath"/>.</summary>
    public string LogsFolder => Path.Combine(Folder, "Proof of Play");

    public SponsorLibrary Load()
    {
        if (SportsFiles.LoadElement(LibraryPath) is not { } root) return new SponsorLibrary();  // absent: a new install
        // A root that is not an object throws instead of loading as an empty library.
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("The sponsor list is not a JSON object.");
        // Every record tolerates absent fields (TolerantJson).
        return TolerantJson.Read<SponsorLibrary>(root);
    }

    public void Save(SponsorLibrary library) => SportsFiles.Save(LibraryPath, library);

    /// <summary>The log of a game, named after the game.</summary>
    public string LogPath(string gameName) => Path.Combine(LogsFolder, SafeName(gameName) + ".json");

    /// <summary>
    /// This overwrites any earlier log saved under the same game name and returns the path written.
    /// </summary>
    public string SaveLog(IReadOnlyList<SponsorExposure> log, string gameName)
    {
        var path = LogPath(gameName);
        SportsFiles.Save(path, log);
        return path;
    }

    public bool LogExists(string gameName) => File.Exists(LogPath(gameName));

    public List<SponsorExposure> LoadLog(string gameName)
    {
        var path = LogPath(gameName);
        // Null means there is no log for this game. A file holding JSON null throws instead.
        if (!File.Exists(path)) return null;
        return JsonSerializer.Deserialize<List<SponsorExposure>>(File.ReadAllText(path), SportsFiles.Options)
               ?? throw new JsonException("Empty log");
    }

    /// <summary>
    /// The files that only matter for a sponsor that is about to disappear, and that nobody else
    /// still references: their logo, their GUID-named originals, their commercial videos and
    /// thumbnails. Returns full paths of the files that exist. <paramref name="remaining"/> are the
    /// sponsors that stay.
    /// </summary>
    public List<string> UnreferencedFiles(Sponsor sponsor, IReadOnlyList<Sponsor> remaining)
    {
        // Plain file names only: nothing that could escape the vault folder.
        static bool IsPlain(string x) => x.Length > 0 && x != "." && x != ".." && !x.Contains('/') && !x.Contains('\\');

        var logos = new HashSet<string>();
        if (sponsor.LogoFilename != null) logos.Add(sponsor.LogoFilename);
        // The orientation-corrected masters are named by GUID ("<GUID>-original..."), not by the
        // display name, so every logo file starting with the sponsor's GUID belongs to them.
        var oldOriginalPrefix = sponsor.Id.ToString("D").ToUpperInvariant();
        // With no Logos folder, only the stored logo name is considered.
        if (Directory.Exists(LogosFolder))
            foreach (var file in Directory.GetFiles(LogosFolder).Select(Path.GetFileName)
                         .Where(n => n != null && n.StartsWith(oldOriginalPrefix, StringComparison.OrdinalIgnoreCase)))
                logos.Add(file);

        var keptLogos = remaining.Where(s => s.LogoFilename != null).Select(s => s.LogoFilename).ToHashSet();
        // Any kept sponsor's GUID-prefixed original stays too.
        foreach (var s in remaining) keptLogos.Add(s.Id.ToString("D").ToUpperInvariant() + "-original");
        var commercials = sponsor.Commercials.Select(c => c.Filename).ToHashSet();
        var keptCommercials = remaining.SelectMany(s => s.Commercials.Select(c => c.Filename)).ToHashSet();
        // Both the stored thumbnail name and the one derived from the commercial id count. OfType
        // drops a stored name that is null.
        IEnumerable<string> Thumbs(Sponsor s) => s.Commercials.SelectMany(c => new[] { c.ThumbnailFilename, CommercialThumbnail.Filename(c.Id) }.OfType<string>());
        var thumbs = Thumbs(sponsor).ToHashSet();
        var keptThumbs = remaining.SelectMany(Thumbs).ToHashSet();

        // Names still used by a remaining sponsor are dropped first, then anything that is not a
        // plain file name, then files that do not exist. Ordinal sorting keeps the result in a
        // stable order.
        List<string> Existing(HashSet<string> names, HashSet<string> inUse, string folder)
            => names.Except(inUse).Where(IsPlain).OrderBy(z => z, StringComparer.Ordinal)
                    .Select(f => Path.Combine(folder, f)).Where(File.Exists).ToList();

        // Logos come first, then commercial videos, then thumbnails, with each folder's names
        // sorted.
        return [.. Existing(logos, keptLogos, LogosFolder), .. Existing(commercials, keptCommercials, CommercialsFolder),
                .. Existing(thumbs, keptThumbs, ThumbnailsFolder)];
    }

    public static string SafeName(string name) => SportsFiles.SafeName(name);
}
