/*
 * Builds the AutoSwitcher settings page as one scrolling vertical stack whose sections are thrown
 * away and re-created by Rebuild whenever the level, entitlements or certain toggles change. The
 * constructor creates a single AutoSwitcherSettingsViewModel from the shell's studio, a delegate
 * for the effective level and a resolver built from the shell's module-unlock state. Every control
 * takes its starting value from that view model and writes each change straight back to it. Level
 * and shell property events are subscribed in the constructor, removed on Unloaded, and both reach
 * Rebuild through RecordingUi.Post with the pane's DispatcherQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.AutoSwitcher;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Settings;

/// <summary>The AutoSwitcher's behavior settings, shown on the shared settings shell. Sections
/// appear according to the effective control level and the unlocked modules.</summary>
public sealed class AutoSwitcherSettingsPane : UserControl
{
	private readonly ShellViewModel _shell;
	/// <summary>
	/// The view model lives as long as the pane, so setting values carry across every Rebuild; only
	/// the controls are replaced.
	/// </summary>
	private readonly AutoSwitcherSettingsViewModel _vm;
	/// <summary>
	/// The one container that Rebuild clears and refills; Content wraps it once, so the scroll host
	/// is never replaced.
	/// </summary>
	private readonly StackPanel _body = Kit.VStack(16);
	public AutoSwitcherSettingsPane(ShellViewModel shell)
	{
		_shell = shell;
		// The level is passed as a lambda, so the view model reads the effective level each time
		// it evaluates it, not a value fixed at construction.
		_vm = new AutoSwitcherSettingsViewModel(shell.Studio,
			() => shell.Level.Effective, PackCatalog.Resolver(shell.ModuleUnlocked));

		_body.Padding = new Thickness(16);
		Content = RecordingUi.Scroll(_body);
		// The first build runs before any event is subscribed, so the page is complete before a
		// change can trigger another build.
		Rebuild();

		var queue = DispatcherQueue;
		// The handler is kept in a local so that Unloaded can remove this same delegate instance;
		// a new lambda there would not match it.
		Action onLevelChanged = () => RecordingUi.Post(queue, Rebuild);
		shell.Level.Changed += onLevelChanged;
		shell.PropertyChanged += OnShell;
		// Subscriptions are made only in the constructor, so once Unloaded has run the pane no
		// longer reacts to level or entitlement changes.
		Unloaded += (_, _) =>
		{
			shell.Level.Changed -= onLevelChanged;
			shell.PropertyChanged -= OnShell;
		};
	}

	// Entitlements can change after the pane has been built, so it rebuilds when they do.
	private void OnShell(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		// Any other shell property change is ignored. The rebuild is posted to the dispatcher
		// rather than run inside the event handler.
		if (e.PropertyName == nameof(ShellViewModel.EntitlementsVersion)) RecordingUi.Post(DispatcherQueue, Rebuild);
	}

	/// <summary>
	/// The order of the Add calls is the on-screen order of the groups. Stage Zone Detection is
	/// always added, Settle only when IsFull is set, and every other group only when IsMore is set.
	/// </summary>
	private void Rebuild()
	{
		// Clearing drops the old controls and their callbacks; the new controls read their current
		// values back from _vm.
		_body.Children.Clear();
		if (_vm.IsMore) _body.Children.Add(Timing());
		if (_vm.IsMore) _body.Children.Add(Ptz());
		if (_vm.IsMore) _body.Children.Add(Cinematic());
		_body.Children.Add(StageZones());
		if (_vm.IsFull) _body.Children.Add(Settle());
		if (_vm.IsMore) _body.Children.Add(Fallback());
		if (_vm.IsMore) _body.Children.Add(Concert());
	}

	/// <summary>
	/// Wraps the fixed label in a lambda that returns it, so both overloads share one
	/// implementation.
	/// </summary>
	private static UIElement Slider(string label, double min, double max, double step, double value,
		Action<double> set, Func<double, string> format, string? caption = null) =>
		Slider(() => label, min, max, step, value, set, format, caption);

	// The label is re-read after every change, so a label that shows the current value stays current.
	private static UIElement Slider(Func<string> label, double min, double max, double step, double value,
		Action<double> set, Func<double, string> format, string? caption = null)
	{
		// The change callback is created before the row exists, so the title is captured through
		// this variable and null-checked in case the callback fires before the assignment below.
		TextBlock? title = null;
		var row = Kit.SliderRow(label(), min, max, step, value, v =>
		{
			set(v);
			if (title is not null) title.Text = label();
		}, format);
		// Takes the first TextBlock among the row's children as the title; First throws if the row
		// holds none.
		title = row.Children.OfType<TextBlock>().First();
		// With a caption, the row and caption are stacked with spacing 2; without one, the row
		// itself is returned.
		return caption is null ? row : Kit.VStack(2, row, Kit.Caption(caption));
	}

	private UIElement Timing()
	{
		// The description is created before the segmented control so that the mode callback can
		// update its text in place, without a Rebuild.
		var description = Kit.Caption(AutoSwitcherSettingsViewModel.ModeDescription(_vm.Mode), 11, 0.7);
		var row = Kit.Row(L10n.Get("Mode", Array.Empty<string>()),
			Kit.Segmented(_vm.Modes, _vm.Mode, AutoSwitcherSettingsViewModel.ModeName, m =>
			{
				_vm.Mode = m;
				description.Text = AutoSwitcherSettingsViewModel.ModeDescription(m);
			}));
		return RecordingUi.Group(L10n.Get("Timing Algorithm", Array.Empty<string>()), row, description);
	}

	private UIElement Ptz() => RecordingUi.Group(L10n.Get("PTZ Restriction", Array.Empty<string>()),
		Kit.Toggle(L10n.Get("Block PTZ while camera is live on Program Output", Array.Empty<string>()), _vm.PtzRestriction, on =>
		{
			_vm.PtzRestriction = on;
			// Rebuilds the whole page, not just this group, so the override toggle and its caption
			// appear or vanish with the restriction.
			Rebuild();
		}),
		_vm.PtzRestriction
			? Kit.Toggle(L10n.Get("Allow exception when camera is in Override", Array.Empty<string>()), _vm.PtzAllowOverride, on => _vm.PtzAllowOverride = on)
			: null,
		_vm.PtzRestriction
			? Kit.Caption(L10n.Get("When a camera manually overrides the AutoSwitcher, PTZ movement is allowed even if it is live.", Array.Empty<string>()))
			: null);

	private UIElement Cinematic()
	{
		var toggle = Kit.Toggle(
			L10n.Get("Run saved Cinematic Motions when the AutoSwitcher cuts to a camera", Array.Empty<string>()),
			_vm.RunsCinematicMotions, on => _vm.RunsCinematicMotions = on);

		// The toggle is still shown when CinematicEnabled is false, but it is disabled and keeps
		// its stored value.
		toggle.IsEnabled = _vm.CinematicEnabled;
		return RecordingUi.Group(L10n.Get("Cinematic Motion", Array.Empty<string>()), toggle,
			Kit.Caption(L10n.Get("Each PTZ camera's saved motions take turns. A motion starts off air, and the cut lands once its start framing has settled; the AutoSwitcher cuts away when the motion finishes. Right-click a motion card to leave one out or move it to another group. Movie Pack.", Array.Empty<string>())));
	}

	private UIElement StageZones()
	{
		var children = new List<UIElement>
		{
			Kit.Toggle(L10n.Get("Use person detection", Array.Empty<string>()), _vm.PersonDetection,
				on => _vm.PersonDetection = on),
			Kit.Caption(L10n.Get("When enabled, stage zones use on-device person detection. When disabled, motion detection is used instead — lighter on CPU but cannot distinguish a person from any movement.", Array.Empty<string>())),
		};
		// Only at the full level are the anticipatory focus toggle, containment shape, empty delay
		// and turn-away sliders added ahead of the handoff cooldown.
		if (_vm.IsFull)
		{
			children.Add(Kit.Toggle(L10n.Get("Watch the Stage, Not the Clock (AI-043)", Array.Empty<string>()),
				_vm.Anticipatory, on => _vm.Anticipatory = on));
			children.Add(Kit.Caption(L10n.Get("The moment motion says someone is walking into a stage zone, auto-focus that camera so it's sharp before the cut instead of hunting for focus once already live. Never runs on the camera currently on air.", Array.Empty<string>())));
			// Any value not matched in the switch, including one added to the enum later, is
			// labelled "Whole Box".
			children.Add(Kit.Row(L10n.Get("Containment shape", Array.Empty<string>()),
				Kit.Combo(_vm.Containments, _vm.Containment, c => c switch
				{
					StageZoneContainmentMode.Center => L10n.Get("Center", Array.Empty<string>()),
					StageZoneContainmentMode.BottomCenter => L10n.Get("Bottom Center", Array.Empty<string>()),
					StageZoneContainmentMode.TopCenter => L10n.Get("Top Center", Array.Empty<string>()),
					StageZoneContainmentMode.MultiSample => L10n.Get("Multi-Sample", Array.Empty<string>()),
					_ => L10n.Get("Whole Box", Array.Empty<string>()),
				}, c => _vm.Containment = c)));
			// Whole-second steps from 1 to 10; the format truncates to an int, so 3.0 shows as "3
			// s".
			children.Add(Slider(() => _vm.EmptyDelayLabel, 1, 10, 1, _vm.EmptyDelay,
				v => _vm.EmptyDelay = v, v => $"{(int)v} s"));
			// Half-second steps; the format keeps one decimal, so 1.5 shows as "1.5 s".
			children.Add(Slider(() => _vm.TurnAwayLabel, 0.5, 5, 0.5, _vm.TurnAwayDelay,
				v => _vm.TurnAwayDelay = v, v => $"{v:0.0} s",
				L10n.Get("How long to hold the current camera before Face mode may change it.", Array.Empty<string>())));
		}
		children.Add(Slider(() => _vm.HandoffCooldownLabel, 1, 10, 1, _vm.HandoffCooldown,
			v => _vm.HandoffCooldown = v, v => $"{(int)v} s",
			L10n.Get("After an automatic camera change, ignore further changes for this many seconds. Prevents switching back and forth between cameras.", Array.Empty<string>())));
		if (_vm.IsFull)
		{
			// Quarter-second steps from 0 to 5, shown with two decimals, so 0.25 shows as "0.25
			// s".
			children.Add(Slider(() => _vm.HandoffDwellLabel, 0, 5, 0.25, _vm.HandoffDwell,
				v => _vm.HandoffDwell = v, v => $"{v:0.00} s",
				L10n.Get("Minimum age a zone-occupied stamp must have before face-aware handoff considers a camera. Filters out single-frame false positives. Per-camera overrides available in each camera's detail view.", Array.Empty<string>())));
			children.Add(Slider(() => _vm.HandoffFreshnessLabel, 1, 30, 1, _vm.HandoffFreshness,
				v => _vm.HandoffFreshness = v, v => $"{(int)v} s",
				L10n.Get("Maximum age before a zone-occupied stamp is too stale for face-aware handoff. Wide pulpit shots may want longer; reaction-shot cameras shorter. Per-camera overrides available in each camera's detail view.", Array.Empty<string>())));
		}
		// The value is a whole percentage from 1 to 30, so 12 shows as "12%".
		children.Add(Slider(() => _vm.DarkFeedLabel, 1, 30, 1, _vm.DarkFeedPercent,
			v => _vm.DarkFeedPercent = v, v => $"{(int)v}%",
			L10n.Get("Average brightness below this counts as a dark/black feed and the camera is filtered. Lower this for venues with very dim worship lighting where legitimate camera shots register as too dark.", Array.Empty<string>())));
		if (_vm.IsFull)
		{
			children.Add(Kit.Row(L10n.Get("Engine rate", Array.Empty<string>()),
				Kit.Combo(AutoSwitcherSettingsViewModel.EngineRates, _vm.EngineRate,
					AutoSwitcherSettingsViewModel.EngineRateName, r => _vm.EngineRate = r)));
			children.Add(Kit.Caption(L10n.Get("How often the AutoSwitcher engine evaluates handoffs. Higher = snappier face-aware response, more CPU.", Array.Empty<string>())));
			children.Add(Kit.Toggle(L10n.Get("Performance mode", Array.Empty<string>()),
				_vm.PerformanceMode, on => _vm.PerformanceMode = on));
			children.Add(Kit.Caption(L10n.Get("Halves all engine + detector rates to reduce CPU on older PCs or rigs with many cameras.", Array.Empty<string>())));
			children.Add(Kit.Toggle(L10n.Get("Enhanced face detection rate", Array.Empty<string>()),
				_vm.EnhancedFaceRate, on => _vm.EnhancedFaceRate = on));
			children.Add(Kit.Caption(L10n.Get("Run face landmarks at ~4 Hz instead of ~2 Hz. Catches turn-toward-camera faster but burns more CPU.", Array.Empty<string>())));
			// A value of 0 or below shows the localized "off" text instead of seconds, which
			// matches the caption's 0 = always run at the chosen rate.
			children.Add(Slider(() => _vm.AutoDropLabel, 0, 60, 1, _vm.AutoDrop,
				v => _vm.AutoDrop = v, v => v <= 0 ? L10n.Get("off", Array.Empty<string>()) : $"{(int)v} s",
				L10n.Get("After the current camera's tier has been unchanged for this long, drop the engine to 1 Hz to save CPU. 0 = always run at the chosen engine rate.", Array.Empty<string>())));
		}
		// The list order, with the full-level entries interleaved, becomes the order of the
		// controls inside the group.
		return RecordingUi.Group(L10n.Get("Stage Zone Detection", Array.Empty<string>()), children.ToArray());
	}

	/// <summary>
	/// Every label here is a fixed string, so the plain Slider overload is used. The slow-move
	/// speed is stored as a fraction from 0.05 to 1.0 and shown as a rounded percentage, so 0.35
	/// shows as "35%".
	/// </summary>
	private UIElement Settle() => RecordingUi.Group(L10n.Get("Zone Shortcut Settle", Array.Empty<string>()),
		Kit.Caption(L10n.Get("A zone shortcut recalls the camera's PTZ preset and ARMS the cut rather than taking it immediately — VISCA and ONVIF report “arrived” when the motor stops, which is before the picture actually settles. The cut fires once the image itself has stopped moving for the confirmation window below.", Array.Empty<string>()), 11, 0.7),
		Slider(L10n.Get("Motion threshold", Array.Empty<string>()), 0.5, 10, 0.5, _vm.SettleThreshold,
			v => _vm.SettleThreshold = v, v => $"{v:0.0} px",
			L10n.Get("How much frame-to-frame movement still counts as “settled”. Lower is stricter.", Array.Empty<string>())),
		Slider(L10n.Get("Confirmation window", Array.Empty<string>()), 0.1, 3.0, 0.1, _vm.SettleConfirmation,
			v => _vm.SettleConfirmation = v, v => $"{v:0.0}s",
			L10n.Get("How long the shot must stay below the motion threshold, continuously, before the cut is trusted.", Array.Empty<string>())),
		Slider(L10n.Get("Give up after", Array.Empty<string>()), 2, 30, 1, _vm.SettleTimeout,
			v => _vm.SettleTimeout = v, v => $"{(int)v}s",
			L10n.Get("If the shot never settles this long after arming — a camera hunting focus, or one that has failed — the cut is canceled and the operator is told, rather than cutting to a bad shot or hanging with no explanation.", Array.Empty<string>())),
		Slider(L10n.Get("Sample rate", Array.Empty<string>()), 2, 20, 1, _vm.SampleRateHz,
			v => _vm.SampleRateHz = v, v => $"{(int)v} Hz",
			L10n.Get("How often the armed camera's frame is checked while waiting to settle. Higher costs more CPU.", Array.Empty<string>())),
		Kit.Row(L10n.Get("When a zone is called on the live camera", Array.Empty<string>()),
			Kit.Combo(_vm.LiveBehaviors, _vm.LiveBehavior,
				AutoSwitcherSettingsViewModel.LiveBehaviorName, b => _vm.LiveBehavior = b)),
		Kit.Caption(L10n.Get("Cut away switches Program to another healthy camera while this one moves, then cuts back once the shot settles. With no other healthy camera it moves slowly on air instead.", Array.Empty<string>()), 11, 0.7),
		Slider(L10n.Get("Slow on-air move speed", Array.Empty<string>()), 0.05, 1.0, 0.05, _vm.SlowMoveSpeed,
			v => _vm.SlowMoveSpeed = v, v => $"{(int)Math.Round(v * 100)}%",
			L10n.Get("PTZ recall speed for a move the audience can see. Lower is slower and smoother. Never faster than the zone's own recall speed.", Array.Empty<string>()))
	);

	private UIElement Fallback()
	{
		// The hold and dissolve sliders appear at every level that shows this group; the
		// full-level and adaptive sliders follow them.
		var children = new List<UIElement>
		{
			Slider(() => _vm.HoldLastFrameLabel, 0.5, 30, 0.5, _vm.HoldLastFrame,
				v => _vm.HoldLastFrame = v, v => $"{v:0.0} s"),
			Slider(() => _vm.DissolveLabel, 0, 5, 0.25, _vm.Dissolve, v => _vm.Dissolve = v, v => $"{v:0.00} s",
				L10n.Get("How long the program holds the last good picture before dissolving to the Default Screen.", Array.Empty<string>())),
		};
		if (_vm.IsFull)
		{
			children.Add(Slider(() => _vm.LowFpsWaitLabel, 0.5, 10, 0.5, _vm.LowFpsWait, v => _vm.LowFpsWait = v, v => $"{v:0.0} s"));
			children.Add(Slider(() => _vm.NewCameraSettleLabel, 0.5, 10, 0.5, _vm.NewCameraSettle, v => _vm.NewCameraSettle = v, v => $"{v:0.0} s"));
			children.Add(Slider(() => _vm.BadgeRefreshLabel, 0.25, 2, 0.25, _vm.BadgeRefresh, v => _vm.BadgeRefresh = v, v => $"{v:0.00} s"));
			children.Add(Slider(() => _vm.ResumedBadgeLabel, 0.5, 10, 0.5, _vm.ResumedBadge, v => _vm.ResumedBadge = v, v => $"{v:0.0} s"));
		}
		children.Add(Kit.Toggle(L10n.Get("Adapt to Camera Reliability", Array.Empty<string>()), _vm.Adaptive, on =>
		{
			_vm.Adaptive = on;
			Rebuild(); // the adaptive-only sliders below appear and disappear with the switch.
		}));
		// The adaptive sliders need both IsFull and Adaptive; below the full level, flipping the
		// switch still rebuilds but adds nothing here.
		if (_vm.IsFull && _vm.Adaptive)
		{
			children.Add(Slider(() => _vm.FastestFallbackLabel, 0.1, 5, 0.1, _vm.FastestFallback, v => _vm.FastestFallback = v, v => $"{v:0.0} s"));
			children.Add(Slider(() => _vm.ReliabilityWindowLabel, 15, 300, 15, _vm.ReliabilityWindow, v => _vm.ReliabilityWindow = v, v => $"{(int)v} s"));
			// The slider value is a double, while the view model stores a whole count; the cast
			// truncates it, and with a step of 1 the values are already whole.
			children.Add(Slider(() => _vm.SteadyLabel, 0, 10, 1, _vm.SteadyDropouts, v => _vm.SteadyDropouts = (int)v, v => $"{(int)v}"));
			children.Add(Slider(() => _vm.UnreliableLabel, 1, 30, 1, _vm.UnreliableDropouts, v => _vm.UnreliableDropouts = (int)v, v => $"{(int)v}",
				L10n.Get("A drop-out is the stage zone flipping on or off, the feed going dark and back, or the frame rate dipping below the minimum. Between the two thresholds the wait ramps proportionally.", Array.Empty<string>())));
		}
		return RecordingUi.Group(L10n.Get("Fallback to Default Screen", Array.Empty<string>()), children.ToArray());
	}

	private UIElement Concert()
	{
		// Without the music-awareness module, the group holds only a notice whose text comes from
		// MusicAwarenessLocked.
		if (!_vm.MusicAwarenessUnlocked)
			return RecordingUi.Group(L10n.Get("Concert Mode", Array.Empty<string>()),
				RecordingUi.Notice("\uE72E", _vm.MusicAwarenessLocked, "InkSecondaryBrush"));

		// The editor is read once per build; when it is null, the group shows a "No overlay"
		// caption instead of the concert controls.
		var editor = _vm.Concert;
		return RecordingUi.Group(L10n.Get("Concert Mode", Array.Empty<string>()),
			editor is null
				? Kit.Caption(L10n.Get("No overlay", Array.Empty<string>()), 11, 0.7)
				: ConcertModeSection.Build(editor));
	}
}
