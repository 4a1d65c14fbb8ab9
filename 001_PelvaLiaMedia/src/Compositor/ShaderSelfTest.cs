namespace PelvaLia.Media.Compositor;

/// <summary>
/// On-demand shader build check.
/// </summary>
public static class ShaderSelfTest
{
    /// <summary>Compiles every entry of every layer program; returns one message per
    /// failure with the compiler diagnostic.</summary>
    public static IReadOnlyList<string> CompileAll()
    {
        var failures = new List<string>();
        foreach (var (name, files, entries) in ShaderLibrary.Programs)
        {
            // If a fragment is missing, the program is reported once and its entries are skipped,
            // since none of them could compile.
            string source;
            try { source = ShaderLibrary.Source(files); }
            catch (Exception ex) { failures.Add($"{name}: {ex.Message}"); continue; }
            // Each entry compiles on its own, so one failure does not hide the others. The
            // bytecode is discarded.
            foreach (var (entry, profile) in entries)
                try { ShaderLibrary.Compile(source, name + ".hlsl", entry, profile); }
                catch (Exception ex) { failures.Add(ex.Message); }
        }
        return failures;
    }
}
