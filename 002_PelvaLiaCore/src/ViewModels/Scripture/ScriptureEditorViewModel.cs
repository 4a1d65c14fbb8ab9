/*
 * Backs the Scripture overlay's canvas editor. It wraps a shared OverlayEditorViewModel and adds a
 * book, chapter and verse browser, reference search, recent passages, and the band's look: layout
 * preset, style, fonts, colours, background and margins. Browser changes write the passage fields
 * straight into the backing fields and raise notifications by hand. They then call Apply, which
 * pulls verse text from ScriptureService onto the overlay through Editor.EditIdentity, records a
 * recent entry and announces the passage while the overlay is visible. Look setters instead go
 * through Editor.EditVisual, naming the overlay properties they touch, and then notify their own
 * derived properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.Scripture
{
    /// <summary>
    /// The canvas editor for a Scripture overlay
    /// - uses the shared overlay editor shell and
    /// adds the Scripture-specific book/chapter/verse browser and look.
    /// </summary>
    public sealed partial class ScriptureEditorViewModel : ObservableObject
    {
        /// <summary>
        /// Supplies verse text, the available versions, the recents store and announcements; shared
        /// by Apply, Versions and the recents members.
        /// </summary>
        private readonly ScriptureService _service;

        public ScriptureEditorViewModel(ShellViewModel shell, ScriptureService service,
            Overlay overlay, SceneOverlay? placement = null, StudioScene? scene = null)
        {
            // The browser fields are written directly here rather than through the generated
            // setters, so construction raises no change notifications and does not run Apply
            // (OnVersionChanged) against the overlay.
            _service = service;
            Editor = new OverlayEditorViewModel(shell, overlay, placement, scene);
            // Seed the browser from the overlay.
            if (overlay.ScriptureBookAbbreviation is { } ab && BibleData.BookByAbbreviation(ab) is { } book)
            {
                _book = book;
                _chapter = Math.Clamp(overlay.ScriptureChapter ?? 1, 1, book.ChapterCount);
                _startVerse = Math.Clamp(overlay.ScriptureStartVerse ?? 1, 1, Math.Max(1, book.VerseCount(_chapter)));
                // A missing end verse falls back to the start, giving a single-verse passage.
                _endVerse = Math.Clamp(overlay.ScriptureEndVerse ?? _startVerse, _startVerse, Math.Max(1, book.VerseCount(_chapter)));
            }
            // Version is seeded even when the book is unknown, and defaults to "KJV" when unset.
            _version = overlay.ScriptureVersion ?? "KJV";
            // Hands the editor a callback, so it asks this view model for the preset's measured
            // bounds whenever it needs the position box.
            Editor.PositionBox = MeasuredLayoutBounds;
        }

        /// <summary>
        /// The real ink of a preset layout - the overlay it would render at the canvas's current size.
        /// Null without a preset or a measurer.
        /// </summary>
        private RectD? MeasuredLayoutBounds()
        {
            // Both a preset layout and a measurer are required. Custom looks and environments
            // without a measurer yield null.
            if (SelectedLayout is not { } kind || Editor.Studio.OverlayEnv.Measurer is not { } measurer)
            {
                return null;
            }
            var overlay = Effective;
            // The cache key joins, with '|', every input that changes the measured ink: layout,
            // resolved reference, text, version, canvas size and all seven colour roles. Measuring
            // rebuilds the whole draw list, so it only runs when one of these changes.
            var key = string.Join('|',
                kind, ScriptureContent.ResolveReference(overlay), overlay.ScriptureText, overlay.ScriptureVersion,
                Editor.Canvas.Width, Editor.Canvas.Height,
                overlay.ScriptureColorBackground, overlay.ScriptureColorVerse, overlay.ScriptureColorReference,
                overlay.ScriptureColorAccent, overlay.ScriptureColorVersion, overlay.ScriptureColorBandSecondary,
                overlay.ScriptureColorLogoPanel);
            if (key != _boundsKey)
            {
                _boundsKey = key;
                // Lays out the preset at the current canvas size with the effective overlay's
                // content, then measures the visible extent of the resulting draw list.
                var drawList = ScriptureLayouts.Build(measurer, kind, ScriptureContent.From(overlay),
                    Editor.Canvas.Width, Editor.Canvas.Height);
                _bounds = ScriptureVisibleBounds.Measure(drawList, measurer);
            }
            return _bounds;
        }
        /// <summary>
        /// Cache pair for MeasuredLayoutBounds: the last key and the bounds measured for it. A null
        /// bounds result is cached like any other.
        /// </summary>
        private string? _boundsKey;
        private RectD? _bounds;

        public OverlayEditorViewModel Editor { get; }

        /// <summary>
        /// Overlay is the editor's stored overlay; Effective is what the editor reports as in
        /// effect. The look getters and measuring read Effective, while Apply's visibility check
        /// reads Overlay.
        /// </summary>
        private Overlay Overlay => Editor.Overlay;
        private Overlay Effective => Editor.Effective;

        /// <summary>
        /// The card list depends on whether any recents exist, so Apply, ClearRecents and
        /// LoadRecent all raise a change for Cards after touching the store.
        /// </summary>
        public IReadOnlyList<PackCardInfo> Cards => OverlayEditorCards.ScriptureCards(Recents.Count > 0);
        public string PaneTitle => L10n.Get("Scripture");
        public string SearchPlaceholder => L10n.Get("Type reference: Jn 3:16, Rom 8:28, Ps 23...");
        public string SearchMessage => IsSearchError
            ? L10n.Get("Can't read that reference — check the spelling, e.g. \"Jn 3:16\".")
            : L10n.Get("Tip: Type to search (e.g., \"Jn 3:16\", \"Romans 8\", \"Ps 23:1-6\") then press Return");
        /// <summary>
        /// Blank or whitespace input is never an error; any other text that ParseReference rejects
        /// is.
        /// </summary>
        public bool IsSearchError =>
            !string.IsNullOrWhiteSpace(SearchText) && BibleData.ParseReference(SearchText) is null;
        [ObservableProperty] private string _searchText = "";

        /// <summary>
        /// SearchMessage and IsSearchError are computed from SearchText, so every edit to the box
        /// refreshes both.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            OnPropertyChanged(nameof(SearchMessage));
            OnPropertyChanged(nameof(IsSearchError));
        }

        /// <summary>
        /// Returns false and leaves everything unchanged when the text doesn't parse. On success it
        /// replaces the whole passage with the parsed one, clamped to the book. For example, a
        /// parsed chapter 99 in a 21-chapter book becomes 21, and verses are clamped to that
        /// chapter's count with the end never below the start.
        /// </summary>
        public bool Submit()
        {
            if (BibleData.ParseReference(SearchText) is not { } parsed)
            {
                return false;
            }
            _book = parsed.Book;
            OnPropertyChanged(nameof(Book));
            _chapter = Math.Clamp(parsed.Chapter, 1, parsed.Book.ChapterCount);
            var verses = Math.Max(1, parsed.Book.VerseCount(_chapter));
            _startVerse = Math.Clamp(parsed.Verse, 1, verses);
            _endVerse = Math.Clamp(parsed.EndVerse, _startVerse, verses);
            // Clearing the box goes through the generated setter, which resets the search message
            // and error state for the next entry.
            SearchText = "";
            NotifyPassage();
            Apply();
            return true;
        }

        /// <summary>
        /// Rebuilt from the service on every read, as version ids.
        /// </summary>
        public IReadOnlyList<string> Versions => _service.Bible.AvailableVersions().Select(v => v.Id).ToList();

        /// <summary>
        /// These fields are usually written directly by the browser methods, which bypass the
        /// generated setters and notify by hand. Setting Version through its property, however,
        /// runs OnVersionChanged and re-applies the passage in the new translation.
        /// </summary>
        [ObservableProperty] private BibleBook _book = BibleData.Books[0];
        [ObservableProperty] private int _chapter = 1;
        [ObservableProperty] private int _startVerse = 1;
        [ObservableProperty] private int _endVerse = 1;
        [ObservableProperty] private string _version = "KJV";

        partial void OnVersionChanged(string value) => Apply();

        public IReadOnlyList<BibleBook> Books => BibleData.Books;
        public IReadOnlyList<int> Chapters => Enumerable.Range(1, Book.ChapterCount).ToList();
        /// <summary>
        /// Always holds at least verse 1, even when the chapter reports zero verses.
        /// </summary>
        public IReadOnlyList<int> Verses => Enumerable.Range(1, Math.Max(1, Book.VerseCount(Chapter))).ToList();
        public string DisplayReference => ScriptureService.Reference(Book, Chapter, StartVerse, EndVerse);
        /// <summary>
        /// True for the inclusive range, so StartVerse and EndVerse themselves count as in range.
        /// </summary>
        public bool IsInRange(int verse) => verse >= StartVerse && verse <= EndVerse;

        /// <summary>
        /// Keeps the current chapter if the new book has it, otherwise it drops to chapter 1. If
        /// either verse end falls past that chapter's count, the passage collapses to verse 1. For
        /// example, Ch 5 vv 20-22 moved to a three-chapter book becomes chapter 1, and then verse 1
        /// if chapter 1 is shorter than 22 verses.
        /// </summary>
        public void SelectBook(BibleBook book)
        {
            _book = book;
            OnPropertyChanged(nameof(Book));
            if (_chapter > book.ChapterCount)
            {
                _chapter = 1;
            }
            var verses = Math.Max(1, book.VerseCount(_chapter));
            if (_startVerse > verses || _endVerse > verses)
            {
                _startVerse = 1;
                _endVerse = 1;
            }
            NotifyPassage();
            Apply();
        }

        /// <summary>
        /// A new chapter always restarts at the single verse 1, since the old verse numbers need
        /// not exist there.
        /// </summary>
        public void SelectChapter(int chapter)
        {
            _chapter = Math.Clamp(chapter, 1, Book.ChapterCount);
            _startVerse = 1;
            _endVerse = 1;
            NotifyPassage();
            Apply();
        }

        /// <summary>
        /// Choose this verse - a plain click sets both ends of the passage.
        /// </summary>
        public void SelectVerse(int verse)
        {
            // Clamps into the chapter, so a click past the last verse selects the last verse.
            _startVerse = _endVerse = Math.Clamp(verse, 1, Math.Max(1, Book.VerseCount(Chapter)));
            NotifyPassage();
            Apply();
        }

        /// <summary>
        /// Drag start - the end follows so a click never leaves a backwards passage.
        /// </summary>
        public void SetStart(int verse)
        {
            // Pushing the start past the end drags the end along with it. For example, a start set
            // to 10 on the range 3-5 gives 10-10.
            _startVerse = Math.Clamp(verse, 1, Math.Max(1, Book.VerseCount(Chapter)));
            if (_endVerse < _startVerse)
            {
                _endVerse = _startVerse;
            }
            NotifyPassage();
            Apply();
        }

        /// <summary>
        /// Drag end - clamped to the start so a drag backwards never inverts the range.
        /// </summary>
        public void SetEnd(int verse)
        {
            // The lower bound is the current start, so an end before it snaps to the start.
            _endVerse = Math.Clamp(verse, _startVerse, Math.Max(1, Book.VerseCount(Chapter)));
            NotifyPassage();
            Apply();
        }

        /// <summary>
        /// Refreshes everything derived from the passage. Book and Version are not included, so
        /// callers that change them raise those separately.
        /// </summary>
        private void NotifyPassage()
        {
            foreach (var p in new[] { nameof(Chapter), nameof(StartVerse), nameof(EndVerse), nameof(Chapters), nameof(Verses), nameof(DisplayReference) })
            {
                OnPropertyChanged(p);
            }
        }

        /// <summary>
        /// Pull the passage onto the overlay.
        /// </summary>
        public void Apply()
        {
            // Text is fetched before the edit, so the overlay gets text, reference and browser
            // fields in one identity edit.
            var text = _service.VerseText(Book, Chapter, StartVerse, EndVerse, Version);
            var reference = DisplayReference;
            Editor.EditIdentity(o =>
            {
                // The reference becomes the overlay's name only when it has none; a name the user
                // gave is kept.
                if (string.IsNullOrWhiteSpace(o.Name))
                {
                    o.Name = reference;
                }
                o.ScriptureReference = reference;
                o.ScriptureText = text;
                o.ScriptureVersion = Version;
                o.ScriptureBookAbbreviation = Book.Abbreviation;
                o.ScriptureChapter = Chapter;
                o.ScriptureStartVerse = StartVerse;
                o.ScriptureEndVerse = EndVerse;
                // A new passage always restarts at its first verse.
                o.ScriptureCurrentVerseIndex = 0;
                // A custom (or unset) style keeps the placement the user dragged; a legacy style
                // with no registered layout snaps the frame to its composition.
                if (o.ScriptureLayoutStyle is not ("custom" or null) && ScriptureLayouts.LayoutOf(o) is null)
                {
                    o.Frame = ScriptureOverlays.EffectiveFrame(o);
                }
            }, nameof(Overlay));
            // Every Apply records a recent entry, including each browser click and each version
            // change.
            _service.Store.AddRecent(new ScriptureReference(Book.Name, Book.Abbreviation, Chapter, StartVerse, EndVerse, Version));
            OnPropertyChanged(nameof(Recents));
            OnPropertyChanged(nameof(Cards));
            // Announced only while the overlay is visible, with the same reference and text just
            // written.
            if (Overlay.IsVisible)
            {
                _service.Announce(Overlay, new ScriptureReference(Book.Name, Book.Abbreviation, Chapter, StartVerse, EndVerse, Version), text);
            }
        }

        /// <summary>
        /// Each table pairs the stored value with its English label. LegacyStyles values are those
        /// read by LegacyStyle and ScriptureOverlays.MaxFontSize.
        /// </summary>
        public static readonly (string Value, string Label)[] LegacyStyles =
        {
            ("rightHalf", "Right Half"), ("leftHalf", "Left Half"),
            ("rightTwoThirds", "Right Two-Thirds"), ("leftTwoThirds", "Left Two-Thirds"),
            ("fullscreen", "Fullscreen"), ("lowerThird", "Lower Third"), ("custom", "Custom"),
        };
        public static readonly (string Value, string Label)[] BackgroundStyles =
        {
            ("transparent", "Transparent"), ("solidColor", "Solid Color"), ("image", "Image"), ("video", "Video"),
        };
        public static readonly (string Value, string Label)[] FontStyles = { ("serif", "Serif"), ("sansSerif", "Sans Serif") };
        public static readonly (string Value, string Label)[] Alignments = { ("left", "Left"), ("centered", "Centered") };

        /// <summary>
        /// Each field binds a display label, the overlay property name passed to EditVisual, a
        /// fallback hex, and a getter and setter. Unset roles read as the fallback through
        /// ColorHex.
        /// </summary>
        public static readonly IReadOnlyList<ScriptureColorField> Colors =
        [
            new ScriptureColorField("Background", nameof(Overlay.ScriptureColorBackground), "#0F121F",
                o => o.ScriptureColorBackground, (o, v) => o.ScriptureColorBackground = v),
            new ScriptureColorField("Verse Text", nameof(Overlay.ScriptureColorVerse), "#FAF7F0",
                o => o.ScriptureColorVerse, (o, v) => o.ScriptureColorVerse = v),
            new ScriptureColorField("Reference", nameof(Overlay.ScriptureColorReference), "#DBBD75",
                o => o.ScriptureColorReference, (o, v) => o.ScriptureColorReference = v),
            new ScriptureColorField("Accent", nameof(Overlay.ScriptureColorAccent), "#DBBD75",
                o => o.ScriptureColorAccent, (o, v) => o.ScriptureColorAccent = v),
            new ScriptureColorField("Version", nameof(Overlay.ScriptureColorVersion), "#FAF7F0B3",
                o => o.ScriptureColorVersion, (o, v) => o.ScriptureColorVersion = v),
            new ScriptureColorField("2nd Band", nameof(Overlay.ScriptureColorBandSecondary), "#DBBD75",
                o => o.ScriptureColorBandSecondary, (o, v) => o.ScriptureColorBandSecondary = v),
            new ScriptureColorField("Logo Panel", nameof(Overlay.ScriptureColorLogoPanel), "#0F121F",
                o => o.ScriptureColorLogoPanel, (o, v) => o.ScriptureColorLogoPanel = v),
        ];

        /// <summary>
        /// Left maps to the margins' Leading side and Right to Trailing in SetMargin.
        /// </summary>
        public enum MarginSide
        {
            Top,
            Bottom,
            Left,
            Right,
        }

        // The layout picker - the shipped presets, in display order.
        public IReadOnlyList<string> LayoutPickerOrder => ScriptureLayouts.PickerOrder;

        /// <summary>
        /// The preset behind this overlay - null when the look is hand-set (Custom).
        /// </summary>
        public string? SelectedLayout => ScriptureLayouts.LayoutOf(Effective);

        /// <summary>
        /// Drives the UI's choice between the preset picker and the hand-set controls, and tells
        /// BeginCanvasDrag whether the placement must be unpinned.
        /// </summary>
        public bool HasPresetLayout => SelectedLayout is not null;

        /// <summary>
        /// The switch only maps names to English labels before localising. Any name not listed,
        /// including an unknown one, is labelled "Cinematic Letterbox".
        /// </summary>
        public static string LayoutName(string raw) => L10n.Get(raw switch
        {
            "logoRibbon" => "Logo Ribbon",
            "logoFloatingCard" => "Logo Floating Card",
            "logoSplitBand" => "Logo Split Band",
            "logoGlassLine" => "Logo Glass Line",
            "logoSteppedTab" => "Logo Stepped Tab",
            "logoMinimalRule" => "Logo Minimal Rule",
            "cameraLeftPanel" => "Camera Left Panel",
            "cameraLeftGlass" => "Camera Left Glass",
            "cameraLeftBracket" => "Camera Left Bracket",
            "cameraLeftStack" => "Camera Left Stack",
            "centeredCard" => "Centered Card",
            "lowerBanner" => "Lower Banner",
            "fullScreenQuote" => "Full-Screen Quote",
            "leftRail" => "Left Rail",
            "topReferenceBar" => "Top Reference Bar",
            "gradientScrim" => "Gradient Scrim",
            "minimalCaption" => "Minimal Caption",
            "boxedReference" => "Boxed Reference",
            "twoTone" => "Two-Tone Split",
            _ => "Cinematic Letterbox",
        });

        /// <summary>
        /// Switch onto a shipped preset - the look paints from this layout's template.
        /// </summary>
        public void SelectLayout(string raw)
        {
            // The preset name is stored as a JSON element on ScriptureLayout, and SelectedLayout
            // is then read back from the effective overlay.
            Editor.EditVisual(o => o.ScriptureLayout = JsonSerializer.SerializeToElement(raw), nameof(Overlay.ScriptureLayout));
            OnPropertyChanged(nameof(SelectedLayout));
            OnPropertyChanged(nameof(HasPresetLayout));
        }

        /// <summary>
        /// Convert the current look into hand-editable Custom.
        /// </summary>
        public void SwitchToManual()
        {
            // Both properties change in one visual edit: the layout is cleared and the style is
            // set to "custom", so the look is hand-set from then on.
            Editor.EditVisual(o =>
            {
                o.ScriptureLayout = null;
                o.ScriptureLayoutStyle = "custom";
            }, nameof(Overlay.ScriptureLayout), nameof(Overlay.ScriptureLayoutStyle));
            OnPropertyChanged(nameof(SelectedLayout));
            OnPropertyChanged(nameof(HasPresetLayout));
            OnPropertyChanged(nameof(LegacyStyle));
        }

        /// <summary>
        /// Reads "rightHalf" when no style is stored.
        /// </summary>
        public string LegacyStyle
        {
            get => Effective.ScriptureLayoutStyle ?? "rightHalf";
            set
            {
                // The layout's size ceiling - the text is clamped in the same step.
                var cap = ScriptureOverlays.MaxFontSize(value);
                Editor.EditVisual(o =>
                {
                    o.ScriptureLayoutStyle = value;
                    if ((o.FontSize ?? 72) > cap)
                    {
                        o.FontSize = cap;
                    }
                }, nameof(Overlay.ScriptureLayoutStyle), nameof(Overlay.FontSize));
                // Runs after the style edit, so EffectiveFrame sees the new style. Custom keeps
                // whatever frame the user dragged.
                if (value != "custom")
                {
                    // Snap the frame to the chosen composition now.
                    Editor.EditIdentity(o => o.Frame = ScriptureOverlays.EffectiveFrame(o), nameof(Overlay.Frame));
                }
                OnPropertyChanged(nameof(LegacyStyle));
                OnPropertyChanged(nameof(FontSize));
                OnPropertyChanged(nameof(MaxFontSize));
            }
        }

        /// <summary>
        /// Touching the passage box owns its position - a preset layout would snap the box
        /// back to its own values. Pin the placement manual first.
        /// </summary>
        public void BeginCanvasDrag()
        {
            // Only a preset is switched off; an already manual look is left untouched.
            if (HasPresetLayout)
            {
                SwitchToManual();
            }
        }

        public string BackgroundStyle
        {
            get => Effective.ScriptureBackgroundStyle ?? "solidColor";
            set
            {
                // ShowsOpacity depends on this style, so it is refreshed too.
                Editor.EditVisual(o => o.ScriptureBackgroundStyle = value, nameof(Overlay.ScriptureBackgroundStyle));
                OnPropertyChanged(nameof(BackgroundStyle));
                OnPropertyChanged(nameof(ShowsOpacity));
            }
        }

        /// <summary>
        /// The opacity slider shows unless the background style is Transparent.
        /// </summary>
        public bool ShowsOpacity => BackgroundStyle != "transparent";

        public string TextAlignment
        {
            get => Effective.ScriptureTextAlignment ?? "left";
            set
            {
                Editor.EditVisual(o => o.ScriptureTextAlignment = value, nameof(Overlay.ScriptureTextAlignment));
                OnPropertyChanged(nameof(TextAlignment));
            }
        }

        public string FontStyle
        {
            get => Effective.ScriptureFontStyle ?? "sansSerif";
            set
            {
                Editor.EditVisual(o => o.ScriptureFontStyle = value, nameof(Overlay.ScriptureFontStyle));
                OnPropertyChanged(nameof(FontStyle));
            }
        }

        /// <summary>
        /// Turns the band's accent rule + reference line on or off.
        /// </summary>
        public bool ShowReferenceBar
        {
            get => Effective.ScriptureShowReferenceBar;
            set
            {
                Editor.EditVisual(o => o.ScriptureShowReferenceBar = value, nameof(Overlay.ScriptureShowReferenceBar));
                OnPropertyChanged(nameof(ShowReferenceBar));
            }
        }

        public string TextColor
        {
            get => Effective.TextColor ?? "#FFFFFF";
            set
            {
                Editor.EditVisual(o => o.TextColor = value, nameof(Overlay.TextColor));
                OnPropertyChanged(nameof(TextColor));
            }
        }

        /// <summary>
        /// The ceiling follows the current legacy style, so LegacyStyle's setter refreshes this.
        /// </summary>
        public double MaxFontSize => ScriptureOverlays.MaxFontSize(LegacyStyle);
        public double FontSize
        {
            get => Effective.FontSize ?? 72;
            set
            {
                // Snaps to even point sizes with banker's rounding, then clamps to
                // 18..MaxFontSize. For example, 37 halves to 18.5, rounds to 18 and gives 36,
                // while 39 gives 40.
                Editor.EditVisual(o => o.FontSize = Math.Clamp(Math.Round(value / 2) * 2, 18, MaxFontSize),
                    nameof(Overlay.FontSize));
                OnPropertyChanged(nameof(FontSize));
            }
        }
        /// <summary>
        /// Truncates to a whole number for display, such as "36pt".
        /// </summary>
        public string FontSizeText => $"{(int)FontSize}pt";

        /// <summary>
        /// The six-digit colour of the band fill.
        /// </summary>
        public string BackgroundColor
        {
            get
            {
                // Keeps only "#RRGGBB", dropping any alpha byte; the default "#000000CC" reads as
                // "#000000". Strings shorter than seven characters read as "#000000".
                var hex = Effective.BackgroundColor ?? "#000000CC";
                return hex.Length >= 7 ? hex[..7] : "#000000";
            }
        }

        /// <summary>
        /// Prefers the stored opacity, then the colour's alpha byte, then 0.75. For example,
        /// "#000000CC" without a stored opacity gives 204/255, which rounds to 0.8.
        /// </summary>
        public double BackgroundOpacity =>
            Effective.ScriptureBackgroundOpacity is { } op ? op : AlphaOf(Effective.BackgroundColor) ?? 0.75;

        /// <summary>
        /// Paints the band and records the strength as the overlay's own opacity.
        /// </summary>
        public void SetBackground(string rgbHex, double opacity)
        {
            // Opacity is clamped to 0..1 and kept to two decimals, then written both as the
            // colour's alpha byte and as ScriptureBackgroundOpacity.
            var op = Math.Round(Math.Clamp(opacity, 0, 1), 2);
            Editor.EditVisual(o =>
            {
                o.BackgroundColor = WithAlpha(rgbHex, op);
                o.ScriptureBackgroundOpacity = op;
            }, nameof(Overlay.BackgroundColor), nameof(Overlay.ScriptureBackgroundOpacity));
            OnPropertyChanged(nameof(BackgroundColor));
            OnPropertyChanged(nameof(BackgroundOpacity));
        }

        /// <summary>
        /// Lay onto a six-digit colour its opacity as the alpha byte.
        /// </summary>
        public static string WithAlpha(string hex, double opacity)
        {
            // Drops every leading '#'. Longer input is cut to six digits, which discards any old
            // alpha, and shorter input is padded with '0'. For example, "#abc" at 0.5 gives
            // "#ABC000" plus alpha round(127.5) = 128, so "#ABC00080".
            var rgb = hex.TrimStart('#');
            rgb = rgb.Length >= 6 ? rgb[..6] : rgb.PadRight(6, '0');
            return "#" + rgb.ToUpperInvariant() +
                ((int)Math.Round(Math.Clamp(opacity, 0.0, 1.0) * 255)).ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The opacity encoded as an eight-digit colour's alpha byte, or null for a six-digit one.
        /// </summary>
        public static double? AlphaOf(string? hex)
        {
            // Only exactly eight digits after the '#' carry alpha. For example, "#FAF7F0B3" has B3
            // = 179, and 179/255 rounds to 0.7. Six-digit, null or non-hex endings give null.
            if (hex is { } h && h.TrimStart('#') is { Length: 8 } t &&
                int.TryParse(t[6..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var a))
            {
                return Math.Round(a / 255.0, 2);
            }
            return null;
        }

        /// <summary>
        /// The Scripture overlay's own background media.
        /// </summary>
        public string? BackgroundImagePath => Effective.ScriptureBackgroundImagePath;
        public string? BackgroundVideoPath => Effective.ScriptureBackgroundVideoPath;

        public void SetBackgroundImage(string? path)
        {
            // A new path clears the stored bookmark alongside it, whether the path is set or
            // cleared.
            Editor.EditVisual(o =>
            {
                o.ScriptureBackgroundImagePath = path;
                o.ScriptureBackgroundImageBookmark = null;
            }, nameof(Overlay.ScriptureBackgroundImagePath), nameof(Overlay.ScriptureBackgroundImageBookmark));
            OnPropertyChanged(nameof(BackgroundImagePath));
        }

        public void SetBackgroundVideo(string? path)
        {
            Editor.EditVisual(o =>
            {
                o.ScriptureBackgroundVideoPath = path;
                o.ScriptureBackgroundVideoBookmark = null;
            }, nameof(Overlay.ScriptureBackgroundVideoPath), nameof(Overlay.ScriptureBackgroundVideoBookmark));
            OnPropertyChanged(nameof(BackgroundVideoPath));
        }

        /// <summary>
        /// A role's stored colour, or its fallback.
        /// </summary>
        public string ColorHex(ScriptureColorField f)
        {
            // An empty stored string counts as unset, the same as null.
            var stored = f.Get(Effective);
            return stored is { Length: > 0 } ? stored : f.DefaultHex;
        }

        public void SetColor(ScriptureColorField f, string hex)
        {
            // Writes all seven roles in one edit. The chosen role gets the new hex, and every
            // other role is pinned to its current value or its fallback. After any single change,
            // every role is stored explicitly.
            Editor.EditVisual(o =>
            {
                foreach (var other in Colors)
                {
                    other.Set(o, other == f ? hex : (other.Get(o) is { Length: > 0 } stored ? stored : other.DefaultHex));
                }
            }, Colors.Select(c => c.Property).ToArray());
            // Colors is static; raising it makes bindings re-read the colour rows through
            // ColorHex.
            OnPropertyChanged(nameof(Colors));
        }

        public void ResetColors()
        {
            // Nulls every role, so ColorHex falls back to each DefaultHex.
            Editor.EditVisual(o =>
            {
                foreach (var field in Colors)
                {
                    field.Set(o, null);
                }
            }, Colors.Select(c => c.Property).ToArray());
            OnPropertyChanged(nameof(Colors));
        }

        /// <summary>
        /// The text block's own margins.
        /// </summary>
        public OverlayMargins TextMargins => Effective.ScriptureTextMargins;

        /// <summary>
        /// The backdrop band's own margins.
        /// </summary>
        public OverlayMargins BackgroundMargins => Effective.ScriptureBackgroundMargins;

        /// <summary>
        /// One side of either design's margins, in five-point steps.
        /// </summary>
        public void SetMargin(bool background, MarginSide side, double value)
        {
            // Rounds to five-point steps, then clamps to 0..600. For example, 312 becomes 62.4
            // steps, rounds to 62 and gives 310.
            var v = Math.Clamp(Math.Round(value / 5) * 5, 0, 600);
            Editor.EditVisual(o =>
            {
                // The chosen margins object is modified in place inside the edit, and the edit
                // names whichever property it belongs to.
                var m = background ? o.ScriptureBackgroundMargins : o.ScriptureTextMargins;
                switch (side)
                {
                    case MarginSide.Top: m.Top = v; break;
                    case MarginSide.Bottom: m.Bottom = v; break;
                    case MarginSide.Left: m.Leading = v; break;
                    default: m.Trailing = v; break;
                }
            }, background ? nameof(Overlay.ScriptureBackgroundMargins) : nameof(Overlay.ScriptureTextMargins));
            OnPropertyChanged(background ? nameof(BackgroundMargins) : nameof(TextMargins));
        }

        /// <summary>
        /// Read straight from the service's store on each access.
        /// </summary>
        public IReadOnlyList<ScriptureReference> Recents => _service.Store.Recents;
        public void ClearRecents()
        {
            _service.Store.ClearRecents();
            OnPropertyChanged(nameof(Recents));
            OnPropertyChanged(nameof(Cards));
        }
        public void LoadRecent(ScriptureReference r)
        {
            // A recent whose book abbreviation is no longer known is ignored.
            if (BibleData.BookByAbbreviation(r.BookAbbreviation) is not { } book)
            {
                return;
            }
            // Chapter, verses and version are copied as stored. The version goes into the backing
            // field so OnVersionChanged does not apply the passage before the rest is set, and
            // Apply runs once at the end.
            _book = book;
            _chapter = r.Chapter;
            _startVerse = r.StartVerse;
            _endVerse = r.EndVerse;
            _version = r.Version;
            OnPropertyChanged(nameof(Book));
            OnPropertyChanged(nameof(Version));
            NotifyPassage();
            Apply();
        }
    }
}
