/*
 * Backs a settings page with two separate pairing flows plus the StudioConnect secure-transport
 * options. The Suite Mesh part passes pairing state, code entry, unpairing and tool queries to the
 * mesh client, and turns its raw answers into display text through SuiteBrainAnswers. The Word On
 * Top part works only when a StudioConnect client was supplied and pairs only while that client is
 * connected. The transport settings write both to the shared SuiteOptions and to preferences, so
 * the running value and the stored value change together. Expression-bodied texts are run through
 * L10n each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Platform;
using PelvaLia.Core.Suite;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>
/// The pair-related half of <c>SuiteSettingsPage</c>. Two independent links live
/// on this page and this model keeps them that way: Suite Mesh (SnapSermons) and
/// Word On Top (StudioConnect). Nothing here hands one's trust to the other.
/// </summary>
public sealed class SuitePairingViewModel
{
    /// <summary>
    /// Preference key under which the RequireEncrypted setter stores its bool.
    /// </summary>
    public const string RequireEncryptedKey = "studioConnect.requireEncrypted";
    /// <summary>
    /// Preference key under which the handshake-timeout setter stores the seconds, as an
    /// invariant-culture string.
    /// </summary>
    public const string HandshakeTimeoutKey = "studioConnect.tlsHandshakeTimeoutSeconds";

    private readonly SuiteMeshPairingClient _mesh;
    /// <summary>
    /// Null when Word On Top is unavailable. Every Word On Top member checks for this and then
    /// gives false, empty text, an empty list or no action.
    /// </summary>
    private readonly StudioConnectClient? _wordOnTop;
    private readonly SuiteOptions _options;
    private readonly IPreferences _prefs;
    /// <summary>
    /// Optional, so SecureStatus is empty when no status source is given.
    /// </summary>
    private readonly StudioConnectTlsStatus? _tls;

    public SuitePairingViewModel(
        SuiteMeshPairingClient mesh,
        StudioConnectClient? wordOnTop,
        SuiteOptions options,
        IPreferences prefs,
        StudioConnectTlsStatus? tls = null)
    {
        _mesh = mesh;
        _wordOnTop = wordOnTop;
        _options = options;
        _prefs = prefs;
        _tls = tls;
    }

    // ---------------------------------------------------------------------
    // Suite Mesh with SnapSermons.
    // ---------------------------------------------------------------------

    /// <summary>The card heading. Static, so the page can bind it once.</summary>
    public static string Title => Localization.L10n.Get("Suite Mesh Pairing");

    /// <summary>
    /// Being expression-bodied, the lookup runs on every read and so follows the current language.
    /// </summary>
    public static string Intro =>
        Localization.L10n.Get("Pair with SnapSermons to ask it for the current sermon, live scripture, or search its library.");

    public bool IsPaired => _mesh.IsPaired;

    /// <summary>Column header for the paired summary.</summary>
    public static string PairedHeader => Localization.L10n.Get("PELVALIA ↔ SNAPSERMONS");

    /// <summary>
    /// The date is PairedSince, or the current time if that is null, shown in local time as a short
    /// date ("d") in the current culture. The second placeholder reflects the live connection. The
    /// result is empty when not paired.
    /// </summary>
    public string PairedStatus =>
        _mesh.IsPaired
            ? Localization.L10n.Get("Established %@ · %@",
                (_mesh.PairedSince ?? DateTimeOffset.UtcNow).ToLocalTime()
                    .ToString("d", System.Globalization.CultureInfo.CurrentCulture),
                _mesh.IsConnectedToSnapSermons
                    ? Localization.L10n.Get("connected now")
                    : Localization.L10n.Get("not connected right now"))
            : "";

    public static string UnpairText => Localization.L10n.Get("Unpair");

    public void Unpair() => _mesh.Unpair();

    /// <summary>
    /// True while the mesh client is waiting for a code, and the page shows the code prompt from
    /// it.
    /// </summary>
    public bool ShowsCodePrompt => _mesh.IsWaitingForCode;

    public static string CodePromptTitle =>
        Localization.L10n.Get("SnapSermons is showing a pairing code");

    public static string CodePromptMessage =>
        Localization.L10n.Get("Type the code exactly as SnapSermons is displaying it, before it expires.");

    public static string CodeFieldPlaceholder => Localization.L10n.Get("6-digit code");

    /// <summary>
    /// Needs only one non-whitespace character. The six-digit hint is not enforced here, so "abc"
    /// passes while "   " trims to length 0 and fails.
    /// </summary>
    public static bool IsValidCodeText(string text) => text.Trim().Length > 0;

    public void SubmitCode(string text)
    {
        // The untrimmed text is what gets submitted. Whitespace-only input is dropped without any
        // message.
        if (IsValidCodeText(text)) _mesh.SubmitCode(text);
    }

    public void CancelCode() => _mesh.CancelPendingCode();

    /// <summary>
    /// Empty until the mesh client has recorded an outcome.
    /// </summary>
    public string OutcomeText => _mesh.LastOutcome?.Message() ?? "";

    // --- Asking SnapSermons ---------------------------------------------

    public static string AskTitle => Localization.L10n.Get("Ask SnapSermons");

    /// <summary>
    /// Mirrors IsPaired, because a query needs an established pairing.
    /// </summary>
    public bool CanAsk => _mesh.IsPaired;

    public async System.Threading.Tasks.Task<string> AskAsync(SuiteBrainTool tool, string? query = null)
    {
        // The client answers with a value or an error, handed back together as a tuple.
        var (value, error) = await _mesh.QueryToolAsync(tool, query);
        // An error takes precedence over any value, and its message is returned unchanged.
        if (error is { } e) return e.Message();
        // A null value becomes an empty string, so each parser below always gets text.
        var text = value ?? "";

        switch (tool)
        {
            case SuiteBrainTool.CurrentSermon:
                // If the parser finds no sermon, for example because none is open, the fallback
                // message is returned instead.
                if (SuiteBrainAnswers.ParseCurrentSermon(text) is not { } s)
                    return Localization.L10n.Get("No sermon is currently open in SnapSermons.");
                // The topic count is optional. With 3 topics the line gains " · 3 topic(s)";
                // without a count nothing is appended.
                var detail = s.TopicCount is { } count
                    ? " · " + Localization.L10n.Get("%lld topic(s)", count)
                    : "";
                // Produces, for example, "Title — Speaker · 3 topic(s)".
                return s.Title + " — " + s.Speaker + detail;

            case SuiteBrainTool.LiveScripture:
                var line = SuiteBrainAnswers.ParseLiveScripture(text);
                // A null line means nothing is live.
                return line is not null
                    ? Localization.L10n.Get("Live: %@", line)
                    : Localization.L10n.Get("Nothing is live in SnapSermons right now.");

            // Every other tool is treated as a search, and its text goes through the
            // search-results parser.
            default:
                var results = SuiteBrainAnswers.ParseSearchResults(text);
                // Results appear one per line, joined with the platform newline.
                return results.Count == 0
                    ? Localization.L10n.Get("No matching sermons.")
                    : string.Join(System.Environment.NewLine, results);
        }
    }

    public static string CurrentSermonText => Localization.L10n.Get("Current Sermon");
    public static string LiveScriptureText => Localization.L10n.Get("Live Scripture");
    public static string SearchPlaceholder => Localization.L10n.Get("Search sermons…");
    public static string SearchText => Localization.L10n.Get("Search");

    // ---------------------------------------------------------------------
    // The same pairing, for another device's camera (Word On Top). StudioConnect
    // only, never Suite Mesh: the code is on Word On Top, so a mesh digit string
    // could not be correct here and would prove nothing anyway.
    // ---------------------------------------------------------------------

    public bool WordOnTopAvailable => _wordOnTop != null;
    public static string CodeFieldTitle => Localization.L10n.Get("Code shown on Word On Top");
    public static string PairText => Localization.L10n.Get("Pair");

    /// <summary>
    /// Needs a client that reports IsConnected and a code with some non-whitespace content. A null
    /// client gives false.
    /// </summary>
    public bool CanPair(string code) =>
        _wordOnTop is { IsConnected: true } && code.Trim().Length > 0;

    /// <summary>Sends the pair proof itself; the host response is what accepts the pairing.</summary>
    public void Pair(string code)
    {
        // CanPair returns true only when _wordOnTop is non-null. The code is passed on untrimmed.
        if (CanPair(code)) _wordOnTop!.Pair(code);
    }

    /// <summary>Plain text. The host name and any failure reason are network input.</summary>
    public string PairingMessage => _wordOnTop?.PairingState switch
    {
        StudioConnectPairingState.WaitingForHost   => Localization.L10n.Get("Waiting for Word On Top to confirm the code..."),
        StudioConnectPairingState.Paired           => Localization.L10n.Get("Paired. Content now travels encrypted."),
        StudioConnectPairingState.Rejected r       => r.Message,
        StudioConnectPairingState.Failed f         => f.Message,
        _                                          => "",
    };

    // ---------------------------------------------------------------------
    // The secure-transport switch and the devices it governs (spec §4.6).
    // Kept here, beside the socket approvals it shares a status line with, so
    // someone who just chose to drop StudioConnect sees the devices immediately.
    // ---------------------------------------------------------------------

    public static string RequireEncryptedTitle =>
        Localization.L10n.Get("Require encrypted StudioConnect");

    public bool RequireEncrypted
    {
        // Reads the shared options object, so a change made through that same instance elsewhere
        // shows up here.
        get => _options.RequireEncrypted;
        set
        {
            // Updates the in-memory options used now, then persists the value under
            // RequireEncryptedKey for later reads.
            _options.RequireEncrypted = value;
            _prefs.SetBool(RequireEncryptedKey, value);
        }
    }

    public static string HandshakeTimeoutTitle =>
        Localization.L10n.Get("Secure handshake timeout (seconds)");

    public double HandshakeTimeoutSeconds
    {
        // Stored as a TimeSpan but exposed as a double of seconds for the page.
        get => _options.TlsHandshakeTimeout.TotalSeconds;
        set
        {
            // Clamped to at least one second: 0 or -5 become 1, while 2.5 stays 2.5.
            var seconds = Math.Max(1, value);
            _options.TlsHandshakeTimeout = TimeSpan.FromSeconds(seconds);
            // Invariant culture makes 2.5 stored as "2.5", not "2,5" in locales that use a decimal
            // comma.
            _prefs.SetString(
                HandshakeTimeoutKey,
                seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>The secure-transport status line, or empty when there is none.</summary>
    public string SecureStatus => _tls?.StatusLine ?? "";

    /// <summary>
    /// Pairs each approved device with an "Allowed &lt;date&gt;" line, using the local short date.
    /// Without a client the list is empty, and a new list is built on every read.
    /// </summary>
    public IReadOnlyList<(StudioConnectApprovedDevice Device, string Detail)> Devices =>
        (_wordOnTop?.ApprovedDevices ?? Array.Empty<StudioConnectApprovedDevice>())
            .Select(d => (d, Localization.L10n.Get("Allowed %@",
                d.ApprovedAt.ToLocalTime()
                    .ToString("d", System.Globalization.CultureInfo.CurrentCulture))))
            .ToList();

    public static string RemoveText => Localization.L10n.Get("Remove");
    public static string DevicesFooter =>
        Localization.L10n.Get("A removed device is asked about again the next time it sends anything.");
    public static string NoDevicesText =>
        Localization.L10n.Get("No devices allowed yet. When a Word On Top device connects, PelvaLia asks before showing anything it sends.");

    /// <summary>
    /// Does nothing when there is no client.
    /// </summary>
    public void RemoveDevice(StudioConnectApprovedDevice device) => _wordOnTop?.RemoveApprovedDevice(device);

    /// <summary>
    /// Set by an initializer, so these strings are localized once when the type is initialized, not
    /// on each read like the expression-bodied texts.
    /// </summary>
    public static IReadOnlyList<string> Steps { get; } =
    [
        Localization.L10n.Get("1. On the SnapSermons Mac, open Settings > Suite Mesh and turn on Require Suite Pairing."),
        Localization.L10n.Get("2. Click Generate a Pairing Code for PelvaLia…"),
        Localization.L10n.Get("3. The code appears here automatically — type it in and submit."),
    ];
}
