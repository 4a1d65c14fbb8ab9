/*
 * Keeps a current list of the attached displays and opens output windows on them. The constructor
 * takes a first snapshot with Screens, then starts a display-monitor DeviceWatcher. Its hot-plug
 * events are ignored until the first enumeration completes. After that, each event queues a fresh
 * snapshot on the dispatcher, compares it by display id with the stored one, and raises
 * ScreensChanged only when they differ. Dispose stops the watcher.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Platform;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Streaming;
using PelvaLia.Media.Platform;
using Windows.Devices.Display;
using Windows.Devices.Enumeration;

namespace PelvaLia.App.Platform;

/// <summary>The WinUI 3 full-screen / floating output window host (see <see cref="IOutputWindowHost"/>).</summary>
public sealed class OutputWindowHost : IOutputWindowHost, IDisposable
{
    private readonly MediaServices _media;
    private readonly Studio _studio;
    private readonly ILog _log;
    private readonly DispatcherQueue _queue;
    private DeviceWatcher? _watcher;
    private bool _enumerated;
    /// <summary>
    /// The last published snapshot. After construction it is read and replaced only inside the
    /// queued hot-plug callback.
    /// </summary>
    private IReadOnlyList<ExternalScreenInfo> _known;

    public OutputWindowHost(MediaServices media, Studio studio, ILog log, DispatcherQueue queue)
    {
        _media = media; _studio = studio; _log = log; _queue = queue;
        _known = Screens();
        try
        {
            _watcher = DeviceInformation.CreateWatcher(DisplayMonitor.GetDeviceSelector());
            _watcher.Added += (_, _) => OnHotPlug();
            _watcher.Removed += (_, _) => OnHotPlug();
            _watcher.Updated += (_, _) => OnHotPlug();
            // The watcher reports each existing monitor as Added during its first pass, and the
            // constructor's snapshot already covers those, so events are ignored until this flag
            // is set.
            _watcher.EnumerationCompleted += (_, _) => _enumerated = true;
            _watcher.Start();
        }
        catch (Exception ex)
        {
            log.Warn("Outputs", "Display hot-plug watching is not available", ex);
            // Without a watcher, ScreensChanged never fires and the list is only read on demand
            // through Screens.
            _watcher = null;
        }
    }

    public event Action<IReadOnlyList<ExternalScreenInfo>>? ScreensChanged;

    private void OnHotPlug()
    {
        if (!_enumerated) return;
        _queue.TryEnqueue(() =>
        {
            var next = Screens();
            // The comparison looks only at the ids, in order. A resolution change on the same
            // displays raises nothing, while [A, B] becoming [B, A] counts as a change.
            if (next.Select(s => s.Id).SequenceEqual(_known.Select(s => s.Id))) return;
            var previous = _known;
            _known = next;
            // Handlers get the previous list, not the new one; the new one comes from Screens.
            ScreensChanged?.Invoke(previous);
        });
    }

    public IReadOnlyList<ExternalScreenInfo> Screens()
    {
        try
        {
            var areas = DisplayArea.FindAll();
            var mainId = MainDisplayId();
            var names = MonitorNames.ByGdiDevice();
            var screens = new List<ExternalScreenInfo>();
            for (int i = 0; i < areas.Count; i++)
            {
                var a = areas[i];
                var r = a.OuterBounds;
                var friendly = MonitorNames.Friendly(a, names);
                // The index follows FindAll order. With no friendly name, the third area at
                // 1920×1080 gets the "Display %lld (%lld × %lld)" text with 3, 1920 and 1080.
                var label = friendly is null
                    ? L10n.Get("Display %lld (%lld × %lld)", new object[] { i + 1, r.Width, r.Height })
                    : L10n.Get("%@ (%lld × %lld)", new object[] { friendly, r.Width, r.Height });
                // The display holding the main window is marked main; only when that lookup yields
                // null does IsPrimary decide.
                screens.Add(new ExternalScreenInfo(
                    a.DisplayId.Value.ToString(), label,
                    IsMain: mainId is { } m ? a.DisplayId.Value == m : a.IsPrimary,
                    X: r.X, Y: r.Y, Width: r.Width, Height: r.Height));
            }
            return screens;
        }
        catch (Exception ex)
        {
            _log.Warn("Outputs", "The monitor list could not be read", ex);
            // An empty list on failure; a later hot-plug comparison then treats any readable
            // displays as a change.
            return [];
        }
    }

    /// <summary>The display that holds the main window. Null when there is no main window or the
    /// lookup throws.</summary>
    private static ulong? MainDisplayId()
    {
        try
        {
            var mainWindow = App.Main?.AppWindow;
            return mainWindow is null ? null
                : DisplayArea.GetFromWindowId(mainWindow.Id, DisplayAreaFallback.Nearest).DisplayId.Value;
        }
        catch (Exception) { return null; }
    }

    /// <summary>True when the displays are cloned — several active paths driving the same source.</summary>
    public bool IsMirroring() => DisplayTopology.IsCloned();

    public IOutputWindow OpenFullScreen(ExternalScreenInfo screen, OutputContent content)
    {
        var w = new OutputWindow(_media, _studio, L10n.Get("PelvaLia — %@", new object[] { content.Title }), _log, content);
        w.ShowFullScreen(screen);
        return w;
    }

    public IOutputWindow OpenFloating(Guid identity, OutputContent content)
    {
        var w = new OutputWindow(_media, _studio, L10n.Get("PelvaLia — %@", new object[] { content.Title }), _log, content);
        w.ShowFloating();
        return w;
    }

    public void Dispose()
    {
        try { _watcher?.Stop(); } catch (Exception) { }
    }
}
