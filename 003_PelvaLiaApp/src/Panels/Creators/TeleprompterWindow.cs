/*
 * Shows a teleprompter whose script is laid out as one centered text block per sentence, with past
 * lines dimmed, the current line bright, and the current line scrolled to a fixed reading line.
 * Refresh is the single point where the window catches up with its sources. Change events from the
 * view model, the studio's teleprompter and the take state are queued onto the window's
 * dispatcher. A repeating timer ticks the teleprompter and then refreshes. Refresh rebuilds
 * sentence blocks and the control bar only when their hash signatures change, while colors, rig
 * transform, overlays and scroll position are reapplied on each pass.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Creators;
using Windows.System;
using static PelvaLia.Core.Creators.TeleprompterImport;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace PelvaLia.App.Panels.Creators;

/// <summary>The teleprompter: a script broken into sentences, the current one lit and held
/// at a reading line a third of the way down the window.</summary>
public sealed class TeleprompterWindow : Window
{
    /// <summary>
    /// Fraction of the window height where the current sentence's top is held. The same fraction
    /// pads the sentence panel: for a 900 px window, 306 px on top and 594 px below, so the first
    /// and last sentences can still reach the line.
    /// </summary>
    private const double ReadingLine = 0.34;

    private readonly TeleprompterViewModel _vm;
    private readonly Studio _studio;
    /// <summary>
    /// Dispatcher of the thread that built the window; the badge timer runs on it and every source
    /// event is marshalled through it.
    /// </summary>
    private readonly DispatcherQueue _queue;

    private readonly Grid _root;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _sentences;
    private readonly Grid _surface;          // the rotatable picture
    private readonly TextBlock _badge;
    private readonly Border _countdown;
    private readonly TextBlock _countdownText;
    private readonly StackPanel _bar;
    /// <summary>
    /// Rotation and mirror transform for the whole surface, so the script, test card, badge and
    /// countdown all turn together.
    /// </summary>
    private readonly CompositeTransform _rig;
    private readonly Border _testCard;
    private readonly DispatcherQueueTimer _badgeTimer;

    /// <summary>
    /// One block per entry of _vm.Sentences, in the same order, so a list index is a sentence index
    /// for Colorize, Follow and tap anchoring.
    /// </summary>
    private readonly List<TextBlock> _blocks = new();
    /// <summary>
    /// Hash of the sentence content, title, font size and highlight flag that the current blocks
    /// were built from; it starts at -1 so the first Refresh builds.
    /// </summary>
    private int _builtFor = -1;
    /// <summary>
    /// Sentence index Follow last scrolled to; Refresh compares against it so timer ticks don't
    /// re-scroll a line that hasn't moved.
    /// </summary>
    private int _lastSentence = -1;
    private bool _barShown = true;
    /// <summary>
    /// Hash of the state the control bar was last built from; -1 forces the first build.
    /// </summary>
    private int _barShape = -1;

    public TeleprompterWindow(Studio studio)
    {
        _studio = studio;
        _vm = new TeleprompterViewModel(studio);
        // Must be called on the UI thread, since the queue is later used to run Refresh there.
        _queue = DispatcherQueue.GetForCurrentThread();
        Title = L10n.Get("Teleprompter");

        _root = new Grid { Background = new SolidColorBrush(Colors.Black) };
        _scroll = new ScrollViewer
        {
            // No visible scrollbar: the script is moved along by the view model, not by hand-scrolling.
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = new SolidColorBrush(Colors.Transparent),
        };
        _sentences = new StackPanel { Spacing = 24 };
        _surface = new Grid();
        _badge = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 14, 12),
            IsHitTestVisible = false,
        };
        _countdown = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(140, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        _countdownText = new TextBlock
        {
            FontSize = 260,
            FontWeight = FontWeights.ExtraBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Colors.Red),
        };
        _bar = Kit.VStack(8);
        _rig = new CompositeTransform();
        _testCard = new Border
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Background = new SolidColorBrush(Colors.Black),
        };

        // Centering the origin makes a 180° rotation or a -1 scale flip in place rather than
        // swinging the picture out of the window.
        _surface.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        _surface.RenderTransform = _rig;
        _scroll.Content = _sentences;
        // Order sets stacking: the test card covers the script, the badge sits above it, and the
        // countdown is topmost.
        _surface.Children.Add(_scroll);
        _surface.Children.Add(_testCard);
        _surface.Children.Add(_badge);
        _countdown.Child = _countdownText;
        _surface.Children.Add(_countdown);

        // The surface takes all remaining height and the control bar row sizes to its content, so
        // hiding the bar gives the script the whole window.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.Children.Add(_surface);
        var barBorder = new Border
        {
            Child = _bar,
            Padding = new Thickness(12),
            Background = (Brush)Application.Current.Resources["PaneBrush"],
        };
        Grid.SetRow(barBorder, 1);
        _root.Children.Add(barBorder);
        _bar.Tag = barBorder; // so the Esc toggle hides the chrome, not the controls inside it
        Content = _root;

        // Script sources: drag a file or text onto the window.
        _root.AllowDrop = true;
        // Every drag is offered a copy; OnDrop decides whether the payload is usable.
        _root.DragOver += (_, e) => e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        _root.Drop += OnDrop;
        _root.KeyDown += OnKey;
        // Keys arrive through _root.KeyDown, so the root needs focus before any shortcut works.
        _root.Loaded += (_, _) => _root.Focus(FocusState.Programmatic);
        _root.SizeChanged += (_, _) =>
        {
            // Recomputes the reading-line padding from the new height and re-pins the current
            // sentence at once, without animation.
            _sentences.Padding = new Thickness(40, _root.ActualHeight * ReadingLine, 40, _root.ActualHeight * (1 - ReadingLine));
            Follow(animate: false);
        };
        _surface.Tapped += OnTapped;

        // All three sources funnel into one deferred Refresh rather than each updating parts of
        // the UI.
        _vm.Changed += OnSourceChanged;
        _studio.Teleprompter.Changed += OnSourceChanged;
        _studio.TeleprompterTake.Changed += OnSourceChanged;
        _badgeTimer = _queue.CreateTimer();
        _badgeTimer.IsRepeating = true;
        // The interval is read once here; later changes to BadgeTickSeconds don't affect an open
        // window.
        _badgeTimer.Interval = TimeSpan.FromSeconds(_studio.Teleprompter.Timings.BadgeTickSeconds);
        _badgeTimer.Tick += (_, _) =>
        {
            // The teleprompter advances first so the following Refresh shows the post-tick state.
            _studio.Teleprompter.Tick();
            Refresh();
        };
        _badgeTimer.Start();
        // Stopping the timer and detaching handlers keeps the studio objects from calling back
        // into a closed window.
        Closed += (_, _) =>
        {
            _badgeTimer.Stop();
            _vm.Changed -= OnSourceChanged;
            _studio.Teleprompter.Changed -= OnSourceChanged;
            _studio.TeleprompterTake.Changed -= OnSourceChanged;
        };

        Refresh();
        // ApplyFloat runs again after Refresh so always-on-top is applied once AppWindow is
        // available.
        ApplyFloat();
    }

    /// <summary>
    /// Every event enqueues its own Refresh; the signature checks keep back-to-back refreshes
    /// cheap.
    /// </summary>
    private void OnSourceChanged() => _queue.TryEnqueue(Refresh);

    // ---- refresh ------------------------------------------------------------

    private void Refresh()
    {
        // The XOR of sentence hashes folds the script text into the signature; font size and
        // highlight mode are included, so changing either also rebuilds the blocks.
        int signature = HashCode.Combine(_vm.Sentences.Count, _vm.ScriptTitle, _vm.FontSize, _vm.HighlightWords,
            _vm.Sentences.Aggregate(0, (a, s) => a ^ s.GetHashCode()));
        if (signature != _builtFor)
        {
            _builtFor = signature;
            BuildSentences();
        }
        // Runs every time because the current sentence and matched word change without changing
        // the signature.
        Colorize();

        _badge.Text = _vm.Badge;
        // BadgeBrush is a resource key, not a brush, so it is looked up in the application
        // resources.
        _badge.Foreground = (Brush)Application.Current.Resources[_vm.BadgeBrush];

        var t = _vm.Options.ActiveTransform;
        _rig.Rotation = t.Rotation;
        // A scale of -1 mirrors around the centered origin.
        _rig.ScaleX = t.MirrorX ? -1 : 1;
        _rig.ScaleY = t.MirrorY ? -1 : 1;

        _testCard.Visibility = _vm.ShowTestCard ? Visibility.Visible : Visibility.Collapsed;
        // The test card is built on first need and then kept, only toggled in visibility.
        if (_vm.ShowTestCard && _testCard.Child is null) _testCard.Child = TestCard();

        _countdown.Visibility = _vm.Remaining is null ? Visibility.Collapsed : Visibility.Visible;
        if (_vm.Remaining is { } count) _countdownText.Text = count.ToString();

        ApplyFloat();
        // Animates only when the sentence index actually changed since the last Follow.
        if (_vm.CurrentSentence != _lastSentence) Follow(animate: true);
        RenderBar();
    }

    // ---- the script ---------------------------------------------------------

    private void BuildSentences()
    {
        _sentences.Children.Clear();
        _blocks.Clear();
        _lastSentence = -1;
        // With no script, _blocks stays empty, so Colorize and Follow have nothing to act on.
        if (!_vm.HasScript) { _sentences.Children.Add(EmptyState()); return; }
        foreach (var sentence in _vm.Sentences)
        {
            var block = new TextBlock
            {
                Text = sentence,
                FontSize = _vm.FontSize,
                TextWrapping = TextWrapping.WrapWholeWords,
                TextAlignment = TextAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White),
            };
            // The index is captured per block. Marking the tap handled stops it bubbling to the
            // surface's Tapped handler.
            int index = _blocks.Count;
            block.Tapped += (_, e) => { _vm.Anchor(index); e.Handled = true; };
            _blocks.Add(block);
            _sentences.Children.Add(block);
        }
    }

    /// <summary>
    /// Placeholder shown in the sentence panel when no script is loaded, offering the same paste
    /// and load paths as the control bar.
    /// </summary>
    private UIElement EmptyState()
    {
        var stack = Kit.VStack(10,
            Kit.Label(L10n.Get("No script loaded"), 26, true),
            Kit.Caption(L10n.Get("Open the teleprompter to load or paste one."), 14, .7));
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        var row = Kit.HStack(8,
            Kit.TextButton(L10n.Get("Paste Script"), () => _ = PasteAsync()),
            Kit.TextButton(L10n.Get("Load Script…"), () => _ = LoadAsync()));
        row.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(row);
        // Labels already in stack are white; nothing re-colors them because Colorize only runs
        // once there are sentences to dim.
        foreach (var label in stack.Children.OfType<TextBlock>()) label.Foreground = new SolidColorBrush(Colors.White);
        return stack;
    }

    /// <summary>Past = dim, now = white. Optionally the current line word by word.</summary>
    private void Colorize()
    {
        int current = _vm.CurrentSentence;
        for (int i = 0; i < _blocks.Count; i++)
        {
            var block = _blocks[i];
            // Current line is opaque, earlier lines fade hardest, later lines sit between. With
            // current = 3, blocks 0–2 get alpha 71 and blocks 4 onward alpha 140.
            double opacity = i == current ? 1.0 : i < current ? 0.28 : 0.55;
            block.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(255 * opacity), 255, 255, 255));
            // Font size is reapplied here because only a rebuild sets it otherwise.
            block.FontSize = _vm.FontSize;

            // The bounds check on script.Sentences guards against the view model's sentence list
            // and the script's list differing in length.
            if (i == current && _vm.HighlightWords && _studio.Teleprompter.Script is { } script && i < script.Sentences.Count)
                HighlightWords(block, script, script.Sentences[i]);
            else if (block.Inlines.Count > 0)
            {
                // Out of highlight mode the plain Text path is cheaper than rebuilding inlines.
                block.Inlines.Clear();
                // Restoring Text from the view model's sentence replaces the word runs with the
                // plain line.
                block.Text = _vm.Sentences[i];
            }
        }
    }

    /// <summary>
    /// Rebuilds the block's runs on each call, one per display word plus a trailing space. Spoken
    /// words get alpha 110, the current word is opaque with a warm color (255, 220, 60), and words
    /// not yet reached stay white at alpha 200.
    /// </summary>
    private void HighlightWords(TextBlock block, TeleprompterScript script, ScriptSentence sentence)
    {
        block.Inlines.Clear();
        // The state of each word comes from comparing its token span with this one matched token
        // index.
        int matched = _studio.Teleprompter.MatchedToken;
        foreach (var word in TeleprompterScript.DisplayWordsFor(sentence))
        {
            var state = TeleprompterScript.HighlightFor(word.TokenStart, word.TokenEnd, matched);
            byte alpha = state == WordHighlight.Spoken ? (byte)110 : state == WordHighlight.Current ? (byte)255 : (byte)200;
            block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = word.Text + " ",
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, 255,
                    state == WordHighlight.Current ? (byte)220 : (byte)255,
                    state == WordHighlight.Current ? (byte)60 : (byte)255)),
            });
        }
    }

    /// <summary>
    /// Scrolls so the current sentence's top lands on the reading line, using the block's offset
    /// inside the padded sentence panel.
    /// </summary>
    private void Follow(bool animate)
    {
        int current = _vm.CurrentSentence;
        // Recorded even when out of range, so Refresh doesn't keep retrying an index with no
        // block.
        _lastSentence = current;
        if (current < 0 || current >= _blocks.Count) return;
        // Forces a layout pass so freshly built blocks have positions before they are measured.
        _sentences.UpdateLayout();
        var block = _blocks[current];
        var pointInSentences = block.TransformToVisual(_sentences).TransformPoint(new Windows.Foundation.Point(0, 0));
        // Panel offset minus the reading-line height: with a 1000 px window (340 px line) and a
        // block at 1200 px, the scroll goes to 860, putting the block's top 340 px down the
        // viewport.
        double target = pointInSentences.Y - _root.ActualHeight * ReadingLine;
        _scroll.ChangeView(null, Math.Max(0, target), null, disableAnimation: !animate);
    }

    // ---- test card ----------------------------------------------------------

    private UIElement TestCard()
    {
        var grid = new Grid { Background = new SolidColorBrush(Colors.Black) };
        var stack = Kit.VStack(12,
            Big(L10n.Get("PROMPTER"), 72),
            Kit.Caption(L10n.Get("Read this through the glass. If it reads correctly, the rig is set."), 16, .9),
            Kit.HStack(40, Big(L10n.Get("LEFT"), 36), Big(L10n.Get("RIGHT"), 36)));
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.VerticalAlignment = VerticalAlignment.Center;
        // Only direct TextBlock children are matched; the words inside the horizontal row come
        // from Big and are already white.
        foreach (var label in stack.Children.OfType<TextBlock>()) label.Foreground = new SolidColorBrush(Colors.White);
        grid.Children.Add(stack);
        return grid;
    }

    private static TextBlock Big(string text, double size) => new()
    {
        Text = text, FontSize = size, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.NoWrap,
        HorizontalAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Colors.White),
    };

    /// <summary>
    /// Writes the presenter only when the setting differs; a window without an overlapped presenter
    /// is left unchanged.
    /// </summary>
    private void ApplyFloat()
    {
        if (AppWindow?.Presenter is OverlappedPresenter presenter && presenter.IsAlwaysOnTop != _vm.FloatOnTop)
            presenter.IsAlwaysOnTop = _vm.FloatOnTop;
    }

    // ---- input --------------------------------------------------------------

    private void OnKey(object sender, KeyRoutedEventArgs e)
    {
        // Maps the supported keys to prompter commands; any other key maps to null.
        var key = e.Key switch
        {
            VirtualKey.Space => (PrompterKey?)PrompterKey.Hold,
            VirtualKey.Up => PrompterKey.Faster,
            VirtualKey.Down => PrompterKey.Slower,
            VirtualKey.PageUp => PrompterKey.Back,
            VirtualKey.PageDown => PrompterKey.Forward,
            VirtualKey.Home => PrompterKey.Top,
            VirtualKey.Escape => PrompterKey.Chrome,
            _ => null,
        };
        // Unmapped keys stay unhandled and keep routing normally.
        if (key is not { } pressed) return;
        e.Handled = true;
        // Chrome is this window's affordance, not the view model's.
        if (pressed == PrompterKey.Chrome)
        {
            // Toggles the bar's border, found through the Tag set in the constructor, rather than
            // the bar panel itself.
            _barShown = !_barShown;
            ((UIElement)_bar.Tag!).Visibility = _barShown ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        _vm.HandleKey(pressed);
    }

    /// <summary>
    /// Clicking the surface takes focus back so keyboard control resumes.
    /// </summary>
    private void OnTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => _root.Focus(FocusState.Programmatic);

    /// <summary>
    /// A file drop wins over text. Only the first dropped item is used, and only when it has a
    /// non-empty path.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            var items = await e.DataView.GetStorageItemsAsync();
            if (items.FirstOrDefault() is { Path: { Length: > 0 } path })
            {
                _vm.LoadFile(path);
            }
        }
        else if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
        {
            _vm.Paste(await e.DataView.GetTextAsync());
        }
        // Reports any import error left by the view model after either branch.
        ShowError();
    }

    private async Task PasteAsync()
    {
        var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        // Null is passed when the clipboard holds no text, leaving that case to the view model.
        _vm.Paste(content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text) ? await content.GetTextAsync() : null);
        ShowError();
    }

    private async Task LoadAsync()
    {
        // Normalizes the import extensions for the picker, so "txt" becomes ".txt" and ".md" stays
        // as it is.
        string? file = await Kit.PickFile(ReadableExtensions.Select(e => e.StartsWith('.') ? e : "." + e).ToArray());
        if (file is not null) _vm.LoadFile(file);
        ShowError();
    }

    private void ShowError()
    {
        if (_vm.LastError is { } error)
            SportsUi.Message(Content.XamlRoot, L10n.Get("Couldn't import that script"), error);
    }

    // ---- control bar --------------------------------------------------------

    private void RenderBar()
    {
        // Rebuilding on every refresh would close any open flyout and reset focus — only rebuild
        // when something the bar actually shows has changed.
        int barSignature = HashCode.Combine(HashCode.Combine(_vm.IsHeld, _vm.TakeState, _vm.FollowSpeech, _vm.HighlightWords,
            _vm.Rig, _vm.CountdownSeconds), HashCode.Combine(_vm.ShowTestCard, _vm.FloatOnTop, (int)_vm.Wpm, _vm.Recents.Count, (int)_vm.FontSize, _vm.Rotation, _vm.MirrorX, _vm.MirrorY));
        if (barSignature == _barShape) return;
        _barShape = barSignature;

        _bar.Children.Clear();

        // ---- recent scripts -------------------------------------------------
        var recents = new Button { Content = Kit.Label(L10n.Get("Recent"), 11, false) };
        var recentsMenu = new MenuFlyout();
        // Iterates a snapshot of the list. Each click handler captures its own script.
        foreach (var script in _vm.Recents.ToList())
        {
            var item = new MenuFlyoutItem { Text = _vm.MenuTitle(script) };
            var captured = script;
            item.Click += (_, _) => _vm.Load(captured);
            recentsMenu.Items.Add(item);
        }
        // The separator and clear item appear only when there are recents; otherwise the button is
        // disabled below.
        if (_vm.Recents.Count > 0)
        {
            recentsMenu.Items.Add(new MenuFlyoutSeparator());
            var clear = new MenuFlyoutItem { Text = L10n.Get("Clear Recent Scripts") };
            clear.Click += (_, _) => _vm.ClearRecents();
            recentsMenu.Items.Add(clear);
        }
        recents.Flyout = recentsMenu;
        recents.IsEnabled = _vm.Recents.Count > 0;

        // ---- hold / take ----------------------------------------------------
        var hold = new Button
        {
            Content = Kit.Label(_vm.HoldButton, 12, true),
            MinWidth = 84,
            Background = (Brush)Application.Current.Resources[_vm.IsHeld ? "SuccessBrush" : "WarningBrush"],
        };
        ToolTipService.SetToolTip(hold, _vm.HoldHelp);
        hold.Click += (_, _) => _vm.ToggleHold();

        var take = Kit.TextButton(_vm.TakeButton, _vm.PressTake, _vm.TakeState != default(PrompterTakeState), _vm.TakeHelp);

        var countdown = new NumberBox
        {
            Value = _vm.CountdownSeconds,
            Minimum = TeleprompterViewModel.CountdownRange.Item1,
            Maximum = TeleprompterViewModel.CountdownRange.Item2,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
            Width = 100,
        };
        ToolTipService.SetToolTip(countdown, _vm.CountdownHelp);
        // A cleared NumberBox reports NaN, which is ignored; other values are truncated to whole
        // seconds.
        countdown.ValueChanged += (_, e) => { if (!double.IsNaN(e.NewValue)) _vm.CountdownSeconds = (int)e.NewValue; };

        var transport = Flow(8, hold, Kit.IconButton("", _vm.BackHelp, () => _vm.Nudge(-1), 12), Kit.IconButton("", _vm.ForwardHelp, () => _vm.Nudge(1), 12), Kit.IconButton("", _vm.TopHelp, _vm.Restart, 12), take, countdown,
            Kit.Toggle(L10n.Get("Follow speech"), _vm.FollowSpeech, on => _vm.FollowSpeech = on),
            Kit.Toggle(L10n.Get("Highlight words"), _vm.HighlightWords, on => _vm.HighlightWords = on, L10n.Get("Pick out each word on the current line as it's recognized, not just the line as a whole")));
        // Manual WPM steps of 10 are offered only when pacing isn't driven by speech.
        if (!_vm.FollowSpeech)
        {
            transport.Children.Add(Kit.HStack(4, Kit.Label(_vm.WpmLabel, 11, false),
                Kit.IconButton("", "−", () => _vm.AdjustWpm(-10), 12),
                Kit.IconButton("", "+", () => _vm.AdjustWpm(10), 12)));
        }
        transport.Children.Add(Kit.TextButton(L10n.Get("Paste"), () => _ = PasteAsync()));
        transport.Children.Add(Kit.TextButton(L10n.Get("Load…"), () => _ = LoadAsync()));
        transport.Children.Add(recents);

        // ---- rig ------------------------------------------------------------
        var size = Kit.SliderRow(L10n.Get("Size"), TeleprompterViewModel.FontRange.Item1, TeleprompterViewModel.FontRange.Item2, 1, _vm.FontSize, v => _vm.FontSize = v, v => ((int)v).ToString());
        size.MinWidth = 240;

        var rig = Kit.Row(L10n.Get("Rig"), Kit.Combo(_vm.Rigs, _vm.Rig, r => PrompterRigs.DisplayName(r), r => _vm.Rig = r));

        var rigRow = Flow(12, size, rig);
        // Rotation in quarter turns and the two flips appear only when the selected rig calls for
        // custom controls.
        if (_vm.ShowsCustomRig)
        {
            rigRow.Children.Add(Kit.Segmented(new[] { 0.0, 90, 180, 270 }, _vm.Rotation, d => $"{(int)d}°", d => _vm.Rotation = d));
            rigRow.Children.Add(Kit.TextButton(L10n.Get("Flip ⇄"), () => _vm.MirrorX = !_vm.MirrorX));
            rigRow.Children.Add(Kit.TextButton(L10n.Get("Flip ⇅"), () => _vm.MirrorY = !_vm.MirrorY));
        }
        rigRow.Children.Add(Kit.Toggle(L10n.Get("Test card"), _vm.ShowTestCard, on => _vm.ShowTestCard = on));
        rigRow.Children.Add(Kit.Toggle(L10n.Get("Float on top"), _vm.FloatOnTop, on => _vm.FloatOnTop = on, L10n.Get("Keep the prompter above other windows, so operating the Studio doesn't bury it")));

        _bar.Children.Add(transport);
        _bar.Children.Add(rigRow);
        _bar.Children.Add(Kit.Caption(L10n.Get("Esc hides these controls") , 10, .5));
    }

    /// <summary>
    /// Wraps controls onto extra rows as the window narrows, 6 px apart vertically.
    /// </summary>
    private static WrapFlow Flow(double spacing, params UIElement[] items)
    {
        var panel = new WrapFlow { HorizontalSpacing = spacing, VerticalSpacing = 6 };
        foreach (var item in items) panel.Children.Add(item);
        return panel;
    }
}
