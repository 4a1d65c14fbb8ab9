namespace PelvaLia.Core.Media;

/// <summary>The media library's filter: everything, or one kind of item.</summary>
public enum MediaCategory
{
    All,
    Snapshots,
    Images,
    Videos,
}
