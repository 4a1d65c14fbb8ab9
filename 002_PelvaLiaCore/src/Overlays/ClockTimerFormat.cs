using System.Globalization;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Overlays;

/// <summary>The text of a clock or timer face: wall time, date line and count digits.</summary>
public static class ClockTimerFormat
{
    /// <summary>
    /// <paramref name="utcNow"/> in the zone with id <paramref name="zoneId"/>; an empty or unknown
    /// id gives this machine's local time.
    /// </summary>
    public static DateTime LocalTime(DateTime utcNow, string? zoneId)
    {
        var utc = utcNow.Kind == DateTimeKind.Utc ? utcNow : utcNow.ToUniversalTime();
        if (!string.IsNullOrEmpty(zoneId))
        {
            try { return TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById(zoneId)); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return utc.ToLocalTime();
    }

    /// <summary>The wall time per the hour cycle ("system", "twelve", "twentyFour"), seconds and AM/PM settings.</summary>
    public static string ClockText(DateTime local, CountdownSettings s, CultureInfo? culture)
    {
        culture ??= CultureInfo.CurrentCulture;
        var twelve = s.ClockHourCycle switch
        {
            "twelve" => true,
            "twentyFour" => false,
            _ => culture.DateTimeFormat.ShortTimePattern.Contains('h'),
        };
        var pattern = (twelve ? "h" : "HH") + ":mm" + (s.ClockShowsSeconds ? ":ss" : "");
        if (twelve && s.ClockShowsAMPM) pattern += " tt";
        return local.ToString(pattern, culture);
    }

    /// <summary>The date line for a date style ("weekday", "short", "medium", "long", "full"); null for "none".</summary>
    public static string? DateText(DateTime local, string? style, CultureInfo? culture)
    {
        culture ??= CultureInfo.CurrentCulture;
        return style switch
        {
            "weekday" => local.ToString("dddd", culture),
            "short" => local.ToString("d", culture),
            "medium" => local.ToString("MMM d, yyyy", culture),
            "long" => local.ToString("MMMM d, yyyy", culture),
            "full" => local.ToString("dddd, MMMM d, yyyy", culture),
            _ => null,
        };
    }

    /// <summary>True when a countdown has come under its tenths threshold (a threshold of 0 never shows tenths).</summary>
    public static bool InsideTenths(double remaining, double tenthsThreshold)
        => tenthsThreshold > 0 && remaining < tenthsThreshold;

    /// <summary>Countdown digits: tenths under the threshold, whole seconds rounded up above it.</summary>
    public static string CountdownDigits(double remaining, string? units, double tenthsThreshold)
        => Duration(remaining, units, InsideTenths(remaining, tenthsThreshold), true);

    /// <summary>
    /// A span as digits per <paramref name="units"/>: "auto" (h:mm:ss from an hour, else m:ss),
    /// "hoursMinutesSeconds", "minutesSeconds" or "seconds". A countdown rounds up, so the face
    /// reads zero only at zero; a count up rounds down.
    /// </summary>
    public static string Duration(double seconds, string? units, bool tenths, bool countingDown)
    {
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        // Whole tenths, so one rounding decides every field.
        var t = (long)(countingDown ? Math.Ceiling(seconds * 10 - 1e-9) : Math.Floor(seconds * 10 + 1e-9));
        if (!tenths) t = (countingDown ? (t + 9) / 10 : t / 10) * 10;
        var total = t / 10;
        var fraction = tenths ? "." + (t % 10).ToString(CultureInfo.InvariantCulture) : "";
        long h = total / 3600, m = total / 60 % 60, sec = total % 60;
        var inv = CultureInfo.InvariantCulture;
        return units switch
        {
            "seconds" => total.ToString(inv) + fraction,
            "minutesSeconds" => $"{(total / 60).ToString(inv)}:{sec.ToString("00", inv)}{fraction}",
            "hoursMinutesSeconds" => $"{h.ToString(inv)}:{m.ToString("00", inv)}:{sec.ToString("00", inv)}{fraction}",
            _ => h > 0
                ? $"{h.ToString(inv)}:{m.ToString("00", inv)}:{sec.ToString("00", inv)}{fraction}"
                : $"{m.ToString(inv)}:{sec.ToString("00", inv)}{fraction}",
        };
    }
}
