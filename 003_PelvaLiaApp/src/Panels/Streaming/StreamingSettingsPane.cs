/*
 * Builds the Live Streaming settings page as one vertical stack of groups, picking which groups
 * and rows appear from the view model's QualityShown, IsFull and IsMore flags. Rebuild empties and
 * refills the whole stack; it runs once in the constructor, again whenever the shell's level
 * changes (posted to the dispatcher queue), and after the speed-test switch button. Parts that
 * change without changing the layout around them are wrapped in Section objects built from
 * lambdas. Input handlers write the view model and then call Refresh on the affected section
 * instead of rebuilding the page. Three sections are kept in fields so the speed test, adding a
 * destination and the destination rows can refresh them later.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Guests;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Panels.Streaming;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Streaming;
using static PelvaLia.App.Panels.Recording.RecordingUi;

namespace PelvaLia.App.Panels.Streaming;

/// <summary>
/// Settings &gt; Live Streaming. View construction only; every label, value and enabled/disabled decision
/// comes from <see cref="StreamingSettingsViewModel"/>.
/// </summary>
public sealed class StreamingSettingsPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly StreamingSettingsViewModel _vm;
    /// <summary>
    /// The one container that Rebuild clears and refills; it stays the scroll content for the
    /// pane's whole lifetime.
    /// </summary>
    private readonly StackPanel _body = Kit.VStack(18);

    /// <summary>Section bodies that change in place. The sections above them change their children, so they are rebuilt whole.</summary>
    private Section? _bandwidth, _speed, _destinations;

    public StreamingSettingsPane(ShellViewModel shell)
    {
        _shell = shell;
        // The level is passed as a lambda, so each evaluation reads shell.Level.Effective as it is
        // at that moment rather than at construction.
        _vm = new StreamingSettingsViewModel(shell.Studio, () => shell.Level.Effective);
        _body.Padding = new Thickness(16);
        Content = RecordingUi.Scroll(_body);

        Rebuild();
        // The queue is captured once here, and level changes post Rebuild onto it instead of
        // calling Rebuild directly from the Changed event.
        var queue = DispatcherQueue;
        // Kept in a local so the same delegate instance can be unsubscribed in the Unloaded
        // handler below.
        Action onLevelChanged = () => RecordingUi.Post(queue, Rebuild);
        shell.Level.Changed += onLevelChanged;
        // XAML tears sections out through the parent StackPanel without walking their subtrees, so the level
        // handler would otherwise outlive the pane for the whole process.
        Unloaded += (_, _) => shell.Level.Changed -= onLevelChanged;
    }

    private void Rebuild()
    {
        // Every group is recreated from scratch, and the builders below reassign _bandwidth,
        // _speed and _destinations, replacing the sections from the previous build.
        _body.Children.Clear();
        if (_vm.QualityShown)
        {
            _body.Children.Add(Quality());
        }
        if (_vm.IsFull)
        {
            _body.Children.Add(StartAndStop());
        }
        if (_vm.IsMore)
        {
            _body.Children.Add(PictureAndSound());
        }
        if (_vm.IsMore)
        {
            _body.Children.Add(LiveChat());
        }
        // Protocol details only matter to the people who chose that protocol, and stay out of the way otherwise.
        if (_vm.IsMore)
        {
            _body.Children.Add(ProtocolSettingsSections.RtspOutput(_shell.Studio));
        }
        if (_vm.IsMore)
        {
            _body.Children.Add(ProtocolSettingsSections.SrtWhip(_shell.Studio));
        }
        if (_vm.IsMore)
        {
            _body.Children.Add(ProtocolSettingsSections.TslTally(_shell.Studio));
        }
        // The destinations group, guest settings and footer are added at every level; the groups
        // above depend on the level flags.
        _body.Children.Add(DestinationsGroup());
        if (_vm.IsMore)
        {
            _body.Children.Add(Announcements());
        }
        _body.Children.Add(GuestSettingsSection.Create(_shell.Studio));
        _body.Children.Add(Kit.Caption(_vm.Footer, 11, 0.6));
    }

    // Stream Quality

    private UIElement Quality()
    {
        var body = Kit.VStack(8);

        if (_vm.VenueAdviceMessage is { } advice)
        {
            body.Children.Add(RecordingUi.Notice("\uE9D2", advice, "WarningBrush"));
        }

        // Assigned before the combos below are built, because their change handlers read this
        // field when a choice is made. At levels below Full the builder returns null, so the
        // section is empty.
        _bandwidth = new Section(() =>
        {
            if (!_vm.IsFull)
            {
                return null;
            }
            var row = Kit.HStack(8,
                Kit.Label(L10n.Get("Total Bandwidth Required"), 11, false, 0.8),
                Kit.Mono(_vm.BandwidthText, 16));
            if (_vm.StreamsNote is { } streams)
            {
                row.Children.Add(Kit.Caption(streams, 11, 0.7));
            }
            return row;
        });
        if (_vm.IsMore)
        {
            // Size and audio quality handlers store the value and then refresh the bandwidth
            // readout; the frame rate handler only stores its value.
            body.Children.Add(Kit.Row(L10n.Get("Stream Size"), Kit.Combo(
                StreamingSettingsViewModel.Sizes, _vm.Size, StreamingSettingsViewModel.SizeName,
                v => { _vm.Size = v; _bandwidth!.Refresh(); })));
            body.Children.Add(Kit.Row(L10n.Get("Frame Rate"), Kit.Combo(
                StreamingSettingsViewModel.FrameRates, _vm.FrameRate, StreamingSettingsViewModel.FrameRateName,
                v => _vm.FrameRate = v)));
        }
        if (_vm.IsFull)
        {
            body.Children.Add(Kit.Row(L10n.Get("Audio Quality"), Kit.Combo(
                StreamingSettingsViewModel.AudioQualities, _vm.AudioQuality, StreamingSettingsViewModel.AudioName,
                v => { _vm.AudioQuality = v; _bandwidth!.Refresh(); })));
        }
        body.Children.Add(_bandwidth);
        if (_vm.IsMore)
        {
            // Only created at the More level, which is why RunSpeed refreshes it with a null
            // check.
            _speed = new Section(SpeedBody);
            body.Children.Add(_speed);
        }
        if (_vm.IsFull)
        {
            AddAdaptive(body);
        }
        return RecordingUi.Group(L10n.Get("Stream Quality"), body);
    }

    /// <summary>
    /// Re-run on every refresh of _speed, so the button text, its enabled state and the progress
    /// ring all follow IsTesting at that moment.
    /// </summary>
    private UIElement SpeedBody()
    {
        var stack = Kit.VStack(6);
        // One button whose words and enabled state follow the running test.
        var start = Kit.TextButton(L10n.Get(_vm.IsTesting ? "Testing..." : "Speed Test"), () => _ = RunSpeed());
        start.IsEnabled = _vm.CanSpeedTest;
        start.MinWidth = 120;
        var row = Kit.HStack(8, Kit.Glyph("\uEC4A", 13), start);
        if (_vm.IsTesting)
        {
            row.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        }
        stack.Children.Add(row);

        if (_vm.SpeedResult is { } result)
        {
            var ok = _vm.SpeedOk;
            stack.Children.Add(RecordingUi.Notice(ok ? "\uE73E" : "\uE7BA", result, ok ? "SuccessBrush" : "WarningBrush"));
        }
        if (_vm.Recommendation is { } recommendation)
        {
            // The sentence states what the measured bandwidth supports; the switch button is offered only
            // when the view model has a suggestion to switch to.
            stack.Children.Add(Kit.Caption(recommendation.Text, 11, 0.9));
            if (_vm.SwitchLabel is { } switchLabel)
            {
                var switchButton = new HyperlinkButton { Content = Kit.Label(switchLabel, 11), Padding = new Thickness(0) };
                // Rebuilds the whole page rather than just this section, because the size and rate
                // combos above were built with the old values.
                switchButton.Click += (_, _) => { _vm.SwitchToSuggested(); Rebuild(); };
                stack.Children.Add(switchButton);
            }
        }
        return stack;
    }

    /// <summary>
    /// Starts the test before the first refresh, so the section redraws in its testing state. It
    /// refreshes again once the test completes, which shows the result and recommendation.
    /// </summary>
    private async Task RunSpeed()
    {
        var running = _vm.RunSpeedTestAsync();
        _speed?.Refresh();
        await running;
        _speed?.Refresh();
    }

    private void AddAdaptive(StackPanel body)
    {
        body.Children.Add(Kit.Divider());
        // The floor section is local and captured by the toggle handler; while Adaptive is off it
        // builds nothing.
        var floor = new Section(() => !_vm.Adaptive ? null : FloorBody());
        body.Children.Add(Kit.Toggle(L10n.Get("Let the Stream Adapt to the Connection"), _vm.Adaptive, v =>
        {
            _vm.Adaptive = v;
            floor.Refresh();
        }));
        body.Children.Add(Kit.Caption(L10n.Get("When the destination cannot keep up, the stream lowers its own bitrate instead of freezing, then raises it again once the connection has been steady."), 11, 0.7));
        body.Children.Add(floor);
    }

    private UIElement FloorBody()
    {
        var readout = Kit.Mono(_vm.FloorReadout, 11, 0.8);
        // The slider runs from 0.05 to 1.0 in steps of 0.05 and is labelled with P0, so 0.35 shows
        // as "35%". The bitrate readout is a separate text element, so the handler updates its
        // text by hand.
        var slider = Kit.SliderRow(L10n.Get("Never Fall Below"), 0.05, 1.0, 0.05, _vm.Floor, v => { _vm.Floor = v; readout.Text = _vm.FloorReadout; },
            v => $"{v:P0}");
        // Once the upload falls behind, frames are dropped rather than growing latency without bound.
        var backlog = new NumberBox { Minimum = 5, Maximum = 120, Value = _vm.FrameBacklogLimit,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline, MinWidth = 120 };
        var backlogLabel = Kit.Caption(_vm.FrameBacklogReadout, 11, 0.7);
        // The backlog caption is also built once, so it is reset here after each valid change.
        backlog.ValueChanged += (_, e) =>
        {
            // A NumberBox reports NaN when its text is cleared; that case is skipped and the
            // previous limit stays. Other values are cast to int, so 12.7 becomes 12, within the 5
            // to 120 range set above.
            if (!double.IsNaN(e.NewValue))
            {
                _vm.FrameBacklogLimit = (int)e.NewValue;
                backlogLabel.Text = _vm.FrameBacklogReadout;
            }
        };
        return Kit.VStack(8, slider, readout,
            Kit.Caption(L10n.Get("The lowest the stream will go, as a share of the chosen quality. The readout is the bitrate that share comes to."), 11, 0.7),
            Kit.Row(L10n.Get("Frames Waiting Before One Is Dropped"), Kit.HStack(8, backlog, backlogLabel)),
            Kit.Caption(L10n.Get("When the upload falls behind, frames older than this are dropped so the picture stays in step with the sound."), 11, 0.7));
    }

    // Start and Stop

    private UIElement StartAndStop() => RecordingUi.Group(L10n.Get("Start and Stop"),
        Kit.SliderRow(L10n.Get("Confirm ingest after"), 1, 15, 1, _vm.IngestSeconds, v => _vm.IngestSeconds = v,
            v => StreamingSettingsViewModel.IngestReadout(v)),
        Kit.Caption(L10n.Get("How long the platform must keep taking our video before the stream counts as received. Applies from the next broadcast."), 11, 0.7),
        Kit.SliderRow(L10n.Get("Keep reconnecting for"), 0, 30, 1, _vm.ReconnectMinutes, v => _vm.ReconnectMinutes = v,
            v => StreamingSettingsViewModel.ReconnectReadout(v)),
        Kit.SliderRow(L10n.Get("Stop fade"), 0, 5, 0.1, _vm.StopFade, v => _vm.StopFade = v,
            v => StreamingSettingsViewModel.StopFadeReadout(v)),
        Kit.Caption(L10n.Get("How long Stop Broadcast with Fade takes to fade program to black before the stream ends. 0 ends at once."), 11, 0.7));

    // Picture and Sound

    private UIElement PictureAndSound()
    {
        // Empty while HoldReadout is null; otherwise a caption with the readout.
        var hold = new Section(() => _vm.HoldReadout is { } readout ? Kit.Caption(readout, 11, 0.9) : null);
        // The hold and sound sliders appear only while sync is on. They write straight to the view
        // model, and their labels come from the static formatters.
        var details = new Section(() => !_vm.SyncOn ? null : Kit.VStack(8,
            Kit.SliderRow(L10n.Get("Hold back at most"), 0.1, 3, 0.1, _vm.MaxHold, v => _vm.MaxHold = v,
                StreamingSettingsViewModel.HoldValue),
            Kit.SliderRow(L10n.Get("Sound fine-tune"), -200, 500, 10, _vm.SoundOffsetMs, v => _vm.SoundOffsetMs = v,
                StreamingSettingsViewModel.SoundValue)));
        // Turning sync on or off changes both the sliders and the hold readout, so both sections
        // are refreshed.
        var toggle = Kit.Toggle(L10n.Get("Line up cameras and sound"), _vm.SyncOn, v =>
        {
            _vm.SyncOn = v;
            details.Refresh();
            hold.Refresh();
        });
        return RecordingUi.Group(L10n.Get("Picture and Sound"),
            toggle,
            Kit.Caption(L10n.Get("Holds the stream back a moment so every camera and the sound arrive together, using the slowest camera as the reference."), 11, 0.7),
            hold, details);
    }

    // Live Chat

    private UIElement LiveChat()
    {
        // Built only at the Full level. Unlike the other toggles, the chat toggle enables or
        // disables this section instead of rebuilding it.
        var interval = new Section(() => !_vm.IsFull ? null : Kit.SliderRow(L10n.Get("Read chat every"), 5, 300, 5,
            _vm.ChatSeconds, v => _vm.ChatSeconds = v, v => StreamingSettingsViewModel.ChatReadout(v)));
        var toggle = Kit.Toggle(L10n.Get("Summarize live chat"), _vm.ChatOn, v => { _vm.ChatOn = v; interval.IsEnabled = v; });
        // Sets the starting enabled state to match the stored chat setting before the first
        // toggle.
        interval.IsEnabled = _vm.ChatOn;
        return RecordingUi.Group(L10n.Get("Live Chat"),
            toggle,
            Kit.Caption(L10n.Get("Reads the YouTube chat during the broadcast and shows what people keep saying, and their questions, in the Record / Broadcast pane."), 11, 0.7),
            interval,
            Kit.Caption(_vm.ChatCaption, 11, 0.7));
    }

    // Streaming Destinations

    private UIElement DestinationsGroup()
    {
        // Kept in a field so AddDestination and each row's callback can redraw the list after the
        // book changes.
        _destinations = new Section(DestinationList);
        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(Kit.Label(L10n.Get("Streaming Destinations"), 13, bold: true));
        // The Add Destination button in the header exists only at the More level. The empty-state
        // button below is shown at any level when there are no destinations.
        if (_vm.IsMore)
        {
            var add = Kit.TextButton(L10n.Get("Add Destination"), () => _ = AddDestination(), false);
            add.Content = Kit.HStack(6, Kit.Glyph("\uE710", 12, RecordingUi.Brush("LinkBrush")), Kit.Label(L10n.Get("Add Destination"), 12));
            Grid.SetColumn(add, 1);
            header.Children.Add(add);
        }
        return Kit.VStack(8, header, Kit.Divider(), _destinations);
    }

    private UIElement DestinationList()
    {
        var destinations = _vm.Book.Items;
        if (destinations.Count == 0)
        {
            var empty = Kit.VStack(8, Kit.Glyph("\uE968", 36),
                Kit.Label(L10n.Get("No streaming destinations configured"), 12, bold: true),
                Kit.TextButton(L10n.Get("Add Your First Destination"), () => _ = AddDestination()));
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            return empty;
        }
        var list = Kit.VStack(8);
        // Iterates a snapshot taken with ToList rather than the live collection.
        foreach (var destination in destinations.ToList())
        {
            // Each row gets its own view model over the shared book, and a callback that re-runs
            // this list builder.
            list.Children.Add(new DestinationRowView(_shell, new DestinationViewModel(_vm.Book, destination, () => _shell.Level.Effective), () => _destinations?.Refresh()));
        }
        return list;
    }

    private async Task AddDestination()
    {
        // A null result means the sheet was dismissed, and nothing is added. Otherwise the two
        // tuple items are passed to Book.Add and the list is redrawn.
        if (await AddDestinationSheet.ShowAsync(XamlRoot) is not { } chosen)
        {
            return;
        }
        _vm.Book.Add(chosen.Item1, chosen.Item2);
        _destinations?.Refresh();
    }

    // Streaming Announcements + SnapSplash

    private UIElement Announcements()
    {
        var stack = Kit.VStack(8);

        // The token box, test button and status line appear only at the Full level. The
        // notification toggles and message fields below appear at any level that shows this group.
        if (_vm.IsFull)
        {
            var token = new PasswordBox
            {
                PlaceholderText = L10n.Get("Paste token from SnapSplash"),
                Password = _vm.SnapSplashToken,
                MinWidth = 220,
            };
            // Every edit of the password box is written through to the view model at once.
            token.PasswordChanged += (_, _) => _vm.SnapSplashToken = token.Password;
            stack.Children.Add(Kit.Row(L10n.Get("SnapSplash Connection Token"), token));
            stack.Children.Add(Kit.Caption(L10n.Get("Create the token in your SnapSplash dashboard under Connections. It is stored in Windows Credential Manager."), 11, 0.7));
            // Empty while SplashStatus is null. Otherwise the message takes the success or warning
            // brush depending on SplashConnected.
            var status = new Section(() => _vm.SplashStatus is { } message
                ? RecordingUi.Colored(message, _vm.SplashConnected ? "SuccessBrush" : "WarningBrush", 11, wrap: true) : null);
            // Same pattern as RunSpeed: it starts the test, refreshes to show the in-progress
            // status, then refreshes again with the result.
            var test = Kit.TextButton(L10n.Get("Test SnapSplash Connection"), async () =>
            {
                var testing = _vm.TestSnapSplashAsync();
                status.Refresh();
                await testing;
                status.Refresh();
            }, false);
            // The enabled state is read once, when this group is built.
            test.IsEnabled = _vm.CanTestSplash;
            stack.Children.Add(test);
            stack.Children.Add(status);
        }

        stack.Children.Add(Kit.Toggle(L10n.Get("Kingdom Connect member notifications"), _vm.AnnounceMembers, v => _vm.AnnounceMembers = v));
        stack.Children.Add(Kit.Toggle(L10n.Get("Email church members and subscribers"), _vm.AnnounceEmail, v => _vm.AnnounceEmail = v));
        stack.Children.Add(Kit.Toggle(L10n.Get("Text opted-in church members and subscribers"), _vm.AnnounceSms, v => _vm.AnnounceSms = v));
        stack.Children.Add(Kit.Row(L10n.Get("Announcement Title"),
            Kit.Field(L10n.Get("Church is live"), _vm.AnnouncementTitle, v => _vm.AnnouncementTitle = v)));
        // Multi-line and tall enough to show a whole sentence.
        var message = Kit.Field(L10n.Get("We’re live now. Join us online!"), _vm.AnnouncementMessage, v => _vm.AnnouncementMessage = v, multiline: true);
        message.MinHeight = 56;
        stack.Children.Add(Kit.Row(L10n.Get("Message"), message));
        stack.Children.Add(Kit.Caption(L10n.Get("Announcements are sent only after YouTube confirms the broadcast is live. Each channel goes to members who opted in to it."), 11, 0.7));
        return RecordingUi.Group(L10n.Get("Streaming Announcements"), stack);
    }
}
