namespace PelvaLia.Core.Settings;

/// <summary>What the user said they are making, asked once by the coach; it picks the lessons
/// and the pack suggested first. Unspecified until answered.</summary>
public enum ProductionKind
{
    Unspecified,
    Church,
    LiveStream,
    Program,
    Sports,
}
