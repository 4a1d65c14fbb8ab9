using System;

namespace PelvaLia.Core.Creators
{
    /// <summary>Freeze hold + slide math, pure so every case is a few asserts.
    /// Usage:
    ///     var (frozen, t) = FreezeMath.State(elapsed, hold, slide);
    ///     var (offX, offY) = FreezeMath.CardOffset(centered, t);
    /// </summary>
    public static class FreezeMath
    {
        /// <summary>Whether a freeze is still active at
        /// <paramref name="elapsed"/> seconds past its start, and the freeze
        /// slide-in amount (easeOutCubic, 0..1) at that moment.</summary>
        public static (bool Frozen, double Amount) State(double elapsed, double hold, double slide)
        {
            // Before the start, the freeze counts as on, with the card fully off-screen.
            if (elapsed < 0) return (true, 0);
            // A hold of 0 or less never expires. A positive hold ends at exactly that many
            // seconds.
            if (hold > 0 && elapsed >= hold) return (false, 0);
            if (slide <= 0) return (true, 1);
            var u = Math.Min(1, elapsed / slide);
            // easeOutCubic: with a slide of 0.4 and elapsed 0.2, u is 0.5, giving an amount of 1 -
            // 0.125 = 0.875.
            return (true, 1 - Math.Pow(1 - u, 3));
        }

        /// <summary>Card slide-in offset, in units of the card's own width
        /// (lower-left) or height (centered) so the caller never needs pixels.</summary>
        public static (double OffsetX, double OffsetY) CardOffset(bool centered, double amount)
        {
            // With an amount of 0.875, the remaining 0.125 places a lower-left card 0.125 widths
            // to the left, or a centered card 0.03125 heights off in Y. A centered card never
            // travels more than a quarter height.
            var remaining = 1 - Math.Clamp(amount, 0, 1);
            return centered ? (0, remaining * 0.25) : (-remaining, 0);
        }
    }
}
