using PelvaLia.Media.Compositor;

namespace PelvaLia.Media.Recording;

/// <summary>
/// A per-mode encoder whose input is already a composited frame. Wiring composites once and
/// hands the SAME frame to both the 1080p encoder and a 4K ProgramTarget
/// encoder — this interface is what makes the recorder able to pick that source without
/// knowing concrete encoder types.
/// </summary>
public interface IProgramBacked
{
    /// <summary>The frame this encoder records.</summary>
    ProgramFrame Frame { get; }
}
