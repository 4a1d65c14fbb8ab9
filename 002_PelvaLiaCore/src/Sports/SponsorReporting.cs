namespace PelvaLia.Core.Sports;

/// <summary>
/// One line of the proof-of-play report: what a sponsor was owed, what they got and how many seconds
/// of visibility that was worth.
/// </summary>
public sealed record SponsorReportLine(string Name, int Guaranteed, int Exposures, double Seconds,
                                       IReadOnlyDictionary<SponsorPlacement, int> ByPlacement)
{
    /// <summary>Did the sponsor get at least what the contract guarantees per game?</summary>
    public bool MetGuarantee => Exposures >= Guaranteed;
}

/// <summary>
/// Assembles the rows of the end-of-game report: every sponsor with a current name, plus every name
/// that appears in the log even when the sponsor has since been deleted (the record of who played
/// must not depend on who is still in the vault).
/// </summary>
public static class SponsorReport
{
    public static List<SponsorReportLine> Lines(IReadOnlyList<Sponsor> sponsors, IReadOnlyList<SponsorExposure> log)
    {
        var lines = new List<SponsorReportLine>();
        var seen = new HashSet<Guid>();
        foreach (var sponsor in sponsors)
        {
            seen.Add(sponsor.Id);
            var entries = log.Where(e => e.SponsorID == sponsor.Id).ToList();
            // An inactive sponsor appears only when it has exposures. An active one appears even
            // with none, and then fails any guarantee above zero.
            if (sponsor.IsActive || entries.Count > 0)
                lines.Add(Line(sponsor.Name, sponsor.GuaranteedPerGame, entries));
        }
        // Ids in the log with no sponsor left are reported with a guarantee of zero, so they
        // always count as met.
        foreach (var id in log.Select(e => e.SponsorID).Distinct().Where(i => !seen.Contains(i)))
        {
            var entries = log.Where(e => e.SponsorID == id).ToList();
            // The name comes from the first log entry for that id.
            lines.Add(Line(entries.First().SponsorName, 0, entries));
        }
        return lines;
    }

    static SponsorReportLine Line(string name, int guaranteed, List<SponsorExposure> entries)
    {
        var byPlacement = new Dictionary<SponsorPlacement, int>();
        foreach (var e in entries) byPlacement[e.Placement] = byPlacement.GetValueOrDefault(e.Placement) + 1;
        return new(name, guaranteed, entries.Count, entries.Sum(e => e.Seconds), byPlacement);
    }
}
