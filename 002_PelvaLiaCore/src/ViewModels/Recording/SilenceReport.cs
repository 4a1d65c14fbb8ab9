// What the core's detector returns: the silent stretches and a caveat.

using System.Collections.Generic;
using PelvaLia.Core.Recording;

namespace PelvaLia.Core.ViewModels.Recording
{
    /// <summary>
    /// Stretches holds both safe cuts and bookmarks, and SilenceReview splits them.
    /// </summary>
    public sealed record SilenceReport(IReadOnlyList<RecordingSilence.Stretch> Stretches, string Caveat);
}
