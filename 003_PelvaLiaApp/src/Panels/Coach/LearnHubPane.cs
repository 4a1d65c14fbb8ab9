/*
 * builds the coach's pane in code and shows one of two screens: Card for the active stage when the
 * session has one and the coach is enabled, otherwise Hub with every course and lesson. the
 * buttons only call into CoachSession, CoachActions or the shell tray. the view is rebuilt only
 * through Refresh, which runs on load, on the session's Changed event, on CoachHub.ManifestLoaded,
 * and from a one-second timer that compares finished lessons against the _lastDone snapshot.
 * events and the timer are live only between Loaded and Unloaded.
 */
namespace PelvaLia.App.Panels.Coach;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Help;
using PelvaLia.Core.Coach;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

/// <summary>the coach's own surface. everything it can do is on it: start or
/// resume a course, jump to any stage, open any lesson, play the course
/// videos, and switch it off</summary>
public sealed class LearnHubPane : UserControl
{
	private readonly ShellViewModel _shell;
	private readonly CoachSession _session;
	/// <summary>
	/// the scroll viewer is the pane's fixed Content and Refresh swaps only its Content. horizontal
	/// scrolling is disabled so the viewer holds children to the pane's width, which lets the
	/// wrapped text blocks wrap instead of running off to the right
	/// </summary>
	private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	/// <summary>
	/// polls once a second for finished lessons that changed without the session raising Changed
	/// </summary>
	private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(1) };
	/// <summary>
	/// comma-joined ids of the lessons that were done at the last Refresh, e.g. "a,b" when lessons
	/// a and b are done. WatchTick compares against it, and it starts empty until the first load
	/// </summary>
	private string _lastDone = "";

	public LearnHubPane(ShellViewModel shell)
	{
		_shell = shell;
		// the session comes from CoachHub for this shell, so this pane reads and drives the same
		// session state as the rest of the shell
		_session = CoachHub.Session(shell);
		Content = _scroll;
		_watch.Tick += WatchTick;
		// subscribing on Loaded and refreshing straight away means a pane that is removed and
		// added again comes back up to date
		Loaded += (_, _) => { _session.Changed += Refresh; CoachHub.ManifestLoaded += Refresh; Refresh(); _watch.Start(); };
		// mirrors Loaded exactly. CoachHub.ManifestLoaded is reached through the type, so a
		// handler left attached would keep this pane alive and rebuilding after it leaves the tree
		Unloaded += (_, _) => { _session.Changed -= Refresh; CoachHub.ManifestLoaded -= Refresh; _watch.Stop(); };
	}

	private void Refresh()
	{
		// the snapshot is taken before building, so the timer compares against exactly what is
		// about to be shown
		_lastDone = string.Join(",", CoachCatalog.All.Where(_session.IsDone));
		// both conditions must hold for the card. a stage left over while the coach is switched
		// off still gets the hub
		_scroll.Content = _session.Stage is { } stage && _session.Enabled ? Card(stage) : Hub();
	}

	// MARK: - Chrome shared by both screens

	private UIElement Header(string glyph, string title, string? subtitle, Action close, string closeTip)
	{
		// three columns: icon at natural width, title text taking the rest, close button at
		// natural width
		var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 12, 10, 12), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Kit.Hex("#808080", 40) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var icon = new FontIcon { Glyph = glyph, FontSize = 18, Foreground = Kit.Ink("#0A84FF"), VerticalAlignment = VerticalAlignment.Center };
		grid.Children.Add(icon);

		var text = Kit.VStack(1, Kit.Label(title, 15, bold: true));
		// a null subtitle leaves the title alone in its stack
		if (subtitle != null) text.Children.Add(Kit.Caption(subtitle, 11, 0.7));
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);

		// the close action comes from the caller: the hub dismisses the tray, the card only pauses
		// the session
		var button = Kit.IconButton("\uE711", closeTip, close, 12);
		Grid.SetColumn(button, 2);
		grid.Children.Add(button);
		return grid;
	}

	private UIElement Hub()
	{
		var stack = new StackPanel();
		// closing the hub dismisses the tray surface rather than changing any session state
		stack.Children.Add(Header("\uE7BE", L10n.Get("Learn PelvaLia"), null, () => _shell.Tray.Dismiss(), L10n.Get("Close")));

		var body = new StackPanel { Spacing = 18, Padding = new Thickness(14, 12, 14, 16) };
		stack.Children.Add(body);

		// the toggle writes Enabled straight to the session. the caption passes GuideName for its
		// %@ placeholder
		body.Children.Add(Kit.VStack(4,
			Kit.Toggle(L10n.Get("PelvaLia Coach"), _session.Enabled, v => _session.Enabled = v),
			Wrap(Kit.Caption(L10n.Get("When it's on, %@ guides setup and short tips appear as you work. When it's off, both stay quiet.", CoachSession.GuideName), 11, 0.7))));

		var suggestion = Kit.VStack(8, Kit.Label(L10n.Get("Suggested next step"), 13, bold: true));
		// a null suggestion means nothing is left to suggest, and the else branch shows a success
		// line in place of the row
		string? next = _session.Suggestion();
		if (next != null)
		{
			var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(10), CornerRadius = new CornerRadius(10), Background = Kit.Hex("#808080", 20) };
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			row.Children.Add(new FontIcon { Glyph = CoachGlyphs.For(CoachCatalog.Icon(next)), FontSize = 15, Foreground = Kit.Ink("#0A84FF"), VerticalAlignment = VerticalAlignment.Center });

			var textStack = Wrap(Kit.Label(CoachCatalog.Title(next), 13, bold: true));
			textStack.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(textStack, 1);
			row.Children.Add(textStack);

			// next is captured by the lambda, so the button opens the lesson that was suggested
			// when the hub was built
			var open = Kit.TextButton(L10n.Get("Walk Me Through"), () => _session.Open(next), accent: true);
			Grid.SetColumn(open, 2);
			row.Children.Add(open);
			suggestion.Children.Add(row);
		}
		else
		{
			suggestion.Children.Add(Success(L10n.Get("Your rig has everything the coach teaches. Run the Get Ready checklist before you go live.")));
		}
		body.Children.Add(suggestion);

		// every course, with where the roster is up to. a finished one stays
		// there for a second pass
		foreach (CoachCourse course in Enum.GetValues<CoachCourse>())
		{
			var lessons = _session.AllLessons(course);
			// courses with no lessons are left out entirely, header and all
			if (lessons.Count == 0) continue;

			var block = new StackPanel { Spacing = 6 };
			var header = new Grid { ColumnSpacing = 8 };
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			// the number is the enum's integer value, not the position in the list, so a skipped
			// course leaves a gap, e.g. a course with value 3 still reads "3. …" when course 2 is
			// empty
			header.Children.Add(Wrap(Kit.Label($"{(int)course}. {CoachCatalog.CourseTitle(course)}", 14, bold: true)));
			// starts the course from its first stage even when the course is already finished
			var start = Kit.TextButton(L10n.Get("Start Stage"), () => _session.StartCourse(course));
			Grid.SetColumn(start, 1);
			header.Children.Add(start);
			block.Children.Add(header);
			block.Children.Add(Wrap(Kit.Caption(CoachCatalog.CourseSummary(course), 11, 0.7)));
			foreach (string chapter in lessons)
			{
				block.Children.Add(LessonRow(chapter));
			}
			body.Children.Add(block);
		}

		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		actions.Children.Add(Kit.TextButton(L10n.Get("Start From the Beginning"), _session.Restart));
		// the whole-video button needs a loaded manifest with an overall clip. ManifestLoaded
		// triggers Refresh, so the button appears once the manifest arrives
		if (CoachHub.Manifest?.Clip(null) != null) actions.Children.Add(Kit.TextButton(L10n.Get("Watch the Whole Video"), () => _shell.Tray.Present(TraySurface.CoachVideo())));
		actions.Children.Add(Kit.TextButton(L10n.Get("Help Topics"), () => _shell.Tray.Present(TraySurface.Help("Getting Started"))));
		body.Children.Add(actions);
		return stack;
	}

	private UIElement LessonRow(string chapter)
	{
		// done swaps the lesson's own icon for a green check and its Start button for Review. both
		// open the same lesson
		bool done = _session.IsDone(chapter);
		var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(6, 4, 0, 4) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		grid.Children.Add(new FontIcon { Glyph = done ? "\uE73E" : CoachGlyphs.For(CoachCatalog.Icon(chapter)), FontSize = 14, Foreground = done ? Kit.Ink("#30D158") : null, Opacity = done ? 1 : 0.7, VerticalAlignment = VerticalAlignment.Center });

		var text = Kit.VStack(2, Wrap(Kit.Label(CoachCatalog.Title(chapter), 12)));
		// the caption appears only when the lesson's owner maps to a pack name
		string? pack = CoachCatalog.PackName(CoachCatalog.Owner(chapter));
		if (pack != null) text.Children.Add(Kit.Caption(pack, 10, 0.6));
		text.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(text, 1);
		grid.Children.Add(text);

		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
		// a per-lesson Watch button only when the manifest has a clip for this chapter
		if (CoachHub.Manifest?.Clip(chapter) != null) actions.Children.Add(Kit.TextButton(L10n.Get("Watch"), () => _shell.Tray.Present(TraySurface.CoachVideo(chapter))));
		actions.Children.Add(Kit.TextButton(done ? L10n.Get("Review") : L10n.Get("Start"), () => _session.Open(chapter)));
		Grid.SetColumn(actions, 2);
		grid.Children.Add(actions);
		return grid;
	}

	/// <summary>the active stage, with back and skip</summary>
	private UIElement Card(CoachStage stage)
	{
		var stack = new StackPanel();
		// Offer and Goal come before any course is chosen, so they show the app name. every other
		// kind shows the current course's title
		string subtitle = stage.Kind is CoachStageKind.Offer or CoachStageKind.Goal ? "PelvaLia" : CoachCatalog.CourseTitle(_session.Course);
		// a chapter stage adds its step text when the session has one, giving e.g. "course title ·
		// step text"
		if (stage is { Kind: CoachStageKind.Chapter, Chapter: { } c } && _session.StepText(c) is string step) subtitle += " · " + step;
		// closing a stage pauses the session instead of dismissing the tray, so the course can be
		// resumed from the hub
		stack.Children.Add(Header("\uE7BE", CoachSession.GuideName, subtitle, () => _session.Pause(), L10n.Get("Close")));

		var body = new StackPanel { Spacing = 12, Padding = new Thickness(16, 14, 16, 16) };
		stack.Children.Add(body);

		switch (stage.Kind)
		{
			case CoachStageKind.Offer: Offer(body); break;
			case CoachStageKind.Finish: Finish(body); break;
			case CoachStageKind.Goal: Goal(body); break;
			// every kind other than the three named ones is drawn as a chapter, with stage.Chapter
			// taken as set
			default: Chapter(body, stage.Chapter!); break;
		}

		// guide it in blue, so it's clear this is the thing talking and not
		// PelvaLia's own chrome
		return new Microsoft.UI.Xaml.Controls.Border { Child = stack, Margin = new Thickness(8), CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(2), BorderBrush = Kit.Hex("#0A84FF") };
	}

	private void Offer(StackPanel body)
	{
		body.Children.Add(Title(L10n.Get("Would you like to learn about PelvaLia?")));
		body.Children.Add(Says(L10n.Get("Hi, call me Coach. Let's get PelvaLia ready for your first service, using your own cameras and sound. It usually takes about five minutes, and I'll skip anything you've already done.")));
		var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		// the third argument makes Show Me Around the accent button of the row
		row.Children.Add(Kit.TextButton(L10n.Get("Show Me Around"), _session.Begin, true));
		if (CoachHub.Manifest?.Clip(null) != null) row.Children.Add(Kit.TextButton(L10n.Get("Watch the 3-Minute Video"), () => _shell.Tray.Present(TraySurface.CoachVideo())));
		row.Children.Add(Kit.TextButton(L10n.Get("Not Now"), _session.NotNow));
		body.Children.Add(row);
		body.Children.Add(Footnote(Help(L10n.Get("You can bring me back any time from Help ▸ Continue Coach Lessons."))));
	}

	private void Goal(StackPanel body)
	{
		body.Children.Add(Title(L10n.Get("What are you preparing today?")));
		body.Children.Add(Says(Help(L10n.Get("I'll teach what fits what you're making. Every lesson is still in Help ▸ All Lessons."))));
		var choices = new StackPanel { Spacing = 6 };
		// null stands for "Just exploring" and goes to ChooseGoal like the real kinds
		foreach ((ProductionKind? kind, string glyph, string name) in new (ProductionKind?, string, string)[]
		{
			(ProductionKind.Church, "\uE82D", L10n.Get("A church service")),
			(ProductionKind.LiveStream, "\uE8A4", L10n.Get("Videos or a livestream")),
			(ProductionKind.Program, "\uE8B2", L10n.Get("A film or scripted shoot")),
			(ProductionKind.Sports, "\uE805", L10n.Get("A sports event")),
			(null, "\uE774", L10n.Get("Just exploring")),
		})
		{
			var button = new Button { Content = Kit.HStack(10, Kit.Glyph(glyph, 14), Kit.Label(name, 13)) };
			button.HorizontalAlignment = HorizontalAlignment.Stretch;
			button.HorizontalContentAlignment = HorizontalAlignment.Left;
			button.Padding = new Thickness(10, 8, 10, 8);
			// each button captures its own row's kind, because foreach makes fresh variables for
			// every pass
			button.Click += (_, _) => _session.ChooseGoal(kind);
			choices.Children.Add(button);
		}
		body.Children.Add(choices);
	}

	private void Chapter(StackPanel body, string chapter)
	{
		bool done = _session.IsDone(chapter);

		body.Children.Add(Kit.HStack(8,
			new FontIcon { Glyph = CoachGlyphs.For(CoachCatalog.Icon(chapter)), FontSize = 16, Foreground = Kit.Ink("#0A84FF") },
			Title(CoachCatalog.Title(chapter))));

		// a chapter with no topic shows just its title and the navigation row
		if (CoachCatalog.Topic(chapter) is { } topic)
		{
			// catalog topics show the generic already-done note, and only when the topic has a
			// check. other topics show their own Success text once the chapter is done
			if (CoachCatalog.IsCatalogTopic(chapter))
			{
				if (done && topic.HasCheck) body.Children.Add(Success(L10n.Get("You've already done this one. Here's the short version.")));
			}
			else if (done && topic.Success is { } already)
			{
				body.Children.Add(Success(L10n.Get(already)));
			}

			foreach (string says in topic.Says)
			{
				body.Children.Add(Says(Help(L10n.Get(says))));
			}

			if (topic.Steps.Count > 0)
			{
				var steps = new StackPanel { Spacing = 4 };
				// steps are numbered from 1 in a narrow auto column, with the text wrapping in the
				// star column beside it
				for (int i = 0; i < topic.Steps.Count; i++)
				{
					var row = new Grid { ColumnSpacing = 6 };
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
					row.Children.Add(Kit.Label($"{i + 1}.", 12, bold: true));
					var number = Wrap(Kit.Label(Help(L10n.Get(topic.Steps[i])), 12));
					Grid.SetColumn(number, 1);
					row.Children.Add(number);
					steps.Children.Add(row);
				}
				body.Children.Add(steps);
			}

			var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
			foreach (var action in topic.Actions)
			{
				// only actions that CanRun accepts for this shell get a button. if none qualify,
				// the empty row is left out
				if (CoachActions.CanRun(_shell, action.Action)) actions.Children.Add(Kit.TextButton(L10n.Get(action.Title), () => CoachActions.Run(_shell, action.Action), action.Primary));
			}
			if (actions.Children.Count > 0) body.Children.Add(actions);

			if (topic.Footnote is { } footnote) body.Children.Add(Footnote(Help(L10n.Get(footnote))));
		}

		var nav = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
		nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		nav.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var movement = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		// Back appears only when the session says this chapter has somewhere to go back to
		if (_session.CanGoBack(chapter)) movement.Children.Add(Kit.TextButton(L10n.Get("Back"), () => _session.Back(chapter)));
		if (CoachHub.Manifest?.Clip(chapter) != null) movement.Children.Add(Kit.TextButton(L10n.Get("Watch"), () => _shell.Tray.Present(TraySurface.CoachVideo(chapter))));
		nav.Children.Add(movement);

		// the coach always gets a way forward
		var next = _session.NeedsAcknowledgement(chapter) ? Kit.TextButton(L10n.Get("Got It"), () => _session.Acknowledge(chapter), true)
			: done ? Kit.TextButton(L10n.Get("Continue"), _session.Advance, true)
			: Kit.TextButton(L10n.Get("Skip for Now"), () => _session.Skip(chapter));
		Grid.SetColumn(next, 1);
		nav.Children.Add(next);
		body.Children.Add(nav);
	}

	private void Finish(StackPanel body)
	{
		// a null NextCourse means no course follows, which hides the next-course block and the
		// Start Next Stage button and turns Later into Done
		var next = _session.NextCourse;
		body.Children.Add(Title(_session.FinishTitle));
		body.Children.Add(Says(_session.FinishSays));

		var tally = new StackPanel { Spacing = 4 };
		foreach (string chapter in _session.CurrentChapters)
		{
			bool done = _session.IsDone(chapter);
			var line = Kit.HStack(8,
				new FontIcon { Glyph = done ? "\uE73E" : "\uEA3A", FontSize = 12, Foreground = done ? Kit.Ink("#30D158") : null, Opacity = done ? 1 : 0.5 },
				Kit.Label(CoachCatalog.Title(chapter), 12));
			// the Skipped tag appears only on chapters that are still not done, so a skipped
			// chapter that was finished later just shows the check
			if (!done && _session.Skipped.Contains(chapter)) line.Children.Add(Kit.Caption(L10n.Get("Skipped"), 11, 0.55));
			tally.Children.Add(line);
		}
		body.Children.Add(tally);

		if (next is { } nc) body.Children.Add(Kit.VStack(4, Kit.Label(L10n.Get("Next: %@", CoachCatalog.CourseTitle(nc)), 13, bold: true), Wrap(Kit.Caption(CoachCatalog.CourseSummary(nc), 11, 0.7))));

		var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
		if (next is { } course) actions.Children.Add(Kit.TextButton(L10n.Get("Start Next Stage"), () => _session.StartCourse(course), true));
		// the checklist button is offered only after FirstSteps. it finishes the session first,
		// then presents the checklist
		if (_session.Course == CoachCourse.FirstSteps) actions.Children.Add(Kit.TextButton(L10n.Get("Get Ready Checklist"), () => { _session.Finish(); _shell.Tray.Present(TraySurface.GetReadyChecklist()); }));
		// Done and Later both only pause the session. only the label differs
		actions.Children.Add(Kit.TextButton(next is null ? L10n.Get("Done") : L10n.Get("Later"), _session.Pause));
		if (CoachHub.Manifest?.Clip(null) != null) actions.Children.Add(Kit.TextButton(L10n.Get("Watch Overview"), () => _shell.Tray.Present(TraySurface.CoachVideo())));
		body.Children.Add(actions);
		body.Children.Add(Footnote(Help(L10n.Get("Every lesson is in Help ▸ All Lessons."))));
	}

	// MARK: - Shared bits

	private static string Help(string text) => HelpText.Windows(text);

	/// <summary>
	/// sets wrapping on the same instance and hands it back, so it can wrap a Kit call inline
	/// </summary>
	private static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.WrapWholeWords; return t; }
	private static TextBlock Title(string text) => Wrap(Kit.Label(text, 16, bold: true));
	private static TextBlock Says(string text) => Wrap(Kit.Label(text, 13));
	private static TextBlock Footnote(string text) => Wrap(Kit.Caption(text, 11, 0.6));

	/// <summary>
	/// a green check pinned to the top, nudged down 2 pixels, with wrapped text beside it, so long
	/// messages keep the icon beside their first line
	/// </summary>
	private static UIElement Success(string text)
	{
		var row = new Grid { ColumnSpacing = 8 };
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.Children.Add(new FontIcon { Glyph = "\uE73E", FontSize = 14, Foreground = Kit.Ink("#30D158"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
		var label = Wrap(Kit.Label(text, 13));
		Grid.SetColumn(label, 1);
		row.Children.Add(label);
		return row;
	}

	/// <summary>rebuilds the pane when the set of finished lessons changed
	/// somewhere else</summary>
	private void WatchTick(object? sender, object e) { if (string.Join(",", CoachCatalog.All.Where(_session.IsDone)) != _lastDone) Refresh(); }
}
