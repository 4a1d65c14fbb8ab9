/*
 * Describes how an establishment attempt ended. Each failure has a distinct kind, and a result
 * wraps an optional failure, where null means success. A failure can carry free-text detail and
 * the capability bits that were missing.
 */
namespace PelvaLia.Core.Suite
{
    /// <summary>
    /// Why an establishment attempt did not produce a pairing.
    ///
    /// <para>
    /// Distinct kinds, not one generic "failed": <see cref="Incorrect"/> means retyping the code can help;
    /// <see cref="Unreachable"/> means it cannot.
    /// </para>
    /// </summary>
    public enum SuiteFailureKind
    {
        /// <summary>
        /// Success is expressed as a null Failure, not as this value. Fail(None) would still count
        /// as a failure.
        /// </summary>
        None = 0,
        /// <summary>The code was wrong.</summary>
        Incorrect = 1,
        /// <summary>Too many wrong codes from that peer; the responder is refusing further attempts for a while.</summary>
        RateLimited = 2,
        NotLinked = 3,
        Unreachable = 4,
        Timeout = 5,
        /// <summary>The challenge lapsed or was never issued. Re-establish instead of retrying the code.</summary>
        ChallengeExpired = 6,
        /// <summary>The responder answered with a signal this product does not know.</summary>
        UnknownReply = 7,
        Replayed = 8,
        MalformedReply = 9,
        /// <summary>The pairing exists but was not granted what this product needs.</summary>
        CapabilityNotGranted = 10,
        Declined = 11,
    }

    /// <summary>
    /// default(SuiteHandshakeResult) also has a null Failure, so an uninitialised result reports
    /// IsSuccess as true.
    /// </summary>
    public readonly record struct SuiteHandshakeResult(SuiteFailure? Failure)
    {
        public bool IsSuccess => Failure is null;
        public static SuiteHandshakeResult Success => new(null);
        /// <summary>
        /// Missing matters for CapabilityNotGranted; among these files only Verify fills it in.
        /// </summary>
        public static SuiteHandshakeResult Fail(SuiteFailureKind kind, string? detail = null,
            SuiteCapability missing = SuiteCapability.None)
            => new(new SuiteFailure(kind, detail, missing));
    }

    public readonly record struct SuiteFailure(
        SuiteFailureKind Kind,
        string? Detail = null,
        SuiteCapability Missing = SuiteCapability.None);
}
