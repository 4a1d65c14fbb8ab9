/*
 * Reduces a camera source's network state to at most one verdict. The verdict gives a severity, a
 * sentence for the user and whether to offer the network settings. The first check that matches
 * returns, so a later condition never hides an earlier one.
 */
namespace PelvaLia.Core.Cameras;

/// How serious a network-failure verdict for a camera source is.
public enum VerdictSeverity
{
    Informational,
    Warning,
    Blocking,
}

/// The one network-failure verdict for a camera source.
public sealed record NetworkVerdict(
    VerdictSeverity Severity,
    string Description,
    bool OpensNetworkSettings);

public static class NetworkFailureExplanation
{
    /// Precedence is fixed: firewall blocking first (it blocks every source), then
    /// "this source never sent a frame", then the source's status, then an
    /// informational-only note about a bandwidth fallback.
    public static NetworkVerdict? Verdict(
        string sourceName,
        SourceStatus status,
        bool hasNeverDeliveredFrame,
        bool didAutoFallbackToLowBandwidth,
        NetworkAccess access)
    {
        // A failed network access check outranks everything, since no source can be received. This
        // sentence doesn't name the source.
        if (access == NetworkAccess.Failed)
        {
            return new NetworkVerdict(
                VerdictSeverity.Blocking,
                "PelvaLia is blocked by the firewall, so it cannot find or receive any NDI camera.",
                OpensNetworkSettings: true);
        }
        if (hasNeverDeliveredFrame)
        {
            // This case and the access failure above are the only verdicts that open the network
            // settings.
            return new NetworkVerdict(
                VerdictSeverity.Blocking,
                "'" + sourceName + "' is discovered on the network but has never sent a single frame — "
                    + "almost always a firewall blocking PelvaLia.",
                OpensNetworkSettings: true);
        }
        // Statuses other than these three fall through to the bandwidth check.
        switch (status)
        {
            case SourceStatus.Disconnected:
                return new NetworkVerdict(
                    VerdictSeverity.Blocking,
                    "'" + sourceName + "' has dropped off the network.",
                    OpensNetworkSettings: false);
            case SourceStatus.Black:
                return new NetworkVerdict(
                    VerdictSeverity.Warning,
                    "'" + sourceName + "' is connected but sending a black picture.",
                    OpensNetworkSettings: false);
            case SourceStatus.Frozen:
                return new NetworkVerdict(
                    VerdictSeverity.Warning,
                    "'" + sourceName + "' is connected but the picture has stopped updating.",
                    OpensNetworkSettings: false);
        }
        // This is reached only when nothing above applies, so a bandwidth note never hides a
        // fault.
        if (didAutoFallbackToLowBandwidth)
        {
            return new NetworkVerdict(
                VerdictSeverity.Informational,
                "'" + sourceName + "' automatically switched to a lower-bandwidth stream "
                    + "after the network could not keep up with full quality.",
                OpensNetworkSettings: false);
        }
        // Null means there is nothing about this source's network to tell the user.
        return null;
    }

    /// <summary>
    /// Only Failed changes the verdict. Checking, Granted and Unconfirmed all let the source-level
    /// checks run.
    /// </summary>
    public enum NetworkAccess
    {
        Checking,
        Granted,
        Failed,
        Unconfirmed,
    }
}
