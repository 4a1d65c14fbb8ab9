namespace PelvaLia.Core.Control;

/// <summary>
/// The server reads its settings through this rather than from the web layer's
/// AppSettings. Three reasons, in order of how much they matter.
///
/// First, thread affinity: WebPageSettings starts its background save from the
/// property setter, and that must happen on the UI thread. A server running in the
/// app would find itself writing settings from wherever a phone's request happened
/// to land.
///
/// Second, it is what took the server from the App project to Core. The domain
/// assembly does not reference the page layer, and the server has no business
/// importing an admin page to read a port number.
///
/// Third, it makes the behaviour settings testable. A test that stood up a real
/// AppSettings would write into the developer's settings directory, which is the
/// same instance KeyStoreIsolation has to go to some trouble to leave alone for
/// the key stores.
///
/// What stays on the admin page and is therefore not here: device registrations,
/// known-device pins, observed addresses, the port-lost acknowledgement. Those are
/// facts about outside networks the server observes; the page presents them. The
/// listen address is different — the server establishes it, durably, deliberately.
/// </summary>
public interface IControlSettings
{
    /// <summary>
    /// PanelAllowsOnAir is the only member with a setter. Every other setting is read-only through
    /// this interface, so the server cannot change it here.
    /// </summary>
    int Port { get; }
    bool AllowsLan { get; }

    // The panel's own switch for on-air. It stays the *ceiling* either way; this
    // turns the First Response part of it off without touching the key.
    bool PanelAllowsOnAir { get; set; }

    /// <summary>
    /// A double in seconds, so fractional durations such as 0.5 are allowed.
    /// </summary>
    double SlowMoveSeconds { get; }
}
