using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Sports;

/// <summary>The sponsor manager: the library, its logos and commercials, and the break's settings.</summary>
public sealed class SponsorManagerViewModel
{
    private readonly Studio _studio;
    public SponsorManagerViewModel(Studio studio) => _studio = studio;

    /// <summary>
    /// Flow and Assets are null when no game flow is attached, so every call below that goes
    /// through them does nothing then.
    /// </summary>
    private GameFlowController? Flow => _studio.SportsFlow;
    private SponsorAssets? Assets => _studio.SponsorAssets;
    private SportsGameFlowSettings S => _studio.SportsGameFlowSettings;

    public bool IsAttached => Flow != null;

    /// Whether the commercial break module is unlocked.
    public bool HasCommercialBreak => _studio.ModuleUnlocked("commercialBreak");
    /// <summary>
    /// A problem reported by the flow's sponsors wins over one from the assets.
    /// </summary>
    public string? Problem => Flow?.SponsorProblem ?? Assets?.Problem;
    /// <summary>
    /// With no flow this is a new empty list on each read, so adding to it changes nothing.
    /// </summary>
    public IReadOnlyList<Sponsor> Sponsors => Flow?.Sponsors.Sponsors ?? new List<Sponsor>();

    /// Brings back any logo thumbnail a manager opened without (first run, or
    /// downloaded sponsors), so every logo has its eraser preview.
    public void Rebuild() => Assets?.RebuildMissingThumbnails();

    /// <summary>The one writer for break settings: change one and the controller
    /// re-reads, the page repaints and the file saves.</summary>
    private void Edit(Action<SportsGameFlowSettings> change)
    {
        // The setting changes in place before the studio is told, so whatever reacts to the change
        // reads the new value.
        change(S);
        _studio.SportsSettingsChanged();
    }

    /// <summary>
    /// A new sponsor starts with an empty name, which DeleteMessage shows as "This sponsor".
    /// </summary>
    public void AddSponsor() => Flow?.EditSponsors(l => l.Sponsors.Add(new Sponsor { Name = "" }));

    public void Change(Guid id, Action<Sponsor> change) =>
        Flow?.EditSponsors(l =>
        {
            // An unknown id runs no change.
            var s = l.Sponsors.FirstOrDefault(s => s.Id == id);
            if (s != null) change(s);
        });

    public void Delete(Guid id) => Flow?.DeleteSponsor(id);

    /// The delete confirmation's words for a sponsor: what goes with it.
    public string DeleteMessage(Sponsor sponsor) =>
        L10n.Get("%@ is removed, and its logo, commercial videos and their thumbnails are deleted from disk. " +
            "Files another sponsor still uses are kept, and proof-of-play records stay.",
            sponsor.Name.Length == 0 ? L10n.Get("This sponsor") : sponsor.Name);

    // Paths for display (thumbnails, the briefing's preview).
    public string? LogoPath(Sponsor sponsor) => Flow?.LogoPath(sponsor);
    public string? ThumbnailPath(SponsorCommercial c) => Flow?.ThumbnailPath(c);
    public string CommercialPath(SponsorCommercial c) => Flow?.CommercialPath(c) ?? "";
    public bool HasOriginalLogo(Sponsor sponsor) => Assets?.HasOriginalLogo(sponsor) ?? false;

    // Logo and commercial edits: the asset call on disk, then the change with the new
    // filename. Every one saves the library through Change, then the sponsor_changed
    // event repaints the page.
    public void ImportLogo(Sponsor sponsor, string file)
    {
        var name = Assets?.ImportLogo(file, sponsor.Id);
        // A null name, from a failed import or no assets, keeps the old filename.
        if (name != null) Change(sponsor.Id, s => s.LogoFilename = name);
    }

    public void CleanLogo(Sponsor sponsor)
    {
        var name = Assets?.MakeLogoEdgesTransparent(sponsor);
        if (name != null) Change(sponsor.Id, s => s.LogoFilename = name);
    }

