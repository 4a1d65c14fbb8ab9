/*
 * Shows one streaming destination as a card with a header and, when expanded, a body of numbered
 * setup steps. Build is handed to a RecordingUi.Section, and every state change calls that
 * section's Refresh, so the layout is composed again from current state rather than patched in
 * place. Only two pieces of row-local state live here: whether the card is expanded and which step
 * is open. Everything else is read from DestinationViewModel and the studio's broadcast
 * coordinator on each pass. Actions that change the destination's place in the list call the
 * owner's callback, while view-model changes repaint only this row through the dispatcher queue.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Theme;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Streaming;

namespace PelvaLia.App.Panels.Streaming;

/// <summary>One destination in the list — <c>StreamRowView</c>: an expandable card whose
/// body is the ≤3-step dropdown flow (Connect → Verify → Broadcast options).</summary>
internal sealed class DestinationRowView : UserControl
{
    /// <summary>
    /// Gives access to the studio's broadcast coordinator, scenes and preferences, which the
    /// header, broadcast button, options step and client-ID check all read.
    /// </summary>
    private readonly ShellViewModel _shell;
    private readonly DestinationViewModel _vm;
    /// <summary>
    /// Owner-supplied callback run after make-primary, include toggling and deletion; step and
    /// expansion clicks refresh only this row instead.
    /// </summary>
    private readonly System.Action _changed;
    /// <summary>
    /// The section whose Refresh recomposes the card by calling Build.
    /// </summary>
    private readonly RecordingUi.Section _row;
    /// <summary>
    /// Kept on the view rather than the view model, so expansion survives every rebuild of the row.
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// Number of the step whose content is shown (1, 2 or 3), or null for none; Step also requires
    /// the step to be enabled before it opens.
    /// </summary>
    private int? _openStep;

    public DestinationRowView(ShellViewModel shell, DestinationViewModel vm, System.Action changed)
    {
        _shell = shell;
        _vm = vm;
        _changed = changed;
        // Build reads the fields assigned above, so the section is created only after them.
        _row = new RecordingUi.Section(Build);
        Content = new Border
        {
            Child = _row,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Background = RecordingUi.Brush("TileBrush"),
            BorderBrush = RecordingUi.Brush("TileBorderBrush"),
            BorderThickness = new Thickness(1),
        };
        // OAuth and the background connection test live on the view model; repaint the
        // row when they move — the confirmation line and the badge follow the outcome.
        var queue = DispatcherQueue;
        // The queue is captured here, on the thread building the view, so Changed raised from any
        // thread posts the refresh back onto it.
        System.Action onChanged = () => RecordingUi.Post(queue, _row.Refresh);
        _vm.Changed += onChanged;
        // Nothing else unsubscribes the row, so it lets go of the view model once unloaded.
        Unloaded += (_, _) => _vm.Changed -= onChanged;
    }

    /// <summary>
    /// Null when no broadcast coordinator exists; the two flags below then read false through the
    /// == true comparison.
    /// </summary>
    private BroadcastCoordinator? Coordinator => _shell.Studio.Broadcast;

    private bool AnyLive => Coordinator?.IsBroadcasting == true;

    /// <summary>
    /// True only while the coordinator lists this destination's id among those verified live.
    /// </summary>
    private bool VerifiedLive => Coordinator?.VerifiedLiveIds.Contains(_vm.Destination.Id) == true;

    /// <summary>
    /// The header is always present; the body is appended only while expanded, with 8 between them.
    /// </summary>
    private UIElement Build()
    {
        var stack = Kit.VStack(8, Header());
        if (_expanded) stack.Children.Add(Body());
        return stack;
    }

    /// <summary>Collapsed summary: platform badge + label on the left, the Make-primary,
    /// broadcast and include-in-multistream affordances on the right.</summary>
    private UIElement Header()
    {
        var destination = _vm.Destination;
        // Kit.Hex may give null, which is why the include button below tests tint with a pattern
        // before using its colour.
        var tint = Kit.Hex(DestinationViewModel.PlatformColorHex(destination.Platform));

        var badge = Kit.HStack(8,
            Kit.Glyph(DestinationViewModel.PlatformGlyph(destination.Platform), 16, tint),
            Kit.Label(_vm.PlatformName, 12, bold: true));

        var expand = new Button
        {
            Content = badge,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 6, 8, 6),
        };
        // Opening jumps to the view model's FirstOpenStep; closing leaves _openStep alone, but the
        // next opening overwrites it anyway.
        expand.Click += (_, _) =>
        {
            _expanded = !_expanded;
            if (_expanded) _openStep = _vm.FirstOpenStep;
            _row.Refresh();
        };

        var trailing = Kit.HStack(8);

        // The Make-primary and broadcast controls belong to destinations that can broadcast,
        // and only on the full tier (StreamRowView.headerView, .connected gate).
        var canBroadcast = _vm.CanBroadcast(AnyLive);
        if (_vm.IsFull && canBroadcast)
        {
            // The glyph switches on IsPrimary; clicking makes this destination primary and then
            // hands off to the owner's callback, with no row refresh here.
            var primary = Kit.IconButton(_vm.IsPrimary ? "\uE73E" : "\uEA3A", _vm.PrimaryHelp,
                () => { _vm.MakePrimary(); _changed(); }, 12);
            // The control still shows when it cannot act, only disabled.
            primary.IsEnabled = _vm.CanMakePrimary;
            if (_vm.IsPrimary)
                (primary.Content as FontIcon)!.Foreground = RecordingUi.Brush("SuccessBrush");
            trailing.Children.Add(primary);
            trailing.Children.Add(BroadcastButton());
        }

        // Include in multistream = IsEnabled (StreamRowView.DropdownToggles.left): a destination
        // already in the stream sits in its own colour, one not yet enabled in a faint tint of
        // it; the small label is the state.
        if (_vm.IsMore)
        {
            // The caption reads ON or OFF from destination.IsEnabled at build time; the colours
            // below mirror the same flag.
            var include = new Button
            {
                Content = Kit.Label(L10n.Get(destination.IsEnabled ? "ON" : "OFF"), 10, bold: true),
                Padding = new Thickness(10, 2, 10, 2),
                CornerRadius = new CornerRadius(10),
            };
            if (destination.IsEnabled)
            {
                // An enabled destination is filled with its platform colour, and the label ink
                // comes from Contrast.InkOn on that colour so it stays legible; without a tint the
                // theme's on-action brush is used.
                include.Background = tint;
                ((TextBlock)include.Content!).Foreground = tint is { } t
                    ? new SolidColorBrush(Contrast.InkOn(t.Color))
                    : RecordingUi.Brush("OnActionBrush");
            }
            else
            {
                // The same platform colour with the extra argument 36 gives the faint fill, and
                // the label takes the full tint instead.
                include.Background = Kit.Hex(DestinationViewModel.PlatformColorHex(destination.Platform), 36);
                ((TextBlock)include.Content!).Foreground = tint;
            }
            // The tooltip wording depends on both the global live flag and whether this
            // destination is verified live.
            ToolTipService.SetToolTip(include, _vm.OnOffHelp(AnyLive, VerifiedLive));
            // The new value is read from destination.IsEnabled when clicked, so it flips the
            // current state rather than the state at build time.
            include.Click += (_, _) => { _vm.SetEnabled(!destination.IsEnabled); _changed(); };
            trailing.Children.Add(include);
        }

        // Three columns: the expand button on the left, a star spacer, and the trailing controls
        // pushed right; MinHeight 44 keeps the row height stable when trailing is empty.
        var grid = new Grid { MinHeight = 44, ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(expand);
        // The expand button stays in column 0 by default; only trailing needs an explicit column.
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        return grid;
    }

    /// <summary>Start while off-air; Starting… while a start is in flight; Stop while live
    /// (<c>StreamRowView.BroadcastActionButton</c>).</summary>
    private UIElement BroadcastButton()
    {
        // While a start is pending, a spinner and caption replace the button, so no second start
        // or a stop can be issued until IsStarting clears.
        if (Coordinator?.IsStarting == true)
            return Kit.HStack(6,
                new ProgressRing { IsActive = true, Width = 14, Height = 14 },
                Kit.Caption(L10n.Get("Starting…"), 11, 0.7));

        // Broadcast is checked again at click time because the coordinator may be gone since the
        // row was built; the returned task is discarded, not awaited.
        var button = Kit.TextButton(L10n.Get(AnyLive ? "Stop Broadcast" : "Start Broadcast"),
            () => _ = _shell.Studio.Broadcast is null
                ? Task.CompletedTask
                : AnyLive ? _shell.Studio.StopBroadcastAsync() : _shell.Studio.StartBroadcastAsync(),
            accent: !AnyLive);
        // The stop label takes the live brush, and the accent style only applies while off-air.
        if (AnyLive) button.Foreground = RecordingUi.Brush("LiveBrush");
        return button;
    }

    /// <summary>Expanded body — platform icon + name/status plus the three steps, each opening
    /// to its own content card, then the remove-destination action (advanced tier).</summary>
    private UIElement Body()
    {
        // The body's order is badge, optional name field, the steps, optional delete, then the
        // verification line.
        var destination = _vm.Destination;
        var body = Kit.VStack(10);

        var badge = Kit.HStack(10,
            Kit.Glyph(DestinationViewModel.PlatformGlyph(destination.Platform), 24,
                Kit.Hex(DestinationViewModel.PlatformColorHex(destination.Platform))),
            Kit.VStack(0,
                Kit.Label(StreamingPlatforms.Raw(destination.Platform), 13, bold: true),
                connectionStatus()));
        body.Children.Add(badge);
        // A local function declared after its use, which C# allows; it only styles the status text
        // by IsConnected.
        TextBlock connectionStatus()
        {
            var status = Kit.Label(_vm.DisplayStatus, 11);
            status.Foreground = RecordingUi.Brush(destination.IsConnected ? "SuccessBrush" : "InkSecondaryBrush");
            return status;
        }

        // Name the destination — matters once there are several; the row summary carries it.
        if (_vm.IsMore)
            body.Children.Add(Kit.Row(L10n.Get("Destination Name"),
                Kit.Field(L10n.Get("e.g., Main YouTube Channel"), destination.Name, v => _vm.Name = v), 0));

        // ── Step 1: Connect ──
        body.Children.Add(Step(1, L10n.Get("Connect"), _vm.Step1Summary, _vm.Step1Done, true,
            L10n.Get("change"), ConnectContent));
        if (_vm.IsMore)
        {
            // Verification appears only on the advanced tier; done comes from Step2Done.
            body.Children.Add(Step(2, L10n.Get("Verify"), _vm.Step2Summary, _vm.Step2Done, _vm.Step1Done,
                L10n.Get("retest"), VerifyContent));
        }
        // Step 3 passes done as false, so its marker always shows the number rather than a
        // checkmark.
        if (_vm.HasStep3)
            body.Children.Add(Step(3, L10n.Get("Broadcast options"), _vm.Step3Summary, false, _vm.Step1Done,
                L10n.Get("edit"), OptionsContent));

        // Removal sits below the steps (StreamRowView.removeDestinationButton) — the advanced tier.
        if (_vm.IsMore)
        {
            // Deletion waits for the confirmation dialog, which needs this element's XamlRoot;
            // only a true result deletes and then notifies the owner.
            var delete = Kit.TextButton(L10n.Get("Delete destination"), async () =>
            {
                if (await Kit.Confirm(XamlRoot, DestinationViewModel.DeleteTitle,
                    DestinationViewModel.DeleteMessage,
                    L10n.Get("Delete"), L10n.Get("Cancel"), destructive: true))
                { _vm.Delete(); _changed(); }
            }, accent: false);
            // The button's text content is replaced by a glyph-plus-label stack carrying the same
            // caption.
            delete.Content = Kit.HStack(6,
                Kit.Glyph("\uE74D", 12, RecordingUi.Brush("LiveBrush")),
                Kit.Label(L10n.Get("Delete destination"), 12));
            body.Children.Add(delete);
        }

        // Each destination reports its own result back (StreamRowView.verifiedSegmentLabelText):
        // a notice line plus its detail, in success or warning colours.
        if (_vm.VerifiedLine(AnyLive, VerifiedLive) is var (text, detail, ok))
        {
            // ok chooses both the glyph and the success or warning brush; detail follows as a dim
            // caption.
            body.Children.Add(RecordingUi.Notice(ok ? "\uE73E" : "\uE7BA", text,
                ok ? "SuccessBrush" : "WarningBrush"));
            body.Children.Add(Kit.Caption(detail, 10, 0.7));
        }

        return body;
    }

    /// <summary>A numbered step (StreamRowView.AppendStepSection): the heading row — a number badge
    /// (a checkmark once done) and title over the collapsed summary, the step's own affordance on
    /// the right — taps to open or close. Content sits inset under the number column.</summary>
    private UIElement Step(int number, string title, string summary, bool done, bool enabled,
        string affordance, Func<UIElement> content)
    {
        // A disabled step stays closed even when _openStep names it; for example, FirstOpenStep 2
        // with step 1 undone shows no open content.
        var open = _openStep == number && enabled;
        // The 22×22 circle with radius 11 is round; done steps show a glyph on the success brush,
        // others their number on the raised brush.
        var marker = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = RecordingUi.Brush(done ? "SuccessBrush" : "RaisedBrush"),
            Child = done
                ? Kit.Glyph("\uE73E", 11, RecordingUi.Brush("OnActionBrush"))
                : Kit.Label(number.ToString(), 11, bold: true),
        };
        ((FrameworkElement)marker.Child).HorizontalAlignment = HorizontalAlignment.Center;

        var heading = new Grid { ColumnSpacing = 8 };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.Children.Add(marker);
        var labels = Kit.VStack(0, Kit.Label(title, 12, bold: true));
        // The summary shows only while closed, because an open step displays its full content
        // instead.
        if (!open) labels.Children.Add(Kit.Caption(summary, 11));
        Grid.SetColumn(labels, 1);
        heading.Children.Add(labels);
        var trailing = Kit.HStack(4, Kit.Caption(affordance, 11), Kit.Glyph("\uE76C", 10));
        Grid.SetColumn(trailing, 2);
        heading.Children.Add(trailing);

        // Stretching makes the whole heading row the click target; a disabled step is dimmed to
        // 0.45 as well as unclickable.
        var header = new Button
        {
            Content = heading,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.45,
        };
        // Only one number is stored, so opening a step closes any other. With step 1 open,
        // clicking step 3 sets 3; clicking step 3 again sets null and closes it.
        header.Click += (_, _) => { _openStep = open ? null : number; _row.Refresh(); };

        var step = Kit.VStack(6, header);
        if (open)
        {
            // Content is built only for the open step. The 30 inset equals the 22 marker plus the
            // heading's 8 column spacing, lining it up under the title.
            var inset = content();
            ((FrameworkElement)inset).Margin = new Thickness(30, 0, 0, 0);   // under the number column
            step.Children.Add(inset);
        }
        return step;
    }

    /// <summary>Connect step content — the per-platform connection method picker
    /// (StreamRowView.populateYouTubeConnectStep): YouTube offers Google OAuth or a Stream Key,
    /// each behind a selectable card; Facebook and the OAuth platforms-with-extras each get a
    /// single card; the key platforms are stream-key only.</summary>
    private UIElement ConnectContent() => _vm.Destination.Platform switch
    {
        StreamingPlatform.YouTube => YouTubeConnect(),
        StreamingPlatform.Facebook => FacebookConnect(),
        StreamingPlatform.Twitch or StreamingPlatform.Vimeo => OAuthConnect(),
        _ => Instructions(manual: true),
    };

    /// <summary>
    /// Either card may be absent depending on the view model's flags, which can leave the stack
    /// empty.
    /// </summary>
    private UIElement YouTubeConnect()
    {
        var stack = Kit.VStack(8);
        if (_vm.ShowOAuthCard)
            stack.Children.Add(MethodCard(true, "\uE8D7",
                L10n.Get("Google OAuth"),
                L10n.Get("Authorize the YouTube channel and let PelvaLia prepare the live broadcast."),
                OAuthBody));
        if (_vm.ShowStreamKeyCard)
            stack.Children.Add(MethodCard(false, "\uE968",
                L10n.Get("YouTube Studio — stream key"),
                L10n.Get("Use the Stream URL and Stream Key shown in YouTube Live Control Room."),
                StreamKeyBody));
        return stack;
    }

    /// <summary>One selectable connection method — a never-filled card (glyph + title +
    /// subtitle) that selects on click and, when selected, reveals its controls below the
    /// title inside the same card (StreamRowView.buildYouTubeMethodCard).</summary>
    private UIElement MethodCard(bool oauth, string glyph, string title, string subtitle,
        Func<UIElement> body)
    {
        // A card is selected when its oauth flag equals the view model's current YouTube method.
        var selected = _vm.YouTubeOAuthSelected == oauth;

        var head = Kit.HStack(8,
            Kit.Glyph(glyph, 16),
            Kit.VStack(0, Kit.Label(title, 12, bold: true), Kit.Caption(subtitle, 10, 0.7)));
        if (selected)
            head.Children.Add(Kit.Label(L10n.Get("Selected"), 10, bold: true));

        var button = new Button { Content = head, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left };
        // Clicking records the method and pins step 1 as the open step, so the connect step stays
        // open when the row next rebuilds.
        button.Click += (_, _) => { _vm.SetYouTubeMethod(oauth); _openStep = 1; };

        var stack = Kit.VStack(6, button);
        // Only the selected card builds its body, so the other method's controls do not exist.
        if (selected) stack.Children.Add(body());

        return new Border
        {
            Child = stack,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(selected ? 2 : 1),
            BorderBrush = RecordingUi.Brush(selected ? "ActionBrush" : "TileBorderBrush"),
        };
    }

    /// <summary>The YouTube Google OAuth card (StreamRowView.configureYouTubeOAuthCard):
    /// the requirements notice plus the shared connect/switch/disconnect controls.</summary>
    private UIElement OAuthBody()
    {
        // Requirement notice and explanation come first; the shared controls are appended to the
        // same stack.
        var stack = Kit.VStack(6,
            RecordingUi.Notice("\uE946", L10n.Get(
                "Requires a Google account with a YouTube channel and permission to manage live broadcasts."),
                "ActionBrush"),
            Kit.Caption(L10n.Get(
                "PelvaLia opens Google in your browser, receives approval through a private localhost callback, and keeps the sign-in in Windows Credential Manager."), 11, 0.7));
        OAuthControls(stack, L10n.Get("Authorize with Google"));
        return stack;
    }

    /// <summary>The Google/OAuth active-state controls — a success notice plus switch/
    /// disconnect while connected, otherwise the failure notice, the connect button and its
    /// status spinner (StreamRowView.configure + busyRefreshTimer).</summary>
    private void OAuthControls(StackPanel s, string connectLabel)
    {
        var destination = _vm.Destination;
        // Counts as connected either through OAuth, or for YouTube when the YouTube OAuth method
        // is in use and the destination is connected.
        if (destination.IsOAuthConnected
            || (destination.Platform == StreamingPlatform.YouTube && destination.UsesYouTubeOAuth && destination.IsConnected))
        {
            // Falls back to the general status text when no account name is known.
            s.Children.Add(RecordingUi.Notice("\uE73E",
                string.IsNullOrEmpty(destination.AccountName)
                    ? _vm.DisplayStatus
                    : L10n.Get("Authorized as %@", destination.AccountName),
                "SuccessBrush"));
            // Switching signs in again with switchAccount true; the task is discarded, and the
            // view model's Changed event drives the repaint.
            var active = Kit.HStack(8,
                Kit.TextButton(destination.Platform == StreamingPlatform.YouTube
                    ? L10n.Get("Switch Google account")
                    : L10n.Get("Switch account"), () => _ = _vm.SignInAsync(switchAccount: true)));
            if (_vm.IsMore)
                active.Children.Add(Kit.TextButton(L10n.Get("Disconnect"),
                    () => { _vm.Disconnect(); _row.Refresh(); }));
            s.Children.Add(active);
            // The early return keeps the error notice and connect button out of the connected
            // state.
            return;
        }

        // A stored error shows above the connect button only while not connected.
        if (_vm.Error is { } error)
            s.Children.Add(RecordingUi.Notice("\uE7BA", error, "WarningBrush"));

        var connect = Kit.TextButton(connectLabel, () => _ = _vm.SignInAsync(false), accent: true);
        // Disabled while a sign-in or test is busy, or when no streaming hub service is available.
        connect.IsEnabled = !_vm.IsBusy && StreamingHub.Service is not null;
        // An empty Border takes the spinner's place while idle.
        s.Children.Add(Kit.HStack(8, connect,
            _vm.IsBusy ? new ProgressRing { IsActive = true, Width = 16, Height = 16 }
                                   : new Border()));
    }

    /// <summary>The stream-key body for YouTube (StreamRowView.configureYouTubeStreamKeyCard):
    /// requirement notice, setup instructions, live-control link and the paste fields.</summary>
    private UIElement StreamKeyBody()
    {
        var stack = Kit.VStack(6,
            Kit.Caption(L10n.Get(
                "No Google authorization is required. Copy the Stream URL and Stream Key from YouTube Live Control Room and paste them here."), 11, 0.7),
            Kit.Caption(_vm.SetupInstructions, 10, 0.7));
        if (_vm.IsMore)
        {
            // The Live Control Room link appears only on the advanced tier; its address comes from
            // the platform's help URL.
            var open = new HyperlinkButton { Content = Kit.Label(L10n.Get("Open YouTube Live Control Room"), 11), Padding = new Thickness(0) };
            open.Click += (_, _) => RecordingUi.OpenUrl(StreamingPlatforms.HelpUrl(_vm.Destination.Platform));
            stack.Children.Add(open);
        }
        // YouTube's stream-key method reuses the same manual fields as the key-only platforms.
        stack.Children.Add(ManualFields());
        return stack;
    }

    /// <summary>Facebook Connect step (StreamRowView.configureFacebookStep): the
    /// "Facebook Settings" heading, required-permission notice and credential-free note, the
    /// Meta dashboard link on the advanced tier, then the OAuth connect controls.</summary>
    private UIElement FacebookConnect()
    {
        // Fixed heading and notes come first; the dashboard link and OAuth controls follow.
        var stack = Kit.VStack(8,
            Kit.Label(L10n.Get("Facebook Settings"), 12, bold: true),
            Kit.Caption(L10n.Get("Required permissions: pages_show_list, pages_manage_posts, and pages_read_engagement."), 11, 0.7),
            Kit.Caption(L10n.Get("No Facebook credentials need to be entered in PelvaLia."), 11, 0.7));
        if (_vm.IsMore)
        {
            var help = new HyperlinkButton { Content = Kit.Label(L10n.Get("Open Meta App Dashboard"), 11), Padding = new Thickness(0) };
            help.Click += (_, _) => RecordingUi.OpenUrl("https://developers.facebook.com/apps/");
            stack.Children.Add(help);
        }
        // The %@ placeholder is filled with the platform name.
        OAuthControls(stack, L10n.Get("Connect with %@", "Facebook"));
        return stack;
    }

    /// <summary>Platforms with their own OAuth controls plus an advanced manual key:
    /// Twitch, Vimeo (<c>StreamRowView.configureTwitchStep</c>/<c>configureVimeoStep</c>).</summary>
    private UIElement OAuthConnect()
    {
        var destination = _vm.Destination;
        var name = StreamingPlatforms.Raw(destination.Platform);
        var stack = Kit.VStack(8);
        // The disclosure and the client-ID warning are shown only until OAuth connects.
        if (!destination.IsOAuthConnected)
        {
            // How-this-works stays tucked under a disclosure until the user connects.
            stack.Children.Add(new Expander
            {
                Header = Kit.Label(L10n.Get("How this works"), 11),
                Content = Kit.Caption(_vm.SetupInstructions, 10, 0.8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
            // Without a Client ID the warning notice says what's missing.
            var hub = StreamingHub.Service;
            // Warns when there is no hub, or when preferences hold no client ID for this platform.
            // Only Twitch and Vimeo reach this method, so the else wording names Vimeo.
            if (hub is null || string.IsNullOrEmpty(new StreamingPreferences(_shell.Studio.Preferences).OAuthClientId(destination.Platform)))
                stack.Children.Add(RecordingUi.Notice("\uE7BA", L10n.Get(destination.Platform == StreamingPlatform.Twitch
                    ? "Add the Twitch Client ID before connecting." : "Add the Vimeo Client ID before connecting."), "WarningBrush"));
        }
        OAuthControls(stack, L10n.Get("Connect with %@", name));
        // The manual-key fallback is offered only on the full tier; ManualFields is built even
        // while the expander is collapsed.
        if (_vm.IsFull)
        {
            var advanced = new Expander
            {
                Header = Kit.Label(L10n.Get("Or enter a stream key manually"), 11),
                Content = ManualFields(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            stack.Children.Add(advanced);
        }
        return stack;
    }

    /// <summary>How-this-works disclosure + the platform's dashboard link + manual fields
    /// (<c>StreamRowView.appendSetupInstructions</c>).</summary>
    private UIElement Instructions(bool manual)
    {
        // The disclosure holds the platform's setup instructions and starts collapsed.
        var stack = Kit.VStack(8, new Expander
        {
            Header = Kit.Label(L10n.Get("How this works"), 11),
            Content = Kit.Caption(_vm.SetupInstructions, 10, 0.8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        });
        // The dashboard link needs both the advanced tier and a non-empty help URL.
        if (_vm.IsMore && StreamingPlatforms.HelpUrl(_vm.Destination.Platform) is { } url && url.Length > 0)
        {
            var help = new HyperlinkButton { Content = Kit.Label(L10n.Get("Open %@ dashboard", _vm.PlatformName), 11), Padding = new Thickness(0) };
            help.Click += (_, _) => RecordingUi.OpenUrl(url);
            stack.Children.Add(help);
        }
        // The only caller passes true, so the manual fields are always appended.
        if (manual) stack.Children.Add(ManualFields());
        return stack;
    }

    /// <summary>Server destination URL (with address detection) + show-masked secure key field
    /// (<c>StreamRowView.configureManualStreamFields</c>).</summary>
    private UIElement ManualFields()
    {
        // Both warnings are created once and only toggled between visible and collapsed, so they
        // keep their place in the layout.
        var keyWarning = RecordingUi.Colored(_vm.KeyAddressWarning, "LiveBrush", 11, wrap: true);
        keyWarning.Visibility = _vm.KeyLooksLikeAddress ? Visibility.Visible : Visibility.Collapsed;
        var pasteBoth = RecordingUi.Colored(_vm.PasteBothWarning, "LiveBrush", 11, wrap: true);
        pasteBoth.Visibility = _vm.ShowPasteBoth ? Visibility.Visible : Visibility.Collapsed;

        // The key is masked and prefilled from the view model.
        var keyField = new PasswordBox
        {
            PlaceholderText = L10n.Get("Enter stream key"),
            Password = _vm.StreamKey,
            MinWidth = 160,
        };
        // Copies the field's current text at click time rather than the value at build time.
        var copy = Kit.IconButton("\uE8C8", L10n.Get("Copy"),
            () => RecordingUi.Copy(keyField.Password), 12);
        copy.IsEnabled = keyField.Password.Length > 0;

        // The field's own callback is a no-op; the TextChanged handler below writes to the view
        // model and updates the dependent controls.
        var urlField = Kit.Field(L10n.Get(StreamingPlatforms.ServerPlaceholder(_vm.Destination.Platform)), _vm.RtmpUrl, _ => { });

        // ResetUrl changes only the view model, so the field's text is set back by hand.
        var reset = Kit.TextButton(L10n.Get("Reset"),
            () => { _vm.ResetUrl(); urlField.Text = _vm.RtmpUrl; },
            accent: false, tip: L10n.Get("Reset to PelvaLia's recommended server destination"));
        // Reset is usable only when the URL differs from the default.
        reset.IsEnabled = !_vm.UrlIsDefault;

        // Key and URL edits each recompute all four dependent states, since the warnings and
        // UrlIsDefault are read from the view model after either field changes. They update in
        // place rather than through _row.Refresh.
        keyField.PasswordChanged += (_, _) =>
        {
            _vm.StreamKey = keyField.Password;
            keyWarning.Visibility = _vm.KeyLooksLikeAddress ? Visibility.Visible : Visibility.Collapsed;
            pasteBoth.Visibility = _vm.ShowPasteBoth ? Visibility.Visible : Visibility.Collapsed;
            copy.IsEnabled = keyField.Password.Length > 0;
            reset.IsEnabled = !_vm.UrlIsDefault;
        };
        urlField.TextChanged += (_, _) =>
        {
            _vm.RtmpUrl = urlField.Text;
            keyWarning.Visibility = _vm.KeyLooksLikeAddress ? Visibility.Visible : Visibility.Collapsed;
            pasteBoth.Visibility = _vm.ShowPasteBoth ? Visibility.Visible : Visibility.Collapsed;
            copy.IsEnabled = keyField.Password.Length > 0;
            reset.IsEnabled = !_vm.UrlIsDefault;
        };

        // The key takes the remaining width and the copy button sits at its natural size.
        var keyRow = new Grid { ColumnSpacing = 6 };
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        keyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        keyRow.Children.Add(keyField);
        Grid.SetColumn(copy, 1);
        keyRow.Children.Add(copy);

        // Stream Key, then Server URL — YouTube's field order (StreamRowView.manualKeyHelpLabel).
        var url = new Grid { ColumnSpacing = 6 };
        url.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        url.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        url.Children.Add(urlField);
        Grid.SetColumn(reset, 1);
        url.Children.Add(reset);

        // The platform-specific key label sits above the key row, with the paste-both warning last
        // under the URL.
        return Kit.VStack(6,
            Kit.Caption(L10n.Get(StreamingPlatforms.StreamKeyLabel(_vm.Destination.Platform)), 11, 0.7), keyRow, keyWarning,
            Kit.Caption(L10n.Get("Server Destination"), 11, 0.7), url, pasteBoth);
    }

    /// <summary>Step 2: Test connection + spinner, the result line, the draft note
    /// (<c>StreamRowView.buildConnectionTestPane</c>).</summary>
    private UIElement VerifyContent()
    {
        var stack = Kit.VStack(6);
        // The test task is discarded; progress and results arrive through IsBusy and LastTest on
        // later refreshes.
        var test = Kit.TextButton(_vm.TestButtonLabel, () => _ = _vm.TestAsync(), accent: false);
        // Testing needs step 1 done, no operation in flight and an available hub service.
        test.IsEnabled = _vm.Step1Done && !_vm.IsBusy && StreamingHub.Service is not null;
        var row = Kit.HStack(8, test);
        if (_vm.IsBusy) row.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16 });
        stack.Children.Add(row);

        // A failed result uses a different glyph and the live brush instead of success.
        if (_vm.LastTest is { } result)
            stack.Children.Add(RecordingUi.Notice(result.Success ? "\uE73E" : "\uEA39", result.Message,
                result.Success ? "SuccessBrush" : "LiveBrush"));
        if (_vm.TestNoteVisible)
            stack.Children.Add(Kit.Caption(_vm.TestNote, 10, 0.7));

        return stack;
    }

    /// <summary>Step 3: Sends (programme, only when a Portrait pair exists) + Broadcast visibility,
    /// and the Facebook page switcher (<c>StreamRowView.buildStep3Pane</c>).</summary>
    private UIElement OptionsContent()
    {
        var stack = Kit.VStack(8);

        // The Sends choice appears only when at least one scene has a paired scene.
        if (_shell.Studio.Scenes.Any(sc => sc.PairedSceneId is not null))
        {
            stack.Children.Add(Kit.Row(L10n.Get("Sends"),
                Kit.Segmented(new[] { Core.Models.ProgrammeTarget.Landscape, Core.Models.ProgrammeTarget.Portrait },
                    _vm.Programme, DestinationViewModel.ProgrammeName, v => _vm.Programme = v), 0));
            stack.Children.Add(Kit.Caption(L10n.Get(
                "Portrait sends the vertical (9:16) program; the live scene needs a vertical counterpart."), 11, 0.7));
        }

        // The visibility caption has its own section, so changing visibility refreshes just that
        // line, not the whole row with its fields.
        var visibilityLine = new RecordingUi.Section(() => Kit.Caption(_vm.VisibilityLine, 11, 0.9));
        stack.Children.Add(Kit.Row(L10n.Get("Broadcast visibility"),
            Kit.Segmented(new[] { BroadcastVisibility.Public, BroadcastVisibility.Private },
                _vm.Visibility, v => L10n.Get(v == BroadcastVisibility.Public ? "Public" : "Private"),
                v => { _vm.Visibility = v; visibilityLine.Refresh(); }), 0));
        stack.Children.Add(visibilityLine);

        // The page switcher depends on the view model's flag.
        if (_vm.ShowsPageSwitcher) stack.Children.Add(PageSwitcher());

        return stack;
    }

    /// <summary>The page switcher bar below a divider: a quiet page label, the broadcasting
    /// page's name in bold, and the switch-page dropdown (<c>StreamRowView.buildStep3Pane</c>).</summary>
    private UIElement PageSwitcher()
    {
        var flyout = new MenuFlyout();
        // With no pages loaded, the menu offers a single load item instead of an empty list.
        if (_vm.Pages.Count > 0)
        {
            foreach (var page in _vm.Pages)
            {
                var id = page.Id;
                var item = new MenuFlyoutItem { Text = page.Name };
                // Each item selects its captured page id; the task is discarded.
                item.Click += (_, _) => _ = _vm.SelectPageAsync(id);
                flyout.Items.Add(item);
            }
        }
        else
        {
            var load = new MenuFlyoutItem { Text = _vm.LoadPagesLabel };
            load.Click += (_, _) => _ = _vm.LoadPagesAsync();
            flyout.Items.Add(load);
        }
        var picker = new DropDownButton { Content = Kit.Label(_vm.SwitchPageLabel, 12), Flyout = flyout };
        // The picker is disabled while the view model is busy, covering page loads and selections.
        picker.IsEnabled = !_vm.IsBusy;

        // Three columns: quiet label, bold page name filling the middle, and the picker on the
        // right.
        var bar = new Grid { ColumnSpacing = 8 };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.Children.Add(Kit.Label(_vm.PageLabel, 11, false, 0.8));   // StreamRowView.switchSegmentedLabelText
        var name = Kit.Label(_vm.PageName, 11, bold: true);   // pageNameControl (StreamRowView.buildStep3Pane)
        Grid.SetColumn(name, 1);
        bar.Children.Add(name);
        Grid.SetColumn(picker, 2);
        bar.Children.Add(picker);

        // A divider sets the bar apart from the visibility controls above.
        return Kit.VStack(6, Kit.Divider(), bar);
    }
}
