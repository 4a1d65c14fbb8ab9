/*
 * Parses the camera's key=value text into a dictionary and reads it through string, integer and
 * comma-list accessors. The constructor loads a full snapshot. Apply then writes pushed
 * query-string changes into the same dictionary, so the typed properties always reflect the latest
 * merged state. Missing keys read as null, false or an empty list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// The camera's <c>/info.cgi</c> answer: a flat list of <c>key=value</c> lines.
/// <para>
/// One request returns the whole current state, additional parameters included — which is
/// what lets a client report an operator's manual change without polling each control.
/// </para>
/// </summary>
public sealed class CanonInfo
{
    private readonly Dictionary<string, string> _values = new();

    public CanonInfo(string text)
    {
        // Splitting on both CR and LF and dropping empty entries handles LF and CRLF text alike.
        foreach (var raw in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = raw.IndexOf('=');
            if (equals < 0) continue;
            // The text is split at the first '=', so values may contain '='. Example: "c.1.zoom: =
            // 120" becomes key "c.1.zoom" and value "120", because trimming leaves the colon at
            // the end, where Replace removes it.
            var key = raw[..equals].Trim(' ', '\t').Replace(":", "");
            var value = raw[(equals + 1)..].Trim(' ', '\t');
            if (key.Length > 0)
                _values[key] = value;   // duplicate keys keep the later one
        }
    }

    public IReadOnlyDictionary<string, string> Values => _values;

    public string? this[string key] => _values.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Overlay an event's query string onto this snapshot, which is how a pushed change is
    /// re-based on the full set of parameters. Some keys are renamed on the way: the camera
    /// writes them short, <c>/info.cgi</c> returns them long.
    /// </summary>
    public void Apply(string query)
    {
        // Unlike the constructor, this trims nothing, removes no colons and does no URL decoding;
        // each value is stored exactly as it appears in the query.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = pair.IndexOf('=');
            if (equals < 0) continue;
            var key = pair[..equals];
            // Example: "focus=manual" is stored under "c.1.focus", so FocusMode reports the pushed
            // value.
            key = key switch
            {
                "focus" => "c.1.focus",
                "tally" => "f.tally",
                "tally.mode" => "f.tally.mode",
                _ => key,
            };
            // A later pair for the same key overwrites an earlier one, in the query or in the
            // snapshot.
            _values[key] = pair[(equals + 1)..];
        }
    }

    /// <summary>
    /// Only a plain integer with an optional sign parses; a surrounding space, a decimal point or a
    /// missing key all give null.
    /// </summary>
    public int? Int(string key)
        => this[key] is { } v && int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
            ? n : null;

    /// <summary>A multi-select value, split on commas: <c>Off,1/1.8,1/3.5</c>.</summary>
    public IReadOnlyList<string> List(string key)
        => (this[key] ?? "").Split(',')
            .Select(s => s.Trim(' ', '\t'))
            .Where(s => s.Length > 0)
            .ToList();

    // === TYPED ACCESSORS, for the values a client reports onward ==============

    public string? ModelType => this["c.1.type"];
    /// <summary>
    /// Any value other than exactly "standby" reads as false.
    /// </summary>
    public bool IsStandby => this["f.standby"] == "standby";

    public string? ExposureShooting => this["c.1.shooting"];
    public string? ExposureMode => this["c.1.exp"];
    public string? ShutterMode => this["c.1.me.shutter.mode"];
    public string? Shutter => this["c.1.me.shutter"];
    public string? IrisMode => this["c.1.me.diaphragm.mode"];
    public string? Iris => this["c.1.me.diaphragm"];
    public string? GainMode => this["c.1.me.gain.mode"];
    public string? Gain => this["c.1.me.gain"];
    public string? NdFilter => this["c.1.nd.filter"];
    public string? NdMode => this["c.1.nd.mode"];

    public string? WhiteBalance => this["c.1.wb"];
    public int? Kelvin => Int("c.1.wb.kelvin");

    public string? FocusMode => this["c.1.focus"];
    public string? FocusDetect => this["c.1.focus.detect"];
    public int? Zoom => Int("c.1.zoom");
    public int? FocusValue => Int("c.1.focus.value");
    public int? LastPreset => Int("p");

    /// <summary>
    /// True only for exactly "on"; "On" or a missing key read as false.
    /// </summary>
    public bool TallyOn => this["f.tally"] == "on";
    public string? TallyMode => this["f.tally.mode"];

    public string? Firmware => this["s.firmware"];
    public int? MaxGainTenths => Int("c.1.ae.gainlimit.max.max");

    public IReadOnlyList<string> ExposureList => List("c.1.exp.list");
    public IReadOnlyList<string> ShutterList => List("c.1.me.shutter.list");
    public IReadOnlyList<string> IrisList => List("c.1.me.diaphragm.list");
    public IReadOnlyList<string> WhiteBalanceList => List("c.1.wb.list");
    public IReadOnlyList<string> KelvinList => List("c.1.wb.kelvin.list");
}
