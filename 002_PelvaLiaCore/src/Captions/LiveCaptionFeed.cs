using System.Text.Json;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Captions;

/// <summary>
/// Speech recognition events become visible captions here. Finalized sentences roll up
/// to the caption size, the in-progress words follow, and the tail fades after the
/// configured silence. The recogniser's text passes through <see cref="CaptionsEngineCore"/>
/// first, under the last painted overlay's settings (profanity filter, stabilisation delay).
/// </summary>
public sealed class LiveCaptionFeed
{
    readonly Func<double> _now;
    readonly object _gate = new();
    readonly List<string> _finals = [];
    readonly CaptionsEngineCore _engine = new();
    string _partial = "";
    /// <summary>
    /// Starting at negative infinity makes a positive fade setting hide captions until something
    /// has been heard.
    /// </summary>
    double _lastHeard = double.NegativeInfinity;
    double _canvasWidth;

    /// <summary>
    /// The width of the canvas the lines are wrapped for.
    /// </summary>
    public LiveCaptionFeed(Func<double> now, double canvasWidth = 1920) => (_now, _canvasWidth) = (now, canvasWidth);

    public void OnProgress(string text)
    {
        lock (_gate)
        {
            // Each progress event replaces the in-progress words rather than adding to them; one
            // inside the stabilisation delay leaves the shown words as they are.
            var now = _now();
            _engine.OnRecognition(_engine.SessionGeneration, text.Trim(), null, false, now);
            if (_engine.LastEmitAt == now) _partial = _engine.RecognizerFullText;
            _lastHeard = now;
        }
    }

    public void OnFinal(string text)
    {
        lock (_gate)
        {
            text = _engine.OnRecognition(_engine.SessionGeneration, text.Trim(), null, true, _now()).FullText;
            // Blank finals are not stored, yet still end the partial and restart the silence
            // timer.
            if (text.Trim().Length > 0) _finals.Add(text.Trim());
            // Only the last 24 finals are kept; Lines joins at most the last 6 of them.
            if (_finals.Count > 24) _finals.RemoveRange(0, _finals.Count - 24);
            _partial = "";
            _lastHeard = _now();
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _finals.Clear();
            _partial = "";
            _lastHeard = double.NegativeInfinity;
            _engine.Reset();
        }
    }

    /// <summary>Up to a rolling caption's worth of lines for the overlay to paint.</summary>
    public IReadOnlyList<string> Lines(Overlay overlay)
    {
        if (overlay.LiveCaptionsSettings is not { } element) return [];
        var settings = LiveCaptionsSettings.FromJson(element.GetRawText());
        string caption;
        lock (_gate)
        {
            _engine.Settings = settings;
            // A fade setting of zero or less turns fading off.
            if (settings.AutoFadeAfterSilenceSeconds > 0
                && _now() - _lastHeard > settings.AutoFadeAfterSilenceSeconds)
                return [];
            var recent = string.Join(' ', _finals.Skip(Math.Max(0, _finals.Count - 6)));
            caption = settings.RollingPartialText && _partial.Length > 0
                ? (recent + " " + _partial).Trim()
                : recent;
        }
        if (caption.Length == 0) return [];
        var charsPerLine = CaptionReadabilityCheck.CharactersPerLine(_canvasWidth, settings.WidthFraction, settings.FontSize);
        // A MaxVisibleLines of zero or less still shows one line.
        return CaptionLayout.Rolling(caption, charsPerLine, Math.Max(1, settings.MaxVisibleLines))
            .Select(l => l.Text).ToList();
    }
}
