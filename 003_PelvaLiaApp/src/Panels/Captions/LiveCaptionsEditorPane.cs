/*
 * Builds the Live Captions editor as a grid of cards whose bodies are filled from a view model
 * built in the constructor. Each card's body is kept under the tag that follows the first dot in
 * the card id, and Build re-creates one body from scratch by that tag. Controls write straight to
 * the view model, and controls that change which other rows apply rebuild their own card or, for
 * layout presets, every card except position. The translation card is also rebuilt when the view
 * model's translator raises Changed, but only while the pane is loaded.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Captions;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Captions;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Captions;

/// <summary>The Live Captions editor's card grid. Captions get layout
/// presets, a stage selector, a translation layer and a reading-speed
/// control.</summary>
public sealed class LiveCaptionsEditorPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly LiveCaptionsEditorViewModel _vm;
    /// <summary>
    /// Hosts the cards and the top strip holding the Done button.
    /// </summary>
    private readonly PackPane _pane = new();
    /// <summary>
    /// Maps each card tag to its body panel, so Build, RebuildAll and the stage rows can find a
    /// body again by tag alone.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _bodies = new();

    public LiveCaptionsEditorPane(ShellViewModel shell, Overlay overlay, SceneOverlay? placement,
        StudioScene scene, Func<IReadOnlyList<string>>? locales = null)
    {
        _shell = shell;
        _vm = new LiveCaptionsEditorViewModel(shell, overlay, placement, scene, locales);
        var done = Kit.TextButton(L10n.Get("Done"), _vm.Editor.Done, true);
        done.HorizontalAlignment = HorizontalAlignment.Right;
        _pane.Strip = new Grid
        {
            Padding = new Thickness(12, 8, 12, 8),
            Children = { done },
        };
        var pop = Kit.Static("TintOverlaysBrush");
        foreach (var card in _vm.Cards)
        {
            var body = Kit.VStack(8);
            // DICTIONARIES.md #10 tags, not type names.
            _bodies[card.Id[(card.Id.IndexOf('.') + 1)..]] = body;
            _pane.AddCard(PackCards.Card(card, body, expanded: true, pop), card.Span);
        }
        // Every card is added to the pane before any body is built, and ToList takes a snapshot of
        // the keys before the loop runs.
        foreach (var card in _bodies.Keys.ToList())
        {
            Build(card);
        }

        Content = _pane;
        // Paths the shell already went through answer before this
        // pane existed; the card catches up when it arrives.
        Loaded += (_, _) =>
        {
            // Subscribing here and unsubscribing on Unloaded ties the handler to the pane's time
            // in the visual tree. SyncTranslator then replays the translator's current state into
            // this card.
            _vm.Translator.Changed += OnTranslatorChanged;
            _vm.SyncTranslator();
        };
        Unloaded += (_, _) => _vm.Translator.Changed -= OnTranslatorChanged;
    }

    private void Build(string card)
    {
        // The body is cleared before being refilled, so calling Build again replaces the card's
        // controls rather than adding more. A tag that matches no case leaves the body empty.
        var body = _bodies[card];
        body.Children.Clear();
        switch (card)
        {
            case "position":
                body.Children.Add(Overlays.EditorCards.Position(_vm.Editor));
                break;
            case "preview":
                body.Children.Add(Sample());
                break;
            case "layout": Layout(body); break;
            case "color": Color(body); break;
            case "behavior": Behavior(body); break;
            case "stage": Stage(body); break;
            case "engine": Engine(body); break;
            case "translation": Translation(body); break;
            case "recording":
                body.Children.Add(Kit.Toggle(_vm.RecordingToggleLabel, _vm.BakeIntoRecording,
                    v => { _vm.BakeIntoRecording = v; Build("recording"); }));
                body.Children.Add(Kit.Caption(_vm.RecordingCaption, opacity: 0.7));
                break;
            case "blending":
                body.Children.Add(Overlays.EditorCards.Blend(_vm.Editor));
                break;
        }
    }

    /// <summary>A caption rehearsing in its text colour.</summary>
    private UIElement Sample()
    {
        // #doc/fluent_ui_redesign.md §5 — a fixed caption sentence, mono is for readouts.
        TextBlock text = new()
        {
            Text = "Welcome — we're glad you're here today.",
            Foreground = Kit.Hex(_vm.ForegroundHex),
            FontSize = 18,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(12),
        };
        // Keeps the sample's text colour in step with ForegroundHex each time the view model
        // raises Changed.
        _vm.Changed += () => text.Foreground = Kit.Hex(_vm.ForegroundHex);
        return new Border
        {
            Height = 90,
            Background = Kit.Hex("#000000"),
            CornerRadius = new CornerRadius(6),
            Child = text,
        };
    }

    private void Layout(StackPanel body)
    {
        // The Classic button is only offered while a preset is active. Choosing it passes null to
        // SelectPreset and then rebuilds every card.
        if (_vm.HasPreset)
        {
            body.Children.Add(Kit.TextButton(L10n.Get("Classic"), () => { _vm.SelectPreset(null); RebuildAll(); }));
        }
        WrapFlow grid = new() { HorizontalSpacing = 12, VerticalSpacing = 12 };
        foreach (var (id, label) in LiveCaptionsEditorViewModel.Presets)
        {
            // Copies the id into a local so each tile's Tapped handler selects its own preset.
            var key = id;
            // A selected tile gets a 2px ActionBrush border and a label at full opacity. The other
            // tiles get a 1px border and a label at 0.8.
            var selected = _vm.LayoutPreset == id;
            Border thumb = new()
            {
                Width = 150,
                Height = 84,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(selected ? 2 : 1),
                BorderBrush = selected ? Kit.Static("ActionBrush") : Kit.Hex("#6B6B8A"),
                Background = Kit.Hex("#1A2133"),
                Child = new TextBlock
                {
                    Text = "and the peace of God which passeth all understanding",
                    FontSize = 9,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(8),
                    VerticalAlignment = VerticalAlignment.Bottom,
                },
            };
            var tile = Kit.VStack(4, thumb, Kit.Mono(L10n.Get(label), 11, selected ? 1 : 0.8));
            tile.Tapped += (_, _) => { _vm.SelectPreset(key); RebuildAll(); };
            grid.Children.Add(tile);
        }
        body.Children.Add(grid);
    }

    /// <summary>Everything below the layout fans out of it (#7.8).</summary>
    private void RebuildAll()
    {
        // Rebuilds every card except position, whose body is kept as first built. ToList takes a
        // snapshot of the keys before Build runs.
        foreach (var card in _bodies.Keys.ToList())
        {
            if (card != "position")
            {
                Build(card);
            }
        }
    }

    private void Color(StackPanel body)
    {
        body.Children.Add(Kit.Row(L10n.Get("Font"),
            Kit.Field("System", _vm.FontFamily,
                v => _vm.FontFamily = string.IsNullOrWhiteSpace(v) ? "System" : v, 160)));
        body.Children.Add(Kit.SliderRow(L10n.Get("Size"), 18, 192, 2, _vm.FontSize, v => _vm.FontSize = v, v => ((int)v).ToString()));
        body.Children.Add(Kit.Row(L10n.Get("Weight"),
            Kit.Combo(Enumerable.Range(0, LiveCaptionsEditorViewModel.Weights.Length).ToList(), _vm.FontWeightRaw,
                i => L10n.Get(LiveCaptionsEditorViewModel.Weights[i]), i => _vm.FontWeightRaw = i, width: 140)));
        body.Children.Add(Kit.Toggle(L10n.Get("Italic"), _vm.IsItalic, v => _vm.IsItalic = v));
        // Font settings always show. Text colour, style, outline and card rows show only while
        // ShowsClassicControls is true.
        if (!_vm.ShowsClassicControls)
        {
            return;
        }
        body.Children.Add(Kit.Divider());
        body.Children.Add(Kit.ColorField(L10n.Get("Text"), _vm.ForegroundHex, v => _vm.ForegroundHex = v));
        body.Children.Add(Kit.Row(L10n.Get("Style"),
            Kit.Combo([.. LiveCaptionsEditorViewModel.Styles], LiveCaptionsEditorViewModel.Styles.First(s => s.Raw == _vm.Style),
                s => L10n.Get(s.Label), s => { _vm.Style = s.Raw; Build("color"); }, width: 170)));
        if (_vm.ShowsOutline)
        {
            body.Children.Add(Kit.ColorField(L10n.Get("Outline"), _vm.OutlineHex, v => _vm.OutlineHex = v));
            body.Children.Add(Kit.SliderRow(L10n.Get("Outline Thickness"), 0.5, 6, 0.5, _vm.OutlineThickness,
                v => _vm.OutlineThickness = v, v => v.ToString("0.0")));
        }
        if (_vm.ShowsCard)
        {
            body.Children.Add(Kit.SliderRow(L10n.Get("Card Opacity"), 0, 1, 0.05, _vm.CardOpacity,
                v => _vm.CardOpacity = v, v => v.ToString("0.00")));
            body.Children.Add(Kit.SliderRow(L10n.Get("Corner Radius"), 0, 28, 1, _vm.CardCornerRadius,
                v => _vm.CardCornerRadius = v, v => ((int)v).ToString()));
        }
    }

    private void Behavior(StackPanel body)
    {
        if (_vm.ShowsClassicControls)
        {
            body.Children.Add(Kit.Row(L10n.Get("Position"),
                Kit.Combo([.. LiveCaptionsEditorViewModel.Positions], LiveCaptionsEditorViewModel.Positions.First(p => p.Raw == _vm.Position),
                    p => L10n.Get(p.Label), p => _vm.Position = p.Raw, width: 170)));
        }
        body.Children.Add(Kit.SliderRow(L10n.Get("Width"), 0.4, 1, 0.05, _vm.WidthFraction,
            v => _vm.WidthFraction = v, v => $"{(int)Math.Round(v * 100)}%"));
        NumberBox lines = new()
        {
            Minimum = 1,
            Maximum = 4,
            Value = _vm.MaxVisibleLines,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 120,
            Header = null,
        };
        lines.ValueChanged += (_, e) =>
        {
            // NumberBox reports NaN when its text is cleared, and that value is ignored. Any other
            // value is truncated to an int within the box's range of 1 to 4.
            if (!double.IsNaN(e.NewValue))
            {
                _vm.MaxVisibleLines = (int)e.NewValue;
            }
        };
        body.Children.Add(Kit.Row(L10n.Get("Max Lines"), lines));

        body.Children.Add(Kit.SliderRow(L10n.Get("Reading Speed"), 0.25, 4, 0.25, _vm.ReadingSpeed,
            v => _vm.ReadingSpeed = v, LiveCaptionsEditorViewModel.ReadingSpeedLabel));

        TextBlock result = Kit.Caption(_vm.ReadabilityText.Length > 0 ? _vm.ReadabilityText : "", 10, 0.7);
        Button check = Kit.TextButton(L10n.Get("Check Against Last Service"), () =>
        {
            // Confirming would need a transcript this editor can't
            // see; the verdict is what it was opened to answer.
            result.Text = ReadabilityCheck?.Invoke(_vm) ?? _vm.CheckReadability([], 0, "");
            // The colour is read after the check runs, so it reflects the verdict the call just
            // produced.
            result.Foreground = _vm.ReadabilityIsClean ? Kit.Static("StatusPreviewBrush") : Kit.Static("StatusWarningBrush");
        }, tip: _vm.CheckHelp);
        body.Children.Add(check);
        body.Children.Add(result);
        body.Children.Add(Kit.Toggle(L10n.Get("Rolling Text"), _vm.RollingPartialText, v => _vm.RollingPartialText = v));
        body.Children.Add(Kit.SliderRow(L10n.Get("Auto-Fade (sec)"), 0, 20, 0.5, _vm.AutoFadeAfterSilenceSeconds,
            v => _vm.AutoFadeAfterSilenceSeconds = v, v => v.ToString("0.0")));
    }

    /// <summary>The readiness walk needs the live scene's last
    /// transcript window; the shell owns that window and wires it
    /// here rather than this pane reaching back into it.</summary>
    internal static Func<LiveCaptionsEditorViewModel, string>? ReadabilityCheck { get; set; }

    private void Stage(StackPanel body)
    {
        body.Children.Add(Kit.Caption(_vm.StageCaption, opacity: 0.7));
        WrapFlow presets = new() { HorizontalSpacing = 6, VerticalSpacing = 6 };
        for (var i = 0; i < LiveCaptionsEditorViewModel.StagePresets.Length; i++)
        {
            var idx = i;
            presets.Children.Add(Kit.TextButton(
                L10n.Get(LiveCaptionsEditorViewModel.StagePresets[i].Title),
                () => { _vm.ApplyStagePreset(idx); Build("stage"); }));
        }
        body.Children.Add(presets);

        var f = _vm.Frame;
        // Width and height changes rebuild the card, so the X and Y rows re-read MaxX, MaxY and
        // the ShowsXSlider and ShowsYSlider flags. X and Y changes set the frame without
        // rebuilding.
        Row(L10n.Get("Width"), 320, 1920, 10, f.Width, true, v => { _vm.SetFrame(_vm.Frame with { Width = v }); Build("stage"); });
        Row(L10n.Get("Height"), 80, 1080, 10, f.Height, true, v => { _vm.SetFrame(_vm.Frame with { Height = v }); Build("stage"); });
        // X and Y are written with a with-expression on the current Frame, so the other three
        // values carry over unchanged.
        Row("X", 0, _vm.MaxX, 10, f.X, _vm.ShowsXSlider, v => _vm.SetFrame(_vm.Frame with { X = v }));
        Row("Y", 0, _vm.MaxY, 10, f.Y, _vm.ShowsYSlider, v => _vm.SetFrame(_vm.Frame with { Y = v }));
    }

    private void Row(string label, double min, double max, double step, double value, bool slider, Action<double> set)
    {
        if (slider)
        {
            // Appends to the stage body found by tag rather than taking a panel parameter. It is
            // only called from Stage, which fills that same body.
            _bodies["stage"].Children.Add(Kit.SliderRow(label, min, max, step, value, v => set(v), v => ((int)v).ToString()));
        }
        else
        {
            // When the slider is hidden, the row shows the label with a fixed "0" readout.
            _bodies["stage"].Children.Add(Kit.HStack(8, Kit.Label(label, 11, opacity: 0.8), Kit.Mono("0", 11, 1)));
        }
    }

    private void Engine(StackPanel body)
    {
        body.Children.Add(Kit.Toggle(L10n.Get("Captions Enabled"), _vm.IsEngineEnabled, v => _vm.IsEngineEnabled = v));
        // Offline models join the list as they download, so it is
        // read fresh rather than captured now.
        IReadOnlyList<(string Id, string Name)> languages = _vm.Languages;
        body.Children.Add(Kit.Row(L10n.Get("Language"),
            Kit.Combo(languages, languages.FirstOrDefault(l => l.Id == _vm.Locale),
                l => l.Name, l => _vm.Locale = l.Id, width: 220)));
        body.Children.Add(Kit.Toggle(L10n.Get("Prefer On-Device Recognition"), _vm.PreferOnDevice, v => _vm.PreferOnDevice = v));
        body.Children.Add(Kit.Toggle(L10n.Get("Add Punctuation Automatically"), _vm.AddsPunctuationAutomatically, v => _vm.AddsPunctuationAutomatically = v));
        body.Children.Add(Kit.Toggle(L10n.Get("Filter Profanity"), _vm.FiltersProfanity, v => _vm.FiltersProfanity = v));
        body.Children.Add(Kit.SliderRow(L10n.Get("Stabilization (ms)"), 0, 1000, 50, _vm.StabilizationDelayMs,
            v => _vm.StabilizationDelayMs = v, v => ((int)v).ToString()));
        body.Children.Add(Kit.SliderRow(L10n.Get("Min Confidence"), 0, 1, 0.05, _vm.MinimumConfidence,
            v => _vm.MinimumConfidence = v, v => v.ToString("0.00")));
        body.Children.Add(Kit.Label(L10n.Get("Vocabulary"), 11, opacity: 0.8));
        body.Children.Add(Kit.Field("", _vm.CustomVocabulary, v => _vm.CustomVocabulary = v, multiline: true));
        body.Children.Add(Kit.Caption(_vm.VocabularyCaption, opacity: 0.7));
        body.Children.Add(Kit.Toggle(L10n.Get("Save Transcript to Disk"), _vm.SaveTranscriptToDisk, v => _vm.SaveTranscriptToDisk = v));
    }

    private void Translation(StackPanel body)
    {
        body.Children.Add(Kit.Row(L10n.Get("Translate To"),
            Kit.Combo(_vm.TranslationChoices.Select(l => l?.Id ?? "").ToList(), _vm.TranslateTarget?.Id ?? "",
                id => LiveCaptionsEditorViewModel.TranslationChoiceName(CaptionTranslationLanguage.WithId(id)),
                id => { _vm.TranslateTarget = CaptionTranslationLanguage.WithId(id); Build("translation"); }, width: 200)));
        if (_vm.IsTranslating)
        {
            body.Children.Add(Kit.Row(L10n.Get("Show"),
                Kit.Combo(LiveCaptionsEditorViewModel.TranslationDisplays, _vm.TranslationDisplay,
                    d => CaptionTranslationDisplayNames.DisplayName(d), d => _vm.TranslationDisplay = d, width: 200)));
            body.Children.Add(Kit.Toggle(L10n.Get("Translate Partial Captions"), _vm.TranslatePartials, v =>
            {
                _vm.TranslatePartials = v;
                // Rebuilds the card so the delay slider appears or disappears with
                // TranslatePartials.
                Build("translation");
            }));
            if (_vm.TranslatePartials)
            {
                body.Children.Add(Kit.SliderRow(L10n.Get("Translation Delay (ms)"), 0, 1500, 50, _vm.TranslationDebounceMs,
                    v => _vm.TranslationDebounceMs = (int)v, v => ((int)v).ToString()));
            }
            if (_vm.TranslationStatusText.Length > 0)
            {
                body.Children.Add(Kit.Caption(_vm.TranslationStatusText, opacity: 0.7));
            }
            if (_vm.ShowsDownload)
            {
                body.Children.Add(Kit.TextButton(L10n.Get("Download Language"), _vm.DownloadLanguage));
            }
        }
        body.Children.Add(Kit.Caption(LiveCaptionsEditorViewModel.TranslationFootnote, 10, 0.7));
    }

    /// <summary>The card still has pages showing when a service
    /// finishes a download, so its body catches up rather than
    /// wearing a stale verdict until somebody clicks it.</summary>
    private void OnTranslatorChanged()
    {
        // Queues the rebuild on the pane's dispatcher rather than running it in the handler. If
        // DispatcherQueue is null, nothing is queued, and the result of TryEnqueue is discarded.
        _ = DispatcherQueue?.TryEnqueue(() =>
        {
            // Only rebuilds when a card with the translation tag exists.
            if (_bodies.ContainsKey("translation"))
            {
                Build("translation");
            }
        });
    }
}
