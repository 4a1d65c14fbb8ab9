namespace PelvaLia.Core.State;

public static class NdiTally
{
    /// <summary>
    /// Splits the sources into program and preview tally names. A source
    /// on program is not listed as preview as well.
    /// </summary>
    public static (HashSet<string> Program, HashSet<string> Preview) Compute(
        IEnumerable<(Guid SourceId, string Name)> sources,
        IReadOnlySet<Guid> program,
        IReadOnlySet<Guid> onDeck)
    {
        var p = new HashSet<string>();
        var v = new HashSet<string>();
        foreach (var (id, name) in sources)
        {
            // Program wins: an id in both sets appears only under Program. Sources that share a
            // name collapse into one entry.
            if (program.Contains(id)) p.Add(name);
            else if (onDeck.Contains(id)) v.Add(name);
        }
        return (p, v);
    }
}
