/*
 * Edits a Live Captions overlay's settings, which are kept as a mutable JSON object copied from
 * the overlay when the editor is built. Every getter reads through S, which re-parses the whole
 * object into LiveCaptionsSettings on each access, so reads always match the latest write. Setters
 * snap the input to the control's steps and range, then call Set. Set fills in missing keys,
 * writes the one key, stores the object back on the overlay, and raises property change, autosave
 * and Changed. Frame placement goes through OverlayEditorViewModel after clamping to the 1920×1080
 * canvas, and locale or target changes go to the studio's CaptionTranslator.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Captions;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Captions;

/// <summary>
/// Editor for a Live Captions overlay: speech source, caption style, placement frame,
/// translation and recording options. Every change is written back to the overlay's
/// settings document.
/// </summary>
public sealed class LiveCaptionsEditorViewModel : ObservableObject
{
    /// <summary>The fixed sentence used for the wrap and translation previews.</summary>
    public const string SampleSentence = "Welcome — we're glad you're here today.";

    /// <summary>Card width below which two-card rows stack.</summary>
    public const double NarrowRowWidth = 400;

    /// <summary>
    /// The placement and scene go only to the shared OverlayEditorViewModel. The locale provider
    /// defaults to a list holding only "en-US".
    /// </summary>
    public LiveCaptionsEditorViewModel(ShellViewModel shell, Overlay overlay,
        SceneOverlay? placement = null, StudioScene? scene = null,
        Func<IReadOnlyList<string>>? locales = null)
    {
        Shell = shell; Studio = shell.Studio; _overlay = overlay; _locales = locales ?? (() => new[] { "en-US" });
        Editor = new OverlayEditorViewModel(shell, overlay, placement, scene);
        // Only a JSON object is copied. Any other kind of settings value, or none at all, starts
        // an empty document, and the settings type's defaults then apply. The copy is made by
        // re-parsing the raw text, so edits to _doc never touch the original element until Set
        // writes it back.
        _doc = overlay.LiveCaptionsSettings is { ValueKind: JsonValueKind.Object } el
            ? JsonNode.Parse(el.GetRawText())!.AsObject()
            : new JsonObject();
    }

    private readonly Overlay _overlay;
    /// <summary>Locale identifiers the speech service offers.</summary>
    private readonly Func<IReadOnlyList<string>> _locales;
    /// <summary>
    /// This is the editor's working copy. The overlay only sees its contents when Set serializes
    /// it.
    /// </summary>
    private JsonObject _doc;

    public ShellViewModel Shell { get; }
    public State.Studio Studio { get; }
    public OverlayEditorViewModel Editor { get; }
    /// <summary>
    /// This runs a full serialize-and-parse on every read, so code that needs several values should
    /// read S once into a local, as EnsureFull and CheckReadability do.
    /// </summary>
    private LiveCaptionsSettings S => LiveCaptionsSettings.FromJson(_doc.ToJsonString())!;

    // ----- Editor chrome ---------------------------------------------------------------
    public string PaneTitle => L10n.Get("Live Captions");
    public bool HasFrame => true;
    /// <summary>
    /// HasFrame is fixed to true here, so the frame card is always requested.
    /// </summary>
    public IReadOnlyList<PackCardInfo> Cards => OverlayEditorCards.CaptionsCards(HasFrame, true);

    /// <summary>Narrow cards stack their two-card rows instead of shrinking all columns.</summary>
    public static bool StacksRow(double cardWidth) => cardWidth < NarrowRowWidth;

    // ----- Translation -----------------------------------------------------------------
    public IReadOnlyList<CaptionTranslationLanguage?> TranslationChoices
    {
        get
        {
            // The null entry is the "Off" choice, shown through TranslationChoiceName. English
            // always comes second, ahead of the listed pack languages.
            var choices = new List<CaptionTranslationLanguage?> { null, CaptionTranslationLanguage.English };
            choices.AddRange(CaptionTranslationLanguage.AllPackLanguages.Where(l => l.IsListed));
            // A saved target whose language is not listed is appended at the end. This lets the
            // picker still show and select it.
            if (CaptionTranslationLanguage.WithId(S.TranslateTarget) is { } cur && !choices.Contains(cur)) choices.Add(cur);
            return choices;
        }
    }

    public static string TranslationChoiceName(CaptionTranslationLanguage? l) => l?.DisplayName ?? L10n.Get("Off");

    public CaptionTranslationLanguage? TranslateTarget
    {
        get => CaptionTranslationLanguage.WithId(S.TranslateTarget);
        // After the key is written or removed, IsTranslating is re-raised because it reads the
        // same key. The translator is then configured with the current locale and the new target.
        // A null value removes "translateTarget" from the document.
        set { Set("translateTarget", value?.Id); OnPropertyChanged(nameof(IsTranslating)); SyncTranslator(); }
    }

    public bool IsTranslating => S.TranslateTarget != null;

    /// <summary>The display modes offered for translated captions.</summary>
    public static IReadOnlyList<CaptionTranslationDisplay> TranslationDisplays { get; } =
        new[] { CaptionTranslationDisplay.TranslatedOnly, CaptionTranslationDisplay.OriginalAndTranslated };

    public CaptionTranslationDisplay TranslationDisplay
    {
        get => S.EffectiveTranslationDisplay;
        // The document stores the raw name. The getter reads the effective value, so an absent key
        // still shows a display mode.
        set => Set("translationDisplay", CaptionTranslationDisplayNames.Raw(value));
    }

    /// <summary>Whether in-progress words are translated as they arrive too. Default off.</summary>
    public bool TranslatePartials
    {
        get => S.TranslatePartials ?? false;
        set => Set("translatePartials", value);
    }

    /// <summary>Live-translation debounce in milliseconds.
    /// See <see cref="LiveCaptionsSettings.EffectiveTranslationDebounceMs"/>.</summary>
    public int TranslationDebounceMs
    {
        get => S.EffectiveTranslationDebounceMs;
        // The value snaps to 50 ms steps within 0–1500. For example, 1234 becomes 1234/50 = 24.68,
        // which rounds to 25, giving 1250. Math.Round uses banker's rounding on exact halves, so
        // 125 snaps to 100.
        set => Set("translationDebounceMs", Math.Clamp((int)Math.Round(value / 50.0) * 50, 0, 1500));
    }

    public CaptionTranslator Translator => Studio.CaptionTranslator;
    public string TranslationStatusText => Translator.Status.Text;
    public bool ShowsDownload => Translator.Status.Kind == CaptionTranslationStatusKind.NeedsDownload;
    public void DownloadLanguage() => Translator.RequestDownloadAsync();
    /// <summary>
    /// The locale and target are both read from the current document, so callers must write the
    /// setting first and sync afterwards.
    /// </summary>
    public void SyncTranslator() => Translator.ConfigureAsync(S.Locale, S.TranslateTarget);
    public static string TranslationFootnote => L10n.Get("Translation runs on this computer; nothing is sent to a server. Languages beyond English come from Live Translation packs.");

    // ----- The settings document ---------------------------------------------------------
    /// <summary>Fills every key the document lacks with its current effective value.</summary>
    private void EnsureFull()
    {
        // The effective values are captured before the caller's key is written. A key filled here
        // therefore holds its old effective value until Set overwrites it.
        var s = S;
        SetIfAbsent("fontFamily", s.FontFamily); SetIfAbsent("fontSize", s.FontSize); SetIfAbsent("fontWeightRaw", s.FontWeightRaw);
        SetIfAbsent("isItalic", s.IsItalic); SetIfAbsent("foregroundHex", s.ForegroundHex); SetIfAbsent("style", s.Style);
        SetIfAbsent("layoutPreset", s.LayoutPreset); SetIfAbsent("isEngineEnabled", s.IsEngineEnabled); SetIfAbsent("locale", s.Locale);
        SetIfAbsent("preferOnDevice", s.PreferOnDevice); SetIfAbsent("maxVisibleLines", s.MaxVisibleLines);
        SetIfAbsent("autoFadeAfterSilenceSeconds", s.AutoFadeAfterSilenceSeconds); SetIfAbsent("stabilizationDelayMs", s.StabilizationDelayMs);
        SetIfAbsent("readingSpeed", s.ReadingSpeed); SetIfAbsent("rollingPartialText", s.RollingPartialText);
        SetIfAbsent("minimumConfidence", s.MinimumConfidence); SetIfAbsent("addsPunctuationAutomatically", s.AddsPunctuationAutomatically);
        SetIfAbsent("filtersProfanity", s.FiltersProfanity); SetIfAbsent("customVocabulary", s.CustomVocabulary);
        SetIfAbsent("position", s.Position); SetIfAbsent("widthFraction", s.WidthFraction);
        SetIfAbsent("outlineThickness", s.OutlineThickness); SetIfAbsent("outlineHex", s.OutlineHex);
        SetIfAbsent("cardOpacity", s.CardOpacity); SetIfAbsent("cardCornerRadius", s.CardCornerRadius); SetIfAbsent("cardPadding", s.CardPadding);
        SetIfAbsent("saveTranscriptToDisk", s.SaveTranscriptToDisk); SetIfAbsent("bakeIntoRecording", s.BakeIntoRecording);
        SetIfAbsent("hideShowShortcut", s.HideShowShortcut);
    }

    private void SetIfAbsent(string key, JsonNode? value)
    {
        // Null values are skipped, so settings whose effective value is null stay absent instead
        // of being written as JSON null. FontFamily for the system font and LayoutPreset for a
        // custom style both work this way. Keys already present are never touched.
        if (!_doc.ContainsKey(key) && value != null) _doc[key] = value;
    }

    /// <summary>Every key the full-document fallback writes.</summary>
    private static readonly string[] AllKeys =
    {
        "fontFamily", "fontSize", "fontWeightRaw", "isItalic", "foregroundHex", "style", "layoutPreset",
        "isEngineEnabled", "locale", "preferOnDevice", "maxVisibleLines", "autoFadeAfterSilenceSeconds",
        "stabilizationDelayMs", "readingSpeed", "rollingPartialText", "minimumConfidence",
        "addsPunctuationAutomatically", "filtersProfanity", "customVocabulary", "position", "widthFraction",
        "outlineThickness", "outlineHex", "cardOpacity", "cardCornerRadius", "cardPadding",
        "saveTranscriptToDisk", "bakeIntoRecording", "hideShowShortcut",
    };

    /// <summary>Writes one key (a null value removes it), stores the document on the overlay,
    /// and notifies listeners and autosave.</summary>
    private void Set(string key, JsonNode? value, [CallerMemberName] string? property = null)
    {
        // After the first edit, the stored document carries an explicit value for every key
        // EnsureFull covers, not just the one changed. The translation keys are not in that list
        // and appear only once set.
        EnsureFull();
        if (value == null) _doc.Remove(key); else _doc[key] = value;
        // The overlay gets a fresh serialized element on every change. Without this line, edits
        // would live only in _doc.
        _overlay.LiveCaptionsSettings = JsonSerializer.SerializeToElement(_doc);
        // The property name comes from the calling setter's name. Methods that are not setters,
        // such as SelectPreset, must pass the name explicitly.
        OnPropertyChanged(property);
        Studio.TriggerAutosave();
        Changed?.Invoke();
    }

    /// <summary>Fires after every setting change so the host can re-measure the readability check.</summary>
    public event Action? Changed;

    // ----- Caption style — the preset picker drives layout and typography together --------
    /// <summary>The picked layout preset, or null for a custom style.</summary>
    public string? LayoutPreset => S.LayoutPreset;
    public bool HasPreset => LayoutPreset != null;
    public void SelectPreset(string raw)
    {
        // The name is passed explicitly because the caller member here is SelectPreset, not a
        // property. The next lines re-raise every flag that depends on whether a preset is set.
        Set("layoutPreset", raw, nameof(LayoutPreset));
        OnPropertyChanged(nameof(HasPreset));
        OnPropertyChanged(nameof(ShowsClassicControls));
        OnPropertyChanged(nameof(ShowsOutline));
        OnPropertyChanged(nameof(ShowsCard));
    }

    public static readonly (string Raw, string Label)[] Presets =
    {
        ("bottomBar", "Bottom Bar"), ("boxedSubtitle", "Boxed Subtitle"), ("karaokeHighlight", "Karaoke Highlight"),
        ("minimalShadow", "Minimal Shadow"), ("topBar", "Top Bar"), ("centeredBlock", "Centered Block"),
        ("teleprompter", "Teleprompter"), ("outlinedText", "Outlined Text"), ("gradientFade", "Gradient Fade"),
        ("twoLineTicker", "Two-Line Ticker"),
    };

    /// <summary>Manual font and box controls show only when no preset is picked.</summary>
    public bool ShowsClassicControls => !HasPreset;

    // "System" stands for the default font and is stored as null.
    public string FontFamily
    {
        get => S.FontFamily ?? "System";
        // Choosing "System" removes the key, and the getter maps the missing value back to
        // "System".
        set => Set("fontFamily", value == "System" ? null : value);
    }
    public double FontSize
    {
        get => S.FontSize;
        // The size snaps to even points within 18–192. For example, 37.2 becomes 18.6, which
        // rounds to 19, giving 38.
        set => Set("fontSize", Math.Clamp(Math.Round(value / 2) * 2, 18, 192));
    }
    /// <summary>Discrete weights, "Regular" to "Heavy".</summary>
    public static readonly string[] Weights = { "Regular", "Medium", "Semibold", "Bold", "Heavy" };
    public int FontWeightRaw
    {
        get => S.FontWeightRaw;
        // The value is an index into Weights, so it is kept within 0–4.
        set => Set("fontWeightRaw", Math.Clamp(value, 0, Weights.Length - 1));
    }
    public bool IsItalic
    {
        get => S.IsItalic;
        set => Set("isItalic", value);
    }
    public string ForegroundHex
    {
        get => S.ForegroundHex;
        set => Set("foregroundHex", value);
    }
    // ----- Background, Window, and Text -------------------------------------------------
    // Outline and card controls show only for the style they apply to.
    public static readonly (string Raw, string Label)[] Styles =
    {
        ("broadcastCard", "Broadcast Card"), ("outlined", "Outlined"), ("dropShadow", "Drop Shadow"), ("plain", "Plain"),
    };
    public string Style
    {
        get => S.Style;
        // ShowsOutline and ShowsCard both read Style, so they are re-raised here.
        set { Set("style", value); OnPropertyChanged(nameof(ShowsOutline)); OnPropertyChanged(nameof(ShowsCard)); }
    }
    public bool ShowsOutline => ShowsClassicControls && Style == "outlined";
    public bool ShowsCard => ShowsClassicControls && Style == "broadcastCard";

    public string OutlineHex { get => S.OutlineHex; set => Set("outlineHex", value); }
    public double OutlineThickness
    {
        get => S.OutlineThickness;
        // The thickness snaps to half steps within 0.5–6. For example, 1.3 becomes 2.6, which
        // rounds to 3, giving 1.5.
        set => Set("outlineThickness", Math.Clamp(Math.Round(value * 2) / 2, 0.5, 6));
    }
    public string OutlineThicknessText => OutlineThickness.ToString("0.0", CultureInfo.InvariantCulture);
    public double CardOpacity
    {
        get => S.CardOpacity;
        // The opacity is clamped first, then snapped to 0.05 steps. For example, 0.43 becomes 8.6,
        // which rounds to 9, giving 0.45.
        set => Set("cardOpacity", Math.Round(Math.Clamp(value, 0, 1) * 20) / 20);
    }
    public string CardOpacityText => CardOpacity.ToString("0.00", CultureInfo.InvariantCulture);
    public double CardCornerRadius { get => S.CardCornerRadius; set => Set("cardCornerRadius", Math.Clamp(Math.Round(value), 0, 28)); }

    /// <summary>Where the caption block sits within its frame, with the picker's labels.</summary>
    public static readonly (string Raw, string Label)[] Positions =
    {
        ("lowerBand", "Lower Band"), ("upperBand", "Upper Band"), ("center", "Center"), ("customFrame", "Custom Frame"),
    };
    public string Position { get => S.Position; set => Set("position", value); }
    public double WidthFraction
    {
        get => S.WidthFraction;
        // The fraction snaps to 0.05 steps and then clamps to 0.4–1. For example, 0.33 snaps to
        // 0.35 and is raised to 0.4. WidthText then shows it as a whole percentage, such as 0.85
        // shown as "85%".
        set => Set("widthFraction", Math.Clamp(Math.Round(value * 20) / 20, 0.4, 1));
    }
    public string WidthText => $"{(int)Math.Round(WidthFraction * 100)}%";
    public int MaxVisibleLines { get => S.MaxVisibleLines; set => Set("maxVisibleLines", Math.Clamp(value, 1, 4)); }
    public string MaxLinesLabel => L10n.Get("Max Lines: %lld", MaxVisibleLines);
    public double ReadingSpeed
    {
        get => S.ReadingSpeed;
        // The speed snaps to quarter steps within 0.25–4.
        set => Set("readingSpeed", Math.Clamp(Math.Round(value * 4) / 4, 0.25, 4));
    }
    /// <summary>Named speeds toward either end of the range; the number itself in between.</summary>
    public string ReadingSpeedText => ReadingSpeedLabel(ReadingSpeed);
    /// <summary>
    /// The checks run in order, so 3.5 or more is "Very Fast", 2.25 up to 3.5 is "Fast", and 0.5 or
    /// less is "Slow". Anything else prints the multiplier, so 1.25 gives "1.25x" and 2.0 gives
    /// "2x".
    /// </summary>
    public static string ReadingSpeedLabel(double v) =>
        v >= 3.5 ? L10n.Get("Very Fast") : v >= 2.25 ? L10n.Get("Fast") : v <= 0.5 ? L10n.Get("Slow") : v.ToString("G3", System.Globalization.CultureInfo.InvariantCulture) + "x";
    public bool RollingPartialText { get => S.RollingPartialText; set => Set("rollingPartialText", value); }
    public double AutoFadeAfterSilenceSeconds
    {
        get => S.AutoFadeAfterSilenceSeconds;
        // The delay snaps to half seconds within 0–20, and zero is allowed.
        set => Set("autoFadeAfterSilenceSeconds", Math.Clamp(Math.Round(value * 2) / 2, 0, 20));
    }
    public string AutoFadeText => AutoFadeAfterSilenceSeconds.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>The summary of the last readability check.</summary>
    public string ReadabilityText { get; private set; } = "";
    /// <summary>True only when the last check covered at least one row and found no problem.</summary>
    public bool ReadabilityIsClean { get; private set; }
    public string CheckHelp => L10n.Get("Measure these settings against the last service you recorded with captions running");

    /// <summary>Measures the current settings against a transcript from an earlier run.
    /// Nothing is written to the settings.</summary>
    public string CheckReadability(IReadOnlyList<TranscriptRow> rows, double totalDuration, string serviceName)
    {
        var s = S;
        // Characters per line are derived from the canvas width times the width fraction at the
        // current font size. This is the capacity the transcript rows are then measured against.
        var cpl = CaptionReadabilityCheck.CharactersPerLine(Editor.Canvas.Width, s.WidthFraction, s.FontSize);
        var settings = CaptionReadabilityCheck.Settings(s.MaxVisibleLines, s.ReadingSpeed, cpl);
        var report = CaptionReadabilityCheck.MakeReport(rows, totalDuration, settings);
        // An empty transcript checks no rows, so it never counts as clean even if the report has
        // no problems.
        ReadabilityIsClean = report.RowsChecked > 0 && report.IsClean;
        // The summary is both stored and returned. These two properties change here without a
        // property-change notification.
        return ReadabilityText = CaptionReadabilityCheck.Summary(report, serviceName);
    }

    /// <summary>The caption block's frame on the 1920×1080 canvas.</summary>
    public RectD Frame => Editor.Frame;
    public void SetFrame(RectD frame)
    {
        // The frame is clamped before it reaches the shared editor. The slider bounds and
        // visibility flags derived from the frame are then re-raised.
        Editor.SetFrame(Clamp(frame));
        OnPropertyChanged(nameof(Frame));
        OnPropertyChanged(nameof(MaxX));
        OnPropertyChanged(nameof(MaxY));
        OnPropertyChanged(nameof(ShowsXSlider));
        OnPropertyChanged(nameof(ShowsYSlider));
        Changed?.Invoke();
    }
    private RectD Clamp(RectD f)
    {
        // Size is clamped first so the origin range is never negative. For example, a frame at
        // (1800, 0) sized 400×100 keeps that size and has X pulled back to 1920 − 400 = 1520.
        double w = Math.Clamp(f.Width, 320, 1920), h = Math.Clamp(f.Height, 80, 1080);
        return new RectD(Math.Clamp(f.X, 0, 1920 - w), Math.Clamp(f.Y, 0, 1080 - h), w, h);
    }

    /// <summary>
    /// Bottom Third sits at y = 720. Center Band is inset 160 on each side, so 160 + 1600 + 160 =
    /// 1920, and it is centered vertically at y = (1080 − 240) / 2 = 420.
    /// </summary>
    public static readonly (string Title, RectD Frame)[] StagePresets =
    {
        ("Full Canvas", new RectD(0, 0, 1920, 1080)),
        ("Bottom Third", new RectD(0, 1080 - 360.0, 1920, 360)),
        ("Center Band", new RectD(160, (1080 - 240.0) / 2, 1600, 240)),
    };

    /// <summary>
    /// An index outside StagePresets throws IndexOutOfRangeException, because the array is indexed
    /// directly.
    /// </summary>
    public void ApplyStagePreset(int index) => SetFrame(StagePresets[index].Frame);

    /// <summary>
    /// A frame that is a full 1920 wide leaves MaxX at 0, which hides the X slider. Math.Max keeps
    /// the range from going negative.
    /// </summary>
    public double MaxX => Math.Max(0, 1920 - Frame.Width);
    public double MaxY => Math.Max(0, 1080 - Frame.Height);
    public bool ShowsXSlider => MaxX > 0;
    public bool ShowsYSlider => MaxY > 0;
    public string StageCaption => L10n.Get("Sets the box the caption block lives inside. Position presets above anchor the text within this frame. You can also drag the frame in Scene Builder.");

    // ----- Speech ----------------------------------------------------------------------
    public bool IsEngineEnabled { get => S.IsEngineEnabled; set => Set("isEngineEnabled", value); }
    /// <summary>A new locale is passed on to the translator straight away.</summary>
    public string Locale { get => S.Locale; set { Set("locale", value); SyncTranslator(); } }
    /// <summary>Identifier and display name of every offered locale plus the saved one, so a
    /// saved locale outside the offered list still shows; sorted by display name.</summary>
    public IReadOnlyList<(string Id, string Name)> Languages =>
        _locales().Append(S.Locale).Select(l => l.Replace('_', '-')).Distinct()
            .Select(id => (id, DisplayName(id))).OrderBy(x => x.Item2, StringComparer.CurrentCultureIgnoreCase).ToList();
    /// <summary>
    /// An identifier that CultureInfo does not recognize is shown as it stands instead of failing
    /// the whole list.
    /// </summary>
    private static string DisplayName(string id)
    {
        try { return CultureInfo.GetCultureInfo(id).DisplayName; }
        catch (CultureNotFoundException) { return id; }
    }
    public bool PreferOnDevice { get => S.PreferOnDevice; set => Set("preferOnDevice", value); }
    public bool AddsPunctuationAutomatically { get => S.AddsPunctuationAutomatically; set => Set("addsPunctuationAutomatically", value); }
    public bool FiltersProfanity { get => S.FiltersProfanity; set => Set("filtersProfanity", value); }
    public double StabilizationDelayMs
    {
        get => S.StabilizationDelayMs;
        // The delay snaps to 50 ms steps within 0–1000 and is stored as a whole number, even
        // though the property is typed double.
        set => Set("stabilizationDelayMs", (int)Math.Clamp(Math.Round(value / 50) * 50, 0, 1000));
    }
    public double MinimumConfidence
    {
        get => S.MinimumConfidence;
        // The confidence is clamped to 0–1, then snapped to 0.05 steps, in the same way as
        // CardOpacity.
        set => Set("minimumConfidence", Math.Round(Math.Clamp(value, 0, 1) * 20) / 20);
    }
    public string MinimumConfidenceText => MinimumConfidence.ToString("0.00", CultureInfo.InvariantCulture);
    public string CustomVocabulary { get => S.CustomVocabulary; set => Set("customVocabulary", value); }
    public string VocabularyCaption => L10n.Get("Add names or phrases, one per line or separated by commas. Bible books are included automatically.");

    // ----- Recording -------------------------------------------------------------------
    public bool SaveTranscriptToDisk { get => S.SaveTranscriptToDisk; set => Set("saveTranscriptToDisk", value); }
    public string RecordingToggleLabel => L10n.Get("Save Live Captions to Disk");
    public bool BakeIntoRecording
    {
        // The getter reads the settings' BakesIntoRecording value, while the setter writes the
        // "bakeIntoRecording" key.
        get => S.BakesIntoRecording;
        // RecordingCaption picks its text from this flag, so it is re-raised after every change.
        set { Set("bakeIntoRecording", value); OnPropertyChanged(nameof(RecordingCaption)); }
    }
    public string RecordingCaption => L10n.Get(BakeIntoRecording
        ? "Captions will be burned into the recorded video. The saved file will permanently show the caption text."
        : "Captions appear on the program output for the audience, but the saved recording does NOT include them.");

}
