// One row of a content advisory, as the ViewModel states it.

namespace PelvaLia.Core.ViewModels.Recording
{
    /// <summary>
    /// Value equality covers all four members, including the display texts.
    /// </summary>
    public sealed record IsoRow(string Id, string Label, string StateText, IsoRowTone Tone);
}