    public void RestoreLogo(Sponsor sponsor)
    {
        var name = Assets?.RestoreOriginalLogo(sponsor);
        if (name != null) Change(sponsor.Id, s => s.LogoFilename = name);
    }

    public void RemoveLogo(Sponsor sponsor)
    {
        Assets?.RemoveLogo(sponsor);
        // The filename is cleared even when there are no assets to remove the file.
        Change(sponsor.Id, s => s.LogoFilename = null);
    }

    /// Copies the chosen videos in; when one cannot be read it falls to the
    /// assets' Problem line and the sheet.
    public void AddCommercials(Sponsor sponsor, IEnumerable<string> files)
    {
        foreach (var f in files)
        {
            // With no assets the chosen files are passed over.
            Assets?.ImportCommercial(f, sponsor.Id);
        }
    }

    public void RemoveCommercial(Sponsor sponsor, SponsorCommercial commercial) =>
        Assets?.RemoveCommercial(commercial, sponsor.Id);

    public void SetCommercial(Sponsor sponsor, Guid commercial, Action<SponsorCommercial> change) =>
        Change(sponsor.Id, s =>
        {
            var c = s.Commercials.FirstOrDefault(c => c.Id == commercial);
            if (c != null) change(c);
        });

    public void TogglePlacement(Sponsor sponsor, SponsorPlacement placement) =>
        Change(sponsor.Id, s =>
        {
            // Remove returns false when the placement is absent, so one call either takes it off
            // or puts it on.
            if (!s.Placements.Remove(placement)) s.Placements.Add(placement);
        });

    /// <summary>Seconds as "m:ss", for totals and commercial lengths.</summary>
    public static string Minutes(double seconds)
    {
        // Fractions are cut off, and the invariant culture keeps the colon fixed. For example,
        // 125.7 becomes "2:05".
        var t = (int)seconds;
        return string.Create(CultureInfo.InvariantCulture, $"{t / 60}:{t % 60:00}");
    }

    // Break settings, for the page's cards.
    public bool CommercialsEnabled
    {
        get => S.CommercialsEnabled;
        set => Edit(s => s.CommercialsEnabled = value);
    }
    public CommercialPodLimit Limit
    {
        get => S.CommercialLimit;
        set => Edit(s => s.CommercialLimit = value);
    }

    /// How many commercials play one after another in a break. The step is per break,
    /// not half a minute: however short a commercial is, the broadcaster asked for a
    /// pod of this many.
    public int CommercialsPerBreak
    {
        get => S.CommercialsPerBreak;
        set => Edit(s => s.CommercialsPerBreak = Math.Clamp(value,
            SportsGameFlowSettings.CommercialCountRange.Min, SportsGameFlowSettings.CommercialCountRange.Max));
    }

    /// The settings page's words for the commercial count step.
    public string CommercialsPerBreakText =>
        L10n.Get("%lld commercials per break", CommercialsPerBreak);

    /// The pod length, in seconds, in 15-second steps.
    public double CommercialSeconds
    {
        get => S.CommercialSecondsPerBreak;
        // This rounds to the nearest multiple of 15 and then clamps. Math.Round rounds halves to
        // even, so 52 becomes 45, 53 becomes 60 and 37.5 becomes 30.
        set => Edit(s => s.CommercialSecondsPerBreak = Math.Clamp(Math.Round(value / 15) * 15,
            SportsGameFlowSettings.CommercialSecondsRange.Min,
            SportsGameFlowSettings.CommercialSecondsRange.Max));
    }

    /// The corners' volume while a break plays, in 5% steps from silent to full.
    public double CornerVolume
    {
        get => S.CommercialCornerVolume;
        // For example, 0.63 becomes 0.65. Values outside 0 to 1 become silent or full.
        set => Edit(s => s.CommercialCornerVolume = Math.Clamp(Math.Round(value / 0.05) * 0.05, 0, 1));
    }

