using System.IO;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The files belonging to a sponsor on disk. The library says which files
/// belong to which sponsor; this type is what puts them there.
///
/// Changes to the library go through <see cref="GameFlowController.EditSponsors"/>.
/// </summary>
public sealed class SponsorAssets
{
    private readonly GameFlowController _flow;
    private readonly ISponsorMedia _media;

    public SponsorAssets(GameFlowController flow, ISponsorMedia media)
    {
        _flow = flow;
        _media = media;
    }

    /// <summary>What went wrong, in words the operator can act on, or null.</summary>
    public string? Problem { get; private set; }

    private SponsorStore Store => _flow.Store;

    /// <summary>
    /// The original stays beside the cleaned file so the operator can go back
    /// without importing the logo again. Keyed by id and not stored in the library:
    /// the next import overwrites it.
    /// </summary>
    private string OriginalLogo(Guid id) => Path.Combine(Store.LogosFolder, Name(id) + "-original");
    /// <summary>
    /// Upper-case "D" form, so the same id always gives the same name. The logo, its original and
    /// the cleaned PNG all share it.
    /// </summary>
    private static string Name(Guid id) => id.ToString("D").ToUpperInvariant();

    public bool HasOriginalLogo(Sponsor sponsor) => File.Exists(OriginalLogo(sponsor.Id));

    public string? ImportLogo(string source, Guid sponsorId)
    {
        var extension = Path.GetExtension(source).TrimStart('.').ToLowerInvariant();
        var filename = Name(sponsorId) + "." + (extension.Length == 0 ? "png" : extension);
        try
        {
            Directory.CreateDirectory(Store.LogosFolder);
            // Importing again replaces the sponsor's file that has the same extension.
            File.Copy(source, Path.Combine(Store.LogosFolder, filename), overwrite: true);
            // An original from before this import would restore the wrong logo, so it is dropped.
            TryDelete(OriginalLogo(sponsorId));
            Problem = null;
            return filename;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problem = L10n.Get("The logo could not be copied: %@", e.Message);
            return null;
        }
    }

    /// <summary>
    /// See <see cref="LogoCleanup.ClearEdgeWhite"/> for what is made transparent.
    /// Overwrites in place rather than adding `-transparent` to the name: a sponsor
    /// has one logo, and a second copy nothing reads would be left behind every time.
    /// </summary>
    public string? MakeLogoEdgesTransparent(Sponsor sponsor)
    {
        var existing = _flow.LogoPath(sponsor);
        (byte[] Pixels, int Width, int Height) decoded;
        if (existing is not null && _media.DecodeImage(existing) is { } image)
            decoded = image;
        else
        {
            Problem = L10n.Get("That logo could not be cleaned up.");
            return null;
        }
        var (pixels, width, height) = decoded;
        // The buffer is changed here, and it is the same buffer written below.
        LogoCleanup.ClearEdgeWhite(pixels, width, height);

        // The result is always a PNG, whatever the logo was before.
        var filename = Name(sponsor.Id) + ".png";
        var destination = Path.Combine(Store.LogosFolder, filename);
        try
        {
            // The original is kept only the first time. Cleaning again must not replace it with a
            // logo that was already cleaned.
            if (!File.Exists(OriginalLogo(sponsor.Id))) File.Copy(existing!, OriginalLogo(sponsor.Id));
            // A logo with another extension (say .jpg) is removed so only the new .png is left.
            // When the paths are the same, the write below replaces it.
            if (!SamePath(existing!, destination)) TryDelete(existing!);
            // A failed write is turned into an IOException so it gets the same message and return
            // as the other failures.
            if (!_media.WritePng(destination, pixels, width, height))
                throw new IOException(L10n.Get("That logo could not be cleaned up."));
            Problem = null;
            return filename;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problem = L10n.Get("The cleaned logo could not be saved: %@", e.Message);
            return null;
        }
    }

    /// <summary>
    /// Puts the file back the way it was when it was brought in. The type is read back
    /// from the bytes rather than from a name, because the original may not be a PNG.
    /// </summary>
    public string? RestoreOriginalLogo(Sponsor sponsor)
    {
        var original = OriginalLogo(sponsor.Id);
        // Nothing to restore returns null and leaves Problem as it was.
        if (!File.Exists(original)) return null;

        var current = _flow.LogoPath(sponsor);
        // The current file is removed first, because the original may have a different extension
        // and would not overwrite it.
        if (current is not null) TryDelete(current);

        var extension = _media.DecodeImage(original) is null ? "png" : ImageExtension(original);
        var filename = Name(sponsor.Id) + "." + extension;
        try
        {
            // A move, not a copy, so after a restore HasOriginalLogo is false until the next
            // cleanup.
            File.Move(original, Path.Combine(Store.LogosFolder, filename), overwrite: true);
            Problem = null;
            return filename;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problem = L10n.Get("The original logo could not be restored: %@", e.Message);
            return null;
        }
    }

