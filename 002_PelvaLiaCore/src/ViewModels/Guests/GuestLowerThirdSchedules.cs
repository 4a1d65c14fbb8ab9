namespace PelvaLia.Core.ViewModels.Guests;

using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.State;

/// <summary>
/// The ways a guest's lower third can be shown, as menu choices with
/// labels a producer can read.
/// </summary>
public static class GuestLowerThirdSchedules
{
    /// <summary>
    /// Every schedule, in the order the menu lists them.
    /// </summary>
    public static readonly GuestLowerThird.Schedule[] All =
    {
        GuestLowerThird.Schedule.Indefinitely,
        GuestLowerThird.Schedule.OnceShort,
        GuestLowerThird.Schedule.OnceLong,
        GuestLowerThird.Schedule.RepeatingFrequent,
        GuestLowerThird.Schedule.RepeatingOccasional,
    };

    /// <summary>
    /// One schedule's menu label, worked out from the given timings.
    /// </summary>
    public static string Label(GuestLowerThird.Schedule schedule, GuestLowerThird.Timings t) =>
        schedule switch
        {
            GuestLowerThird.Schedule.Indefinitely =>
                L10n.Get("Indefinitely"),
            GuestLowerThird.Schedule.OnceShort =>
                L10n.Get("Once, for %@", Phrase(t.ShortSeconds)),
            GuestLowerThird.Schedule.OnceLong =>
                L10n.Get("Once, for %@", Phrase(t.LongSeconds)),
            GuestLowerThird.Schedule.RepeatingFrequent =>
                L10n.Get("For %@ every %@", Phrase(t.RepeatSeconds), Phrase(t.RepeatPauseSeconds)),
            _ =>
                L10n.Get("For %@ every %@", Phrase(t.OccasionalSeconds), Phrase(t.OccasionalPauseSeconds)),
        };

    /// <summary>
    /// A number of seconds, rounded, as whole minutes when it is at
    /// least a minute and divides evenly, otherwise as seconds.
    /// </summary>
    public static string Phrase(double seconds)
    {
        // Math.Round rounds halves to even, so 89.5 becomes 90 and reads "1 min" while 90.5 also
        // becomes 90. Rounding first lets 119.7 read "2 min".
        var total = (long)Math.Round(seconds);
        // Only exact multiples of a minute read as minutes: 120 gives "2 min", 90 gives "90 sec",
        // and 0 gives "0 sec".
        return total >= 60 && total % 60 == 0
            ? L10n.Get("%lld min", total / 60)
            : L10n.Get("%lld sec", total);
    }
}
