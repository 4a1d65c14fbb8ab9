namespace PelvaLia.Core.Compositing;

/// <summary>
/// Fill is 0, which is what makes it the default.
/// </summary>
public enum FitMode
{
    Fill,       // preserve aspect ratio, crop to fill (default)
    Fit,        // preserve aspect ratio, fit inside (can have letterbox/pillarbox bars)
    Stretch,    // ignore aspect ratio, stretch to fill
    Center,     // preserve aspect ratio, fit inside, edge texels repeat beyond the picture
}
