namespace PelvaLia.Core.Overlays;

/// <summary>
/// Stable string keys for text rasterization and the text texture cache.
/// </summary>
public static class OverlayKeys
{
    /// <summary>
    /// Carries no "img:" or "ov:" prefix, so it can never equal an image key or a slot key.
    /// </summary>
    public const string Black = "black";

    /// <summary>Image rasterization key (stamp changes force a re-read after edits).</summary>
    public static string Image(string path, long stamp) => "img:" + stamp.ToString("X") + "|" + path;

    /// <summary>Rasterization key for one named text slot, optionally laid out for a part.</summary>
    public static string Slot(string id, string part = "") =>
        part.Length == 0 ? "ov:" + id : "ov:" + id + ":" + part;
}
