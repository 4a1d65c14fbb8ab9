using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// One Sony camera: the CGI calls that change it, and the pure functions that turn a
/// gesture into a querystring and an <c>inquiry.cgi</c> answer back into values.
/// </summary>
[SuppressMessage("Maintainability", "CA1506")]
public sealed class SonyCamera(ICameraHttpClient client) {
    public const string OnePushFocusPath = "/command/ptzf.cgi?Move=onepush,0";
    public const string OnePushWhiteBalancePath = "/command/imaging.cgi?WhiteBalanceOnePushTrg=on";
    public const string StandbyPath = "/command/main.cgi?System=standby";
    public const string WakePath = "/command/main.cgi?System=on";

    /// <summary>
    /// The neutral value is the middle of the 0..10 compensation range.
    /// </summary>
    public const int ExposureCompensationNeutral = 5;
    public static readonly (int Low, int High) ExposureCompensationRange = (0, 10);
    public static readonly (int Low, int High) MultiTrackingTargetRange = (2, 8);

    /// <summary>
    /// ReadAllAsync reads these in this order, one request each. A name repeated in a later group
    /// overwrites the earlier value.
    /// </summary>
    public static readonly IReadOnlyList<string> InquiryGroups = ["system", "camera", "imaging", "tally", "ptzautoframing"];
    /// <summary>
    /// Twenty-two denominators; the camera's shutter index picks one. For example, index 6 is 1/60
    /// here and 1/50 in the 50 Hz list.
    /// </summary>
    public static readonly IReadOnlyList<int> ShutterDenominators60 =
        [1, 2, 4, 8, 15, 30, 60, 90, 100, 120, 180, 250, 350, 500, 725, 1000, 1500, 2000, 2500, 3000, 5000, 10000];

    public static readonly IReadOnlyList<int> ShutterDenominators50 =
        [1, 2, 3, 3, 12, 25, 50, 75, 100, 120, 150, 215, 300, 425, 600, 1000, 1250, 1750, 2500, 3000, 5000, 10000];

    /// <summary>
    /// Index 0 is Close; indexes 1..15 open up from F18 to F1.6.
    /// </summary>
    public static readonly IReadOnlyList<string> IrisLabels =
        ["Close", "F18", "F16", "F13", "F11", "F9", "F7.8", "F6.3", "F5.4", "F4.5", "F3.8", "F3.2", "F2.7", "F2.2", "F2.0", "F1.6"];

    /// <summary>
    /// Straight and typographic quotes are both stripped from the ends of values.
    /// </summary>
    private static readonly char[] Quotes = ['"', '“', '”', '\''];
    private readonly KeyedLatestQueue _queue = new();

    /// <summary>
    /// A <c>/command/&lt;cgi&gt;.cgi?Name=v&amp;Name=v</c> path, so several settings are joined into one request.
    /// </summary>
    public static string SetPath(string cgi, IEnumerable<(string Name, string Value)> pairs)
        => "/command/" + cgi + ".cgi?" + string.Join('&', pairs.Select(p => p.Name + "=" + p.Value));

    /// <summary>
    /// Notice: <c>PtzAutoFraming</c>'s set paths are not under <c>command/</c> at all, while its inquire
    /// group still is, so the two cannot share a prefix.
    /// </summary>
    public static string AutoFramingSetPath(IEnumerable<(string Name, string Value)> pairs)
        => "/analytics/ptzautoframing.cgi?" + string.Join('&', pairs.Select(p => p.Name + "=" + p.Value));

    /// <summary>One GET reading the values back; the response body is the camera's <c>var name = value;</c> JavaScript.</summary>
    public static string InquiryPath(IEnumerable<string> names)
        => "/command/inquiry.cgi?" + string.Join('&', names.Select(n => "inqjs=" + n));