    /// <summary>What type a file is, from its magic bytes, with png as the fallback.</summary>
    private static string ImageExtension(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[4];
            var read = stream.Read(header, 0, 4);
            if (read >= 3 && header[0] == 0xFF && header[1] == 0xD8) return "jpg";
            if (read >= 3 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46) return "gif";
            if (read >= 2 && header[0] == 0x42 && header[1] == 0x4D) return "bmp";
        }
        catch (IOException) { }
        // Anything not recognised, PNG included, and any file that cannot be read, comes out as
        // png.
        return "png";
    }

    /// <summary>Deletes the logo file, leaving the name for the caller to clear.</summary>
    public void RemoveLogo(Sponsor sponsor)
    {
        var path = _flow.LogoPath(sponsor);
        if (path is not null) TryDelete(path);
        // The original goes too, so a removed logo cannot be restored.
        TryDelete(OriginalLogo(sponsor.Id));
    }

    public void ImportCommercial(string source, Guid sponsorId)
    {
        // The file is named by a new commercial id rather than the sponsor's, so one sponsor can
        // hold many commercials.
        var commercialId = Guid.NewGuid();
        var extension = Path.GetExtension(source).TrimStart('.').ToLowerInvariant();
        var filename = Name(commercialId) + "." + (extension.Length == 0 ? "mov" : extension);
        var destination = Path.Combine(Store.CommercialsFolder, filename);

        try
        {
            Directory.CreateDirectory(Store.CommercialsFolder);
            File.Copy(source, destination);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Problem = L10n.Get("The commercial could not be copied: %@", e.Message);
            return;
        }

        // Nothing can play a file that will not say how long it is, so a failure
        // here refuses the video. The thumbnail is not checked: a missing one can be
        // rebuilt later rather than being grounds to refuse a video that plays.
        var duration = _media.VideoDuration(destination);
        // Null, NaN, infinite, zero and negative durations are refused. The copy is deleted so no
        // file is left that the library does not list.
        if (duration is not { } seconds || !double.IsFinite(seconds) || seconds <= 0)
        {
            TryDelete(destination);
            Problem = L10n.Get("That file is not a video PelvaLia can play.");
            return;
        }

        Problem = null;
        var commercial = new SponsorCommercial(commercialId, filename, Path.GetFileNameWithoutExtension(source),
            durationSeconds: seconds, isActive: true, thumbnailFilename: MakeThumbnail(destination, commercialId, seconds));
        _flow.EditSponsors(lib =>
        {
            // If the sponsor has gone from the library, nothing is recorded.
            if (lib.Sponsors.FirstOrDefault(s => s.Id == sponsorId) is not { } sponsor) return;
            // Having a commercial puts the sponsor in the commercial placement.
            sponsor.Commercials.Add(commercial);
            // Placements is a set, so a second commercial adds nothing here.
            sponsor.Placements.Add(SponsorPlacement.Commercial);
        });
    }

    public void RemoveCommercial(SponsorCommercial commercial, Guid sponsorId)
    {
        // Failures to delete are ignored, so the entry leaves the library even if a file stays
        // behind.
        TryDelete(_flow.CommercialPath(commercial));
        if (_flow.ThumbnailPath(commercial) is { } thumbnail) TryDelete(thumbnail);

        _flow.EditSponsors(lib =>
        {
            if (lib.Sponsors.FirstOrDefault(s => s.Id == sponsorId) is { } sponsor)
                sponsor.Commercials.RemoveAll(c => c.Id == commercial.Id);
        });
    }

    /// <summary>
    /// Caches a poster frame for one commercial, and returns its file name, or null
    /// if it did not land. Failing is not an error anyone acts on: the card renders
    /// with no thumbnail.
    /// </summary>
    private string? MakeThumbnail(string video, Guid id, double duration)
    {
        if (_media.PosterFrame(video, CommercialThumbnail.PosterSeconds(duration),
                PosterWidth, PosterHeight) is not { } poster)
            return null;

        // Named by the commercial id, so rebuilding writes over the same file.
        var filename = CommercialThumbnail.Filename(id);
        try
        {
            Directory.CreateDirectory(Store.ThumbnailsFolder);
            return _media.WritePng(Path.Combine(Store.ThumbnailsFolder, filename),
                poster.Pixels, poster.Width, poster.Height)
                ? filename : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// 480 × 270 is 16:9.
    /// </summary>
    public const int PosterWidth = 480;
    public const int PosterHeight = 270;

    /// <summary>
    /// Redoes every poster frame that is missing, from the video still on disk,
    /// and records the new file name in the library.
    /// </summary>
    public void RebuildMissingThumbnails()
    {
        // The list is built before any edit so the library is not changed while it is being
        // enumerated.
        var missing = _flow.Sponsors.Sponsors
            .SelectMany(s => s.Commercials.Where(c => _flow.ThumbnailPath(c) is null)
                .Select(c => (sponsorId: s.Id, commercial: c)))
            .ToList();
        foreach (var (sponsorId, commercial) in missing)
        {
            var video = _flow.CommercialPath(commercial);
            // A commercial whose video is gone keeps no thumbnail, and it is tried again on the
            // next rebuild.
            if (!File.Exists(video)) continue;
            if (MakeThumbnail(video, commercial.Id, commercial.DurationSeconds) is not { } name) continue;
            _flow.EditSponsors(lib =>
            {
                // If the sponsor or commercial was removed in the meantime, the new file is
                // written but not recorded.
                if (lib.Sponsors.FirstOrDefault(s => s.Id == sponsorId) is { } sponsor
                    && sponsor.Commercials.FirstOrDefault(c => c.Id == commercial.Id) is { } found)
                    found.ThumbnailFilename = name;
            });
        }
    }

    /// <summary>
    /// Full paths compared without regard to case, so relative and differently cased forms of one
    /// file match.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Deletes a file, ignoring one that cannot be deleted.</summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
