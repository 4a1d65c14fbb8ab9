using System;

namespace PelvaLia.Core.Companion.Link
{
    /// <summary>
    /// Monotonic-seconds helper. Thresholds are given in seconds, while
    /// <c>TimeProvider.GetTimestamp()</c> returns ticks at a provider-defined
    /// frequency; the provider is injectable (a real monotonic clock in
    /// production, a fake one under tests), so the conversion is made explicit here.
    /// Only differences of these readings are meaningful.
    /// </summary>
    public static class MonotonicClock
    {
        /// <summary>
        /// The provider's current timestamp converted to seconds, using its
        /// <c>TimestampFrequency</c>. This is the one place the conversion lives.
        /// </summary>
        public static double Seconds(TimeProvider time)
            => time.GetTimestamp() / (double)time.TimestampFrequency;
    }
}
