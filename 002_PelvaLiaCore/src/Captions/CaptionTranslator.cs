namespace PelvaLia.Core.Captions;

/// <summary>
/// Keeps live caption translation current with the spoken language and the configured
/// target language. In-flight translations are versioned and can't leak across a change
/// of either language.
/// Changed (off-thread) fires when availability, status or the translated caption changes;
/// the overlay window must marshal that to its UI thread.
/// </summary>
public sealed class CaptionTranslator
{
    private ICaptionTranslationEngine? _engine;
    private string _source;
    private string? _target;
    private int _generation;
    private string _latest;
    private readonly Dictionary<string, string> _cache;

    public CaptionTranslator(ICaptionTranslationEngine? engine)
    {
        _engine = engine;
        _source = "";
        _latest = "";
        _cache = new Dictionary<string, string>();
        Status = CaptionTranslationStatus.Off;
        TranslatedText = "";
    }

    public event Action? Changed;

    public CaptionTranslationStatus Status { get; private set; }
    /// <summary>The caption transformed into the target language for the most recent line.</summary>
    public string TranslatedText { get; private set; }
    /// <summary>True when translated captions should be displayed right now.</summary>
    public bool IsActive => _target is not null && Status.Kind == CaptionTranslationStatusKind.Ready;

    /// <summary>Called whenever the spoken language or target language changes, and when translation is switched off.</summary>
    public Task ConfigureAsync(string sourceLocale, string? target)
    {
        // Underscore tags such as "en_US" become "en-US", so the change check and the engine both
        // see one form.
        var normalizedSource = sourceLocale.Replace('_', '-');
        // Repeating the current pairing keeps the status, cache and shown translation instead of
        // resetting them.
        if (normalizedSource == _source && target == _target) return Task.CompletedTask;
        _source = normalizedSource;
        _target = target;
        // Bumping the generation makes any availability check or translation still in flight
        // discard its result.
        _generation++;
        lock (_cache) _cache.Clear();
        _latest = "";
        TranslatedText = "";
        if (target is null)
        {
            Set(CaptionTranslationStatus.Off);
            return Task.CompletedTask;
        }
        if (_engine is null)
        {
            Set(new(CaptionTranslationStatusKind.NoEngine));
            return Task.CompletedTask;
        }
        return RefreshAsync();
    }

    /// <summary>Re-check the current pairing's language-pack availability.</summary>
    public async Task RefreshAsync()
    {
        var target = _target;
        if (target is null || _engine is null) return;
        var generation = _generation;
        // Same base language and no region tag on the target means nothing to translate: spoken
        // "en-US" with target "en" stops here, while spoken "es" with target "es-419" still goes
        // to the engine.
        if (LanguageCode(_source) == LanguageCode(target) && !target.Contains('-'))
        {
            Set(new(CaptionTranslationStatusKind.SameLanguage));
            return;
        }
        Set(new(CaptionTranslationStatusKind.Checking));
        var availability = await _engine.AvailabilityAsync(_source, target).ConfigureAwait(false);
        // The pairing changed during the check, so a newer call owns the status.
        if (generation != _generation) return;
        Set(availability switch
        {
            CaptionTranslationAvailability.Installed => new(CaptionTranslationStatusKind.Ready),
            CaptionTranslationAvailability.Supported => new(CaptionTranslationStatusKind.NeedsDownload),
            _ => new(CaptionTranslationStatusKind.UnsupportedPair)
        });
    }

    /// <summary>
    /// "es" and "es-419" both name Spanish, so a target with a dialect (or regional) tag
    /// must go to the engine even when its base language matches the spoken language.
    /// </summary>
    static string LanguageCode(string id) => id.Split('-')[0].ToLowerInvariant();

    /// <summary>Start the language-pack download.</summary>
    public async Task RequestDownloadAsync()
    {
        var target = _target;
        if (target is null || _engine is null) return;
        Set(new(CaptionTranslationStatusKind.Downloading));
        try
        {
            await _engine.DownloadAsync(_source, target).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Set(new(CaptionTranslationStatusKind.Failed, exception.Message));
            return;
        }
        // Only a successful download re-checks, which is what moves the status on to Ready once
        // the pack is installed.
        await RefreshAsync().ConfigureAwait(false);
    }

    /// <summary>Translate one finalized line; keeps only the latest and caches by normalized text.</summary>
    public async Task SubmitAsync(string text)
    {
        var trimmed = text.Trim();
        // Recorded before any await, so a slower translation of an older line is never shown over
        // a newer one.
        _latest = trimmed;
        // A blank line clears the translation even when translation isn't ready.
        if (trimmed.Length == 0)
        {
            TranslatedText = "";
            Changed?.Invoke();
            return;
        }
        // Non-empty lines are ignored unless Ready, leaving the previous translation in place.
        if (Status.Kind != CaptionTranslationStatusKind.Ready || _engine is null || _target is not { } target) return;
        string? cached;
        lock (_cache) _cache.TryGetValue(trimmed, out cached);
        if (cached is not null)
        {
            TranslatedText = cached;
            Changed?.Invoke();
            return;
        }
        var generation = _generation;
        try
        {
            var translated = await _engine.TranslateAsync(trimmed, _source, target).ConfigureAwait(false);
            // The result belongs to the old pairing, so it is neither cached nor shown.
            if (generation != _generation) return;
            lock (_cache)
            {
                _cache[trimmed] = translated;
                // Past 200 entries the whole cache is emptied, including the line just stored.
                if (_cache.Count > 200) _cache.Clear();
            }
            // The translation stays cached even when a newer line has arrived, so a repeat of this
            // line skips the engine.
            if (trimmed != _latest) return;
            TranslatedText = translated;
            Changed?.Invoke();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failure from an old pairing must not overwrite the new pairing's status.
            if (generation != _generation) return;
            Set(new(CaptionTranslationStatusKind.Failed, exception.Message));
        }
    }

    /// <summary>
    /// Every status change raises Changed on whichever thread calls this.
    /// </summary>
    void Set(CaptionTranslationStatus status)
    {
        Status = status;
        Changed?.Invoke();
    }

    /// <summary>
    /// What the overlay paints: the spoken lines untouched when the setting is off or not
    /// ready, the translation when it's on and ready, and — when translation is on but the
    /// translation hasn't arrived — nothing for "Translation only" or the spoken lines for
    /// "Original over translation".
    /// </summary>
    public static (IReadOnlyList<string> LiveLines, string? SecondaryLine) Displayed(
        IReadOnlyList<string> lines, string? target, CaptionTranslationDisplay display, bool ready, string translatedText)
    {
        if (target is null || lines.Count == 0 || !ready)
            return (lines, null);
        // On and ready but untranslated: "Translation only" paints nothing rather than the
        // untranslated lines.
        if (translatedText.Length == 0)
            return (display == CaptionTranslationDisplay.TranslatedOnly ? Array.Empty<string>() : lines, null);
        return display == CaptionTranslationDisplay.TranslatedOnly
            ? ([translatedText], null)
            : (lines, translatedText);
    }
}
