using PelvaLia.Core.Normalization;

namespace PelvaLia.Core.Suite;

/// <summary>How StudioAgent is pointed at SnapPresenter. The loopback pair is always available
/// as the safe automatic choice; choosing a device is explicit.</summary>
public static class SnapPresenterTargets
{
    /// <summary>Automatic choice — the same machine always works, even without discovery.</summary>
    public const string Auto = "auto";
    /// <summary>A manually-typed host.</summary>
    public const string Address = "address";
    /// <summary>A specific device by its stable id, so a renamed device stays selectable.</summary>
    public const string IdPrefix = "id:";

    /// <summary>Sessions for one configuration.<list type="bullet">
    ///   <item>A typed address is used as it is; a chosen device must have been found.</item>
    ///   <item>Otherwise a device with a remembered pairing is preferred, else the only device found.</item>
    ///   <item>When SnapPresenter also runs here, automatic alternates between the loopback pair
    ///   and that device — a machine whose network blocks multicast
    ///   would otherwise never be reached however long it keeps looking.</item>
    /// </list></summary>
    public static (SnapPresenterTarget? Target, string Status) Resolve(
        string selection, string manualAddress,
        IReadOnlyList<DiscoveredPresenter> found, SnapPresenterPairing pairing,
        bool presenterRunsHere, ref int automaticAttempt,
        int localPort, int remotePort)
    {
        static SnapPresenterTarget Remote(DiscoveredPresenter p)
            => new(p.Host, p.Port, false, p.Id, null, p.Name);

        var loopback = new SnapPresenterTarget("127.0.0.1", localPort, true, null, null,
            Strings.SnapPresenterLocalName);

        if (selection == Address)
        {
            var typed = manualAddress.Trim();
            var isLoopback = SnapPresenterPairing.IsLoopbackHost(typed);
            // The default port depends on whether the typed host is this machine. An entry that
            // cannot be parsed yields no target and a prompt instead.
            if (SnapPresenterPairing.ParseAddress(typed, isLoopback ? localPort : remotePort) is not var (host, port))
                return (null, "Enter SnapPresenter's address");
            // A typed loopback address really is this machine.
            return (new SnapPresenterTarget(host, port, isLoopback, pairing.InstanceIdForAddress(typed), typed, typed), null);
        }

        // A chosen device is exact. Even its status must not fall back to another presenter.
        if (selection.StartsWith(IdPrefix, StringComparison.Ordinal))
        {
            var wanted = selection[IdPrefix.Length..];
            return found.FirstOrDefault(p => p.Id == wanted) is { } exact
                ? (Remote(exact), null)
                : (null, "Searching for SnapPresenter…");
        }

        // A remembered pairing wins. With several unpaired devices none is picked, since only a
        // single found device is unambiguous.
        var paired = found.FirstOrDefault(p => pairing.Token(p.Id) is not null)
                     ?? (found.Count == 1 ? found[0] : null);

        // Without a local presenter there is no loopback option, and the attempt counter is left
        // untouched.
        if (!presenterRunsHere)
            return paired is not null
                ? (Remote(paired), null)
                : (null, "Searching for SnapPresenter…");

        // Same machine: loopback on one attempt, then any other device on the next.
        var automaticRemote = automaticAttempt % 2 != 0;
        // The counter advances on every call that reaches this point. Attempts 0, 2 and 4 use
        // loopback, and attempts 1 and 3 use the remote device.
        automaticAttempt++;
        // With no remote candidate, every attempt falls back to loopback.
        return automaticRemote && paired is not null
            ? (Remote(paired), null)
            : (loopback, null);
    }
}
