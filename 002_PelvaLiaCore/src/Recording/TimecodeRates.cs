using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// Numeric and formatting helpers for the shared <see cref="TimecodeRate"/>.
/// </summary>
/// <remarks>
/// Each rate has a nominal display base (the number of frames per second the
/// timecode counts to), an actual frames-per-second value, drop-frame
/// accounting for the fractional NTSC rates, and a compact display name
/// ("23.976", "29.97 DF").
/// </remarks>
public static class TimecodeRates
{
    /// <summary>Integer display base used for timecode counting.</summary>
    public static int Nominal(this TimecodeRate r) => r switch
    {
        TimecodeRate.Fps23_976 or TimecodeRate.Fps24 => 24,
        TimecodeRate.Fps25 => 25,
        TimecodeRate.Fps29_97 or TimecodeRate.Fps30 => 30,
        TimecodeRate.Fps50 => 50,
        _ => 60,
    };

    /// <summary>The rate's actual frames per second (24000/1001 fractional rates, else nominal).</summary>
    public static double Actual(this TimecodeRate r) => r switch
    {
        TimecodeRate.Fps23_976 => 24.0 * 1000.0 / 1001.0,
        TimecodeRate.Fps24 => 24.0,
        TimecodeRate.Fps25 => 25.0,
        TimecodeRate.Fps29_97 => 30.0 * 1000.0 / 1001.0,
        TimecodeRate.Fps30 => 30.0,
        TimecodeRate.Fps50 => 50.0,
        TimecodeRate.Fps59_94 => 60.0 * 1000.0 / 1001.0,
        _ => 60.0,
    };

    /// <summary>Frames dropped per minute for drop-frame rates (else 0).</summary>
    public static int DroppedPerMinute(this TimecodeRate r) => r switch
    {
        TimecodeRate.Fps29_97 => 2,
        TimecodeRate.Fps59_94 => 4,
        _ => 0,
    };

    /// <summary>
    /// Only 29.97 and 59.94 count as drop-frame. 23.976 is fractional but drops nothing, so it
    /// stays non-drop.
    /// </summary>
    public static bool IsDropFrame(this TimecodeRate r) => r.DroppedPerMinute() > 0;

    /// <summary>The short, raw form ("29.97", "23.976", "60"), without any "DF" suffix.</summary>
    public static string Raw(this TimecodeRate r) => r switch
    {
        TimecodeRate.Fps23_976 => "23.976",
        TimecodeRate.Fps24 => "24",
        TimecodeRate.Fps25 => "25",
        TimecodeRate.Fps29_97 => "29.97",
        TimecodeRate.Fps30 => "30",
        TimecodeRate.Fps50 => "50",
        TimecodeRate.Fps59_94 => "59.94",
        _ => "60",
    };

    /// <summary>
    /// Maps a sidecar's raw label ("29.97", "23.976", or "60") back to its
    /// <see cref="TimecodeRate"/>, or <see langword="null"/> when the label is null/unknown.
    /// </summary>
    public static TimecodeRate? FromRaw(string? raw) =>
        Enum.GetValues<TimecodeRate>().Cast<TimecodeRate?>()
            .FirstOrDefault(r => Raw(r!.Value) == raw);

    /// <summary>
    /// Fps29_97 gives "29.97 DF" and Fps59_94 gives "59.94 DF". Fps23_976 gives plain "23.976",
    /// because it is not drop-frame.
    /// </summary>
    public static string DisplayName(this TimecodeRate r) =>
        r.IsDropFrame() ? r.Raw() + " DF" : r.Raw();
}
