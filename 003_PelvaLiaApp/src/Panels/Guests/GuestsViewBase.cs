/*
 * Builds the remote-guest screen wall shared by its hosts and registers where it appears.
 * GuestsViewBase hooks its view model and level events on Loaded and unhooks them on Unloaded.
 * Each change goes through Queue, which merges bursts into one dispatcher pass that clears the
 * rows and calls the subclass's Rebuild. Rebuild makes rows from Thumb and Small. Every GuestThumb
 * made this way is listed so that one timer, paced by the guest-row frame-rate setting, refreshes
 * them together. Registration runs at module load to register the tray pane and, once the shell is
 * ready, the guests section and its route.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Shell;
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Guests;
using PelvaLia.Core.ViewModels.Shell;
using Windows.ApplicationModel.DataTransfer;

namespace PelvaLia.App.Panels.Guests;

/// <summary>A per‑invite thumbnail: a <see cref="WriteableBitmap"/> the
/// already‑reduced 96×54 BGRA frame is written into, in place — no per‑frame
/// bitmap allocation.</summary>
public sealed class GuestThumb
{
	public const int Width = 96;
	public const int Height = 54;

	/// <summary>
	/// The bitmap is 96×54 but is shown at 48×27, half size on each axis.
	/// </summary>
	public Image Picture { get; } = new Image {
		Width = 48,
		Height = 27,
		Stretch = Stretch.Fill,
	};

	private readonly WriteableBitmap _bitmap = new(Width, Height);

	/// <summary>Hands back the reduced BGRA frame, or null when this invite has
	/// no video yet.</summary>
	public Func<BgraFrame?>? Source { get; set; }

	public GuestThumb()
	{
		Picture.Source = _bitmap;
	}

	/// <summary>Pull the newest frame in and write it in place.</summary>
	public bool Refresh()
	{
		// A null Source and a Source that returns null both end here with false, so the timer can
		// call this every tick before video arrives.
		var f = Source?.Invoke();
		if (f is not BgraFrame frame) return false;
		var pixels = GuestThumbnail.Render(frame, Width, Height);
		if (pixels is null) return false;
		// The bytes overwrite the bitmap's existing buffer, and Invalidate makes the image redraw
		// with them.
		using var stream = _bitmap.PixelBuffer.AsStream();
		stream.Write(pixels, 0, pixels.Length);
		_bitmap.Invalidate();
		return true;
	}
}

/// <summary>
/// Everything the guest screen wall needs that does not depend on where the
/// wall is hosted — the per‑guest thumbnails, the invite QR dialog and the
/// refresh wiring.
/// </summary>
public abstract class GuestsViewBase : UserControl
{
	protected readonly ShellViewModel Shell;
	protected readonly GuestsPanelViewModel Vm;
	protected readonly StackPanel Host;

	/// <summary>All the row thumbnails, so one DispatcherTimer (see
	/// <c>Settings.GuestRowFrameRate</c>) refreshes them together.</summary>
	private readonly List<GuestThumb> _thumbs = new();
	private DispatcherQueueTimer? _timer;

	protected GuestsViewBase(ShellViewModel shell, bool scroll = true)
	{
		Shell = shell;
		Vm = new GuestsPanelViewModel(shell.Studio);
		Host = new StackPanel { Spacing = 8, Padding = new Thickness(8) };
		Content = scroll
			? new ScrollViewer
			{
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				Content = Host,
			}
			: Host;
		// Loaded and Unloaded can fire more than once as the control moves in and out of the tree,
		// so Attach always starts by calling Detach.
		Loaded += (_, _) => Attach();
		Unloaded += (_, _) => Detach();
	}

	protected void Attach()
	{
		// Calling Detach first prevents a second Loaded from subscribing Queue twice or leaving an
		// earlier timer running.
		Detach();
		Vm.Changed += Queue;
		Shell.Level.Changed += Queue;
		_timer = DispatcherQueue.CreateTimer();
		_timer.Tick += (_, _) =>
		{
			foreach (var thumb in _thumbs) thumb.Refresh();
		};
		RestartTimer();
		Queue();
	}

	private void RestartTimer()
	{
		if (_timer is null) return;
		// The 0.05 floor keeps a zero or negative setting from dividing by zero. Example: a
		// setting of 10 gives 100 ms, and 0 gives 20 s.
		double fps = Math.Max(0.05, Shell.Studio.Settings.GuestRowFrameRate);
		_timer.Interval = TimeSpan.FromSeconds(1.0 / fps);
		_timer.Start();
	}

	protected void Detach()
	{
		Vm.Changed -= Queue;
		Shell.Level.Changed -= Queue;
		_timer?.Stop();
		_timer = null;
	}

	private bool _pending;

	protected void Queue()
	{
		// _pending merges many Changed events into one rebuild. A null DispatcherQueue means there
		// is no UI thread to post to, so the request is dropped.
		if (_pending || DispatcherQueue is null) return;
		_pending = true;
		DispatcherQueue.TryEnqueue(() =>
		{
			_pending = false;
			Host.Children.Clear();
			// Clearing the list before Rebuild stops the timer from refreshing thumbnails of rows
			// that were removed.
			_thumbs.Clear();
			// This picks up a changed frame-rate setting on each rebuild.
			RestartTimer();
			Rebuild();
		});
	}

	protected abstract void Rebuild();

	protected GuestThumb Thumb(string guestId, bool hasVideo)
	{
		var thumb = new GuestThumb
		{
			Source = () => guestId is null ? null : Vm.PreviewFrame(guestId)?.ReadCpuCopy(),
		};
		_thumbs.Add(thumb);
		// An immediate refresh shows a frame right away instead of waiting up to one timer
		// interval.
		if (hasVideo) thumb.Refresh();
		return thumb;
	}

	protected static Button Small(string text, Action click, bool accent = false, string? tip = null, bool enabled = true)
	{
		var b = Kit.TextButton(text, click, accent, tip);
		b.IsEnabled = enabled;
		return b;
	}

	protected async System.Threading.Tasks.Task ShowInviteQr(string url)
	{
		var modules = InviteQr.Modules(url);
		// Only the first dimension is read, so the module array is treated as square.
		int n = modules.GetLength(0);
		var grid = new Canvas { Width = n, Height = n, Background = new SolidColorBrush(Microsoft.UI.Colors.White) };
		var ink = new SolidColorBrush(Microsoft.UI.Colors.Black);
		for (int y = 0; y < n; y++)
		{
			for (int x = 0; x < n; x++)
			{
				if (!modules[y, x]) continue;
				// Each dark module becomes a 1×1 rectangle on an n×n canvas. The Viewbox then
				// scales it, for example 25 modules to 280 px is a factor of 11.2.
				var cell = new Microsoft.UI.Xaml.Shapes.Rectangle { Width = 1, Height = 1, Fill = ink };
				Canvas.SetLeft(cell, x);
				Canvas.SetTop(cell, y);
				grid.Children.Add(cell);
			}
		}
		var qr = new Viewbox { Width = 280, Height = 280, Child = grid };

		var urlText = new TextBlock {
			Text = url,
			IsTextSelectionEnabled = true,
			TextWrapping = TextWrapping.Wrap,
			MaxWidth = 280,
			FontSize = 11,
			Opacity = 0.7,
		};
		var panel = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
		panel.Children.Add(qr);
		panel.Children.Add(urlText);

		var dialog = new ContentDialog {
			Title = PelvaLia.Core.Localization.L10n.Get("Invite QR Code"),
			Content = panel,
			CloseButtonText = PelvaLia.Core.Localization.L10n.Get("Done"),
		};
		// A ContentDialog in WinUI 3 needs a XamlRoot before ShowAsync, so it borrows this
		// control's root.
		dialog.XamlRoot = XamlRoot;
		await dialog.ShowAsync();
	}

	/// <summary>Copy a invite URL / viewer URL to the clipboard.</summary>
	protected static void CopyToClipboard(string text)
	{
		var package = new DataPackage();
		package.SetText(text);
		Clipboard.SetContent(package);
	}
}

internal static class Registration
{
	public static readonly TraySurface Surface =
		new(TraySurfaceKind.Guests, "guests") { PreferredMinWidth = 0 };

	[System.Runtime.CompilerServices.ModuleInitializer]
	internal static void Init()
	{
		// The pane factory is registered by the surface's id, and it builds a new GuestsPane for
		// each shell.
		TrayPanelRegistry.Register(Surface.Id,
			shell => new GuestsPane(shell),
			"Remote Guests", false);

		ShellSlots.WhenReady(shell =>
		{
			ShellSlots.Guests.Content =
				new GuestsSection(shell);
			// The route opens the guests surface in the tray, together with a check of whether the
			// remoteGuests module is unlocked.
			shell.Router.Register("pack.creators.remoteGuests",
				() => shell.Tray.Present(Surface),
				() => shell.ModuleUnlocked("remoteGuests"),
				null);
		});
	}
}
