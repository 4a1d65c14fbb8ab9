/*
 * Builds a two-column sports settings page: a left column of buttons, one for each settings group
 * the view model lists, and a scrolling right column showing the chosen group's sections. Every
 * control reads its current value from one SportsSettingsViewModel and writes changes straight
 * back to it. Select rebuilds the group buttons and then calls Render, which clears the right
 * column and redraws it from scratch through one builder method per group. Any change that alters
 * which rows exist, or what a label says, calls Render again so the page is rebuilt from the view
 * model's new state.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;
using G = PelvaLia.App.Panels.Overlays.Kit;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// Settings for the sporting production modes, one group at a time: the list
/// of groups on the left and the chosen group's settings beside it.
/// </summary>
public sealed class SportsSettingsPane : UserControl
{
    /// <summary>
    /// Kept for opening the separate sports windows, showing transient messages, checking whether a
    /// module is unlocked and reaching the studio's cameras.
    /// </summary>
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Created by this pane from the shell's studio. Every control on the page reads from and
    /// writes to it, and the selected group is stored here rather than in the pane.
    /// </summary>
    private readonly SportsSettingsViewModel _vm;
    /// <summary>
    /// The right-hand column. Render empties it and the group builders refill it, one titled
    /// section per Section call, in the order they are called.
    /// </summary>
    private readonly StackPanel _content = G.VStack(16);
    /// <summary>
    /// The left-hand list of group buttons, emptied and rebuilt on every Select so that the accent
    /// style moves to the new choice.
    /// </summary>
    private readonly StackPanel _groups = G.VStack(2);

    public SportsSettingsPane(ShellViewModel shell)
    {
        _shell = shell;
        // The view model is built before any control, because the constructor's first draw reads
        // every value from it.
        _vm = new SportsSettingsViewModel(shell.Studio);
        // Called once, before the first Render reads the Replay Seconds values for the view
        // model's window sport.
        _vm.SyncWindowSport();

        // Column 0 sizes itself to the group buttons; column 1 takes the rest of the width for the
        // scrolling settings.
        var grid = new Grid { ColumnSpacing = 16, Padding = new Thickness(16) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The group list stays in column 0 by default, so only the scroll viewer needs
        // Grid.SetColumn.
        grid.Children.Add(_groups);
        var scroll = RecordingUi.Scroll(_content);
        Grid.SetColumn(scroll, 1);
        grid.Children.Add(scroll);
        Content = grid;
        // The first draw goes through Select with the view model's current choice, which builds
        // the left list and then renders that group's settings.
        Select(_vm.Selected);
    }

    /// <summary>
    /// Uses this control's own XamlRoot and falls back to the main window content's root when this
    /// control has none.
    /// </summary>
    private XamlRoot? Root => XamlRoot ?? App.Main?.Content?.XamlRoot;

    /// <summary>
    /// Makes a group current: stores it in the view model, rebuilds one button per group and
    /// renders the settings. Clicking any button, including the one already selected, runs the
    /// whole of Select again.
    /// </summary>
    private void Select(SportsSettingsGroup group)
    {
        _vm.Selected = group;
        _groups.Children.Clear();

        foreach (var entry in _vm.Groups)
        {
            var captured = entry;
            var button = new Button
            {
                Content = G.HStack(8,
                    G.Glyph(SportsSettingsViewModel.Glyph(entry), 13),
                    G.Label(SportsSettingsViewModel.Title(entry), 12, entry == group)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10, 6, 10, 6)
            };
            // Only the selected group's button gets the accent style; the label inside it is
            // passed the same comparison, so the two always agree.
            if (entry == group)
            {
                button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            }
            // Each click handler calls Select, which throws away this button along with the rest
            // and builds a fresh list.
            button.Click += (_, _) => Select(captured);
            _groups.Children.Add(button);
        }

        // Rendering after the list is rebuilt keeps the right column matched to the group just
        // stored.
        Render();
    }

    /// <summary>Draw the selected group's settings.</summary>
    private void Render()
    {
        // Everything in the right column is rebuilt, so the controls and handlers from the
        // previous draw are dropped before the new ones are added.
        _content.Children.Clear();

        // Each case calls the builder for that group; a builder only appends sections and never
        // clears them.
        switch (_vm.Selected)
        {
            case SportsSettingsGroup.InstantReplay:
                InstantReplay();
                break;
            case SportsSettingsGroup.ReplayLook:
                ReplayLook();
                break;
            case SportsSettingsGroup.Scoreboard:
                Scoreboard();
                break;
            case SportsSettingsGroup.PlayReview:
                PlayReview();
                break;
            case SportsSettingsGroup.BoardReaders:
                BoardReaders();
                break;
            case SportsSettingsGroup.MultiView:
                MultiView();
                break;
            case SportsSettingsGroup.GameCards:
                GameCards();
                break;
            case SportsSettingsGroup.CameraAutomation:
                CameraAutomation();
                break;
            case SportsSettingsGroup.CrowdAndPads:
                CrowdAndPads();
                break;
            case SportsSettingsGroup.Commentary:
                Commentary();
                break;
            // The default branch draws Clean Feed, so Clean Feed and any group value not named
            // above both end up here.
            default:
                CleanFeed();
                break;
        }
    }

    /// <summary>
    /// Wraps the given rows in one titled group from RecordingUi and appends it to the right
    /// column.
    /// </summary>
    private void Section(string title, params UIElement[] rows)
    {
        _content.Children.Add(RecordingUi.Group(title, rows));
    }

    /// <summary>
    /// Time captions hand the value to a localized pattern with no, one or two decimals. Each row
    /// picks the helper that fits its slider step, so a 0.25 step uses two places.
    /// </summary>
    private static string Sec(double v) => L10n.Get("%.0f sec", v);
    private static string Sec1(double v) => L10n.Get("%.1f sec", v);
    private static string Sec2(double v) => L10n.Get("%.2f sec", v);
    /// <summary>
    /// Fractions are shown as percentages: the value is multiplied by 100 first, so 0.35 becomes
    /// 35, and the localized pattern is then filled with the invariant culture.
    /// </summary>
    private static string Pct(double v) => string.Format(CultureInfo.InvariantCulture, L10n.Get("%.0f%%"), v * 100);

    /// <summary>A labelled slider with its caption underneath — the rows most of this pane is made of.</summary>
    private static UIElement Row(string title, double min, double max, double step, double value,
        Action<double> set, Func<double, string> format, string? caption = null)
    {
        var row = G.SliderRow(title, min, max, step, value, set, format);
        // Without a caption the bare slider row is returned. With one, the row and its caption are
        // stacked two pixels apart.
        if (caption is null)
        {
            return row;
        }
        return G.VStack(2, row, G.Caption(caption));
    }

    private static UIElement Note(string text) => G.Caption(text);

    /// <summary>A clip chosen with the file picker: its name, a Choose button, and a Clear when there is one.</summary>
    private UIElement ClipRow(string title, string? path, string[] types, Action<string?> set)
    {
        // The row shows the file name, or None when the path is null or empty, beside the Choose
        // button.
        var row = G.HStack(8,
            G.Label(title, 11, false, 0.8),
            G.Mono(string.IsNullOrEmpty(path) ? L10n.Get("None") : G.FileName(path), 10, 0.8),
            G.TextButton(L10n.Get("Choose…"), async () =>
            {
                // A cancelled picker gives null, so the stored path is kept and nothing is
                // redrawn.
                if (await G.PickFile(types) is { } chosen)
                {
                    set(chosen);
                    // Redrawing picks up the new file name and adds the Clear button, which only a
                    // set path shows.
                    Render();
                }
            }));
        // Clear is offered only while a path is set. It stores null and redraws, which brings back
        // the None label.
        if (!string.IsNullOrEmpty(path))
        {
            row.Children.Add(G.TextButton(L10n.Get("Clear"), () => { set(null); Render(); }));
        }
        return row;
    }

    /// <summary>
    /// Draws the replay buffer, the per-sport replay window, automatic marking and phone
    /// slow-motion clips as four sections, in that order.
    /// </summary>
    private void InstantReplay()
    {
        // The replays folder row shows a dash when no folder is chosen.
        var folder = G.HStack(8,
            G.Label(L10n.Get("Replays folder"), 11, false, 0.8),
            G.Mono(_vm.ReplaysFolder ?? "—", 10, 0.8),
            G.TextButton(L10n.Get("Choose…"), async () =>
            {
                // Only a picked folder is stored; cancelling the picker leaves the current one in
                // place.
                if (await RecordingUi.PickFolder("Select Location") is { } folderPath)
                {
                    _vm.ChooseReplaysFolder(folderPath);
                    Render();
                }
            }));
        // Clear appears only while a folder is set. Both it and Choose redraw so that the row
        // matches the new state.
        if (_vm.ReplaysFolder is not null)
        {
            folder.Children.Add(G.TextButton(L10n.Get("Clear"), () => { _vm.ClearReplaysFolder(); Render(); }));
        }

        // Most slider bounds come from SportsReplaySettings ranges, but the scrub dial and pane
        // refresh rows use bounds written here. The multi-angle slider stores (int)v, so a value
        // of 3.0 stores 3 and its label shows the same whole number.
        Section(L10n.Get("Instant Replay"),
            G.Toggle(L10n.Get("Keep every camera's recent seconds ready to replay"), _vm.ReplayEnabled,
                on => _vm.ReplayEnabled = on),
            Row(L10n.Get("Buffer length"), SportsReplaySettings.BufferRange.Min, SportsReplaySettings.BufferRange.Max, 5,
                _vm.BufferSeconds, v => _vm.BufferSeconds = v, Sec,
                L10n.Get("How far back every camera is held. Longer costs more memory per camera.")),
            Row(L10n.Get("Slow-motion speed"), SportsReplaySettings.SlowMotionRange.Min, SportsReplaySettings.SlowMotionRange.Max, 0.05,
                _vm.SlowMotionRate, v => _vm.SlowMotionRate = v, Pct,
                L10n.Get("How fast a slow-motion replay plays, as a share of real time.")),
            Row(L10n.Get("Crowd sound"), 0, 1, 0.05, _vm.CrowdVolume, v => _vm.CrowdVolume = v, Pct,
                L10n.Get("How loud the replay's crowd sound plays under live commentary. Mark crowd microphones with the Crowd role in the Audio Mixer.")),
            Row(L10n.Get("Multi-angle cameras"), SportsReplaySettings.AngleRange.Min, SportsReplaySettings.AngleRange.Max, 1,
                _vm.AngleCount, v => _vm.AngleCount = (int)v, v => ((int)v).ToString(),
                L10n.Get("How many cameras a replay plays with the Angles pill on, one after another — the live camera first.")),
            Row(L10n.Get("Keyframe interval"), SportsReplaySettings.KeyframeRange.Min, SportsReplaySettings.KeyframeRange.Max, 0.25,
                _vm.KeyframeSeconds, v => _vm.KeyframeSeconds = v, Sec2,
                L10n.Get("A replay can only begin on a keyframe, so this is how close to the moment it starts. Shorter costs a little more memory. Changing it restarts the buffer.")),
            Row(L10n.Get("Scrub dial"), 0.5, 10, 0.5,
                _vm.ScrubSecondsPerTurn, v => _vm.ScrubSecondsPerTurn = v, Sec1,
                L10n.Get("How far one full turn of the scrub dial moves a replay.")),
            Row(L10n.Get("Pane refresh"), 0.1, 2, 0.05,
                _vm.PaneRefreshSeconds, v => _vm.PaneRefreshSeconds = v, Sec2),
            folder);

        // This picker only chooses which sport's replay window the sliders below edit. Render then
        // reads those sliders and the reset button's title again from the view model.
        var sport = G.Row(L10n.Get("Sport"), G.Combo(_vm.Sports, _vm.WindowSport,
            s => SportKindInfo.DisplayName(s), s => { _vm.WindowSport = s; Render(); }));
        // The three window sliders use fixed bounds: up to 30 seconds before the Start, 300 before
        // the End and 30 after it, all in whole-second steps.
        Section(L10n.Get("Replay Seconds"), sport,
            G.SliderRow(L10n.Get("Before the Start"), 0, 30, 1, _vm.BeforeStart, v => _vm.BeforeStart = v, Sec),
            G.SliderRow(L10n.Get("Before the End"), 0, 300, 1, _vm.BeforeEnd, v => _vm.BeforeEnd = v, Sec),
            G.SliderRow(L10n.Get("After the End"), 0, 30, 1, _vm.AfterEnd, v => _vm.AfterEnd = v, Sec),
            G.TextButton(_vm.ResetWindowTitle, () => { _vm.ResetWindow(); Render(); }));

        // These three toggles only store flags. None of them redraws, because no other row here
        // depends on them.
        Section(L10n.Get("Marking Automatically"),
            G.Toggle(L10n.Get("Mark Start when the scoring machine starts an action or the game clock starts"),
                _vm.MarkStartOnMachineStart, on => _vm.MarkStartOnMachineStart = on),
            G.Toggle(L10n.Get("Mark End when a fencing touch lamp lights"), _vm.MarkEndOnLamp, on => _vm.MarkEndOnLamp = on),
            G.Toggle(L10n.Get("Mark End when the game clock stops"), _vm.MarkEndOnClockStop, on => _vm.MarkEndOnClockStop = on),
            Note(L10n.Get("Whether a machine or clock start also cuts to the start shot is set in Camera Automation.")));

        // Frame rates come from a fixed list on the view model and are labelled as the number
        // followed by fps, so a rate of 120 shows as "120 fps".
        Section(L10n.Get("Slow Motion from Phones"),
            Row(L10n.Get("Clip length"), 1, 10, 1, _vm.PhoneSeconds, v => _vm.PhoneSeconds = v, Sec,
                L10n.Get("How long a phone records when asked for a slow-motion clip (right-click the phone's tile › Sports).")),
            G.Row(L10n.Get("Frame rate"), G.Combo(SportsSettingsViewModel.PhoneFrameRates, _vm.PhoneFrameRate,
                r => $"{r} fps", r => _vm.PhoneFrameRate = r)),
            Row(L10n.Get("Wait for the clip"), 5, 60, 5, _vm.PhoneWaitSeconds, v => _vm.PhoneWaitSeconds = v, Sec,
                L10n.Get("How long after recording ends to wait for the clip before saying it did not come. A slow network needs longer.")));
    }

    /// <summary>
    /// Draws the on-air replay indicator and the intro and outro clips that surround each replay.
    /// </summary>
    private void ReplayLook()
    {
        // Only the row for the current indicator mode is built, and the other two conditionals
        // give null. Changing the mode redraws so that the matching text, image or GIF row
        // appears.
        Section(L10n.Get("Replay Indicator"),
            G.Row(L10n.Get("Show"), G.Combo(_vm.IndicatorModes, _vm.IndicatorMode,
                m => ReplayIndicatorModeInfo.DisplayName(m), m => { _vm.IndicatorMode = m; Render(); })),
            _vm.IndicatorMode == ReplayIndicatorMode.Text
                ? G.Row(L10n.Get("Text"), G.Field("REPLAY", _vm.IndicatorText, t => _vm.IndicatorText = t, 140)) : null,
            _vm.IndicatorMode == ReplayIndicatorMode.Image
                ? ClipRow(L10n.Get("Image"), _vm.IndicatorImage, G.ImageTypes.ToArray(), p => _vm.IndicatorImage = p) : null,
            _vm.IndicatorMode == ReplayIndicatorMode.Animation
                ? ClipRow(L10n.Get("Animated GIF"), _vm.IndicatorAnimation, [".gif"], p => _vm.IndicatorAnimation = p) : null,
            G.ColorField(L10n.Get("Badge color"), _vm.IndicatorColor, c => _vm.IndicatorColor = c),
            G.Row(L10n.Get("Position"), G.Combo(Enum.GetValues(typeof(ScorebugCorner)).Cast<ScorebugCorner>().ToArray(),
                _vm.IndicatorCorner, c => ScorebugCornerInfo.DisplayName(c), c => _vm.IndicatorCorner = c)),
            Row(L10n.Get("Size"), 0.05, 0.5, 0.01, _vm.IndicatorWidth, v => _vm.IndicatorWidth = v, Pct,
                L10n.Get("Width of the indicator as a share of the picture.")),
            Note(L10n.Get("Shown on program for as long as a replay plays, so viewers know it is not live.")));

        // Both clip pickers use the video file types and write their path straight to the view
        // model through ClipRow.
        Section(L10n.Get("Replay Intro and Outro"),
            ClipRow(L10n.Get("Intro clip"), _vm.IntroClip, G.VideoTypes.ToArray(), p => _vm.IntroClip = p),
            ClipRow(L10n.Get("Outro clip"), _vm.OutroClip, G.VideoTypes.ToArray(), p => _vm.OutroClip = p),
            Note(L10n.Get("Played before and after every replay, so viewers always know it is not live.")));
    }

    /// <summary>
    /// Draws the scorebug look, the two teams, and the timing of lamps, scores and player graphics.
    /// </summary>
    private void Scoreboard()
    {
        // Style names are localized from the enum member names. Width shows Math.Round(v * 100),
        // so 0.237 appears as 24%. Picking a sport redraws, because whether the shot clock rows
        // below exist depends on it.
        Section(L10n.Get("Scorebug"),
            G.Row(L10n.Get("Style"), G.Combo(Enum.GetValues(typeof(ScorebugStyle)).Cast<ScorebugStyle>().ToArray(),
                _vm.Style, s => L10n.Get(s.ToString()), s => _vm.Style = s)),
            G.Row(L10n.Get("Corner"), G.Combo(Enum.GetValues(typeof(ScorebugCorner)).Cast<ScorebugCorner>().ToArray(),
                _vm.Corner, c => ScorebugCornerInfo.DisplayName(c), c => _vm.Corner = c)),
            G.SliderRow(L10n.Get("Width"), SportsScoreboardSettings.WidthRange.Min, SportsScoreboardSettings.WidthRange.Max,
                0.01, _vm.Width, v => _vm.Width = v, v => $"{(int)Math.Round(v * 100)}%"),
            G.Row(L10n.Get("Sport"), G.Combo(_vm.Sports, _vm.Sport,
                s => SportKindInfo.DisplayName(s), s => { _vm.Sport = s; Render(); })),
            G.TextButton(L10n.Get("Scorebug Builder…"), () => SportsWindows.ScorebugBuilder(_shell)));

        // The same rows for each side, written as one code path rather than
        // written out twice.
        var rows = new List<UIElement>
        {
            G.TextButton(L10n.Get("Team Library…"), () => SportsWindows.TeamLibrary(_shell))
        };

        // Both sides are built by the same loop body; first decides which side's view model
        // properties each row reads and writes.
        foreach (var side in new[] { ScoreSide.First, ScoreSide.Second })
        {
            // A null entry leads the list and stands for no team, which the picker labels None.
            var entries = new List<Guid?> { null };
            entries.AddRange(_vm.Teams.Select(t => (Guid?)t.Id));
            var first = side == ScoreSide.First;
            // The short name is read once for each draw and is used in both the team picker's
            // label and the short name field.
            var shortName = first ? _vm.FirstShortName : _vm.SecondShortName;

            // A team id with no match in the library shows an empty name. Assigning a team
            // redraws, so every label reads the view model again.
            rows.Add(G.Row(first ? L10n.Get("%@ team (left)", shortName) : L10n.Get("%@ team (right)", shortName),
                G.Combo(entries, first ? _vm.FirstTeam : _vm.SecondTeam,
                    id => id is { } value
                        ? _vm.Teams.FirstOrDefault(t => t.Id == value)?.Name ?? ""
                        : L10n.Get("None"),
                    id => { _vm.AssignTeam(side, id); Render(); })));
            // Editing the short name does not redraw, so the team picker's label above keeps the
            // old name until the next Render.
            rows.Add(G.Row(first ? L10n.Get("Left team") : L10n.Get("Right team"),
                G.Field("", shortName, t =>
                {
                    if (first) _vm.FirstShortName = t;
                    else _vm.SecondShortName = t;
                }, 120)));
            // The colour field has an empty title; it sits directly under its side's short name
            // row.
            rows.Add(G.ColorField("", first ? _vm.FirstColor : _vm.SecondColor,
                c =>
                {
                    if (first) _vm.FirstColor = c;
                    else _vm.SecondColor = c;
                }));
        }
        rows.Add(Note(L10n.Get("The short names appear on the scorebug; every scorebug style recolors itself to these two colors. In fencing the touch lamps stay red on the left and green on the right whatever the colors.")));
        Section(L10n.Get("Teams"), rows.ToArray());

        var setup = new List<UIElement>();
        // The shot clock sliders are added only for sports whose definition has a shot clock. Both
        // use 5 to 60 seconds, and their titles show the value cut to whole seconds.
        if (SportKindInfo.Definition(_vm.Sport).HasShotClock)
        {
            setup.Add(G.SliderRow(L10n.Get("Shot clock: %lld seconds", (int)_vm.ShotClockFull), 5, 60, 1,
                _vm.ShotClockFull, v => _vm.ShotClockFull = v, v => $"{(int)v}"));
            setup.Add(G.SliderRow(L10n.Get("Short reset: %lld seconds", (int)_vm.ShotClockShort), 5, 60, 1,
                _vm.ShotClockShort, v => _vm.ShotClockShort = v, v => $"{(int)v}"));
            setup.Add(Note(L10n.Get("24 and 14 in the NBA and FIBA; 30 and 20 in college.")));
        }
        // Lamp hold and replay after the lamp share HoldRange and a half-second step.
        setup.Add(Row(L10n.Get("Lamp hold"), SportsScoreboardSettings.HoldRange.Min, SportsScoreboardSettings.HoldRange.Max, 0.5,
            _vm.LampHoldSeconds, v => _vm.LampHoldSeconds = v, Sec1,
            L10n.Get("How long a fencing lamp stays lit on screen after the machine's goes out.")));
        setup.Add(Row(L10n.Get("Replay after the lamp"), SportsScoreboardSettings.HoldRange.Min, SportsScoreboardSettings.HoldRange.Max, 0.5,
            _vm.ReplayAfterLampSeconds, v => _vm.ReplayAfterLampSeconds = v, Sec1,
            L10n.Get("How long the queued replay of a touch keeps running after the lamp goes out.")));
        setup.Add(Row(L10n.Get("Score flash"), SportsScoreboardSettings.FlashRange.Min, SportsScoreboardSettings.FlashRange.Max, 0.25,
            _vm.ScoreFlashSeconds, v => _vm.ScoreFlashSeconds = v, Sec2,
            L10n.Get("How long a score flashes on the scorebug after it changes. 0 turns the flash off.")));
        // The player graphic duration and its fade each have their own range type on
        // SportsScoreboardSettings.
        setup.Add(Row(L10n.Get("Player graphic"), SportsScoreboardSettings.GraphicRange.Min, SportsScoreboardSettings.GraphicRange.Max, 0.5,
            _vm.PlayerGraphicSeconds, v => _vm.PlayerGraphicSeconds = v, Sec1,
            L10n.Get("How long a player graphic stays on program. 0 keeps it up until you hide it.")));
        setup.Add(Row(L10n.Get("Player graphic fade"), SportsScoreboardSettings.FadeRange.Min, SportsScoreboardSettings.FadeRange.Max, 0.1,
            _vm.PlayerGraphicFade, v => _vm.PlayerGraphicFade = v, Sec1,
            L10n.Get("How long a player graphic takes to fade in and out.")));
        Section(L10n.Get("Lamps and Scores"), setup.ToArray());
    }

    private static string Mb(double v) => string.Format(CultureInfo.InvariantCulture, L10n.Get("%.0f MB"), v);
    /// <summary>
    /// Piece sizes are stored in kilobytes and shown in megabytes with one decimal: 1536 divided by
    /// 1024 gives 1.5.
    /// </summary>
    private static string Mb1(double v) => string.Format(CultureInfo.InvariantCulture, L10n.Get("%.1f MB"), v / 1024);

    /// <summary>
    /// Draws the challenge rules, the review clock and ruling on program, the clip window and the
    /// Review Station transfer settings.
    /// </summary>
    private void PlayReview()
    {
        // Each rule set is labelled through the view model's RuleSetName. Choosing one redraws,
        // because the summary note and the custom rows depend on which set is chosen.
        var rules = new List<UIElement>
        {
            G.Row(L10n.Get("Rules"), G.Combo(_vm.RuleSets, _vm.ReviewRuleSet, _vm.RuleSetName,
                r =>
                {
                    _vm.ReviewRuleSet = r;
                    Render();
                })),
            Note(_vm.RulesSummary)
        };

        // The editable challenge count, keep flag and rulings exist only for the custom rule set.
        if (_vm.IsCustomRules)
        {
            // The count label is built with the current value, so each minus or plus redraws to
            // show the new count.
            rules.Add(G.HStack(8,
                G.Label(L10n.Get("Challenges per team: %lld", _vm.ChallengesPerTeam), 12),
                G.IconButton("\uE738", "−", () => { _vm.ChallengesPerTeam--; Render(); }, 12),
                G.IconButton("\uE710", "+", () => { _vm.ChallengesPerTeam++; Render(); }, 12)));
            rules.Add(G.Toggle(L10n.Get("A won challenge is kept"), _vm.KeepChallengeWhenWon,
                on => _vm.KeepChallengeWhenWon = on));

            // The rulings list is read once and indexed for the whole loop.
            var rulings = _vm.CustomRulings;
            for (var index = 0; index < rulings.Count; index++)
            {
                // The index is copied because a for loop's variable is shared by every closure.
                // Without the copy, each rename, outcome and remove handler would see the loop's
                // final value, rulings.Count.
                var entry = index;
                var row = G.HStack(6,
                    G.Field(L10n.Get("Ruling"), rulings[index].Title, t => _vm.RenameRuling(entry, t), 160),
                    G.Combo(new[] { PlayReviewOutcome.Upheld, PlayReviewOutcome.Overturned },
                        rulings[index].Outcome,
                        o => o == PlayReviewOutcome.Upheld
                            ? L10n.Get("Call holds") : L10n.Get("Call changed"),
                        o => _vm.SetRulingOutcome(entry, o)));
                // Remove is shown on every ruling row or on none, as CanRemoveRuling decides for
                // the whole list.
                if (_vm.CanRemoveRuling)
                {
                    row.Children.Add(G.IconButton("\uE74D", L10n.Get("Remove this ruling"),
                        () => { _vm.RemoveRuling(entry); Render(); }, 12));
                }
                rules.Add(row);
            }
            // Add Ruling redraws so that the new ruling gets its own row at the end.
            rules.Add(G.TextButton(L10n.Get("Add Ruling"), () => { _vm.AddRuling(); Render(); }));
        }
        Section(L10n.Get("Challenge Rules"), rules.ToArray());

        // The review clock slider moves in 15-second steps and is captioned by the view model's
        // ClockText rather than a seconds helper.
        Section(L10n.Get("On Program"),
            G.Toggle(L10n.Get("Show the review clock on program"), _vm.ReviewClockOnAir,
                on => _vm.ReviewClockOnAir = on),
            G.Row(L10n.Get("Bug text"), G.Field(L10n.Get("Bug text"), _vm.ReviewBugText, t => _vm.ReviewBugText = t, 200)),
            Row(L10n.Get("Review clock"), PlayReviewSettings.ClockRange.Min, PlayReviewSettings.ClockRange.Max, 15,
                _vm.ReviewClockSeconds, v => _vm.ReviewClockSeconds = v, SportsSettingsViewModel.ClockText,
                L10n.Get("How long the officials have. The clock runs on the Mac and the Review Stations, and on program when shown.")),
            Row(L10n.Get("Ruling on program"), PlayReviewSettings.RulingRange.Min, PlayReviewSettings.RulingRange.Max, 1,
                _vm.RulingOnAirSeconds, v => _vm.RulingOnAirSeconds = v, Sec,
                L10n.Get("How long the ruling — CALL STANDS, CALL OVERTURNED — replaces the bug.")));

        Section(L10n.Get("The Play"),
            Row(L10n.Get("Before the play"), PlayReviewSettings.PreRollRange.Min, PlayReviewSettings.PreRollRange.Max, 0.5,
                _vm.ReviewPreRollSeconds, v => _vm.ReviewPreRollSeconds = v, Sec1,
                L10n.Get("How far before Mark Action Start the review clips begin.")),
            Row(L10n.Get("Without a mark"), PlayReviewSettings.LookbackRange.Min, PlayReviewSettings.LookbackRange.Max, 1,
                _vm.ReviewLookbackSeconds, v => _vm.ReviewLookbackSeconds = v, Sec,
                L10n.Get("How far back the clips reach when the play was not marked.")),
            Row(L10n.Get("Angles"), PlayReviewSettings.AnglesRange.Min, PlayReviewSettings.AnglesRange.Max, 1,
                _vm.ReviewAngles, v => _vm.ReviewAngles = (int)v, v => ((int)v).ToString(),
                L10n.Get("The most cameras sent for review — the live camera first.")));

        // Picture sizes come from a fixed list and are named by PictureSizeName. The piece size
        // slider steps by 256 KB, which is a quarter megabyte on its caption.
        Section(L10n.Get("Review Stations"),
            G.Row(L10n.Get("Picture size"), G.Combo(SportsSettingsViewModel.PictureSizes, _vm.ProxyLongSide,
                SportsSettingsViewModel.PictureSizeName, v => _vm.ProxyLongSide = v)),
            Row(L10n.Get("Largest angle"), PlayReviewSettings.BudgetRange.Min, PlayReviewSettings.BudgetRange.Max, 1,
                _vm.ProxyBudgetMB, v => _vm.ProxyBudgetMB = v, Mb,
                L10n.Get("The most one angle may weigh. A long play gets a lower bit rate, then a smaller picture, to stay inside it.")),
            Row(L10n.Get("Keyframe interval"), PlayReviewSettings.KeyframeRange.Min, PlayReviewSettings.KeyframeRange.Max, 0.05,
                _vm.ProxyKeyframeSeconds, v => _vm.ProxyKeyframeSeconds = v, Sec2,
                L10n.Get("Shorter lets the tablet land on any frame faster while scrubbing, and costs more bytes.")),
            Row(L10n.Get("Piece size"), PlayReviewSettings.ChunkRange.Min, PlayReviewSettings.ChunkRange.Max, 256,
                _vm.ChunkKB, v => _vm.ChunkKB = v, Mb1,
                L10n.Get("Clips travel in pieces of this size. Smaller keeps the link quicker to answer on a weak network.")),
            Row(L10n.Get("View reports"), PlayReviewSettings.ReportRange.Min, PlayReviewSettings.ReportRange.Max, 0.01,
                _vm.StateReportSeconds, v => _vm.StateReportSeconds = v, Sec2,
                L10n.Get("How often a Review Station reports what it shows, and a Replay station sends its drawing while it is on air. Shorter follows more closely.")),
            Row(L10n.Get("Not responding after"), PlayReviewSettings.QuietRange.Min, PlayReviewSettings.QuietRange.Max, 1,
                _vm.QuietSeconds, v => _vm.QuietSeconds = v, Sec,
                L10n.Get("A Review Station silent this long is marked as not responding in the Sports pane.")));
    }

    /// <summary>
    /// Draws three ways of reading the score: a networked fencing machine, a machine's repeater
    /// port over serial, and a camera pointed at the venue's scoreboard.
    /// </summary>
    private void BoardReaders()
    {
        // Network fencing machine, speaking the FIE's Cyrano protocol; the
        // machine must be set to send to this Mac, on the port set here.
        var port = G.Field("50100", _vm.MachinePort.ToString(CultureInfo.InvariantCulture),
            t => { if (int.TryParse(t, out var v)) _vm.MachinePort = v; }, 90);
        // Port text that does not parse as a whole number is ignored, so typing "50a" leaves the
        // stored port as it was. The enable toggle redraws; the status and last-heard notes are
        // null, and so are left out, while the view model has no text for them.
        Section(L10n.Get("Fencing Scoring Machine (Network)"),
            G.Toggle(L10n.Get("Read the scoring machine over the network"), _vm.MachineEnabled,
                on => { _vm.MachineEnabled = on; Render(); }),
            G.Row(L10n.Get("Machine address"),
                G.Field(L10n.Get("Machine IP address"), _vm.MachineHost, t => _vm.MachineHost = t, 160)),
            G.Row(L10n.Get("Piste"), G.Field("1", _vm.MachinePiste, t => _vm.MachinePiste = t, 80)),
            G.Row(L10n.Get("Port"), port),
            Row(L10n.Get("Greeting interval"), SportsSettingsViewModel.HelloRange.Min, SportsSettingsViewModel.HelloRange.Max, 1,
                _vm.HelloSeconds, v => _vm.HelloSeconds = v, Sec,
                L10n.Get("How often PelvaLia greets the machine. The machine answers each greeting with its full state.")),
            Note(L10n.Get("Machines with a network port — Favero FA-07, Allstar FMA21, St. George WSG-31, the Absolute World Series machine — send their lamps, scores, cards and clock using the FIE's Cyrano protocol. Set the machine to send to this Mac's address.")),
            _vm.MachineStatus is { } mstatus ? Note(mstatus) : null,
            _vm.LastHeardLine is { } heard ? Note(heard) : null);

        // Repeater-port machines, over a USB to RS-422 adapter. The format differs
        // by maker; each must be captured once so it can be decoded.
        var ports = new List<string> { "" };
        // The list starts with an empty name, which the picker labels None.
        ports.AddRange(_vm.AvailableSerialPorts());
        // A saved port that is not currently present is appended so that the picker can still show
        // it. For example, a saved COM5 with only COM3 present gives None, COM3, COM5.
        if (_vm.SerialPort.Length > 0 && !ports.Contains(_vm.SerialPort)) ports.Add(_vm.SerialPort);
        // Baud text that does not parse is ignored, like the network port. Start Capture is
        // disabled until a serial port is chosen, and both capture pills redraw to refresh the
        // status note.
        Section(L10n.Get("Fencing Scoring Machine (Repeater Port)"),
            G.Row(L10n.Get("Serial port"), G.Combo(ports, _vm.SerialPort,
                p => p.Length == 0 ? L10n.Get("None") : p, p => { _vm.SerialPort = p; Render(); })),
            G.Row(L10n.Get("Speed"), G.Field("38400", _vm.SerialBaud.ToString(CultureInfo.InvariantCulture),
                t => { if (int.TryParse(t, out var v)) _vm.SerialBaud = v; }, 90)),
            G.HStack(8,
                SportsUi.Pill(L10n.Get("Start Capture"), () => { _vm.StartCapture(); Render(); }, enabled: _vm.SerialPort.Length > 0),
                SportsUi.Pill(L10n.Get("Stop Capture"), () => { _vm.StopCapture(); Render(); })),
            Note(L10n.Get("Every machine sends its state out of its repeater port, through a USB to RS-422 adapter. The format differs by maker, so this records what your machine sends to a file in the replays folder; that recording is what lets its format be decoded.")),
            _vm.SerialStatus is { } status ? Note(status) : null);

        // Typed as UIElement? because some later rows are null when they don't apply. The enable
        // toggle redraws.
        var readerRows = new List<UIElement?>
        {
            G.Toggle(L10n.Get("Read the venue's scoreboard from a camera"), _vm.ReaderEnabled, on => { _vm.ReaderEnabled = on; Render(); })
        };

        // The venue picker is shown only when at least one venue exists, and it shows the first
        // venue while none is active.
        var choices = _vm.Venues.ToList();
        if (choices.Count > 0)
        {
            readerRows.Add(G.Row(L10n.Get("Venue"), G.Combo(choices, _vm.ActiveVenue ?? choices[0],
                v => v.Name, v => { _vm.SelectVenue(v.Id); Render(); })));
        }

        // Add Venue is always offered. Edit, calibrate and remove appear only while a venue is
        // active.
        var venueButtons = SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Add Venue"), () => { _vm.AddVenue(); Render(); }));
        if (_vm.ActiveVenue is not null)
        {
            // The box editor is passed Render as a callback, so this page can be redrawn from that
            // window.
            venueButtons.Children.Add(
                SportsUi.Pill(L10n.Get("Edit Boxes…"), () => SportsWindows.EditBoxes(_shell, Render)));
            // Calibration shows its result as a transient message through the shell and does not
            // redraw.
            venueButtons.Children.Add(
                SportsUi.Pill(L10n.Get("Calibrate Lamps Off"), () => _shell.ShowTransient(_vm.CalibrateLampsOff()), false,
                    L10n.Get("With both lamps off on the board, records how dark each lamp box is")));
            venueButtons.Children.Add(
                SportsUi.Pill(L10n.Get("Remove"), () => { _vm.RemoveVenue(); Render(); }));
        }
        readerRows.Add(venueButtons);

        // The name, camera, box count and any drift warning belong to the active venue and appear
        // only when one is active.
        if (_vm.ActiveVenue is { } venue)
        {
            readerRows.Add(G.Row(L10n.Get("Name"), G.Field(L10n.Get("Venue"), venue.Name, t => _vm.RenameVenue(t), 200)));
            // A null camera entry leads the list, which the picker labels None.
            var cameras = new List<Guid?> { null };
            cameras.AddRange(_vm.CameraChoices.Select(c => (Guid?)c.Id));
            readerRows.Add(G.Row(L10n.Get("Camera"), G.Combo(cameras, venue.CameraID,
                id => id is { } value ? _vm.CameraChoices.FirstOrDefault(x => x.Id == value).Name ?? "" : L10n.Get("None"),
                c => _vm.SetVenueCamera(c), 200)));
            readerRows.Add(Note(_vm.BoxesDrawn));

            // A drift notice adds a warning block. Realign Boxes is offered only when CanRealign
            // is true, while Edit Boxes is always offered.
            if (_vm.DriftNotice is { } notice)
            {
                var warning = G.VStack(6,
                    RecordingUi.Notice("\uE7BA", notice, brushKey: "WarningBrush"));
                var choose = SportsUi.Flow();
                if (_vm.CanRealign)
                {
                    choose.Children.Add(
                        SportsUi.Pill(L10n.Get("Realign Boxes"), () => { _vm.RealignBoxes(); Render(); }));
                }
                choose.Children.Add(
                    SportsUi.Pill(L10n.Get("Edit Boxes…"), () => SportsWindows.EditBoxes(_shell, Render)));
                warning.Children.Add(choose);
                readerRows.Add(warning);
            }
        }

        // The read interval moves in tenth-of-a-second steps within ReadRange.
        readerRows.Add(Row(L10n.Get("Read every"), SportsBoardReaderSettings.ReadRange.Min, SportsBoardReaderSettings.ReadRange.Max, 0.1,
            _vm.ReadSeconds, v => _vm.ReadSeconds = v, Sec1));
        // The stepper labels come from the view model's text properties, so each press redraws to
        // show the new count.
        readerRows.Add(StepperRow(_vm.StableReadsText, () => { _vm.StableReads--; Render(); }, () => { _vm.StableReads++; Render(); }));
        readerRows.Add(StepperRow(_vm.MaxScoreText,
            () => { _vm.MaxScore--; Render(); }, () => { _vm.MaxScore++; Render(); },
            tip: L10n.Get("A score read higher than this is a misread and is ignored. Fencing: 15 for an individual bout, 45 for a team match. 0 is no limit.")));

        // Keeping the boxes on the board.
        readerRows.Add(Row(L10n.Get("Check the board's position every"),
            SportsBoardReaderSettings.DriftCheckRange.Min, SportsBoardReaderSettings.DriftCheckRange.Max, 0.5,
            _vm.DriftCheckSeconds, v => _vm.DriftCheckSeconds = v, Sec1));
        readerRows.Add(StepperRow(_vm.DriftChecksText, () => { _vm.DriftChecks--; Render(); }, () => { _vm.DriftChecks++; Render(); }));
        // The tolerance is a share of the frame, shown as a percentage with one decimal, so 0.012
        // shows as 1.2%.
        readerRows.Add(Row(L10n.Get("Moved more than"), SportsBoardReaderSettings.DriftToleranceRange.Min, SportsBoardReaderSettings.DriftToleranceRange.Max, 0.001,
            _vm.DriftTolerance, v => _vm.DriftTolerance = v, v => string.Format(CultureInfo.InvariantCulture, "{0:0.0}%", v * 100),
            L10n.Get("How far the board may slide in the picture, as a share of the frame, before the boxes count as off it")));

        readerRows.Add(Note(L10n.Get("Point a camera at the venue's scoreboard, draw a box round each field once, and PelvaLia keeps the scorebug in step. A scoring machine, the scorekeeper and your own scoring always outrank the reader; a reading it is unsure of shows in amber in the Sports pane.")));

        // A readout for setting a camera up: the last reading of every box,
        // an unsure one in the warning colour.
        foreach (var (name, value, unsure) in _vm.LatestReadings)
        {
            // Each reading is a name above its value; an unsure value uses the warning brush, a
            // sure one the dimmed monospace text.
            readerRows.Add(G.VStack(0,
                G.Label(name, 12),
                unsure ? RecordingUi.Colored(value, "WarningBrush", 10) : G.Mono(value, 10, 0.8)));
        }

        Section(L10n.Get("Scoreboard Camera Reader"), readerRows.ToArray());
    }

    /// <summary>A label with a minus and a plus.</summary>
    private static UIElement StepperRow(string text, Action less, Action more, string? tip = null)
    {
        // The minus and plus buttons only run the given actions. Every caller redraws inside them
        // so the label's text is refreshed.
        var row = G.HStack(8,
            G.Label(text, 12),
            G.IconButton("\uE738", "−", less, 12),
            G.IconButton("\uE710", "+", more, 12));
        // When given, the tooltip is set on the whole row rather than on one button.
        if (tip is not null)
        {
            ToolTipService.SetToolTip(row, tip);
        }
        return row;
    }

    /// <summary>A row of tickable group letters.</summary>
    private UIElement GroupRow(string title, Func<string, bool> on, Action<string, bool> set)
    {
        // One checkbox per letter in GroupLetters, in that order. Each one reports its own letter
        // and its new state to set.
        var row = G.HStack(10, G.Label(title, 12));
        foreach (var letter in SportsSettingsViewModel.GroupLetters)
        {
            var captured = letter;
            row.Children.Add(G.Check(letter, on(letter), v => set(captured, v)));
        }
        return row;
    }

    /// <summary>
    /// Draws camera group choices for play and stoppages, fencing holds, the moving crop for each
    /// camera, and the ordered start shot list.
    /// </summary>
    private void CameraAutomation()
    {
        // Typed as UIElement? to match the list the optional rows are added to.
        var rows = new List<UIElement?>
        {
            G.Toggle(L10n.Get("Follow the game when choosing cameras"), _vm.FollowTheGame, on => _vm.FollowTheGame = on),
            GroupRow(L10n.Get("In play"), _vm.InPlayGroup, _vm.SetInPlayGroup),
            GroupRow(L10n.Get("Stoppages"), _vm.StoppageGroup, _vm.SetStoppageGroup),
            Note(L10n.Get("The AutoSwitcher cuts only between these groups while the clock runs, and between the stoppage groups during dead balls, timeouts and breaks. A group with no cameras is ignored."))
        };

        // The longest hold slider appears only while holding is on, and the toggle redraws to add
        // or remove it.
        rows.Add(G.Toggle(L10n.Get("Fencing: hold the shot through each action"), _vm.HoldFencing,
            on => { _vm.HoldFencing = on; Render(); }));
        if (_vm.HoldFencing)
        {
            rows.Add(Row(L10n.Get("Longest hold"), SportsSettingsViewModel.HoldRange.Min, SportsSettingsViewModel.HoldRange.Max, 1,
                _vm.FencingHoldMax, v => _vm.FencingHoldMax = v, Sec,
                L10n.Get("From Fence! no cut is made until a lamp lights or the clock stops — or this long has passed.")));
        }
        rows.Add(G.Toggle(L10n.Get("OBSBOT cameras track only while play is live"), _vm.ObsbotTracks, on => _vm.ObsbotTracks = on));

        // Which cameras frame the players with a moving crop while play is live.
        var automation = G.VStack(4,
            G.Label(L10n.Get("Follow the action with a moving crop"), 12));
        // One crop checkbox per camera choice; ticking writes through without redrawing.
        foreach (var (cid, capturedName) in _vm.CameraChoices)
        {
            automation.Children.Add(G.Check(capturedName, _vm.FollowsCrop(cid), on => _vm.SetFollowCrop(cid, on)));
        }
        automation.Children.Add(Note(L10n.Get("Ticked cameras frame the players automatically while play is live and return to their full picture at stoppages.")));
        rows.Add(automation);
        Section(L10n.Get("Camera Automation"), rows.ToArray());

        // The start shot: the AutoSwitcher cuts to this list's first camera or
        // group that is ready for program when a play begins, and when the
        // Start is marked by hand.
        var shots = new List<UIElement>();
        // The start shots are read once; each row is numbered from 1, so the third entry shows
        // "3.".
        var entries = _vm.StartShots;
        for (var index = 0; index < entries.Count; index++)
        {
            // Copied for the same reason as in the rulings loop: the handlers must keep this row's
            // index, not the loop's final one.
            var slot = index;
            // Earlier and later pass the neighbouring index to MoveStartShot, slot - 1 or slot +
            // 1, so on the first row Earlier passes -1 and on the last row Later passes the list's
            // count.
            shots.Add(G.HStack(8,
                G.Mono($"{index + 1}.", 11, 0.8),
                G.Label(_vm.StartShotLabel(entries[index]), 12),
                G.IconButton("\uE70E", L10n.Get("Try this one earlier"), () => { _vm.MoveStartShot(slot, slot - 1); Render(); }, 12),
                G.IconButton("\uE70D", L10n.Get("Try this one later"), () => { _vm.MoveStartShot(slot, slot + 1); Render(); }, 12),
                G.IconButton("\uE74D", L10n.Get("Remove"), () => { _vm.RemoveStartShot(slot); Render(); }, 12)));
        }

        // One menu to add with rather than a row of controls per add: the camera
        // names and the group letters would not fit a narrow column.
        var menu = new MenuFlyout();
        // Each camera item is disabled while its entry is already in the list. Adding redraws, so
        // the next menu is built with that item disabled.
        var cameras = new MenuFlyoutSubItem { Text = L10n.Get("Cameras") };
        foreach (var (cid, capturedName) in _vm.CameraChoices)
        {
            var entry = StartShotEntry.Camera(cid);
            var item = new MenuFlyoutItem { Text = capturedName, IsEnabled = !_vm.StartShotContains(entry) };
            item.Click += (_, _) => { _vm.AddStartShot(entry); Render(); };
            cameras.Items.Add(item);
        }
        menu.Items.Add(cameras);
        var groups = new MenuFlyoutSubItem { Text = L10n.Get("Groups") };
        // Group items follow the same rule as cameras, labelled by StartShotLabel so that they
        // read the same as rows in the list.
        foreach (var captured in SportsSettingsViewModel.GroupLetters)
        {
            var entry = StartShotEntry.Group(captured);
            var item = new MenuFlyoutItem { Text = _vm.StartShotLabel(entry), IsEnabled = !_vm.StartShotContains(entry) };
            item.Click += (_, _) => { _vm.AddStartShot(entry); Render(); };
            groups.Items.Add(item);
        }
        menu.Items.Add(groups);
        // The any-ready entry is a single item with the same already-added check.
        var whatever = new MenuFlyoutItem { Text = _vm.StartShotLabel(StartShotEntry.AnyReady), IsEnabled = !_vm.StartShotContains(StartShotEntry.AnyReady) };
        whatever.Click += (_, _) => { _vm.AddStartShot(StartShotEntry.AnyReady); Render(); };
        menu.Items.Add(whatever);
        // The button opens the menu as its flyout; it has no click handler of its own.
        shots.Add(new Button { Content = G.Label(_vm.StartShotMenuTitle, 12), Flyout = menu });

        shots.Add(G.Toggle(L10n.Get("Also cut to it when the scoring machine starts an action or the game clock starts"),
            _vm.StartShotOnMachineStart, on => _vm.StartShotOnMachineStart = on));
        shots.Add(Note(L10n.Get("The start shot is the first entry that is ready for program — connected, with a moving picture, not black or frozen. Mark Start cuts to it (Option-click Mark Start to mark without cutting); Cut to Start Shot in the Sports pane cuts without marking; the switch above cuts when the action starts. Mark End never changes program. If none is ready, program stays where it is.")));
        Section(_vm.StartShotTitle, shots.ToArray());
    }

    /// <summary>
    /// Both decibel helpers fill a localized whole-number pattern with the invariant culture.
    /// </summary>
    private static string Db(double v) => string.Format(CultureInfo.InvariantCulture, L10n.Get("%.0f dB"), v);
    private static string Dbfs(double v) => string.Format(CultureInfo.InvariantCulture, L10n.Get("%.0f dBFS"), v);

    /// <summary>
    /// Draws crowd ducking and the sound pads, with their order, visibility, volume and loop
    /// settings.
    /// </summary>
    private void CrowdAndPads()
    {
        // How the crowd duck is read: announcer microphones against crowd
        // microphones.
        Section(L10n.Get("Crowd Ducking"),
            G.Toggle(L10n.Get("Lower the crowd while an announcer talks"), _vm.DuckingEnabled,
                on => _vm.DuckingEnabled = on),
            Note(L10n.Get("Mark microphones as Crowd and Announcer with the Role picker in the Audio Mixer.")),
            Row(L10n.Get("Duck depth"), -30, 0, 1, _vm.DuckDepthDB, v => _vm.DuckDepthDB = v, Db,
                L10n.Get("How far the crowd drops while an announcer talks.")),
            Row(L10n.Get("Talking above"), -70, -10, 1, _vm.DuckThresholdDB, v => _vm.DuckThresholdDB = v, Dbfs,
                L10n.Get("An announcer microphone louder than this counts as talking.")),
            Row(L10n.Get("Down in"), 0.01, 2, 0.01, _vm.DuckAttackSeconds, v => _vm.DuckAttackSeconds = v, Sec2,
                L10n.Get("How fast the crowd goes down when an announcer starts.")),
            Row(L10n.Get("Hold"), 0, 5, 0.1, _vm.DuckHoldSeconds, v => _vm.DuckHoldSeconds = v, Sec1,
                L10n.Get("How long the crowd stays down after the announcer stops.")),
            Row(L10n.Get("Back up in"), 0.05, 6, 0.1, _vm.DuckReleaseSeconds, v => _vm.DuckReleaseSeconds = v, Sec1,
                L10n.Get("How fast the crowd comes back up after the hold.")));

        // The pads themselves, in the order the Sports pane shows them; the
        // built-in pads are kept, their names and order are not.
        var rows = new List<UIElement>();
        // Pads are paired with their positions so the move buttons can pass a neighbour's index;
        // every other action uses the pad's id.
        foreach (var (pad, index) in _vm.Pads.Select((p, i) => (p, i)))
        {
            var captured = index;
            var id = pad.Id;

            var header = G.HStack(8);
            // Built-in pads get a visibility checkbox that works in reverse: ticked means not
            // hidden, so unticking calls SetPadHidden with true.
            if (pad.IsBuiltIn)
            {
                header.Children.Add(G.Check("", !pad.IsHidden, on => _vm.SetPadHidden(id, !on)));
            }
            header.Children.Add(G.Field(L10n.Get("Title"), pad.Name, t => _vm.RenamePad(id, t), 180));
            header.Children.Add(G.IconButton("\uE70E", L10n.Get("Move up"), () => { _vm.MovePad(captured, captured - 1); Render(); }, 12));
            header.Children.Add(G.IconButton("\uE70D", L10n.Get("Move down"), () => { _vm.MovePad(captured, captured + 1); Render(); }, 12));
            // Built-in pads can only be reset, and only when CanResetPad allows it. Pads that are
            // not built in get Remove instead.
            if (pad.IsBuiltIn)
            {
                if (_vm.CanResetPad(pad))
                {
                    header.Children.Add(G.IconButton("\uE7A7", L10n.Get("Reset to Built-in"), () => { _vm.ResetPad(id); Render(); }, 12));
                }
            }
            else
            {
                header.Children.Add(G.IconButton("\uE74D", L10n.Get("Remove"), () => { _vm.RemovePad(id); Render(); }, 12));
            }

            // Volume is a plain 0 to 1 slider kept between 70 and 120 pixels wide, so it fits
            // beside the source caption and loop checkbox.
            var volume = new Slider
            {
                Minimum = 0,
                Maximum = 1,
                StepFrequency = 0.01,
                Value = pad.Volume,
                MinWidth = 70,
                MaxWidth = 120
            };
            ToolTipService.SetToolTip(volume, L10n.Get("Volume"));
            // Volume writes straight through on every change and does not redraw, so the slider
            // stays in place while it is dragged.
            volume.ValueChanged += (_, e) => _vm.SetPadVolume(id, e.NewValue);

            var loops = G.Check(L10n.Get("Loop until tapped again"), pad.Loops, on => _vm.SetPadLoops(id, on));

            rows.Add(G.VStack(4,
                header,
                G.HStack(8, G.Caption(_vm.PadSource(pad), 11, 0.7), loops, volume)));
        }

        // The picker gives one file, passed as a one-element array; cancelling leaves the pads
        // unchanged.
        rows.Add(G.TextButton(L10n.Get("Add Sound…"), async () =>
        {
            if (await G.PickFile(G.AudioTypes.ToArray()) is { } chosen)
            {
                _vm.AddPadSounds([chosen]);
                Render();
            }
        }));
        // The response window runs from 0.08 to 1 second.
        rows.Add(Row(L10n.Get("Pads respond within"), 0.08, 1, 0.01, _vm.PadResponseSeconds, v => _vm.PadResponseSeconds = v, Sec2,
            L10n.Get("How soon a pad stops on a second tap, and joins one already playing. Longer rides out a busy Mac without gaps.")));
        rows.Add(G.Toggle(L10n.Get("Hear pads on this Mac when its speakers are muted"), _vm.HearPads,
            on => _vm.HearPads = on,
            L10n.Get("With the built-in microphone, PelvaLia mutes this Mac's speakers at launch. Pads still play out loud here so you hear what you fired; the program gets them either way.")));
        rows.Add(Note(L10n.Get("Each pad appears in the Sports pane and plays into the program, so the stream and the recording hear it. Pads are saved with your settings and in profiles.")));
        Section(L10n.Get("Sound Pads"), rows.ToArray());
    }

    /// <summary>
    /// Draws one tile per multi-view entry and then the grid's timing, audio and frame budget
    /// settings.
    /// </summary>
    private void MultiView()
    {
        var rows = new List<UIElement>();
        // The views are copied with ToList, so the loop walks a fixed list however the view
        // model's collection changes.
        foreach (var view in _vm.Views.ToList())
        {
            var id = view.Id;
            var capturedName = view.Name;
            var options = new List<Guid?> { null };
            // The camera options leave out graphic content sources; a null entry leads the list
            // and is labelled Choose a camera….
            options.AddRange(_shell.Studio.Cameras.Where(c => !c.IsGraphicContent).Select(c => (Guid?)c.Id));

            var pisteBox = G.Field(L10n.Get("Piste"), view.Piste,
                t => _vm.SetViewPiste(id, t), 70);
            ToolTipService.SetToolTip(pisteBox, L10n.Get("The piste number its scoring machine reports"));

            // A view whose camera id matches no studio camera shows an empty name.
            var camera = G.Combo(options, view.CameraID,
                entryId => entryId is { } value
                    ? _shell.Studio.Cameras.FirstOrDefault(c => c.Id == value)?.DisplayName ?? ""
                    : L10n.Get("Choose a camera…"),
                captured => _vm.SetViewCamera(id, captured), 200);
            ToolTipService.SetToolTip(camera, L10n.Get("The camera that shows this view on the grid"));

            rows.Add(SportsUi.Tile(G.VStack(6,
                G.HStack(6,
                    G.Field(L10n.Get("Name"), capturedName, name => _vm.RenameView(id, name), 140),
                    G.Label(L10n.Get("Piste"), 11, false, 0.8),
                    pisteBox,
                    G.IconButton("\uE74D", L10n.Get("Remove"), () => { _vm.RemoveView(id); Render(); }, 12)),
                G.HStack(6,
                    G.Label(L10n.Get("Camera"), 11, false, 0.8),
                    camera))));
        }

        // Adding and removing views redraw; renaming and changing the piste or camera write
        // through without redrawing.
        rows.Add(G.TextButton(L10n.Get("Add View"), () => { _vm.AddView(); Render(); }));
        rows.Add(Note(L10n.Get("Each view's camera becomes a tile on program. A view with a piste gets a small scorebug fed by the fencing scoring machine that reports it; machines all send to the port set under Board Readers.")));
        Section(L10n.Get("Views"), rows.ToArray());

        // The measured line at the end is read once for each draw, so it shows the value as of the
        // last Render.
        Section(L10n.Get("The Grid"),
            Row(L10n.Get("Zoom to a tile"), SportsMultiStripSettings.ZoomRange.Min, SportsMultiStripSettings.ZoomRange.Max, 0.1,
                _vm.ZoomSeconds, v => _vm.ZoomSeconds = v, Sec1,
                L10n.Get("How long program takes to zoom in to a view, and back out to all of them.")),
            Row(L10n.Get("Wait for every camera"), SportsMultiStripSettings.ReadyWaitRange.Min, SportsMultiStripSettings.ReadyWaitRange.Max, 0.5,
                _vm.ReadyWaitSeconds, v => _vm.ReadyWaitSeconds = v, Sec1,
                L10n.Get("On Show, the current shot stays on program until every view's camera has a live picture, so the grid goes up whole. This is the longest it waits for one that doesn't.")),
            G.Toggle(L10n.Get("Small scorebug on each tile"), _vm.TileScorebugs, on => _vm.TileScorebugs = on),
            G.Toggle(L10n.Get("Audio follows the picked view"), _vm.AudioFollowsTile, on => _vm.AudioFollowsTile = on),
            Row(L10n.Get("Frame time the grid may use"), SportsMultiStripSettings.BudgetShareRange.Min, SportsMultiStripSettings.BudgetShareRange.Max, 0.05,
                _vm.BudgetShare, v => _vm.BudgetShare = v, Pct,
                L10n.Get("While the grid is up, each program frame is timed. Views that would push it past this share of the frame's time are left off rather than drop frames.")),
            Note(_vm.MeasuredLine));
    }

    /// <summary>
    /// Formats halftime step durations: 0 or less shows as Until Skip, and any positive value goes
    /// through the game flow clock format.
    /// </summary>
    private static string Step(double seconds)
    {
        return seconds > 0
            ? SportsGameFlowViewModel.Clock(seconds)
            : L10n.Get("Until Skip");
    }

    /// <summary>
    /// Draws the game cards, halftime steps, optional commercial break timing and
    /// preview-before-take.
    /// </summary>
    private void GameCards()
    {
        // Away from the scorebug, or any corner, for the timeout card.
        var positions = new List<ScorebugCorner?> { null };
        // A null entry leads the list and means away from the scorebug; it is followed by every
        // ScorebugCorner value.
        positions.AddRange(Enum.GetValues(typeof(ScorebugCorner)).Cast<ScorebugCorner>().Select(c => (ScorebugCorner?)c));
        // A separate game flow view model, created new on every draw, holds the halftime and break
        // timing; these sliders read from it and write to it.
        var timing = new SportsGameFlowViewModel(_shell.Studio);

        // The Sponsor Manager button exists only when that module is unlocked; otherwise the row
        // is null.
        Section(L10n.Get("Game Cards"),
            Row(L10n.Get("Timeout card"), SportsGameFlowSettings.CardRange.Min, SportsGameFlowSettings.CardRange.Max, 1,
                _vm.TimeoutCardSeconds, v => _vm.TimeoutCardSeconds = v, Sec,
                L10n.Get("How long the timeout card stays on program. 0 keeps it up until Resume. FINAL stays until Resume, and so does Halftime unless it runs as steps.")),
            Row(L10n.Get("Card fade"), SportsGameFlowSettings.FadeRange.Min, SportsGameFlowSettings.FadeRange.Max, 0.1,
                _vm.CardFadeSeconds, v => _vm.CardFadeSeconds = v, Sec1,
                L10n.Get("How long a game card takes to fade in and out.")),
            G.Toggle(L10n.Get("\"Presented by\" on timeout, halftime and final cards"), _vm.PresentedBy,
                on => _vm.PresentedBy = on),
            G.Row(L10n.Get("Timeout card position"), G.Combo(positions, _vm.TimeoutCorner,
                c => c is { } corner ? ScorebugCornerInfo.DisplayName(corner) : L10n.Get("Away from the Scorebug"),
                c => _vm.TimeoutCorner = c)),
            _shell.ModuleUnlocked("sponsorManager")
                ? G.TextButton(L10n.Get("Sponsor Manager…"), () => SportsWindows.SponsorManager(_shell)) : null);

        // Halftime's three sliders take their bounds and steps from SportsGameFlowViewModel and
        // are captioned by Step, so a value of 0 reads as Until Skip.
        Section(L10n.Get("Halftime"),
            G.Toggle(L10n.Get("Run halftime as steps"), timing.HalftimeAsSteps,
                on => timing.HalftimeAsSteps = on),
            Note(L10n.Get("The halftime card, then the sponsors and commercials, then a countdown back to play. Each step can be held or skipped from the Game Flow controls. Off: one card that stays until Resume.")),
            G.SliderRow(L10n.Get("Halftime card"), SportsGameFlowViewModel.HalftimeCard.Min,
                SportsGameFlowViewModel.HalftimeCard.Max, SportsGameFlowViewModel.HalftimeCard.Step,
                timing.HalftimeCardSeconds, v => timing.HalftimeCardSeconds = v, Step),
            G.SliderRow(timing.SponsorsSliderTitle, SportsGameFlowViewModel.HalftimeSponsors.Min,
                SportsGameFlowViewModel.HalftimeSponsors.Max, SportsGameFlowViewModel.HalftimeSponsors.Step,
                timing.HalftimeSponsorSeconds, v => timing.HalftimeSponsorSeconds = v, Step),
            G.SliderRow(L10n.Get("Return countdown"), SportsGameFlowViewModel.HalftimeReturn.Min,
                SportsGameFlowViewModel.HalftimeReturn.Max, SportsGameFlowViewModel.HalftimeReturn.Step,
                timing.HalftimeReturnSeconds, v => timing.HalftimeReturnSeconds = v, Step));

        // The commercial break section appears only when the game flow view model reports that a
        // break exists.
        if (timing.HasCommercialBreak)
        {
            Section(L10n.Get("Commercial Break Timing"),
                G.SliderRow(L10n.Get("Break length"), SportsGameFlowViewModel.BreakLength.Min,
                    SportsGameFlowViewModel.BreakLength.Max, SportsGameFlowViewModel.BreakLength.Step,
                    timing.BreakLengthSeconds, v => timing.BreakLengthSeconds = v,
                    SportsGameFlowViewModel.Clock),
                G.Toggle(L10n.Get("Back to live when the countdown ends"), timing.AutoReturn,
                    on => timing.AutoReturn = on),
                Note(L10n.Get("Off: the break waits for Back to Live, and the timeline shows how far it has run over. Hold in the timeline pauses the countdown.")));
        }

        // The preview toggle writes through without redrawing.
        Section(L10n.Get("Preview"),
            G.Toggle(L10n.Get("Preview before Take"), _vm.PreviewBeforeTake,
                on => _vm.PreviewBeforeTake = on),
            Note(L10n.Get("Timeout, Halftime, Final and Commercial Break go to a preview in the Sports and Creators panes first; Take puts them on program.")));
    }

    /// <summary>
    /// Draws remote guest audio, the booth output and producer talkback.
    /// </summary>
    private void Commentary()
    {
        // What a remote guest is heard as on program.
        Section(L10n.Get("Remote Commentators"),
            G.Toggle(L10n.Get("Remote guests' voices go into the program"), _vm.GuestVoicesInProgram,
                on => _vm.GuestVoicesInProgram = on),
            Note(L10n.Get("A guest is heard while on air, or while marked Commentator in the Sports pane, unless you mute them. Their voice is recorded, streamed and ducks the crowd like an announcer microphone.")),
            G.Toggle(L10n.Get("Send remote commentators a return feed"), _vm.SendReturnFeed,
                on => _vm.SendReturnFeed = on),
            Note(L10n.Get("The program without any guest's voice, sent back into the guest room so commentators hear the game and each other but never themselves. This is the only thing PelvaLia ever sends into the guest room. Takes effect the next time the guest room connects.")));

        // The booth's output and the producer's talkback microphone; an empty
        // name turns each off.
        Section(L10n.Get("Booth"),
            G.Row(L10n.Get("Booth headphones"), G.Field(L10n.Get("Off"), _vm.BoothOutput ?? "",
                t => _vm.BoothOutput = string.IsNullOrWhiteSpace(t) ? null : t.Trim(), 200)),
            Row(L10n.Get("Program in the booth"), 0, 1, 0.05, _vm.BoothLevel, v => _vm.BoothLevel = v, Pct,
                L10n.Get("The finished program, on the booth's own output device.")));
        // For both the booth output and the talkback microphone, empty or whitespace-only text is
        // stored as null, which the field shows again as empty. Other text is trimmed, so " Desk
        // Mic " is stored as "Desk Mic".
        Section(L10n.Get("Talkback"),
            G.Row(L10n.Get("Talkback microphone"), G.Field(L10n.Get("Off"), _vm.TalkbackInput ?? "",
                t => _vm.TalkbackInput = string.IsNullOrWhiteSpace(t) ? null : t.Trim(), 200)),
            Row(L10n.Get("Talkback level"), 0, 1, 0.05, _vm.TalkbackLevel, v => _vm.TalkbackLevel = v, Pct,
                L10n.Get("How loud the producer is in the booth.")),
            Row(L10n.Get("Program drops by"), SportsCommentarySettings.DuckRange.Min, SportsCommentarySettings.DuckRange.Max, 1,
                _vm.TalkbackDuckDB, v => _vm.TalkbackDuckDB = v, v => string.Format(CultureInfo.InvariantCulture, L10n.Get("%.0f dB"), v),
                L10n.Get("How far the program in the booth drops while the producer talks.")),
            G.Toggle(L10n.Get("Talkback also reaches remote commentators"), _vm.TalkbackToRemote,
                on => _vm.TalkbackToRemote = on),
            Note(L10n.Get("Talk is in the Sports pane. Talkback never reaches the program.")));
    }

    /// <summary>
    /// The NDI name field appears only while the NDI toggle is on, and that toggle redraws to add
    /// or remove it. The recording toggle writes through without redrawing.
    /// </summary>
    private void CleanFeed()
    {
        Section(L10n.Get("Clean Feed"),
            G.Toggle(L10n.Get("Send a clean feed over NDI"), _vm.CleanNdi, on => { _vm.CleanNdi = on; Render(); }),
            _vm.CleanNdi
                ? G.Row(L10n.Get("NDI name"), G.Field("PelvaLia Clean", _vm.CleanNdiName,
                    t => _vm.CleanNdiName = t, 200))
                : null,
            G.Toggle(L10n.Get("Record a clean feed beside the program recording"), _vm.CleanRecord,
                on => _vm.CleanRecord = on),
            Note(L10n.Get("The clean feed is the program with no Sports graphics — no scorebug, player graphics, break screen, game cards, sponsor bug or replay mark — for a partner station or an editor who adds their own. It is drawn after the program each frame and skips a frame rather than slow the program down.")));
    }
}
