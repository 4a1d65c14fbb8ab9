/*
 * Builds the scorebug design editor window: a left pane listing designs with add, duplicate,
 * delete and use actions, and a right pane with a preview-sport picker, a live preview and the
 * editing controls. All design data lives in the view model; the view only reads it and forwards
 * changes. Structural actions such as selecting, adding or deleting call Refresh, which rebuilds
 * both panes from scratch. Individual edits go through ApplyChange, which updates the design and
 * redraws only the preview, so the editor controls stay in place while they are being used.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.Sports;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.UI;
using static PelvaLia.App.Panels.Overlays.Kit;
using static PelvaLia.App.Panels.Recording.RecordingUi;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;

namespace PelvaLia.App.Panels.Sports;

/// <summary>
/// The scorebug builder: a list of designs, a live preview drawn from the selected design's
/// theme with sample data, and the controls that edit the selected design.
/// </summary>
internal sealed class ScorebugBuilderView : UserControl
{
	/// <summary>
	/// Owns the design list, the selection, the preview sport and the sample data; the view keeps
	/// no design state of its own.
	/// </summary>
	readonly ScorebugBuilderViewModel _vm;
	readonly StackPanel _list = VStack(8);
	readonly ContentControl _right = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
	/// <summary>
	/// A single border that survives rebuilds: BuildRight re-adds it to each new right pane and
	/// DrawPreview replaces only its Child.
	/// </summary>
	readonly Border _preview = new()
	{
		Height = 170,
		CornerRadius = new CornerRadius(8),
		Padding = new Thickness(12),
	};

	/// <summary>Registers how the program opens the builder.</summary>
	[System.Runtime.CompilerServices.ModuleInitializer]
	internal static void Register()
	{
		// Runs when the module loads and installs the factory that opens the window under the
		// "scorebug" key at 960 by 760, creating a fresh view for the given shell.
		SportsWindows.ScorebugBuilder = shell =>
			SportsWindows.Show("scorebug", L10n.Get("Scorebug Builder"),
				new System.ValueTuple<int, int>(960, 760), () => new ScorebugBuilderView(shell));
	}

	public ScorebugBuilderView(ShellViewModel shell)
	{
		_vm = new(shell.Studio);
		_preview.Background = Hex("#303030");
		Grid root = new() { ColumnSpacing = 16, Padding = new Thickness(16) };
		// A fixed 200-pixel list column; the editor column takes the remaining width.
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
		root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		root.Children.Add(Scroll(_list));
		var right = Scroll(_right);
		Grid.SetColumn(right, 1);
		root.Children.Add(right);
		Content = root;
		// Fills both panes once so the window never opens empty.
		Refresh();
	}

	void Refresh()
	{
		BuildList();
		BuildRight();
	}

	void BuildList()
	{
		_list.Children.Clear();
		_list.Children.Add(Label(L10n.Get("Scorebug Builder"), 18, true));
		// Iterates a copy of the designs rather than the view model's collection directly.
		foreach (ScorebugDesign design in _vm.Designs.ToList())
		{
			// Copied into a local so that each row's click handler selects its own design.
			Guid id = design.Id;
			// The title is bold when the view model reports the design as in use.
			Button row = new() { Content = Label(ScorebugBuilderViewModel.Title(design), 12, _vm.IsInUse(design)), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
			// Only the selected row gets the accent style, which marks the current selection in
			// the list.
			if (_vm.SelectedId == id)
			{
				row.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
			}
			// Selecting a design rebuilds both panes so the editor shows the new selection's
			// values.
			row.Click += (_, _) => { _vm.SelectedId = id; Refresh(); };
			_list.Children.Add(row);
		}
		MenuFlyout add = new();
		MenuFlyoutItem blank = new() { Text = L10n.Get("New Design") };
		blank.Click += (_, _) => { _vm.AddNew(); Refresh(); };
		add.Items.Add(blank);
		add.Items.Add(new MenuFlyoutSeparator());
		// One "start from" entry per ScorebugStyle value, so a new enum member gets its own menu
		// item without further changes here.
		foreach (ScorebugStyle style in Enum.GetValues<ScorebugStyle>())
		{
			MenuFlyoutItem start = new() { Text = ScorebugBuilderViewModel.StartFromTitle(style) };
			start.Click += (_, _) => { _vm.AddFrom(style); Refresh(); };
			add.Items.Add(start);
		}
		_list.Children.Add(new Button { Content = Label(L10n.Get("Add"), 12), Flyout = add });
		// Passed as the last argument to each of the three action pills, tying them to whether a
		// design is currently selected.
		bool selected = _vm.Selected != null;
		Button duplicate = SportsUi.Pill(L10n.Get("Duplicate"), () => { _vm.Duplicate(); Refresh(); }, false, null, selected);
		Button delete = SportsUi.Pill(L10n.Get("Delete"), () => { _vm.Delete(); Refresh(); }, false, null, selected);
		Button useIt = SportsUi.Pill(L10n.Get("Use This Design on Program"), () => { _vm.UseOnProgram(); Refresh(); },
			true, L10n.Get("Makes the selected design the scorebug's look"), selected);
		_list.Children.Add(HStack(6, duplicate, delete));
		_list.Children.Add(useIt);
	}

	void BuildRight()
	{
		ScorebugDesign? design = _vm.Selected;
		// With no selection there is nothing to preview or edit, so a hint caption replaces the
		// whole right pane.
		if (design == null)
		{
			_right.Content = Caption(L10n.Get("Add a design to start, or duplicate one of the built-in looks."), 11, 0.7);
			return;
		}
		StackPanel right = VStack(12);
		// Changing the preview sport redraws only the preview; the design itself is untouched.
		right.Children.Add(Row(L10n.Get("Preview as"), Combo(SportDefinition.AllSports, _vm.PreviewSport,
			s => SportKindInfo.DisplayName(s),
			s => { _vm.PreviewSport = s; DrawPreview(); }, 180)));
		right.Children.Add(_preview);
		// Called after the border is added so the new pane shows the current design at once.
		DrawPreview();
		right.Children.Add(Editor(design));
		_right.Content = right;
	}

	/// <summary>Formats a fraction as a whole percentage.</summary>
	static string Pct(double v) => $"{(int)System.Math.Round(v * 100)}%";

	/// <summary>Applies a change to the selected design and repaints the preview.</summary>
	void ApplyChange(Action<ScorebugDesign> change)
	{
		// The change is applied first so the redraw reads the updated values.
		_vm.Change(change);
		DrawPreview();
	}

	/// <summary>Every control that changes how the bug looks.</summary>
	UIElement Editor(ScorebugDesign design)
	{
		// The same bounds serve both the name size and score size sliders, each stepping by 0.05
		// and shown as a percentage.
		var sizeRange = ScorebugDesign.ScaleRange;
		return Group(L10n.Get("Design"),
			Row(L10n.Get("Name"), Field(L10n.Get("Name"), design.Name, t =>
			{
				// A name edit rebuilds the list, whose row titles show the name, but leaves the
				// right pane alone so the text field stays in place while typing.
				_vm.Change(x => x.Name = t);
				BuildList();
			}, 220)),
			Row(L10n.Get("Layout"), Combo(Enum.GetValues<ScorebugLayout>(), design.Layout,
				l => ScorebugEnumInfo.DisplayName(l), l => ApplyChange(x => x.Layout = l))),
			Row(L10n.Get("Typeface"), Combo(Enum.GetValues<ScorebugTypeface>(), design.Typeface,
				t => ScorebugEnumInfo.DisplayName(t), t => ApplyChange(x => x.Typeface = t))),
			Toggle(L10n.Get("Names in capitals"), design.UppercaseNames, on => ApplyChange(x => x.UppercaseNames = on)),
			SliderRow(L10n.Get("Name size"), sizeRange.Item1, sizeRange.Item2, 0.05, design.NameScale, v => ApplyChange(x => x.NameScale = v), Pct),
			SliderRow(L10n.Get("Score size"), sizeRange.Item1, sizeRange.Item2, 0.05, design.ScoreScale, v => ApplyChange(x => x.ScoreScale = v), Pct),
			Row(L10n.Get("Team colors"), Combo(Enum.GetValues<TeamColorUse>(), design.TeamColorUse,
				u => ScorebugEnumInfo.DisplayName(u), u => ApplyChange(x => x.TeamColorUse = u))),
			ColorField(L10n.Get("Base color"), design.BaseColorHex, c => ApplyChange(x => x.BaseColorHex = c), false),
			SliderRow(L10n.Get("Base opacity"), 0.2, 1, 0.05, design.BaseOpacity, v => ApplyChange(x => x.BaseOpacity = v), Pct),
			ColorField(L10n.Get("Text color"), design.TextColorHex, c => ApplyChange(x => x.TextColorHex = c), false),
			SliderRow(L10n.Get("Corner rounding"), ScorebugDesign.RadiusRange.Item1, ScorebugDesign.RadiusRange.Item2, 0.1, design.CornerRadius, v => ApplyChange(x => x.CornerRadius = v), v => v.ToString("0.0")),
			ColorField(L10n.Get("Border color"), design.BorderColorHex, c => ApplyChange(x => x.BorderColorHex = c), false),
			SliderRow(L10n.Get("Border width"), ScorebugDesign.BorderRange.Item1, ScorebugDesign.BorderRange.Item2, 0.1, design.BorderWidth, v => ApplyChange(x => x.BorderWidth = v), v => v.ToString("0.0")),
			Toggle(L10n.Get("Shadow"), design.Shadow, on => ApplyChange(x => x.Shadow = on)),
			Label(L10n.Get("Show"), 13, true),
			Toggle(L10n.Get("Period"), design.ShowPeriod, on => ApplyChange(x => x.ShowPeriod = on)),
			Toggle(L10n.Get("Clock"), design.ShowClock, on => ApplyChange(x => x.ShowClock = on)),
			Toggle(L10n.Get("Shot clock"), design.ShowShotClock, on => ApplyChange(x => x.ShowShotClock = on)),
			Toggle(L10n.Get("Down and distance"), design.ShowDownAndDistance, on => ApplyChange(x => x.ShowDownAndDistance = on)),
			Toggle(L10n.Get("Cards"), design.ShowCards, on => ApplyChange(x => x.ShowCards = on)),
			Toggle(L10n.Get("Fencing lamps"), design.ShowLamps, on => ApplyChange(x => x.ShowLamps = on)));
	}

	/// <summary>Redraws the preview of the selected design with sample data for the chosen sport.</summary>
	void DrawPreview()
	{
		// Nothing is drawn when no design is selected.
		if (_vm.Selected is not { } design)
		{
			return;
		}
		ScorebugSnapshot snapshot = _vm.Sample(design);
		// The theme supplies name casing and the team fill and stripe colours, so the preview
		// follows the same rules as the design's theme.
		SportsGraphicTheme theme = new(design);
		SolidColorBrush text = Hex(design.TextColorHex);
		FontFamilyKind(design.Typeface, out FontFamily family);
		List<UIElement> sides = new()
		{
			Team(snapshot.FirstLabel, snapshot.FirstColorHex, snapshot.FirstScore),
			Team(snapshot.SecondLabel, snapshot.SecondColorHex, snapshot.SecondScore),
		};
		StackPanel middle = HStack(8);
		// Each middle item needs both the design's toggle and sample text for it; for example, a
		// sport whose sample has no shot-clock text shows nothing even with the toggle on.
		if (design.ShowPeriod && snapshot.PeriodText != null)
		{
			middle.Children.Add(Text(snapshot.PeriodText, 12));
		}
		if (design.ShowClock && snapshot.ClockText != null)
		{
			middle.Children.Add(Text(snapshot.ClockText, 14, true));
		}
		if (design.ShowShotClock && snapshot.ShotClockText != null)
		{
			middle.Children.Add(Text(snapshot.ShotClockText, 14, true));
		}
		if (design.ShowDownAndDistance && snapshot.DownText != null)
		{
			middle.Children.Add(Text(snapshot.DownText, 12));
		}
		if (design.ShowLamps && snapshot.HasLamps)
		{
			// Each lamp is drawn in a bright color when lit and a dim color when unlit.
			middle.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = Hex(snapshot.FirstLampLit ? "#FF3B30" : "#552222") });
			middle.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = Hex(snapshot.SecondLampLit ? "#34C759" : "#225522") });
		}
		// A single yellow card block appears when the first side's sample has at least one card in
		// Item1.
		if (design.ShowCards && snapshot.FirstCards.Item1 > 0)
		{
			middle.Children.Add(new Border { Width = 8, Height = 12, Background = Hex("#FFD60A") });
		}
		// Stacked and Tiles put both teams and then the middle row in one column; every other
		// layout places the middle row between the two teams.
		UIElement content = design.Layout is ScorebugLayout.Stacked or ScorebugLayout.Tiles
			? VStack(2, [.. sides, middle])
			: HStack(10, sides[0], middle, sides[1]);
		// Maps the 0.2 to 1 opacity slider onto a byte; for example, 0.5 gives Math.Round(127.5) =
		// 128.
		byte alpha = (byte)System.Math.Round(design.BaseOpacity * 255);
		// Only the RGB parts of the parsed color are used; the alpha comes from the opacity
		// slider.
		Color baseColor = ParseHex(design.BaseColorHex);
		// Freeform layouts drop the background and border entirely. Other layouts scale the
		// sliders into pixels: corner rounding 1.5 becomes a 6-pixel radius, and border width 1.5
		// becomes 3 pixels.
		_preview.Child = new Border
		{
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Top,
			Padding = new Thickness(10, 6, 10, 6),
			Background = ScorebugEnumInfo.IsFreeform(design.Layout)
				? null
				: new SolidColorBrush(Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B)),
			CornerRadius = new CornerRadius(design.CornerRadius * 4),
			BorderBrush = Hex(design.BorderColorHex),
			BorderThickness = new Thickness(ScorebugEnumInfo.IsFreeform(design.Layout) ? 0 : design.BorderWidth * 2),
			Child = content,
		};

		// A team name as the design's theme writes it.
		string Name(string value) => theme.Name(value);

		// A text run for the preview.
		TextBlock Text(string value, double size, bool bold = false) => new()
		{
			Text = value,
			FontSize = size,
			Foreground = text,
			FontFamily = family,
			TextWrapping = TextWrapping.NoWrap,
			VerticalAlignment = VerticalAlignment.Center,
			FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
		};

		// One team's name, score, and color stripe, for the preview.
		UIElement Team(string label, string colorHex, int score)
		{
			// The fill is worked out for every team but used only when team colors are set to
			// Fill.
			string fill = theme.TeamFillHex(colorHex);
			StackPanel row = HStack(8);
			string? stripeHex = theme.TeamStripeHex(colorHex);
			// The stripe is added only when the theme returns a stripe color for this team.
			if (stripeHex != null)
			{
				row.Children.Add(new Border { Width = 5, Height = 26, Background = Hex(stripeHex) });
			}
			// Sizes scale from fixed bases; for example, a name scale of 1.2 gives 18-point names,
			// and a score scale of 1.5 gives 30-point scores.
			row.Children.Add(Text(Name(label), 15 * design.NameScale, true));
			row.Children.Add(Text(score.ToString(), 20 * design.ScoreScale, true));
			return new Border
			{
				Background = design.TeamColorUse == TeamColorUse.Fill ? Hex(fill) : null,
				Padding = new Thickness(8, 4, 8, 4),
				Child = row,
			};
		}
	}

	/// <summary>Maps a typeface to the OS font that draws it.</summary>
	static void FontFamilyKind(ScorebugTypeface typeface, out FontFamily family)
	{
		// Any typeface not listed falls back to Segoe UI.
		string name = typeface switch
		{
			ScorebugTypeface.Sans => "Segoe UI Variable Display",
			ScorebugTypeface.Condensed => "Bahnschrift Condensed",
			ScorebugTypeface.Serif => "Georgia",
			ScorebugTypeface.Monospaced => "Consolas",
			_ => "Segoe UI",
		};
		family = new FontFamily(name);
	}
}