    /// <summary>
    /// The <c>var name = value;</c> lines the camera's <c>inquiry.cgi</c> answers with, into a name-to-raw-value
    /// dictionary. Handles both the one-per-line and the ampersand-joined presentations.
    /// </summary>
    public static Dictionary<string, string> ParseInquiry(string text)
    {
        // A name seen twice keeps its last value.
        var result = new Dictionary<string, string>();
        void store(string pair)
        {
            // The split is at the first '=', so a value may itself contain '='.
            var separator = pair.IndexOf('=', StringComparison.Ordinal);
            if (separator < 0)
            {
                return;
            }

            var name = pair[..separator].Trim(' ', '\t');
            if (name.StartsWith("var ", StringComparison.Ordinal))
            {
                name = name[4..].Trim(' ', '\t');
            }

            // For example, var Zoom = "1,2"; stores Zoom as 1,2. All leading and trailing quote
            // characters are removed.
            var value = pair[(separator + 1)..].Trim().Trim(Quotes);
            // A piece such as "=5" has no name and is dropped.
            if (name.Length > 0)
            {
                result[name] = value;
            }
        }

        // CRLF, LF and CR endings are all accepted. Blank lines have no '=' and are skipped.
        foreach (var raw in text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
        {
            var line = raw.Trim(' ', '\t');
            // A "var " line, or any line without '&', is stored whole, so an '&' inside a var
            // value does not split it.
            if (line.StartsWith("var ", StringComparison.Ordinal) || !line.Contains('&'))
            {
                // One trailing ';' is dropped before parsing; spaces and tabs were trimmed first,
                // so a ';' followed by them still counts.
                store(line.EndsWith(';') ? line[..^1] : line);
            }
            else
            {
                foreach (var pair in line.Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    store(pair);
                }
            }
        }

        // Empty or unrecognised text gives an empty dictionary, never null.
        return result;
    }

    /// <summary>Parses a value that answers with a comma separated list.</summary>
    public static IReadOnlyList<int> IntList(string? value)
        => (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(' ', '\t'), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? (int?)v : null)
            .Where(n => n.HasValue).Select(n => n!.Value).ToList();

    /// <summary>
    /// The value a shutter index stands for, written as the shutter denominator; the list holds twenty-two
    /// entries whatever the frame rate.
    /// </summary>
    public static string ShutterLabel(int index, bool fiftyHertz)
    {
        var list = fiftyHertz ? ShutterDenominators50 : ShutterDenominators60;
        // An index outside the list comes back as the bare number; for example, 25 gives "25".
        return index >= 0 && index < list.Count ? "1/" + list[index] : index.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null, or any suffix other than "_50" or "_25", selects the 60 Hz tables.
    /// </summary>
    public static bool IsFiftyHertz(string? resolution)
        => resolution != null && (resolution.EndsWith("_50", StringComparison.Ordinal) || resolution.EndsWith("_25", StringComparison.Ordinal));

    /// <summary>A gain index in three decibel steps, index 1 being 0 dB.</summary>
    public static int GainDecibels(int index) => (index - 1) * 3;

    public static string IrisLabel(int index) => index >= 0 && index < IrisLabels.Count ? IrisLabels[index] : index.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// For example, 3 gives "+3", 0 gives "0" and -2 gives "-2".
    /// </summary>
    public static string Signed(int value) => value > 0 ? "+" + value : value.ToString(CultureInfo.InvariantCulture);
    public static string OnOff(bool on) => on ? "on" : "off";
    /// <summary>
    /// If low exceeds high, the result is always high.
    /// </summary>
    public static int Clamp(int value, int low, int high) => Math.Min(Math.Max(value, low), high);

    /// <summary>Notice: every group this sets is one <c>command/</c> CGI, while PtzAutoFraming is not.</summary>
    public async Task<bool> SetAsync(string cgi, IEnumerable<(string Name, string Value)> pairs, CancellationToken ct = default)
        => (await client.GetAsync(SetPath(cgi, pairs), ct).ConfigureAwait(false)).IsSuccess;

    public async Task<bool> GetPathAsync(string path, CancellationToken ct = default)
        => (await client.GetAsync(path, ct).ConfigureAwait(false)).IsSuccess;

    /// <summary>One <c>inquiry.cgi</c> call; null when the request did not succeed.</summary>
    public async Task<Dictionary<string, string>?> InquireAsync(IEnumerable<string> names, CancellationToken ct = default)
    {
        var response = await client.GetAsync(InquiryPath(names), ct).ConfigureAwait(false);
        // The body is parsed only on success.
        return response.IsSuccess ? ParseInquiry(response.Text) : null;
    }

    /// <summary>
    /// Reads every inquiry group, one request per group, returning whether any request was made and every value
    /// that came back. Separate requests mean one failed group cannot cost the readback of the rest.
    /// </summary>
    public async Task<(bool Reached, Dictionary<string, string> Values)> ReadAllAsync(CancellationToken ct = default)
    {
        var values = new Dictionary<string, string>();
        var reached = false;
        foreach (var group in InquiryGroups)
        {
            // Groups are requested one after another, each awaited before the next.
            var response = await client.GetAsync(InquiryPath([group]), ct).ConfigureAwait(false);
            // Set once any call returns, whether or not it succeeded. An exception from GetAsync
            // propagates instead of being counted.
            reached = true;
            if (response.IsSuccess)
            {
                foreach (var (name, value) in ParseInquiry(response.Text))
                {
                    values[name] = value;
                }
            }
        }

        return (reached, values);
    }

    /// <summary>Queues a setting on the serialised queue, keyed so only the latest value per key is sent.</summary>
    public void Queue(string key, string cgi, IReadOnlyList<(string Name, string Value)> pairs)
        => _queue.Enqueue(key, ct => SetAsync(cgi, pairs, ct));

    /// <summary>
    /// The path itself is the key, so repeats of one path collapse to the latest. The response is
    /// discarded.
    /// </summary>
    public void QueuePath(string path) => _queue.Enqueue(path, async ct => await client.GetAsync(path, ct).ConfigureAwait(false));

    public Task WhenQueueIdle => _queue.WhenIdle;
    public bool QueueBusy => _queue.IsBusy;
    public void CancelQueue() => _queue.Cancel();
}
