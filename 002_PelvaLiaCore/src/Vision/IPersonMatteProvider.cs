using PelvaLia.Core.Cameras;

namespace PelvaLia.Core.Vision;

/// <summary>Person-segmentation matte seam.</summary>
public interface IPersonMatteProvider
{
    /// <summary>Segments the person from <paramref name="frame"/>.</summary>
    PersonMatte? Segment(BgraFrame frame);
}
