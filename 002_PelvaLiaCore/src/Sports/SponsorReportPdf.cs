/*
 * Builds the sponsor proof-of-play report as a PdfDocument: a title block, a summary table with
 * one row per SponsorReportLine, and then a table of every exposure in the order it started. Write
 * localizes the title, builds the document and saves it to the given path, while Build returns the
 * document unsaved. Each table row is a tab-joined string laid out against a shared array of tab
 * stops. Counts and seconds use the invariant culture, but dates and times use the current
 * culture's patterns.
 */
using System.Globalization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// The Sponsor Proof of Play PDF: a summary line per sponsor, set against what that sponsor
/// was promised, and then every exposure that actually aired, in the order it aired.
/// </summary>
public sealed class SponsorReportPdf : ISponsorReportWriter
{
    public void Write(string path, string gameName, DateTime date,
        IReadOnlyList<SponsorReportLine> lines, IReadOnlyList<SponsorExposure> exposures) =>
        Build(Localization.L10n.Get("Sponsor Proof of Play"), gameName, date, lines, exposures).Save(path);

    /// <summary>
    /// The document itself, separate from the file it is saved to.
    /// </summary>
    public static PdfDocument Build(string title, string gameName, DateTime date,
        IReadOnlyList<SponsorReportLine> lines, IReadOnlyList<SponsorExposure> exposures)
    {
        var doc = new PdfDocument();

        doc.Line(title, 20, PdfDocument.Face.Bold, Blue);
        doc.Line(gameName, 13, PdfDocument.Face.Bold);
        // "Friday, 7 August 2026 4:00 PM" — the game's own date, not the file's.
        doc.Line($"{date.ToString("D")} {date.ToString("t")}", 10, color: PdfDocument.Rgb.Gray);
        doc.Blank();

        // Five tab stops for the columns after the sponsor name; the header and every data row use
        // this same array, so their columns line up.
        double[] sponsorCols = [200, 270, 340, 410, 470];
        doc.Line(Localization.L10n.Get("Summary"), 13, PdfDocument.Face.Bold);
        doc.Line(string.Join("\t", [
            Localization.L10n.Get("Sponsor"), Localization.L10n.Get("Promised"),
            Localization.L10n.Get("Shown"), Localization.L10n.Get("Seconds"),
            Localization.L10n.Get("Breaks"), Localization.L10n.Get("Met")]),
            size: 10, face: PdfDocument.Face.Bold, tabs: sponsorCols, background: Header);
        // Shading falls on even indexes, so the first, third and fifth rows are banded.
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // Breaks counts only BreakSlide placements, and a sponsor with no entry shows the
            // default value. Seconds round to whole numbers, so 12.6 prints as "13". A sponsor
            // that missed its guarantee prints in Red.
            doc.Line(string.Join("\t",
                [l.Name, l.Guaranteed.ToString(CultureInfo.InvariantCulture), l.Exposures.ToString(CultureInfo.InvariantCulture),
                    l.Seconds.ToString("0", CultureInfo.InvariantCulture),
                    l.ByPlacement.GetValueOrDefault(SponsorPlacement.BreakSlide).ToString(CultureInfo.InvariantCulture),
                    l.MetGuarantee ? Localization.L10n.Get("Yes") : Localization.L10n.Get("No")]),
                size: 10, face: PdfDocument.Face.Mono, color: l.MetGuarantee ? PdfDocument.Rgb.Black : Red,
                tabs: sponsorCols, background: i % 2 == 0 ? Band : null);
        }

        doc.Blank();
        double[] exposureCols = [90, 290, 400];
        doc.Line(Localization.L10n.Get("Every Exposure"), 13, PdfDocument.Face.Bold);
        doc.Line(string.Join("\t",
            [Localization.L10n.Get("Time"), Localization.L10n.Get("Sponsor"), Localization.L10n.Get("Placement"), Localization.L10n.Get("Seconds")]),
            size: 10, face: PdfDocument.Face.Bold, tabs: exposureCols, background: Header);
        // Sorting a copy by StartedAt puts the rows in airing order whatever order the caller
        // passes; OrderBy is stable, so equal start times keep their input order.
        var rows = exposures.OrderBy(e => e.StartedAt).ToList();
        for (var i = 0; i < rows.Count; i++)
        {
            var e = rows[i];
            // The start time is converted to local time and shown with the long time pattern.
            // Seconds keep one decimal, so 4.26 prints as "4.3".
            doc.Line(string.Join("\t",
                [e.StartedAt.ToLocalTime().ToString("T"), e.SponsorName,
                    SponsorPlacementInfo.DisplayName(e.Placement), e.Seconds.ToString("0.0", CultureInfo.InvariantCulture)]),
                size: 10, face: PdfDocument.Face.Mono, tabs: exposureCols, background: i % 2 == 0 ? Band : null);
        }

        return doc;
    }

    static readonly PdfDocument.Rgb Blue = new(0.07, 0.3, 0.62);
    static readonly PdfDocument.Rgb Red = new(0.7, 0.1, 0.1);
    /// <summary>
    /// Header fills the column-title rows, and Band fills the even-indexed data rows.
    /// </summary>
    static readonly PdfDocument.Rgb Header = new(0.85, 0.85, 0.85);
    static readonly PdfDocument.Rgb Band = new(0.95, 0.95, 0.95);
}
