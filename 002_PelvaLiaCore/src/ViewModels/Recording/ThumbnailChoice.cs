// A candidate thumbnail frame: its time, score, the reasons for the score and
// the encoded image.

using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.Recording
{
    /// <summary>
    /// Record equality compares Reasons and Jpeg by reference, not by contents.
    /// </summary>
    public sealed record ThumbnailChoice(double At, double Score, IReadOnlyList<string> Reasons, byte[] Jpeg);
}
