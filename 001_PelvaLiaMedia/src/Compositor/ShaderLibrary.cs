/*
 * Loads HLSL fragments embedded in the assembly, joins them into one source text per program, and
 * compiles named entry points to bytecode with D3DCompiler. Programs lists each program's fragment
 * files in join order along with its entry and profile pairs. A caller passes Files to Source,
 * then passes each pair to Compile on that joined text. Missing resources and compile errors both
 * surface as InvalidOperationException.
 */
using System.Text;
using Vortice.D3DCompiler;

namespace PelvaLia.Media.Compositor;

/// <summary>
/// Layer shading programs, built from embedded HLSL fragments. The Common source
/// comes first in every program so each entry sees the shared definitions.
/// </summary>
public static class ShaderLibrary
{
    static string Resource(string file)
    {
        // Resource names are built as "Shaders." + file + ".hlsl", so Blend becomes
        // Shaders.Blend.hlsl. A null stream throws instead of letting partial source reach the
        // compiler.
        using var stream = typeof(ShaderLibrary).Assembly
                               .GetManifestResourceStream("Shaders." + file + ".hlsl")
            ?? throw new InvalidOperationException($"Embedded shader {file}.hlsl is missing");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Fragments are joined in argument order with a newline between them, so each file can use
    /// only what appears in the files before it.
    /// </summary>
    public static string Source(params string[] files)
        => string.Join("\n", files.Select(Resource));

    public static byte[] Compile(string source, string sourceName, string entry,
                                 string profile)
    {
        // Strictness rejects deprecated syntax, and level 3 is the highest optimization. Both
        // flags apply to every entry compiled here.
        var flags = ShaderFlags.EnableStrictness | ShaderFlags.OptimizationLevel3;
        var result = Compiler.Compile(source, null, null, entry, sourceName, profile,
                                      flags, out var blob, out var errors);
        // A null blob counts as failure too. The message prefers the compiler's error text and
        // falls back to the result code, as in "Layer.hlsl:PSLayer: ...".
        if (result.Failure || blob is null)
            throw new InvalidOperationException(
                $"{sourceName}:{entry}: {errors?.AsString() ?? result.ToString()}");
        try
        {
            // The bytecode is copied into a managed array before the finally block releases the
            // blob, so the returned array outlives the native buffer.
            ReadOnlySpan<byte> bytes = blob.AsSpan();
            return bytes.ToArray();
        }
        finally
        {
            blob.Dispose();
            errors?.Dispose();
        }
    }

    /// <summary>
    /// Each Entries pair is compiled against its own program's joined Files. Entry names such as
    /// VSFull, PSBlur and PSCopy appear in both Fullscreen and Effects and are built separately for
    /// each program.
    /// </summary>
    public static readonly
        (string Name, string[] Files, (string Entry, string Profile)[] Entries)[]
        Programs =
        [
            ("Layer", ["Common", "Blend", "Layer"],
                [("VSLayer", "vs_5_0"), ("PSLayer", "ps_5_0")]),
            ("Fullscreen", ["Common", "Fullscreen"],
                [("VSFull", "vs_5_0"), ("PSCopy", "ps_5_0"), ("PSBlur", "ps_5_0"),
                 ("PSSolid", "ps_5_0"), ("PSEffects", "ps_5_0"),
                 ("PSTransition", "ps_5_0")]),
            ("Effects", ["Common", "Fullscreen", "Effects"],
                [("VSFull", "vs_5_0"), ("PSBlur", "ps_5_0"), ("PSCopy", "ps_5_0"),
                 ("PSCropZoom", "ps_5_0"), ("PSZoomBlur", "ps_5_0"),
                 ("PSKaleidoscope", "ps_5_0"), ("PSPixellate", "ps_5_0"),
                 ("PSBump", "ps_5_0"), ("PSLens", "ps_5_0"),
                 ("PSChromaSplit", "ps_5_0"), ("PSBokeh", "ps_5_0"),
                 ("PSMaskedVariableBlur", "ps_5_0"), ("PSDirBlur", "ps_5_0"),
                 ("PSSharpenLuminance", "ps_5_0"), ("PSMaskBlend", "ps_5_0"),
                 ("PSMix", "ps_5_0"), ("PSAddGain", "ps_5_0"),
                 ("PSHighlights", "ps_5_0"), ("PSScreenMix", "ps_5_0"),
                 ("PSGain", "ps_5_0"), ("PSMaskedExposure", "ps_5_0"),
                 ("PSExposure", "ps_5_0"), ("PSGlow", "ps_5_0"),
                 ("PSGradient", "ps_5_0"), ("PSOver", "ps_5_0"),
                 ("PSDilate", "ps_5_0"), ("PSRingDiff", "ps_5_0"),
                 ("PSOutlineColor", "ps_5_0"), ("PSGlitchEdge", "ps_5_0"),
                 ("PSGrade", "ps_5_0"), ("PSThermal", "ps_5_0"),
                 ("PSComic", "ps_5_0"), ("PSLineOverlay", "ps_5_0"),
                 ("PSHalftone", "ps_5_0"), ("PSFalseColor", "ps_5_0"),
                 ("PSStripes", "ps_5_0"), ("PSColorCube", "ps_5_0"),
                 ("PSVisualFx", "ps_5_0"), ("PSMonitor", "ps_5_0"),
                 ("PSVignette", "ps_5_0"), ("PSEdgeBlend", "ps_5_0"),
                 ("PSBandMask", "ps_5_0"), ("PSGrain", "ps_5_0"),
                 ("PSAspect", "ps_5_0"), ("PSLeaks", "ps_5_0"),
                 ("PSImpact", "ps_5_0")]),
        ];
}