    /// The corners' level as a percentage, for the settings page.
    public string CornerVolumeText =>
        string.Create(CultureInfo.InvariantCulture, $"{(int)Math.Round(CornerVolume * 100)}%");

    public string BreakTitle
    {
        get => S.BreakTitle;
        set => Edit(s => s.BreakTitle = value);
    }
    public double SlideSeconds
    {
        get => S.BreakSlideSeconds;
        // This is held to whole seconds within SlideRange.
        set => Edit(s => s.BreakSlideSeconds = Math.Clamp(Math.Round(value),
            SportsGameFlowSettings.SlideRange.Min, SportsGameFlowSettings.SlideRange.Max));
    }
    public bool ScorebugDuringCommercials
    {
        get => S.ShowScorebugDuringCommercials;
        set => Edit(s => s.ShowScorebugDuringCommercials = value);
    }
    public bool LivePicture
    {
        get => S.ShowLivePictureInBreak;
        set => Edit(s => s.ShowLivePictureInBreak = value);
    }
    public ScorebugCorner LivePictureCorner
    {
        get => S.LivePictureCorner;
        set => Edit(s => s.LivePictureCorner = value);
    }
    public double LivePictureSize
    {
        get => S.LivePictureFraction;
        set => Edit(s => s.LivePictureFraction = Math.Clamp(value,
            SportsGameFlowSettings.PictureRange.Min, SportsGameFlowSettings.PictureRange.Max));
    }
    public double ReturnSeconds
    {
        get => S.ReturnSeconds;
        // This rounds to tenths. For example, 1.26 becomes 1.3.
        set => Edit(s => s.ReturnSeconds = Math.Clamp(Math.Round(value / 0.1) * 0.1,
            SportsGameFlowSettings.ReturnRange.Min, SportsGameFlowSettings.ReturnRange.Max));
    }
    public bool BugEnabled
    {
        get => S.SponsorBugEnabled;
        set => Edit(s => s.SponsorBugEnabled = value);
    }
    public ScorebugCorner BugCorner
    {
        get => S.SponsorBugCorner;
        set => Edit(s => s.SponsorBugCorner = value);
    }
    public double BugSize
    {
        get => S.SponsorBugFraction;
        set => Edit(s => s.SponsorBugFraction = Math.Clamp(value,
            SportsGameFlowSettings.BugSizeRange.Min, SportsGameFlowSettings.BugSizeRange.Max));
    }
    public double BugSeconds
    {
        get => S.SponsorBugSeconds;
        set => Edit(s => s.SponsorBugSeconds = Math.Clamp(Math.Round(value),
            SportsGameFlowSettings.BugRange.Min, SportsGameFlowSettings.BugRange.Max));
    }
    public double SeparationSeconds
    {
        get => S.SeparationSeconds;
        // This keeps multiples of 5, rounding halves to even. For example, 12.5 becomes 10.
        set => Edit(s => s.SeparationSeconds = Math.Clamp(Math.Round(value / 5) * 5,
            SportsGameFlowSettings.SeparationRange.Min, SportsGameFlowSettings.SeparationRange.Max));
    }
    public bool PresentedBy
    {
        get => S.PresentedByOnCards;
        set => Edit(s => s.PresentedByOnCards = value);
    }

    // Reports.
    public int ExposureCount => Flow?.ExposureCount ?? 0;

    /// The reports folder, or empty when there is no game flow.
    public string ReportsFolder => Flow?.Store.LogsFolder ?? "";

    /// Writes the PDF proof-of-play report; returns where it landed, or maps a
    /// failed write onto its one-line message.
    public string? SaveReport(out string? message)
    {
        // A null return with a null message means there was no flow, so nothing was written.
        message = null;
        // Flow is read once, so the report and any failure belong to the same controller.
        var flow = Flow;
        if (flow == null) return null;
        try
        {
            // Only file and access failures become a message. Any other exception reaches the
            // caller.
            return flow.WriteReport(new SponsorReportPdf());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            message = L10n.Get("The report could not be written: %@", ex.Message);
            return null;
        }
    }
}
