/*
 * Checks that ShaderLibrary builds each program from embedded HLSL fragments. The Common fragment
 * and a newline must come first, each entry point must be defined exactly once, and an unknown
 * fragment name must be refused with its file name in the message.
 */
using System.Text.RegularExpressions;
using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.Tests;

/// <summary>The compositor's programs (jobs 7, 8, 10) are joined from the embedded fragments.</summary>
public class ShaderLibraryTests
{
    [Fact]
    public void Every_program_joins_Common_first_and_defines_each_entry_once()
    {
        var common = ShaderLibrary.Source("Common");
        foreach (var (name, files, entries) in ShaderLibrary.Programs)
        {
            var source = ShaderLibrary.Source(files);
            Assert.StartsWith(common + "\n", source);
            foreach (var (entry, profile) in entries)
            {
                // The pattern matches a return type, the entry name and "(" at the start of a
                // line, and the lookahead skips "return entry(" so that calls are not counted as
                // definitions.
                var definitions = Regex.Matches(source, $@"^\s*(?!return\b)\w+\s+{entry}\s*\(", RegexOptions.Multiline);
                Assert.True(definitions.Count == 1, $"{name}:{entry} ({profile}) is defined {definitions.Count} times");
            }
        }
    }

    [Fact]
    public void A_missing_fragment_is_refused_by_name()
    {
        var error = Assert.Throws<InvalidOperationException>(() => ShaderLibrary.Source("Common", "Nowhere"));
        Assert.Contains("Nowhere.hlsl", error.Message);
    }
}
