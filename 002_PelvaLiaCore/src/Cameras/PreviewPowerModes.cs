namespace PelvaLia.Core.Cameras;

/// <summary>
/// What each preview power mode means: its 16:9 frame width, its frame rate, its
/// persisted and displayed names, and the mode one step below it.
/// </summary>
public static class PreviewPowerModes
{
    /// <summary>
    /// Off is 0 wide, so its pixel cost is 0.
    /// </summary>
    public static int Width(PreviewPowerMode m) => m switch
    {
        PreviewPowerMode.High => 1920,
        PreviewPowerMode.Med => 854,
        PreviewPowerMode.Low => 256,
        _ => 0
    };

    /// <summary>
    /// Off has a rate of 0. PumpInterval handles Off before dividing by this.
    /// </summary>
    public static int FrameRate(this PreviewPowerMode m) => m switch
    {
        PreviewPowerMode.High => 30,
        PreviewPowerMode.Med => 10,
        PreviewPowerMode.Low => 1,
        _ => 0
    };

    /// <summary>The value stored in settings.</summary>
    public static string Raw(this PreviewPowerMode m) => m switch
    {
        PreviewPowerMode.High => "high",
        PreviewPowerMode.Med => "med",
        PreviewPowerMode.Low => "low",
        _ => "off"
    };

    /// <summary>
    /// For display only. Parse reads the lowercase stored values case-sensitively, so passing it
    /// any display name gives High.
    /// </summary>
    public static string DisplayName(PreviewPowerMode m) => m switch
    {
        PreviewPowerMode.High => "High",
        PreviewPowerMode.Med => "Med",
        PreviewPowerMode.Low => "Low",
        _ => "Off"
    };

    public static string Blurb(PreviewPowerMode m) => m switch
    {
        PreviewPowerMode.High => "Smoother previews",
        PreviewPowerMode.Med => "Balanced performance",
        PreviewPowerMode.Low => "Better performance",
        _ => "Lowest performance"
    };

    /// <summary>Reads a stored value; anything unknown is High.</summary>
    public static PreviewPowerMode Parse(string raw) => raw switch
    {
        "med" => PreviewPowerMode.Med,
        "low" => PreviewPowerMode.Low,
        "off" => PreviewPowerMode.Off,
        _ => PreviewPowerMode.High
    };

    /// <summary>The next mode down; Low and Off stay where they are.</summary>
    public static PreviewPowerMode SteppedDown(PreviewPowerMode m) => m switch
    {
        PreviewPowerMode.High => PreviewPowerMode.Med,
        PreviewPowerMode.Med => PreviewPowerMode.Low,
        _ => m
    };

    /// <summary>Seconds between preview frames; while off, the given idle interval.</summary>
    public static double PumpInterval(PreviewPowerMode m, double offIntervalSeconds = 2.0) =>
        m == PreviewPowerMode.Off ? offIntervalSeconds : 1.0 / FrameRate(m);

    /// <summary>
    /// Height is taken as width × 9/16. High: 1920 × 1080 × 30 = 62,208,000. Med: about 4.1
    /// million. Low: 256 × 144 × 1 = 36,864. Off: 0.
    /// </summary>
    public static double PixelsPerSecond(PreviewPowerMode m) =>
        (double)Width(m) * Width(m) * 9.0 / 16.0 * FrameRate(m);
}
