/*
 * Builds three settings cards (talker-follow, on-Program highlights and Auto-Direct) on top of
 * SignatureCard. Each card's Signature hashes the values its layout depends on, and Build creates
 * a fresh StackPanel from Kit and SportsUi helpers. Control callbacks write straight into the view
 * model or ProgramHighlights object. Callbacks that change which controls exist also call Rebuild,
 * so Build runs again from the new state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Audio;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Creators;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Overlays;
using PelvaLia.Core.ViewModels.Creators;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace PelvaLia.App.Panels.Creators;

/// <summary>Who gets the shot when someone on-air is speaking.</summary>
internal sealed class TalkerFollowCard : SignatureCard
{
	private TalkerFollowViewModel _vm;

	public TalkerFollowCard(TalkerFollowViewModel vm)
	{
		_vm = vm;
	}

	protected override int Signature()
	{
		// Hashes counts plus one flag per input, such as "True,False", so a talker starting or
		// stopping changes the signature and the ● marker can be redrawn.
		return System.HashCode.Combine(_vm.Enabled, _vm.Inputs.Count, _vm.ShotChoices.Count, string.Join<bool>(",", System.Linq.Enumerable.Select(_vm.Inputs, (PelvaLia.Core.Audio.NamedInput i) => _vm.IsTalking(i.Id))));
	}

	protected override UIElement Build()
	{
		StackPanel stackPanel = Kit.VStack(8.0, Kit.Toggle(L10n.Get("Follow whoever is talking"), _vm.Enabled, delegate(bool on)
		{
			_vm.Enabled = on;
			Rebuild();
		}, L10n.Get("While a person with a Shot talks, the AutoSwitcher goes to their shot and holds it; it hands back when they stop.")));
		System.Collections.Generic.IReadOnlyList<NamedInput> inputs = _vm.Inputs;
		// With no inputs, only the toggle and EmptyText appear, and the PTZ footnote is left out.
		if (inputs.Count == 0)
		{
			stackPanel.Children.Add(Kit.Caption(_vm.EmptyText, 11.0));
			return stackPanel;
		}
		System.Collections.Generic.IReadOnlyList<TalkerShotChoice> shotChoices = _vm.ShotChoices;
		foreach (NamedInput item in inputs)
		{
			// The id is copied into a local so each row's combo callbacks write to their own
			// input.
			System.Guid id = item.Id;
			string voiceName = item.VoiceName;
			// A non-empty VoiceName wins; a null or empty one falls back to Name.
			string name = (voiceName != null && voiceName.Length > 0) ? voiceName : item.Name;
			TextBlock value = Kit.Label(_vm.IsTalking(id) ? ("● " + name) : name, 11.0, bold: true);
			// Shot and priority changes only update the view model and don't call Rebuild, because
			// the combos already show the new pick.
			stackPanel.Children.Add(Kit.VStack(4.0, value, Kit.HStack(6.0, Kit.Combo(shotChoices, _vm.ShotOf(item), (TalkerShotChoice c) => c.Title, delegate(TalkerShotChoice c)
			{
				_vm.SetShot(id, c.Shot);
			}, 170.0), Kit.Combo(TalkerFollowViewModel.Priorities, TalkerShot.PriorityOf(item), TalkerFollowViewModel.Title, delegate(TalkerPriority p)
			{
				_vm.SetPriority(id, p);
			}, 130.0))));
		}
		stackPanel.Children.Add(Kit.Caption(L10n.Get("A zone on a PTZ camera is recalled first, and the cut waits until the picture has stopped moving."), 10.0));
		return stackPanel;
	}
}

/// <summary>Circles, underlines and arrows drawn on the Program.</summary>
internal sealed class HighlightsCard : SignatureCard
{
	private ProgramHighlights _h;

	public HighlightsCard(ProgramHighlights h)
	{
		_h = h;
	}

	protected override int Signature()
	{
		// Only IsEnabled is hashed, so moving a slider or changing the colour never rebuilds the
		// card mid-drag.
		return System.HashCode.Combine(_h.IsEnabled);
	}

	protected override UIElement Build()
	{
		StackPanel stackPanel = Kit.VStack(8.0, Kit.Toggle(L10n.Get("Draw on Program"), _h.IsEnabled, delegate(bool on)
		{
			_h.IsEnabled = on;
			Rebuild();
		}), Kit.Caption(L10n.Get("Click the Program monitor to circle a spot on air, drag across text to highlight it, or drag anywhere else to draw. Clear takes it all off.")));
		// Hold, width, colour and Clear are built only while drawing is on, which is why the
		// toggle calls Rebuild.
		if (_h.IsEnabled)
		{
			stackPanel.Children.Add(Kit.SliderRow(L10n.Get("Stays for"), 1.0, 30.0, 0.5, _h.HoldSeconds, delegate(double v)
			{
				_h.HoldSeconds = v;
			}, (double v) => $"{v:0.0} s"));
			stackPanel.Children.Add(Kit.SliderRow(L10n.Get("Ink width"), 0.002, 0.03, 0.001, _h.InkWidth, delegate(double v)
			{
				_h.InkWidth = v;
			}, (double v) => $"{v * 1080.0:0} px"));
			stackPanel.Children.Add(Kit.ColorField(L10n.Get("Ink"), HexColor.ToHexWithAlpha(_h.InkColor), delegate(string hex)
			{
				// ProgramHighlights.Yellow is passed as the second argument to HexColor.Parse.
				_h.InkColor = HexColor.Parse(hex, ProgramHighlights.Yellow);
			}, withAlpha: true));
			stackPanel.Children.Add(SportsUi.Pill(L10n.Get("Clear"), delegate
			{
				_h.ClearAll();
			}));
		}
		return stackPanel;
	}
}

/// <summary>
/// The hands-off switching card: scene per state, away camera, and the timing
/// and cues. Rebuilt when the scene list changes, since the pickers list the scenes.
/// </summary>
internal sealed class AutoDirectCard : SignatureCard
{
	private AutoDirectViewModel _vm;
	/// <summary>
	/// Read on every Signature and Build call. When it returns false, only the basic scene rows
	/// appear.
	/// </summary>
	private System.Func<bool> _more;

	public AutoDirectCard(AutoDirectViewModel vm, System.Func<bool> more)
	{
		_vm = vm;
		_more = more;
	}

	protected override int Signature()
	{
		// Scenes("") is counted so that adding or removing a scene rebuilds the pickers. _more()
		// is included so switching modes rebuilds too.
		return System.HashCode.Combine(_vm.Enabled, _vm.Status, _vm.Cues.Count, _more(), _vm.Scenes("").Count);
	}

	protected override UIElement Build()
	{
		StackPanel stackPanel = Kit.VStack(8.0, Kit.Toggle(L10n.Get("Auto-Direct"), _vm.Enabled, delegate(bool on)
		{
			_vm.Enabled = on;
			Rebuild();
		}, L10n.Get("Take the scene that matches what you're doing: demoing, talking, slides")));
		if (_vm.Enabled)
		{
			stackPanel.Children.Add(Kit.Mono(_vm.Status, 11.0, 0.8));
		}
		foreach ((AutoDirectState state, string key) in AutoDirectViewModel.SceneKeys)
		{
			// Relies on enum order: every state declared after Talking is hidden in the short
			// view.
			if (!_more() && state > AutoDirectState.Talking)
			{
				continue;
			}
			System.Collections.Generic.IReadOnlyList<(System.Guid? Id, string Name)> scenes = _vm.Scenes(AutoDirectViewModel.Fallback(state));
			(System.Guid? Id, string Name) selected = System.Linq.Enumerable.FirstOrDefault(scenes, ((System.Guid? Id, string Name) s) => s.Id == _vm.SceneOf(key));
			stackPanel.Children.Add(Kit.Row(AutoDirectStateInfo.Title(state), Kit.Combo(scenes, selected, ((System.Guid? Id, string Name) s) => s.Name, delegate((System.Guid? Id, string Name) s)
			{
				_vm.SetScene(key, s.Id);
			}, 170.0), 100.0));
		}
		// Everything below is shown only in the extended view.
		if (!_more())
		{
			return stackPanel;
		}
		var cameras = _vm.Cameras;
		stackPanel.Children.Add(Kit.Row(L10n.Get("Away Camera"), Kit.Combo(cameras, System.Linq.Enumerable.FirstOrDefault(cameras, ((System.Guid? Id, string Name) c) => c.Id == _vm.AwayCamera), ((System.Guid? Id, string Name) c) => c.Name, delegate((System.Guid? Id, string Name) c)
		{
			_vm.AwayCamera = c.Id;
		}, 170.0), 100.0));
		stackPanel.Children.Add(Kit.SliderRow(L10n.Get("Demo starts after"), 0.1, 3.0, 0.05, _vm.DemoEnterSeconds, delegate(double v)
		{
			_vm.DemoEnterSeconds = v;
		}, (double v) => $"{v:0.00} sec"));
		stackPanel.Children.Add(Kit.SliderRow(L10n.Get("Pointer travel"), 5.0, 400.0, 5.0, _vm.DemoTravelPoints, delegate(double v)
		{
			_vm.DemoTravelPoints = v;
		}, (double v) => $"{v:0} px"));
		stackPanel.Children.Add(Kit.SliderRow(L10n.Get("Back to talking after"), 0.5, 30.0, 0.5, _vm.ReturnToTalkingSeconds, delegate(double v)
		{
			_vm.ReturnToTalkingSeconds = v;
		}, (double v) => $"{v:0.0} sec"));
		stackPanel.Children.Add(Kit.SliderRow(L10n.Get("Shortest scene"), 0.0, 15.0, 0.5, _vm.MinimumSceneSeconds, delegate(double v)
		{
			_vm.MinimumSceneSeconds = v;
		}, (double v) => $"{v:0.0} sec"));
		stackPanel.Children.Add(Kit.Label(L10n.Get("Spoken Cues"), 12.0, bold: true));
		WrapFlow wrapFlow = SportsUi.Flow(new UIElement[0]);
		// Each pill removes its own phrase and then rebuilds, because the pill set itself changes.
		foreach (System.Collections.Generic.KeyValuePair<string, string> cue in _vm.Cues)
		{
			string phrase = cue.Key;
			wrapFlow.Children.Add(SportsUi.Pill($"“{phrase}” → {cue.Value} ✕", delegate
			{
				_vm.RemoveCue(phrase);
				Rebuild();
			}, lit: false, L10n.Get("Remove this cue")));
		}
		stackPanel.Children.Add(wrapFlow);
		// The change callback does nothing. The text is read from field.Text only when Add is
		// pressed.
		TextBox field = Kit.Field(L10n.Get("New phrase"), "", delegate
		{
		}, 150.0, multiline: false);
		AutoDirectState[] states = System.Enum.GetValues<AutoDirectState>();
		// The local is shared by the combo and the Add closures. It starts at Talking, matching
		// the combo's initial selection, and every rebuild resets it.
		AutoDirectState chosen = AutoDirectState.Talking;
		stackPanel.Children.Add(Kit.HStack(6.0, field, Kit.Combo(states, chosen, AutoDirectStateInfo.Title, delegate(AutoDirectState s)
		{
			chosen = s;
		}, 120.0), Kit.TextButton(L10n.Get("Add"), delegate
		{
			// Rebuild clears the phrase box and resets the state picker, since new controls are
			// created.
			_vm.AddCue(field.Text, chosen);
			Rebuild();
		})));
		stackPanel.Children.Add(Kit.Caption(L10n.Get("Spoken cues need Live Captions.")));
		return stackPanel;
	}
}
