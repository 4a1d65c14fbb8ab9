/*
 * Builds the broadcast pane as a stack of cards fed by three view models: broadcast, recording and
 * outputs. Change events from those view models, from the external outputs and from the studio's
 * NDI and virtual-camera flags are posted to the UI dispatcher and run Refresh, which asks every
 * Section registered through Track to refresh. A change of the shell's level instead posts
 * BuildAll, which drops every card and section and builds them again, because the level decides
 * which cards exist at all. While live, a timer also refreshes the pane so the readouts keep
 * moving. The two title fields are not inside any tracked section, so SyncTitle pushes the title
 * into them instead of rebuilding them.
 */
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Recording;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Streaming;
using static PelvaLia.App.Panels.Recording.RecordingUi;

namespace PelvaLia.App.Panels.Streaming;

/// <summary>
/// Stream, and everything about it: title, destinations, watch links, chat, NDI, virtual camera, schedule.
/// The Stream card is always open, and the rest are a click away.
/// </summary>
public sealed partial class BroadcastPane : UserControl
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Stream state, title, destinations, links, chat, details and schedule all come from this view
    /// model; it is disposed when the pane unloads.
    /// </summary>
    private readonly BroadcastPaneViewModel _vm;
    /// <summary>
    /// Backs the Recording card through RecordingCardView; it is also disposed on unload.
    /// </summary>
    private readonly RecordingPaneViewModel _rec;
    /// <summary>
    /// Source of the NDI, external display and virtual camera cards; its External member may be
    /// null, and the constructor and Screens both check for that.
    /// </summary>
    private readonly OutputsViewModel _outputs;
    /// <summary>
    /// The pane's whole content. BuildAll clears it and refills it with cards, and Strip holds the
    /// banner above them.
    /// </summary>
    private readonly PackPane _pane = new();
    /// <summary>
    /// Every builder wrapped by Track, in build order. Refresh walks this list, and BuildAll
    /// empties it so sections from an earlier build are never refreshed again.
    /// </summary>
    private readonly List<Section> _sections = [];
    /// <summary>
    /// Periodic refresh that only does work while live, so the status readouts change even when no
    /// change event arrives.
    /// </summary>
    private readonly DispatcherQueueTimer _readout;
    /// <summary>
    /// The banner section. It is tracked like the others, so Refresh rebuilds it too.
    /// </summary>
    private Section? _banner;
    private RecordingCardView? _recCard;

    /// <summary>
    /// The date and time chosen in the Schedule card. It lives on the pane, not in the card, so a
    /// refresh or rebuild of the Schedule section keeps what was picked; it starts at the view
    /// model's suggested service time.
    /// </summary>
    private DateTime _pick = BroadcastPaneViewModel.NextSensibleServiceTime(DateTime.Now);

    public BroadcastPane(ShellViewModel shell)
    {
        _shell = shell;
        // The level is passed as a function, so the view models read the current effective level
        // each time instead of the value at construction.
        _vm = new BroadcastPaneViewModel(shell.Studio, () => shell.Level.Effective);
        _rec = new RecordingPaneViewModel(shell.Studio, () => shell.Level.Effective, shell.ModuleUnlocked);
        _outputs = new OutputsViewModel(shell.Studio);
        // Content is set before BuildAll, so the cards go straight into the visible pack pane.
        Content = _pane;
        BuildAll();

        // The dispatcher queue is captured here, on the UI thread, so handlers raised from any
        // thread can route their work back to it through Post.
        var queue = DispatcherQueue;
        // Ordinary changes only refresh the sections in place; a rebuild is kept for level
        // changes, which add or remove whole cards.
        Action refresh = () => Post(queue, Refresh);
        Action rebuild = () => Post(queue, BuildAll);
        // Only the NDI and virtual-camera flags affect this pane, so other studio property changes
        // are ignored rather than refreshing every section.
        PropertyChangedEventHandler studioChanged = (_, e) =>
        {
            if (e.PropertyName is nameof(shell.Studio.IsNdiOutputEnabled) or nameof(shell.Studio.IsVirtualCameraEnabled))
            {
                refresh();
            }
        };
        _vm.Changed += refresh;
        _rec.Changed += refresh;
        _outputs.Changed += refresh;
        shell.Studio.PropertyChanged += studioChanged;
        // Taken once into a local, so the same instance that was subscribed is the one
        // unsubscribed on unload.
        var external = _outputs.External;
        if (external is not null)
        {
            external.Changed += refresh;
        }

        shell.Level.Changed += rebuild;

        _readout = queue.CreateTimer();
        // The settings value is clamped to at least a quarter second, so a zero or negative
        // setting cannot make the timer fire continuously.
        _readout.Interval = TimeSpan.FromSeconds(Math.Max(0.25, shell.Studio.Settings.RecordingReadoutSeconds));
        _readout.Tick += (_, _) => { if (_vm.IsLive) { Refresh(); } };
        _readout.Start();
        // Teardown for what the constructor set up: the timer stops, the two disposable view
        // models are disposed, and the shell, studio and external handlers are removed.
        Unloaded += (_, _) =>
        {
            _readout.Stop();
            _vm.Dispose();
            _rec.Dispose();
            shell.Level.Changed -= rebuild;
            shell.Studio.PropertyChanged -= studioChanged;
            if (external is not null)
            {
                external.Changed -= refresh;
            }
        };
    }

    /// <summary>
    /// The sections rebuild their own content; the title boxes are then brought in line, and
    /// SyncTitle leaves alone whichever box has focus.
    /// </summary>
    private void Refresh()
    {
        foreach (var section in _sections)
        {
            section.Refresh();
        }
        SyncTitle(_titleStream);
        SyncTitle(_titleDetails);
    }

    /// <summary>
    /// Wraps a builder in a Section and registers it, which is what makes Refresh reach that part
    /// of the pane; content built without Track is only redrawn by BuildAll.
    /// </summary>
    private Section Track(Func<UIElement> build)
    {
        var section = new Section(build);
        _sections.Add(section);
        return section;
    }

    /// <summary>
    /// Both the section list and the pane are cleared before anything is added, so a rebuild never
    /// shows or refreshes cards from the previous level. The Stream, Recording and Watch Links
    /// cards are added on every build; Chat depends on ChatShown, and Details, Screens, Schedule
    /// and the virtual camera are added only at More levels and then each under its own flag.
    /// </summary>
    private void BuildAll()
    {
        _sections.Clear();
        _pane.Clear();

        _banner = Track(Banner);
        _pane.Strip = _banner;

        var live = Brush("LiveBrush");

        // StreamBody is called directly rather than tracked, so its title field survives refreshes
        // and keeps the caret while the user types; only the parts inside it are tracked.
        _pane.AddCard(PackCards.Card(
            new("broadcast.stream", _vm.StreamCardTitle, _vm.StreamCardSubtitle, "\uE968"),
            StreamBody(), expanded: true, tint: live), span: 1);

        // The recording card view is created on each build and is not tracked here, so Refresh
        // does not rebuild it.
        _recCard = new RecordingCardView(_shell, _rec);
        _pane.AddCard(PackCards.Card(
            new("broadcast.recording", _rec.CardTitle, _rec.CardSubtitle, "\uE7C8"),
            _recCard, expanded: true, tint: live), span: 1);

        _pane.AddCard(PackCards.Card(
            new("broadcast.links", L10n.Get("Watch Links"), L10n.Get("Where people are watching — copy one for the bulletin"), "\uE71B"),
            Track(Links), expanded: true));

        if (_vm.ChatShown)
        {
            _pane.AddCard(PackCards.Card(
                new("broadcast.chat", L10n.Get("Live Chat"), L10n.Get("What the chat keeps saying, and its questions"), "\uE8F2"),
                Track(Chat), expanded: false));
        }

        if (_vm.IsMore)
        {
            _pane.AddCard(PackCards.Card(
                new("broadcast.details", L10n.Get("Broadcast Details"), L10n.Get("Description, thumbnail and who can watch"), "\uE91B"),
                Details(), expanded: false));

            // The Screens card appears if either NDI or external displays are shown, and Screens
            // then decides which of the two it draws.
            if (_outputs.NdiShown || _outputs.ExternalShown)
            {
                _pane.AddCard(PackCards.Card(
                    new("broadcast.ndi", OutputsViewModel.NdiTitle, OutputsViewModel.NdiSubtitle, "\uE701"),
                    Track(Screens), expanded: true, tint: Brush("BrandTealBrush")), span: 1);
            }

            if (_vm.ScheduleShown)
            {
                _pane.AddCard(PackCards.Card(
                    new("broadcast.schedule", L10n.Get("Schedule"), L10n.Get("Make the link now; share it before Sunday"), "\uE787"),
                    Track(Schedule), expanded: false));
            }

            if (_outputs.CameraShown)
            {
                _pane.AddCard(PackCards.Card(
                    new("broadcast.virtualCamera", OutputsViewModel.CameraTitle, _outputs.CameraSubtitle, "\uE714"),
                    Track(OtherApps), expanded: false, tint: Brush("BrandPurpleBrush")), span: 1);
            }
        }
    }

    // ---------------------------------------------------------------- banner

    private UIElement Banner()
    {
        // Two columns: the star column takes the headline text and the auto column fits the
        // action, so long headlines wrap rather than push the button off screen.
        var row = new Grid { Padding = new(16, 12, 16, 12), ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = Kit.VStack(2,
            Kit.Caption(_vm.Eyebrow.ToUpperInvariant(), 10, 0.7),
            Kit.Label(_vm.Headline, 20, bold: true),
            Kit.Label(_vm.HeadlineAccent, 20, bold: true));
        ((TextBlock)left.Children[2]).Foreground = Brush("LiveBrush");
        row.Children.Add(left);

        var right = Kit.VStack(6);
        right.HorizontalAlignment = HorizontalAlignment.Right;
        // The button is an accent button only while not live, so going live is the prominent
        // action and stopping is not; it is disabled whenever BannerActionEnabled is false.
        var action = Kit.TextButton(_vm.BannerActionLabel, () => _ = _vm.ToggleAsync(), accent: !_vm.IsLive, tip: _vm.BannerActionHelp);
        action.IsEnabled = _vm.BannerActionEnabled;
        right.Children.Add(action);
        // The live tag and its red dot appear only while live, and because the banner is tracked
        // they update on each Refresh.
        if (_vm.IsLive)
        {
            var tag = Kit.Mono(_vm.LiveTag, 12);
            tag.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            var liveRow = Kit.HStack(6,
                new Ellipse { Width = 7, Height = 7, Fill = Brush("LiveBrush"), VerticalAlignment = VerticalAlignment.Center },
                tag);
            right.Children.Add(liveRow);
        }
        Grid.SetColumn(right, 1);
        row.Children.Add(right);

        var help = Kit.HStack(6,
            Kit.Glyph("\uE946", 11),
            Kit.Caption(L10n.Get("Need help?"), 11, 0.7),
            new HyperlinkButton { Content = Kit.Label(L10n.Get("Open Guide"), 11), Padding = new(0) });
        ((HyperlinkButton)help.Children[2]).Click += (_, _) =>
            _shell.Tray.Present(TraySurface.Help("Broadcast"));

        return Kit.VStack(4,
            row,
            new Border
            {
                Child = help,
                Padding = new(16, 0, 16, 8),
            });
    }

    // ---------------------------------------------------------------- Stream card

    private UIElement StreamBody()
    {
        // Kept in a field so Refresh can pass it to SyncTitle; edits write straight back to the
        // view model's Title.
        _titleStream = Kit.Field(_vm.TitlePlaceholder, _vm.Title, v => _vm.Title = v);
        var column = Kit.VStack(8,
            Kit.VStack(4,
                Kit.Caption(L10n.Get("Title viewers see"), 11, 0.7),
                _titleStream,
                Kit.Caption(_vm.TitleHelp, 11, 0.6)),
            Track(UpdateRow),
            Track(StreamStatus));
        column.Children.Add(Track(Destinations));
        if (_vm.IsMore)
        {
            column.Children.Add(Kit.TextButton(L10n.Get("Streaming Settings"),
                () => _shell.Tray.Present(TraySurface.Settings("streaming")),
                tip: L10n.Get("Open streaming settings")));
        }
        return column;
    }

    /// <summary>
    /// Returns null when there is nothing to show, which means no thumbnail problem, no pending
    /// update and no update result.
    /// </summary>
    private UIElement? UpdateRow()
    {
        var column = Kit.VStack(4);
        if (_vm.ThumbnailProblem is { } thumbProblem)
        {
            column.Children.Add(RecordingUi.Notice("\uE7BA", thumbProblem, "WarningBrush"));
        }
        // The row stays visible while an update runs, even once DetailsNeedUpdate has cleared, and
        // the button is disabled so the update cannot be sent twice.
        if (_vm.DetailsNeedUpdate || _vm.IsUpdating)
        {
            var button = Kit.TextButton(L10n.Get("Update"), () => _ = _vm.UpdateLiveAsync(), tip: _vm.UpdateHelp);
            button.IsEnabled = !_vm.IsUpdating;
            var row = Kit.HStack(8, button);
            if (_vm.IsUpdating)
            {
                row.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
            }
            column.Children.Add(row);
        }
        if (_vm.UpdateResult is { } result)
        {
            // The same result line is drawn as a warning when UpdateFailed is true and as a
            // success otherwise.
            column.Children.Add(RecordingUi.Notice(_vm.UpdateFailed ? "\uE7BA" : "\uE73E", result,
                _vm.UpdateFailed ? "WarningBrush" : "SuccessBrush"));
        }
        return column.Children.Count == 0 ? null : column;
    }

    private UIElement StreamStatus()
    {
        var column = Kit.VStack(8);
        column.Children.Add(RecordingUi.Wide(_vm.ActionLabel, () => _ = _vm.ToggleAsync(), _vm.IsLive, _vm.BannerActionEnabled));
        // The starting note takes precedence over a start error, so a stale error is not shown
        // while a new start is under way.
        if (_vm.IsStarting)
        {
            column.Children.Add(RecordingUi.Notice("\uE946", _vm.StartingNote, "ActionBrush"));
        }
        else if (_vm.StartError is { } problem)
        {
            column.Children.Add(RecordingUi.Notice("\uE7BA", problem, "WarningBrush"));
        }

        var line = Kit.HStack(6,
            Kit.Caption(L10n.Get("Status:"), 11, 0.6),
            Kit.Label(_vm.StatusText, 11));
        if (_vm.IsLive)
        {
            line.Children.Add(Kit.Mono(_vm.ElapsedText, 11));
        }
        column.Children.Add(line);

        if (_vm.IsLive)
        {
            // The adaptive line appears only for a non-empty sentence, and the dropped-frames line
            // only when DroppedFrames is positive.
            if (_vm.AdaptiveSentence is { Length: > 0 } adaptive)
            {
                var adaptiveLine = Kit.HStack(6, Kit.Glyph("\uE74B", 12), Kit.Caption(adaptive, 11, 0.9));
                ToolTipService.SetToolTip(adaptiveLine, _vm.AdaptiveHelp);
                column.Children.Add(adaptiveLine);
            }
            if (_vm.DroppedFrames > 0)
            {
                var droppedLine = Kit.HStack(6, Kit.Glyph("\uE711", 12), Kit.Caption(_vm.DroppedLine, 11, 0.9));
                ToolTipService.SetToolTip(droppedLine, _vm.DroppedHelp);
                column.Children.Add(droppedLine);
            }
            column.Children.Add(Kit.TextButton(_vm.PauseLabel, _vm.PauseOrResume));
        }

        return column;
    }

    /// <summary>
    /// Where the broadcast is sent, each destination with its own state. The state stays a sentence as
    /// well as a colour.
    /// </summary>
    private UIElement? Destinations()
    {
        // Returns null when there are no destination cards, so nothing at all is drawn rather than
        // an empty list.
        var cards = _vm.Cards;
        if (cards.Count == 0)
        {
            return null;
        }
        var column = Kit.VStack(6);
        foreach (var card in cards)
        {
            var destination = card.Destination;
            // Live is red, Reconnecting and Error share the warning colour, Ready is green, and
            // any other status falls back to the secondary ink colour; the status text is kept
            // beside the dot so the state does not rest on colour alone.
            var color = card.Status switch
            {
                DestinationStatus.Live => "LiveBrush",
                DestinationStatus.Reconnecting or DestinationStatus.Error => "WarningBrush",
                DestinationStatus.Ready => "SuccessBrush",
                _ => "InkSecondaryBrush",
            };
            var status = Kit.Label(card.StatusText, 11);
            status.Foreground = Brush(color);
            var line = Kit.HStack(8,
                Kit.Glyph(DestinationViewModel.PlatformGlyph(destination.Destination.Platform), 14),
                Kit.Label(destination.DisplayName, 12, bold: true),
                new Ellipse { Width = 8, Height = 8, Fill = Brush(color), VerticalAlignment = VerticalAlignment.Center },
                status);
            if (!string.IsNullOrEmpty(destination.Destination.AccountName))
            {
                line.Children.Add(Kit.Caption("· " + destination.Destination.AccountName, 11, 0.7));
            }
            if (_vm.IsMore)
            {
                line.Children.Add(Kit.IconButton("\uE713", L10n.Get("Edit this destination in Streaming Settings"),
                    () => _shell.Tray.Present(TraySurface.Settings("streaming"))));
            }
            // A live destination gets a 1.5 border in the live colour; every other destination
            // gets a 1 border in the tile border colour.
            column.Children.Add(new Border
            {
                Child = line,
                Padding = new(10, 6, 10, 6),
                CornerRadius = new(6),
                BorderThickness = new(card.IsLive ? 1.5 : 1),
                BorderBrush = Brush(card.IsLive ? "LiveBrush" : "TileBorderBrush"),
                Margin = new(10, 0, 0, 0),
            });
        }
        return column;
    }

    /// <summary>Where the people watching it arrive — each one opened, and each one copied separately,
    /// because churches paste them into different places.</summary>
    private UIElement Links()
    {
        var links = _vm.Links;
        if (links.Count == 0)
        {
            // With no links the card shows only the empty caption, not the heading caption.
            return Kit.Caption(_vm.LinksEmpty, 11, 0.7);
        }
        var column = Kit.VStack(6, Kit.Caption(_vm.LinksCaption, 11, 0.7));
        foreach (var link in links)
        {
            // The URL is selectable and trimmed with an ellipsis, and its tooltip shows the full
            // address that the trimming hides.
            var url = Kit.Mono(link.Url, 10, 0.9);
            url.IsTextSelectionEnabled = true;
            url.TextTrimming = TextTrimming.CharacterEllipsis;
            ToolTipService.SetToolTip(url, link.Url);

            // The button is created with an empty action and its real handler is added below,
            // because a lambda inside its own declaration could not refer to copy to swap its
            // glyph. After copying, the icon turns into a green check that stays until the section
            // is rebuilt.
            var copy = Kit.IconButton("\uE8C8", BroadcastPaneViewModel.CopyHelp(link.Name), () => { });
            copy.Click += (_, _) =>
            {
                Copy(link.Url);
                copy.Content = Kit.Glyph("\uE73E", 12, Brush("SuccessBrush"));
            };

            // Four columns: platform glyph, the URL taking the remaining width, then the copy and
            // open buttons at their natural size.
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Kit.Glyph(DestinationViewModel.PlatformGlyph(link.Platform), 13));
            Grid.SetColumn(url, 1);
            row.Children.Add(url);
            Grid.SetColumn(copy, 2);
            row.Children.Add(copy);

            var open = Kit.IconButton("\uE8A7", BroadcastPaneViewModel.OpenHelp(link.Name), () => OpenUrl(link.Url));
            Grid.SetColumn(open, 3);
            row.Children.Add(open);

            column.Children.Add(row);
        }
        return column;
    }

    /// <summary>
    /// What the chat keeps saying, and what it asks.
    /// </summary>
    private UIElement Chat()
    {
        var column = Kit.VStack(6);
        if (_vm.ChatStatus is { Length: > 0 } chatStatus)
        {
            column.Children.Add(Kit.Caption(chatStatus, 11, 0.7));
        }
        if (_vm.Chat is { } chat)
        {
            if (chat.Themes.Count > 0)
            {
                column.Children.Add(Kit.Caption(L10n.Get("Said often"), 11, 0.7));
                // Each theme shows its keyword and count, followed by at most three example
                // messages in quotation marks.
                foreach (var theme in chat.Themes)
                {
                    column.Children.Add(Kit.Label($"{theme.Keyword} · {theme.Count}", 11, bold: true));
                    foreach (var example in theme.Examples.Take(3))
                    {
                        column.Children.Add(Kit.Caption($"“{example}”", 10, 0.8));
                    }
                }
            }
            if (chat.Questions.Count > 0)
            {
                column.Children.Add(Kit.Caption(L10n.Get("Questions"), 11, 0.7));
                // Only the first ten questions are listed, each as author, a colon, then the
                // question text.
                foreach (var question in chat.Questions.Take(10))
                {
                    column.Children.Add(Kit.Caption(question.Author + ": " + question.Text, 11, 0.9));
                }
            }
        }
        return column;
    }

    // ---------------------------------------------------------------- Details (More levels)

    private UIElement Details()
    {
        // A second editor for the same Title. Refresh syncs it with the Stream card's field, so an
        // edit in either one shows up in the other.
        _titleDetails = Kit.Field(_vm.TitlePlaceholder, _vm.Title, v => _vm.Title = v);
        var description = Kit.Field(_vm.DescriptionPrompt, _vm.Description, v => _vm.Description = v, multiline: true);
        // The description field is multiline and set to a minimum height of 56, so it is taller
        // than a single line.
        description.MinHeight = 56;

        return Kit.VStack(8,
            Kit.Caption(L10n.Get("Broadcast Title"), 11, 0.7), _titleDetails,
            Kit.Caption(L10n.Get("Description"), 11, 0.7), description,
            Kit.Caption(_vm.DescriptionHelp, 11, 0.6),
            Track(ThumbnailRow),
            Track(WhoCanWatch));
    }

    private UIElement ThumbnailRow()
    {
        // The 64 by 36 preview holds either the current thumbnail or a placeholder glyph when the
        // view model has no thumbnail bytes.
        var preview = new Border
        {
            Width = 64,
            Height = 36,
            CornerRadius = new(4),
            Background = Brush("RecessBrush"),
        };
        if (_vm.Thumbnail is { } bytes)
        {
            // LoadThumb is not awaited, so the recess background shows until the image has been
            // decoded and placed into the border.
            LoadThumb(preview, bytes);
        }
        else
        {
            preview.Child = Kit.Glyph("\uE91B", 16);
        }

        var choose = Kit.TextButton(L10n.Get(_vm.HasThumbnail ? "Change…" : "Choose Thumbnail…"), async () =>
        {
            // Nothing happens if the picker returns null, for example when it is cancelled;
            // otherwise the chosen path goes through SetThumbnail and its JPEG conversion.
            var picked = await Kit.PickFile(".jpg", ".jpeg", ".png", ".heic", ".heif", ".tiff", ".tif", ".gif", ".bmp", ".webp");
            if (picked is not null)
            {
                await SetThumbnail(picked);
            }
        });

        var row = Kit.HStack(8, preview, choose);
        if (_vm.HasThumbnail)
        {
            // Removing passes null to the view model, which clears the thumbnail.
            row.Children.Add(Kit.TextButton(L10n.Get("Remove"), () => _vm.SetThumbnail(null)));
        }

        // Drop a file from Explorer too, not only "Choose…". It goes through the same path as the picker,
        // so it gets the same JPEG re-encode.
        row.AllowDrop = true;
        // Every drag over the row is offered as a copy; what is dropped is only checked in Drop.
        row.DragOver += (s, e) => e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        row.Drop += async (s, e) =>
        {
            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                // Only the first dropped item is used, and only when it is a file, so a dropped
                // folder or extra files are ignored.
                if (items.FirstOrDefault() is Windows.Storage.StorageFile file)
                {
                    await SetThumbnail(file.Path);
                }
            }
        };

        return Kit.VStack(4, row, Kit.Caption(_vm.ThumbnailNote, 11, 0.6));
    }

    /// <summary>
    /// Decodes the picked image with the Windows imaging codecs and re-encodes it as JPEG in
    /// memory, so the view model receives JPEG bytes whatever format was chosen.
    /// </summary>
    private async Task SetThumbnail(string path)
    {
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            using var source = await file.OpenAsync(Windows.Storage.FileAccessMode.Read);
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(source);
            using var memory = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
                Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId, memory);
            // Pixels are taken as BGRA8 with alpha ignored, because JPEG has no alpha channel.
            encoder.SetSoftwareBitmap(await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Ignore));
            await encoder.FlushAsync();

            // The buffer is sized from the encoded stream, and the stream is sought back to 0
            // because encoding leaves its position at the end.
            var jpeg = new byte[memory.Size];
            memory.Seek(0);
            await memory.ReadAsync(jpeg.AsBuffer(), (uint)jpeg.Length, Windows.Storage.Streams.InputStreamOptions.None);

            // Decoding a phone photo is exactly where a codec that someone does not have installed fails.
            _vm.ThumbnailProblem = null;
            _vm.SetThumbnail(jpeg);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            // These three exception types cover a missing file, a denied read and a codec failure;
            // the message becomes the ThumbnailProblem that UpdateRow shows as a warning, and
            // Refresh redraws that row. Other exceptions are not caught here.
            _vm.ThumbnailProblem = exception.Message;
            Refresh();
        }
    }

    /// <summary>
    /// The bytes are written into an in-memory stream that is then sought back to 0, so the bitmap
    /// reads the image from its first byte.
    /// </summary>
    private static async Task LoadThumb(Border target, byte[] jpeg)
    {
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(jpeg.AsBuffer());
        stream.Seek(0);
        await bitmap.SetSourceAsync(stream);
        // UniformToFill crops the image to fill the 16:9 preview rather than leaving bars around
        // it.
        target.Child = new Image { Source = bitmap, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
    }

    /// <summary>The common case, two buttons.</summary>
    private UIElement WhoCanWatch()
    {
        // Only Public and Private are offered, and choosing one passes it to SetCommonVisibility.
        var choices = Kit.Segmented(new[] { PelvaLia.Core.Streaming.BroadcastVisibility.Public, PelvaLia.Core.Streaming.BroadcastVisibility.Private },
            _vm.CommonVisibility, v => v == PelvaLia.Core.Streaming.BroadcastVisibility.Public ? L10n.Get("Public") : L10n.Get("Private"),
            v => _vm.SetCommonVisibility(v));
        // The wrapper holds the enabled state and the tooltip for the whole control. It is
        // disabled while visibility is locked, and in that case the explanation note is added
        // under it.
        var control = new ContentControl { Content = choices, IsEnabled = !_vm.VisibilityLocked };
        ToolTipService.SetToolTip(control, _vm.VisibilityHelp);
        var column = Kit.VStack(4, Kit.Caption(L10n.Get("Who can watch"), 11, 0.7), control);
        if (_vm.VisibilityLocked)
        {
            column.Children.Add(Kit.Caption(_vm.VisibilityNote, 11, 0.7));
        }
        return column;
    }

    // ---------------------------------------------------------------- NDI / virtual camera

    /// <summary>Other screens: an NDI source on the network, and external displays.</summary>
    private UIElement Screens()
    {
        var outputs = _outputs;
        var column = Kit.VStack(8);
        if (outputs.NdiShown)
        {
            AddNdi(column, outputs);
        }
        // The external displays are drawn whenever the outputs have an External instance,
        // independently of NdiShown.
        if (outputs.External is { } external)
        {
            column.Children.Add(ExternalDisplays(external));
        }
        if (outputs.Problem is { } problem)
        {
            column.Children.Add(RecordingUi.Notice("\uE7BA", problem, "WarningBrush"));
        }
        return column;
    }

    /// <summary>NDI: on, what it is called, the size it sends at, and the bandwidth that takes — all of it
    /// in words.</summary>
    private static void AddNdi(StackPanel s, OutputsViewModel o)
    {
        // One sentence made of three runs: the lead text, the NDI source name in semibold, then a
        // full stop.
        var pick = new TextBlock { TextWrapping = TextWrapping.WrapWholeWords, FontSize = 11, Opacity = 0.8 };
        pick.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = OutputsViewModel.NdiPickLead });
        pick.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = o.NdiPickName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        pick.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "." });
        s.Children.Add(pick);
        // The toggle is an accent button while NDI is on, and its glyph switches between stop and
        // the NDI icon.
        s.Children.Add(ActionButton(o.NdiButton, o.NdiOn, o.ToggleNdi, o.NdiOn ? "\uE71A" : "\uE701"));

        // What it sends at — which is also what the people receiving it pay for.
        s.Children.Add(Kit.Row(OutputsViewModel.OutputSizeLabel,
            Kit.Segmented(OutputsViewModel.Resolutions, o.Resolution, OutputsViewModel.ResolutionName, o.SetResolution)));

        var status = Kit.HStack(6, Kit.Label(OutputsViewModel.NdiStatusLabel, 11, opacity: 0.7), Kit.Label(o.NdiStatusText, 11, opacity: 0.85), Dot(o.NdiOn));
        // The bandwidth figure is computed from the selected resolution and is given per receiving
        // screen.
        var uses = Kit.HStack(6, Kit.Label(OutputsViewModel.UsesAboutLabel, 11, opacity: 0.7),
            Kit.Label(OutputsViewModel.Bandwidth(o.Resolution), 11, opacity: 0.85),
            Kit.Label(OutputsViewModel.PerScreenLabel, 11, opacity: 0.7));
        s.Children.Add(Kit.VStack(4, status, uses));
    }

    /// <summary>
    /// External displays — the projector or TV behind the pulpit. Each gets its own content, and its own
    /// start and stop.
    /// </summary>
    private static UIElement ExternalDisplays(ExternalOutputs external)
    {
        var column = Kit.VStack(6, Kit.Label(OutputsViewModel.ExternalTitle, 12, bold: true));
        var screens = external.Screens();
        if (screens.Count == 0)
        {
            column.Children.Add(Kit.Caption(OutputsViewModel.ExternalNone, 11, opacity: 0.7));
        }
        foreach (var screen in screens)
        {
            // The id is copied into a local so each button's handler acts on its own screen.
            var id = screen.Id;
            var sending = external.IsSending(id);
            // A screen that is sending shows its suffix and the stop label, and its button stops
            // it; a screen that is idle sends with null content.
            var suffix = sending ? "  " + external.SuffixFor(id) : "";
            column.Children.Add(ActionButton(screen.Name + suffix + (sending ? "  ·  " + OutputsViewModel.StopLabel : ""), sending,
                sending ? () => external.StopScreen(id) : () => external.SendToScreen(id, null),
                sending ? "\uE71A" : "\uE7F4"));

            // The multiview button is active only when multiview is the content on this screen;
            // clicking it then stops the screen, and otherwise it sends multiview there.
            var multiviewOn = external.ContentOn(id)?.Kind == OutputContentKind.Multiview;
            column.Children.Add(ActionButton(OutputsViewModel.AllCamerasTo(screen.Name), multiviewOn,
                multiviewOn ? () => external.StopScreen(id) : () => external.SendToScreen(id, OutputContent.Multiview),
                "\uF0E2"));

            var cameras = external.Cameras();
            if (cameras.Count > 0)
            {
                // The button's own action is empty, so clicking it only opens the flyout, where
                // each item sends that camera to this screen. It is active while any camera
                // content is on the screen.
                var cameraButton = ActionButton(OutputsViewModel.CameraTo(screen.Name), external.ContentOn(id)?.Kind == OutputContentKind.Camera,
                    () => { }, "\uE714");
                var pick = new MenuFlyout();
                foreach (var (cameraId, cameraName) in cameras)
                {
                    var option = new MenuFlyoutItem { Text = cameraName };
                    var captured = (cameraId, cameraName);
                    option.Click += (_, _) => external.SendToScreen(id, OutputContent.Camera(captured.cameraId, captured.cameraName));
                    pick.Items.Add(option);
                }
                cameraButton.Flyout = pick;
                column.Children.Add(cameraButton);
            }
        }

        // Open in Window is shown as active while at least one floating window is open.
        column.Children.Add(ActionButton(OutputsViewModel.OpenInWindow, external.FloatingCount > 0, external.OpenFloating, "\uE8A7"));
        // Stop All is offered only when something is being output.
        if (external.Any)
        {
            column.Children.Add(ActionButton(OutputsViewModel.StopAllExternal, false, external.StopAll, "\uE71A"));
        }
        if (external.Message is { } message)
        {
            column.Children.Add(RecordingUi.Notice("\uE7BA", message, "WarningBrush"));
        }
        return column;
    }

    /// <summary>The virtual camera: on, or what to do to get it.</summary>
    private UIElement OtherApps()
    {
        var outputs = _outputs;
        var column = Kit.VStack(8);
        // An unsupported system gets an explanation and no button. On a supported one the button
        // toggles the camera if it is installed and offers the install otherwise, and it is
        // disabled while the outputs are busy.
        if (!outputs.CameraSupported)
        {
            column.Children.Add(Kit.Caption(OutputsViewModel.UnsupportedText, 11, opacity: 0.8));
        }
        else
        {
            var cameraButton = outputs.CameraInstalled
                ? ActionButton(outputs.CameraButton, outputs.CameraOn, () => _ = outputs.ToggleCameraAsync(), outputs.CameraOn ? "\uE71A" : "\uE714")
                : ActionButton(OutputsViewModel.InstallButton, false, () => _ = outputs.InstallCameraAsync(), "\uE896");
            cameraButton.IsEnabled = !outputs.Busy;
            column.Children.Add(cameraButton);
        }
        var status = Kit.HStack(6, Kit.Label(OutputsViewModel.CameraStatusLabel, 11, opacity: 0.7), Kit.Label(outputs.CameraStatusText, 11, opacity: 0.85), Dot(outputs.CameraOn));
        var name = Kit.HStack(6, Kit.Label(OutputsViewModel.CameraNameLabel, 11, opacity: 0.7), Kit.Label(outputs.CameraName, 11, opacity: 0.85));
        column.Children.Add(Kit.VStack(4, status, name));
        if (outputs.Problem is { } problem)
        {
            column.Children.Add(RecordingUi.Notice("\uE7BA", problem, "WarningBrush"));
        }
        return column;
    }


    /// <summary>A full-width secondary action: a glyph, then what happens.</summary>
    private static Button ActionButton(string text, bool active, Action click, string glyph)
    {
        var content = Kit.HStack(6, Kit.Glyph(glyph, 13), Kit.Label(text, 13, bold: true));
        content.HorizontalAlignment = HorizontalAlignment.Center;
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new(10, 8, 10, 8),
        };
        if (active)
        {
            // An active action takes the app's accent button style; an inactive one keeps the
            // default style.
            button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        }
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// A small status dot, green when on and in tertiary ink when off.
    /// </summary>
    private static UIElement Dot(bool on) => new Ellipse
    {
        Width = 7, Height = 7, Fill = Brush(on ? "SuccessBrush" : "InkTertiaryBrush"), VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Make the watch link now, so it can be shared before the service.</summary>
    private UIElement Schedule()
    {
        var column = Kit.VStack(8);
        // When a start is scheduled the card shows its time and a Clear button; only without one
        // does it show the pickers and the Schedule button.
        if (_vm.ScheduledStart is { } scheduled)
        {
            column.Children.Add(Kit.HStack(8,
                Kit.Caption(L10n.Get("Starts"), 11, 0.7),
                RecordingUi.Colored(scheduled.ToString("f"), "SuccessBrush", 11),
                Kit.TextButton(L10n.Get("Clear"), _vm.ClearSchedule,
                    tip: L10n.Get("Forget the schedule. The broadcast stays on the channel — PelvaLia never deletes a link a church may already have shared."))));
        }
        else
        {
            // MinDate stops dates before today from being picked, but the time picker itself has
            // no lower limit.
            var date = new CalendarDatePicker { Date = new DateTimeOffset(_pick), MinDate = DateTimeOffset.Now };
            var time = new TimePicker { Time = _pick.TimeOfDay };
            date.DateChanged += (_, e) =>
            {
                // A changed date keeps the picked time of day. A cleared date, where NewDate is
                // null, leaves _pick as it was.
                if (e.NewDate is { } newDate) { _pick = newDate.Date + _pick.TimeOfDay; }
            };
            // A changed time keeps the picked date, so both pickers edit the one _pick value.
            time.TimeChanged += (_, e) => _pick = _pick.Date + e.NewTime;
            var schedule = Kit.TextButton(L10n.Get("Schedule"), () => _ = _vm.ScheduleAsync(_pick),
                tip: L10n.Get("Create the broadcast now so its watch link can be shared before the service."));
            // Enabled only when the view model's CanSchedule is true; the button sends the current
            // _pick.
            schedule.IsEnabled = _vm.CanSchedule;
            column.Children.Add(Kit.HStack(8, date, time, schedule));
        }

        if (_vm.UpcomingShown)
        {
            column.Children.Add(Upcoming());
        }
        if (_vm.ScheduleResult is { } result)
        {
            column.Children.Add(Kit.Caption(result, 11, 0.9));
        }
        return column;
    }

    /// <summary>What is already coming up, to attach to.</summary>
    private UIElement Upcoming()
    {
        // The chevron glyph shows whether the list is open, and the header button asks the view
        // model to toggle it.
        var disclosure = Kit.Glyph(_vm.UpcomingOpen ? "\uE70D" : "\uE76C", 8);
        var head = new Button { Content = Kit.HStack(4, disclosure, Kit.Label(BroadcastPaneViewModel.UpcomingTitle, 10)), Padding = new(8, 3, 8, 3) };
        ToolTipService.SetToolTip(head, BroadcastPaneViewModel.UpcomingHelp);
        head.Click += (_, _) => _ = _vm.ToggleUpcomingAsync();
        var column = Kit.VStack(6, head);
        // When closed, only the header is returned.
        if (!_vm.UpcomingOpen)
        {
            return column;
        }
        // While the list loads, a spinner replaces it; once loaded, an empty list shows the empty
        // text instead of any entries.
        if (_vm.LoadingUpcoming)
        {
            column.Children.Add(Kit.HStack(6, new ProgressRing { IsActive = true, Width = 14, Height = 14 }, Kit.Label(BroadcastPaneViewModel.UpcomingLoadingText, 10, opacity: 0.7)));
        }
        else if (_vm.Upcoming.Count == 0)
        {
            column.Children.Add(Kit.Label(BroadcastPaneViewModel.UpcomingEmptyText, 10, opacity: 0.7));
        }
        else
        {
            foreach (var chosen in _vm.Upcoming)
            {
                // A broadcast without a stream attached is one that will start without anything capturing, so
                // say that before choosing it — rather than after, with a half-prepared broadcast already made.
                var line = Kit.HStack(4, Kit.Label(BroadcastPaneViewModel.EventLine(chosen), 9, opacity: 0.7));
                if (!chosen.HasStream)
                {
                    line.Children.Add(RecordingUi.Colored(BroadcastPaneViewModel.NoEncoderText, "WarningBrush", 9));
                }
                head = new Button
                {
                    Content = Kit.VStack(1, Kit.Label(chosen.Title, 10, bold: true), line),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new(8, 4, 8, 4),
                };
                // Each entry attaches the chosen upcoming broadcast; reusing the head variable
                // does not matter, because the handler captures chosen, not the button.
                head.Click += (_, _) => _ = _vm.AttachAsync(chosen);
                column.Children.Add(head);
            }
        }
        return column;
    }
}
