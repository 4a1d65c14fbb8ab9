/*
 * Builds the settings cards for each overlay type in the overlay editor. Each public method takes
 * an editor view model and returns a WinUI element tree whose controls start from the model's
 * current values and write edits back through setter lambdas. Cards whose layout depends on model
 * state keep a host stack and a local Rebuild closure that clears and recreates every child.
 * Handlers call Rebuild only after changing a value that affects what is shown or selected, and
 * plain value edits skip it so the field being edited keeps its place. File pickers write the
 * chosen path to the model, and the image and video cards then try to size the overlay to the
 * file's pixel dimensions. The NDI and window cards list entries from the shared
 * OverlaySources.Catalog and refresh it when the Refresh button is pressed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Models;
using PelvaLia.Core.ViewModels.Overlays;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>The per-type settings cards shown in the overlay editor.</summary>
internal static class TypeCards
{
	/// <summary>
	/// Builds the name and title fields, a style picker, colour fields and a button that calls
	/// openSheet for the remaining options; only the style row is ever rebuilt.
	/// </summary>
	public static UIElement LowerThird(OverlayEditorViewModel vm, Func<Task> openSheet)
	{
		var body = Kit.VStack(8);
		body.Children.Add(Kit.Label(L10n.Get("Name (Primary)"), 11, false, 0.7));
		body.Children.Add(Kit.Field(L10n.Get("Name"), vm.PrimaryText, v => vm.PrimaryText = v));
		body.Children.Add(Kit.Label(L10n.Get("Title (Secondary)"), 11, false, 0.7));
		body.Children.Add(Kit.Field(L10n.Get("Title"), vm.SecondaryText, v => vm.SecondaryText = v));
		body.Children.Add(Kit.Label(L10n.Get("Style"), 11, false, 0.7));

		// Only this flow is rebuilt on a style tap, so the name and title fields above are never
		// recreated while the user types in them.
		var flow = new WrapFlow { HorizontalSpacing = 8, VerticalSpacing = 8 };
		void Rebuild()
		{
			flow.Children.Clear();
			foreach (var style in vm.Styles)
			{
				// A card counts as selected when its style equals the model's current
				// LowerThirdStyle; exactly that card gets the thicker border and blue fill.
				var selected = style == vm.LowerThirdStyle;
				var swatch = new Border
				{
					Width = 100,
					Height = 56,
					CornerRadius = new CornerRadius(4),
					Background = Kit.Hex("#4D4D4D"),
					Child = Kit.Label(string.IsNullOrEmpty(vm.PrimaryText) ? L10n.Get("Name") : vm.PrimaryText, 8, true),
				};
				var card = new Border
				{
					Padding = new Thickness(6),
					CornerRadius = new CornerRadius(8),
					BorderThickness = new Thickness(selected ? 2 : 1),
					BorderBrush = selected ? Kit.Static("BrandBlueBrush") : Kit.Hex("#808080", 77),
					Background = selected ? Kit.Hex("#0A84FF", 77) : Kit.Hex("#808080", 26),
					Child = Kit.VStack(4, swatch, Kit.Label(OverlayPresentation.StyleName(style), 10, selected, selected ? 1.0 : 0.7)),
				};
				// Each handler captures its own style, stores it, then rebuilds the flow so the
				// highlight moves to the tapped card.
				card.Tapped += (_, _) => { vm.LowerThirdStyle = style; Rebuild(); };
				flow.Children.Add(card);
			}
		}
		// Fills the flow once before it is placed in the body; later fills come only from card
		// taps.
		Rebuild();
		body.Children.Add(flow);
		body.Children.Add(Kit.Label(L10n.Get("Colors"), 11, false, 0.7));
		body.Children.Add(Kit.HStack(12,
			Kit.ColorField(L10n.Get("Background"), vm.BackgroundColor, v => vm.BackgroundColor = v),
			Kit.ColorField(L10n.Get("Text"), vm.TextColor, v => vm.TextColor = v, withAlpha: false),
			Kit.ColorField(L10n.Get("Accent"), vm.AccentColor, v => vm.AccentColor = v)));
		body.Children.Add(Kit.TextButton(L10n.Get("More Lower Third Options…"), () => openSheet(), false,
			L10n.Get("Font, size and weight, an image or video background, and showing it automatically every few minutes")));
		return body;
	}

	/// <summary>
	/// Has no Rebuild, so after a pick the code updates both the model and the visible path field
	/// by hand.
	/// </summary>
	public static UIElement Image(OverlayEditorViewModel vm, ShellViewModel shell, Func<string, Task>? chosen = null)
	{
		var body = Kit.VStack(8);
		var path = Kit.Field(L10n.Get("Image File"), vm.ImagePath, v => vm.ImagePath = v);
		var choose = Kit.TextButton(L10n.Get("Choose..."), async () =>
		{
			var file = await Kit.PickFile(Kit.ImageTypes);
			// A cancelled picker yields null and leaves the model, the field and the overlay size
			// unchanged.
			if (file is null) return;
			vm.ImagePath = file;
			// The field holds the value it was created with, so the picked path is also written
			// into its Text to keep the display in step with the model.
			path.Text = file;
			await TrySizeToImage(vm, file);
		});
		body.Children.Add(Kit.Label(L10n.Get("Image File"), 11, false, 0.7));
		body.Children.Add(Kit.HStack(8, path, choose));
		body.Children.Add(Kit.Label(L10n.Get("Preview"), 11, false, 0.7));
		// The preview thumbnail is built once from the overlay at 240 by 135.
		body.Children.Add(OverlayThumb.Build(vm.Overlay, 240, 135));
		body.Children.Add(Kit.Caption(L10n.Get("Supported formats: PNG, JPEG, GIF"), 11, 0.7));
		return body;
	}

	/// <summary>
	/// Reads the file's image dimensions and passes them to SizeToNewMedia; any failure (missing
	/// file, unreadable format, access error) is swallowed, so the path stays set and the overlay
	/// keeps its previous size.
	/// </summary>
	private static async Task TrySizeToImage(OverlayEditorViewModel vm, string path)
	{
		try
		{
			var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
			var props = await file.Properties.GetImagePropertiesAsync();
			vm.SizeToNewMedia(props.Width, props.Height);
		}
		catch { }
	}

	/// <summary>
	/// Rebuilds the whole card on structural changes: chroma key controls appear only while keying
	/// is on, the crossfade row only when ShowsLoopCrossfade, and the volume and filter controls
	/// only while audio plays.
	/// </summary>
	public static UIElement Video(OverlayEditorViewModel vm, ShellViewModel shell)
	{
		var host = Kit.VStack(12);
		void Rebuild()
		{
			host.Children.Clear();
			var pathRow = Kit.HStack(8,
				Kit.Label(L10n.Get("Video File"), 11, false, 0.7),
				Kit.Label(vm.VideoFileName));
			pathRow.Children.Add(Kit.TextButton(L10n.Get("Choose..."), async () =>
			{
				var file = await Kit.PickFile(Kit.VideoTypes);
				// The order matters: store the path, await the size probe, then rebuild so the
				// file name label and the Clear button reflect the new file; a cancelled pick does
				// nothing.
				if (file is not null) { vm.VideoPath = file; await TrySizeToVideo(vm, file); Rebuild(); }
			}));
			if (vm.HasVideo)
			{
				// Clearing stores an empty string and rebuilds, which re-evaluates HasVideo and
				// the file name shown.
				var clear = Kit.TextButton(L10n.Get("Clear"), () => { vm.VideoPath = ""; Rebuild(); });
				clear.Foreground = Kit.Static("StatusErrorBrush");
				pathRow.Children.Add(clear);
			}
			host.Children.Add(pathRow);
			host.Children.Add(Kit.Caption(L10n.Get("Supported formats: MP4, MOV, M4V"), 11, 0.7));

			host.Children.Add(Kit.Toggle(L10n.Get("Green Screen (Chroma Key)"), vm.VideoChromaKeyEnabled,
				v => { vm.VideoChromaKeyEnabled = v; Rebuild(); }));
			if (vm.VideoChromaKeyEnabled)
			{
				host.Children.Add(Kit.ColorField(L10n.Get("Key Color:"), vm.VideoChromaKeyColor, v => vm.VideoChromaKeyColor = v, withAlpha: false));
				// Threshold runs from 0.1 to 1.0 in steps of 0.05 and is shown as a rounded
				// percentage, so 0.35 reads "35%".
				host.Children.Add(Kit.SliderRow(L10n.Get("Threshold:"), 0.1, 1.0, 0.05, vm.VideoChromaKeyThreshold, v => vm.VideoChromaKeyThreshold = v, v => $"{(int)Math.Round(v * 100)}%"));
			}

			host.Children.Add(Kit.Divider());
			var playback = new WrapFlow { HorizontalSpacing = 24, VerticalSpacing = 6 };
			playback.Children.Add(Kit.Row(L10n.Get("Loop Mode"),
				Kit.Combo(vm.LoopModes, vm.VideoLoopMode, OverlayPresentation.LoopModeName, m => { vm.VideoLoopMode = m; Rebuild(); }, width: 150), 0));
			// This toggle stores its value without a rebuild because nothing on the card depends
			// on it.
			playback.Children.Add(Kit.Toggle(L10n.Get("Restart on Scene Change"), vm.VideoRestartOnSceneChange, v => vm.VideoRestartOnSceneChange = v));
			// Toggling audio rebuilds to add or remove the volume slider and audio filter toggles.
			playback.Children.Add(Kit.Toggle(L10n.Get("Play Audio"), vm.VideoPlayAudio, v => { vm.VideoPlayAudio = v; Rebuild(); }));
			host.Children.Add(playback);
			if (vm.ShowsLoopCrossfade)
			{
				// Crossfade runs from 0 to 2 seconds in steps of 0.1 and is shown with one
				// decimal, e.g. "1.5s".
				host.Children.Add(Kit.SliderRow(L10n.Get("Loop Crossfade:"), 0, 2, 0.1, vm.VideoLoopCrossfade, v => vm.VideoLoopCrossfade = v, v => $"{v:0.0}s"));
			}

			host.Children.Add(Kit.Divider());
			// The shared transition card is created afresh on every rebuild of this card.
			host.Children.Add(EditorCards.Transition(vm));

			if (vm.VideoPlayAudio)
			{
				host.Children.Add(Kit.Divider());
				// Volume runs from 0 to 1 and is shown as a percentage, so 0.8 reads "80%".
				host.Children.Add(Kit.SliderRow(L10n.Get("Volume:"), 0, 1, 0.05, vm.VideoVolume, v => vm.VideoVolume = v, v => $"{(int)Math.Round(v * 100)}%"));
				host.Children.Add(Kit.Label(L10n.Get("Audio Filters"), 11, true));
				var filters = new WrapFlow { HorizontalSpacing = 12, VerticalSpacing = 4 };
				filters.Children.Add(Kit.Toggle(L10n.Get("Low Cut"), vm.VideoLowCutEnabled, v => vm.VideoLowCutEnabled = v));
				filters.Children.Add(Kit.Toggle(L10n.Get("High Cut"), vm.VideoHighCutEnabled, v => vm.VideoHighCutEnabled = v));
				filters.Children.Add(Kit.Toggle(L10n.Get("Compressor"), vm.VideoCompressorEnabled, v => vm.VideoCompressorEnabled = v));
				filters.Children.Add(Kit.Toggle(L10n.Get("De-Esser"), vm.VideoDeEsserEnabled, v => vm.VideoDeEsserEnabled = v));
				filters.Children.Add(Kit.Toggle(L10n.Get("Noise Gate"), vm.VideoNoiseGateEnabled, v => vm.VideoNoiseGateEnabled = v));
				host.Children.Add(filters);
			}
		}
		Rebuild();
		return host;
	}

	/// <summary>
	/// Same probe as TrySizeToImage but with video properties; any failure leaves the overlay size
	/// as it was.
	/// </summary>
	private static async Task TrySizeToVideo(OverlayEditorViewModel vm, string path)
	{
		try
		{
			var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
			var props = await file.Properties.GetVideoPropertiesAsync();
			vm.SizeToNewMedia(props.Width, props.Height);
		}
		catch { }
	}

	/// <summary>
	/// Lists discovered NDI sources as tiles with a leading "None" tile; choosing one goes through
	/// ChooseNdi and then rebuilds to move the highlight.
	/// </summary>
	public static UIElement Ndi(OverlayEditorViewModel vm)
	{
		var host = Kit.VStack(8);
		void Rebuild()
		{
			host.Children.Clear();
			var header = Kit.HStack(8, Kit.Label(L10n.Get("NDI Source"), 11, true));
			// Refresh asks the catalog to rediscover, then rebuilds so the list below is read
			// again.
			header.Children.Add(Kit.IconButton("\uE72C", L10n.Get("Refresh"), () => { OverlaySources.Catalog.Refresh(); Rebuild(); }, 11));
			host.Children.Add(header);

			var sources = OverlaySources.Catalog.NdiSources();
			// With no sources the card shows a warning and returns early, so no tiles, not even
			// "None", are offered until a refresh finds a source.
			if (sources.Count == 0)
			{
				host.Children.Add(new TextBlock
				{
					Text = L10n.Get("No NDI sources discovered. Make sure source devices are on the same network."),
					Foreground = Kit.Static("StatusWarningBrush"),
					TextWrapping = TextWrapping.WrapWholeWords,
					Margin = new Thickness(0, 12, 0, 12),
				});
				return;
			}

			var grid = new WrapFlow { HorizontalSpacing = 10, VerticalSpacing = 10 };
			// The "None" tile is chosen when NdiSourceId is null, and picking it passes null to
			// ChooseNdi.
			grid.Children.Add(SourceTile(null, L10n.Get("None"), "\uE711", vm.NdiSourceId is null,
				() => { vm.ChooseNdi(null); Rebuild(); }));
			foreach (var (id, name) in sources)
			{
				// A source tile is chosen when its id equals NdiSourceId; each handler captures
				// that tile's id.
				grid.Children.Add(SourceTile(id, name, "\uE7F4", vm.NdiSourceId == id,
					() => { vm.ChooseNdi(id); Rebuild(); }));
			}
			host.Children.Add(grid);
		}
		Rebuild();
		return host;
	}

	/// <summary>
	/// Draws a fixed 150 by 84 tile with a glyph and the name beneath; the chosen tile gets a
	/// 3-pixel ActionBrush border, the others a 1-pixel one.
	/// </summary>
	private static UIElement SourceTile(Guid? id, string name, string glyph, bool chosen, Action pick)
	{
		// The "None" tile (null id) passes 102 as the second Hex argument where a real source
		// passes 255.
		var content = new Grid { Width = 150, Height = 84, Background = Kit.Hex("#000000", (byte)(id is null ? 102 : 255)), Children = { Kit.Glyph(glyph, 22, Kit.Ink("#BFBFBF")) } };
		var tile = Kit.VStack(4,
			new Border { Child = content, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(chosen ? 3 : 1), BorderBrush = chosen ? Kit.Static("ActionBrush") : Kit.Hex("#FFFFFF", 46) },
			Kit.Mono(name, 11, 1.0));
		// The handler sits on the whole stack, so tapping the name picks the tile too.
		tile.Tapped += (_, _) => pick();
		return tile;
	}

	/// <summary>
	/// Lists open windows from the catalog as cards; tapping one calls ChooseWindow and rebuilds.
	/// Unlike the NDI card there is no "None" entry.
	/// </summary>
	public static UIElement Window(OverlayEditorViewModel vm)
	{
		var host = Kit.VStack(8);
		void Rebuild()
		{
			host.Children.Clear();
			var header = Kit.HStack(8, Kit.Label(L10n.Get("Window"), 11, true));
			header.Children.Add(Kit.IconButton("\uE72C", L10n.Get("Refresh"), () => { OverlaySources.Catalog.Refresh(); Rebuild(); }, 11));
			host.Children.Add(header);

			var windows = OverlaySources.Catalog.Windows();
			// An empty list shows a hint to open the window and refresh, then stops without
			// building any cards.
			if (windows.Count == 0)
			{
				host.Children.Add(new TextBlock { Text = L10n.Get("No windows found. Open the window you want to show, then press Refresh."), Foreground = Kit.Static("StatusWarningBrush"), TextWrapping = TextWrapping.WrapWholeWords });
				return;
			}
			foreach (var (id, name) in windows)
			{
				var chosen = vm.WindowSourceId == id;
				var row = Kit.HStack(10,
					Kit.Glyph("\uE737", 20, null),
					Kit.VStack(0, Kit.Label(name, 13, true), Kit.Mono(L10n.Get("Window"), 11, 0.8)));
				var card = new Border
				{
					Padding = new Thickness(6),
					CornerRadius = new CornerRadius(6),
					BorderThickness = new Thickness(chosen ? 2 : 0),
					BorderBrush = chosen ? Kit.Static("ActionBrush") : null,
					Child = row,
				};
				card.Tapped += (_, _) => { vm.ChooseWindow(id); Rebuild(); };
				host.Children.Add(card);
			}
		}
		Rebuild();
		return host;
	}

	/// <summary>
	/// Built once with no rebuild, so the speech-pause rows stay visible and editable even while
	/// the pause toggle is off.
	/// </summary>
	public static UIElement AutoSwitcher(OverlayEditorViewModel vm)
	{
		var body = Kit.VStack(8);
		body.Children.Add(Kit.Label(L10n.Get("AutoSwitcher Configuration"), 13, true));
		body.Children.Add(Kit.Caption(L10n.Get("Configure AutoSwitcher settings from the AutoSwitcher panel"), 11, 0.7));

		// These keys are stored in NoGoodCameraAction; the label switch below maps
		// "freezeWideShot" and any unknown key alike to "Freeze Wide Shot".
		var actions = new[] { "showDefaultScreen", "freezeLastCamera", "black", "freezeWideShot" };
		body.Children.Add(Kit.Row(L10n.Get("When no camera is good"),
			Kit.Combo(actions, vm.NoGoodCameraAction,
				a => a switch
				{
					"showDefaultScreen" => L10n.Get("Show Default Screen"),
					"freezeLastCamera" => L10n.Get("Freeze Last Camera"),
					"black" => L10n.Get("Black"),
					_ => L10n.Get("Freeze Wide Shot"),
				},
				v => vm.NoGoodCameraAction = v, width: 200), 0));
		// Grace and warmup each run from 0 to 30 seconds in half-second steps and show one
		// decimal, e.g. "2.5s".
		body.Children.Add(Kit.SliderRow(L10n.Get("Grace"), 0, 30, 0.5, vm.NoCandidateGracePeriodSeconds, v => vm.NoCandidateGracePeriodSeconds = v, v => $"{v:0.0}s"));
		body.Children.Add(Kit.SliderRow(L10n.Get("Warmup"), 0, 30, 0.5, vm.FallbackWarmupSeconds, v => vm.FallbackWarmupSeconds = v, v => $"{v:0.0}s"));
		body.Children.Add(Kit.Toggle(L10n.Get("Wait for a pause in speech"), vm.SpeechPauseDeferEnabled, v => vm.SpeechPauseDeferEnabled = v));
		// The speech gap runs from 0 to 5 seconds in steps of 0.1, and the max wait from 0 to 30
		// in steps of 0.5.
		body.Children.Add(Kit.SliderRow(L10n.Get("Gap"), 0, 5, 0.1, vm.SpeechPauseDeferGap, v => vm.SpeechPauseDeferGap = v, v => $"{v:0.0}s"));
		body.Children.Add(Kit.SliderRow(L10n.Get("Max wait"), 0, 30, 0.5, vm.SpeechPauseDeferMaxWait, v => vm.SpeechPauseDeferMaxWait = v, v => $"{v:0.0}s"));
		body.Children.Add(Kit.Toggle(L10n.Get("At the end of a sentence"), vm.SpeechPauseDeferSentenceEnd, v => vm.SpeechPauseDeferSentenceEnd = v));
		return body;
	}

	/// <summary>Where each kind of incoming content appears (full screen, side screen or lower third).</summary>
	public static UIElement DynamicMedia(OverlayEditorViewModel vm)
	{
		// Rebuilt only when the current layout changes, because whether the side selector is
		// usable depends on it.
		var host = Kit.VStack(8);
		void Rebuild()
		{
			host.Children.Clear();
			host.Children.Add(Kit.Label(L10n.Get("Dynamic Media Routing"), 13, true));
			host.Children.Add(Kit.Caption(L10n.Get("Choose where each incoming content type appears. The scene builder can still move and resize the attached layout."), 11, 0.7));

			// Placement keys shared by the three placement combos; Placement turns each into its
			// localized label.
			string[] placements = ["fullScreen", "sideScreen", "lowerThird"];

			host.Children.Add(Kit.Row(L10n.Get("Current layout"),
				Kit.Combo(placements, vm.DynamicMediaPlacement, Placement, p => { vm.DynamicMediaPlacement = p; Rebuild(); }, width: 160), 0));

			var sideGrid = Kit.Row(L10n.Get("Side"),
				Kit.Combo(new[] { "left", "right" }, vm.DynamicMediaSide,
					s => L10n.Get(s == "left" ? "Left" : "Right"), s => vm.DynamicMediaSide = s, width: 120), 0);
			// With the side option unavailable the row stays visible but is dimmed to 0.4 opacity
			// and ignores input, rather than being removed.
			sideGrid.IsHitTestVisible = vm.DynamicMediaSideEnabled;
			sideGrid.Opacity = vm.DynamicMediaSideEnabled ? 1 : 0.4;
			host.Children.Add(sideGrid);

			host.Children.Add(Kit.Row(L10n.Get("Design"),
				Kit.Combo(OverlayRaw.DynamicMediaDesigns, vm.DynamicMediaDesign,
					d => L10n.Get(char.ToUpperInvariant(d[0]) + d[1..]), d => vm.DynamicMediaDesign = d, width: 140), 0));

			host.Children.Add(Kit.Label(L10n.Get("Incoming content"), 11, true));
			// The media and text routing combos store their choice without a rebuild, since
			// nothing else on the card depends on them.
			host.Children.Add(Kit.Row(L10n.Get("Images and video"),
				Kit.Combo(placements, vm.DynamicMediaMediaPlacement, Placement, p => vm.DynamicMediaMediaPlacement = p, width: 160), 0));
			host.Children.Add(Kit.Row(L10n.Get("Text"),
				Kit.Combo(placements, vm.DynamicMediaTextPlacement, Placement, p => vm.DynamicMediaTextPlacement = p, width: 160), 0));
			host.Children.Add(Kit.HStack(6,
				Kit.Glyph("\uE736", 12, Kit.Static("StatusWarningBrush")),
				Kit.Label(L10n.Get("AutoScripture always uses Lower Third."), 11, false, 0.8)));
		}
		Rebuild();
		return host;
	}

	/// <summary>
	/// Maps a placement key to its localized label; any key other than the first two, "lowerThird"
	/// included, reads "Lower Third".
	/// </summary>
	internal static string Placement(string p) => p switch
	{
		"fullScreen" => L10n.Get("Full Screen"),
		"sideScreen" => L10n.Get("Side Screen"),
		_ => L10n.Get("Lower Third"),
	};

	/// <summary>Shows sample content in a local preview only; nothing is sent to any output.</summary>
	public static UIElement DynamicMediaTest()
	{
		(string Title, string Text)[] items =
		[
			("Scripture", "John 3:16 — For God so loved the world, that he gave his only begotten Son"),
			("Headline", "Welcome to Sunday Worship"),
			("Lower Third", "Pastor Dana Whitfield · Lead Pastor"),
			("Image", "Sample Image"),
			("Video", "Sample Video")
		];

		// A text block pinned to the bottom of a 140-pixel black panel stands in for the output.
		var shown = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Bottom };
		var panel = new Grid { Height = 140, Background = Kit.Hex("#000000"), CornerRadius = new CornerRadius(6) };
		panel.Children.Add(shown);

		var buttons = new WrapFlow { HorizontalSpacing = 6, VerticalSpacing = 6 };
		// Each item gets a button that toggles its sample text in the panel; only the title is
		// localized.
		foreach (var (title, text) in items)
		{
			// Pressing the button whose text is already shown clears the panel; pressing any other
			// button replaces the text.
			void Toggle(String s) => shown.Text = shown.Text == s ? "" : s;
			var t = text;
			buttons.Children.Add(Kit.TextButton(L10n.Get(title), () => Toggle(t)));
		}

		return Kit.VStack(8, buttons, panel, Kit.Caption(L10n.Get("Shown here only. Never sent to the program, recordings, the stream or NDI."), 11, 0.7));
	}

	/// <summary>
	/// Only the every-scene toggle rebuilds; the media and commercial segments store their choice
	/// directly, so the captions read from the model refresh only when that toggle changes.
	/// </summary>
	public static UIElement NetworkLogo(NetworkLogoEditorViewModel n)
	{
		var host = Kit.VStack(8);
		void Rebuild()
		{
			host.Children.Clear();
			host.Children.Add(Kit.Caption(n.Caption, 11, 0.7));
			host.Children.Add(Kit.Row(L10n.Get("Logo is"),
				Kit.Segmented(new[] { "image", "video" }, n.Media, m => L10n.Get(m == "image" ? "Image" : "Video"), m => n.Media = m), 0));
			host.Children.Add(Kit.Row(L10n.Get("During commercial breaks"),
				Kit.Segmented(new[] { "hide", "show" }, n.DuringCommercials, m => L10n.Get(m == "hide" ? "Hide" : "Show"), m => n.DuringCommercials = m), 0));
			host.Children.Add(Kit.Caption(n.CommercialCaption, 11, 0.7));
			host.Children.Add(Kit.Toggle(L10n.Get("On every scene"), n.EveryScene, v => { n.EveryScene = v; Rebuild(); }));
			host.Children.Add(Kit.Caption(n.EveryCaption, 11, 0.7));
			// Opacity runs from 0.1 to 1.0 in steps of 0.01 and shows as a percentage, so 0.45
			// reads "45%".
			host.Children.Add(Kit.SliderRow(L10n.Get("Opacity"), 0.1, 1.0, 0.01, n.Opacity, v => n.Opacity = v, v => $"{(int)Math.Round(v * 100)}%"));
		}
		Rebuild();
		return host;
	}

	/// <summary>The logo's own media controls — the same fields as the plain image/video overlay types.</summary>
	public static UIElement NetworkLogoMedia(OverlayEditorViewModel vm, NetworkLogoEditorViewModel n)
	{
		// The media kind is read once here, so the picker filter, the label and the caption follow
		// the kind set when this card was built.
		var video = n.Media == "video";
		// Video shows the model's VideoFileName; image shows the picked file's name, or "No file
		// selected" when no path is set.
		var path = video ? vm.VideoFileName : string.IsNullOrEmpty(vm.ImagePath) ? L10n.Get("No file selected") : Kit.FileName(vm.ImagePath);
		var name = Kit.Label(path);
		var choose = Kit.TextButton(L10n.Get("Choose..."), async () =>
		{
			var picked = await Kit.PickFile(video ? Kit.VideoTypes : Kit.ImageTypes);
			if (picked is null) return;
			if (video) vm.VideoPath = picked; else vm.ImagePath = picked;
			// After a pick only the label text changes; unlike the Image and Video cards this card
			// does not probe the file to resize the overlay.
			name.Text = Kit.FileName(picked);
		});
		return Kit.VStack(8,
			Kit.HStack(8, name, choose),
			video ? Kit.Caption(L10n.Get("Supported formats: MP4, MOV, M4V"), 11, 0.7) : Kit.Caption(L10n.Get("Supported formats: PNG, JPEG, GIF"), 11, 0.7));
	}

	/// <summary>
	/// Rebuilt after any change that alters line order, line count or a conditional section; plain
	/// value edits write straight to the model.
	/// </summary>
	public static UIElement Ticker(TickerEditorViewModel t)
	{
		var host = Kit.VStack(8);
		void Rebuild()
		{
			host.Children.Clear();
			host.Children.Add(Kit.Label(L10n.Get("Ticker"), 13, true));
			host.Children.Add(Kit.Caption(t.Caption, 11, 0.7));

			host.Children.Add(Kit.Label(L10n.Get("Lines"), 11, true));
			// Builds one row per line from a ToList snapshot of Lines; every handler identifies
			// its line by Id rather than by position.
			foreach (var line in t.Lines.ToList())
			{
				// Columns: an auto-width checkbox, a star-width text field taking the remaining
				// space, then three auto columns (2 to 4) for up, down and delete.
				var row = new Grid { ColumnSpacing = 4 };
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
				row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				for (var i = 0; i < 3; i++)
					row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

				var on = new CheckBox { IsChecked = line.IsEnabled, MinWidth = 0 };
				ToolTipService.SetToolTip(on, L10n.Get("Show this line in the crawl"));
				// Enabling or disabling a line saves at once with no rebuild; an indeterminate
				// checkbox counts as off.
				on.Click += (_, _) => t.SetLineEnabled(line.Id, on.IsChecked ?? false);
				row.Children.Add(on);

				var text = Kit.Field(L10n.Get("Ticker line"), line.Text, v => t.SetLineText(line.Id, v));
				Grid.SetColumn(text, 1);
				row.Children.Add(text);

				var up = Kit.IconButton("\uE70E", L10n.Get("Move up"), () => { t.MoveLine(line.Id, -1); Rebuild(); }, 10);
				// Move buttons are disabled where CanMoveUp or CanMoveDown says so; a move passes
				// -1 or +1 and then rebuilds so order and button states refresh.
				up.IsEnabled = t.CanMoveUp(line.Id);
				var down = Kit.IconButton("\uE70D", L10n.Get("Move down"), () => { t.MoveLine(line.Id, 1); Rebuild(); }, 10);
				down.IsEnabled = t.CanMoveDown(line.Id);
				var delete = Kit.IconButton("\uE74D", L10n.Get("Delete this line"), () => { t.DeleteLine(line.Id); Rebuild(); }, 10);
				Grid.SetColumn(up, 2); Grid.SetColumn(down, 3); Grid.SetColumn(delete, 4);
				row.Children.Add(up); row.Children.Add(down); row.Children.Add(delete);

				host.Children.Add(row);
			}
			// Adding a line rebuilds so the new row appears with its own controls.
			host.Children.Add(Kit.TextButton(L10n.Get("Add Line"), () => { t.AddLine(); Rebuild(); }));
			host.Children.Add(Kit.Divider());

			host.Children.Add(Kit.Row(L10n.Get("Position"), Kit.Segmented(new[] { "bottom", "top" }, t.Position, v => L10n.Get(v == "bottom" ? "Bottom" : "Top"), v => t.Position = v), 0));

			host.Children.Add(Kit.Row(L10n.Get("Picture"),
				Kit.Combo(new[] { "overlay", "squeezeFit", "squeezeStretch" }, t.Layout,
					v => L10n.Get(v switch { "overlay" => "On Top of Video", "squeezeFit" => "Squeeze — Keep Shape", _ => "Squeeze — Stretch" }),
					v => { t.Layout = v; Rebuild(); }, width: 220), 0));
			host.Children.Add(Kit.Caption(t.LayoutCaption, 11, 0.7));

			// Speed runs from 20 to 600 in steps of 5, and the truncated integer is passed to the
			// localized "%d pt/s" format.
			host.Children.Add(Kit.SliderRow(L10n.Get("Speed"), 20, 600, 5, t.Speed, v => t.Speed = v, v => L10n.Get("%d pt/s", (int)v)));
			host.Children.Add(Kit.Row(L10n.Get("Direction"), Kit.Segmented(new[] { "rightToLeft", "leftToRight" }, t.Direction,
				v => L10n.Get(v == "rightToLeft" ? "Right to Left" : "Left to Right"), v => t.Direction = v), 0));
			host.Children.Add(Kit.SliderRow(L10n.Get("Slide time"), 0, 3, 0.1, t.TransitionSeconds, v => t.TransitionSeconds = v, v => L10n.Get("%.1f s", v)));
			host.Children.Add(Kit.Toggle(L10n.Get("Fade the crawl at both ends"), t.EdgeFade, v => t.EdgeFade = v));

			host.Children.Add(Kit.Divider());
			// A blank or whitespace font name is stored as "System".
			host.Children.Add(Kit.Row(L10n.Get("Font"), Kit.Field("System", t.FontName, v => t.FontName = string.IsNullOrWhiteSpace(v) ? "System" : v, width: 160), 0));
			host.Children.Add(Kit.SliderRow(L10n.Get("Size"), 12, 120, 1, t.FontSize, v => t.FontSize = v, v => $"{(int)v}"));
			host.Children.Add(Kit.Row(L10n.Get("Weight"), Kit.Combo(TickerEditorViewModel.Weights, t.FontWeight,
				w => L10n.Get(char.ToUpperInvariant(w[0]) + w[1..]),
				w => t.FontWeight = w, width: 140), 0));
			host.Children.Add(Kit.Toggle(L10n.Get("All capitals"), t.IsUppercase, v => t.IsUppercase = v));
			host.Children.Add(Kit.HStack(12,
				Kit.ColorField(L10n.Get("Text"), t.TextColor, v => t.TextColor = v, withAlpha: false),
				Kit.ColorField(L10n.Get("Background"), t.BackgroundColor, v => t.BackgroundColor = v, withAlpha: false)));
			host.Children.Add(Kit.SliderRow(L10n.Get("Background opacity"), 0, 1, 0.01, t.BackgroundOpacity, v => t.BackgroundOpacity = v, v => $"{(int)Math.Round(v * 100)}%"));
			host.Children.Add(Kit.SliderRow(L10n.Get("Padding"), 0, 60, 1, t.BandPadding, v => t.BandPadding = v, v => $"{(int)v}"));

			host.Children.Add(Kit.Divider());
			host.Children.Add(Kit.Row(L10n.Get("Separator"), Kit.Combo(TickerEditorViewModel.Separators, t.Separator,
				s => L10n.Get(char.ToUpperInvariant(s[0]) + s[1..]),
				s => { t.Separator = s; Rebuild(); }, width: 140), 0));
			if (t.ShowsCustomSeparator)
			{
				host.Children.Add(Kit.Field(L10n.Get("Separator text"), t.CustomSeparator, v => t.CustomSeparator = v));
			}
			host.Children.Add(Kit.ColorField(L10n.Get("Separator color"), t.SeparatorColor, v => t.SeparatorColor = v, withAlpha: false));
			host.Children.Add(Kit.SliderRow(L10n.Get("Gap"), 0, 200, 2, t.ItemGap, v => t.ItemGap = v, v => $"{(int)v}"));

			// Turning the label on rebuilds to add its text, colour fields and caption; turning it
			// off removes them.
			host.Children.Add(Kit.Toggle(L10n.Get("Label at the leading edge"), t.ShowLabel, v => { t.ShowLabel = v; Rebuild(); }));
			if (t.ShowLabel)
			{
				host.Children.Add(Kit.Field(L10n.Get("Label"), t.LabelText, v => t.LabelText = v));
				host.Children.Add(Kit.HStack(12,
					Kit.ColorField(L10n.Get("Label text"), t.LabelTextColor, v => t.LabelTextColor = v, withAlpha: false),
					Kit.ColorField(L10n.Get("Label background"), t.LabelBackgroundColor, v => t.LabelBackgroundColor = v, withAlpha: false)));
				host.Children.Add(Kit.Caption(t.LabelCaption, 11, 0.7));
			}

			// The score and sponsor toggles and the unlock hint appear only when the model's
			// matching flags are set, checked again on each rebuild.
			if (t.ShowsScoreToggle) host.Children.Add(Kit.Toggle(L10n.Get("Include the live score"), t.IncludeScore, v => t.IncludeScore = v));
			if (t.ShowsSponsorToggle) host.Children.Add(Kit.Toggle(L10n.Get("Include sponsor lines"), t.IncludeSponsors, v => t.IncludeSponsors = v));
			if (t.ShowsUnlockHint) host.Children.Add(Kit.Caption(t.UnlockHint, 11, 0.7));
			host.Children.Add(Kit.Toggle(L10n.Get("Keep showing during commercial breaks"), t.ShowDuringCommercialBreaks, v => t.ShowDuringCommercialBreaks = v));
		}
		Rebuild();
		return host;
	}
}
