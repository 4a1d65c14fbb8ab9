namespace PelvaLia.Core.ViewModels.Streaming;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelvaLia.Core.Localization;

    /// <summary>Arranges the multiview tiles inside the window. Pure so the maths is testable.</summary>
    public static class MultiviewLayout
    {
        /// <summary>Gap between tiles and from the window edge.</summary>
        public const double Gap = 2;
        /// <summary>Corner radius of each tile.</summary>
        public const double CornerRadius = 4;
        /// <summary>How much of a tile's short side the name label takes.</summary>
        public const double LabelFraction = 0.06;
        /// <summary>Stroke width of the tally border around the active source.</summary>
        public const double ProgramBorder = 3;

        /// <summary>How many columns and rows best fit `count` tiles, close to square.</summary>
        public static (int Cols, int Rows) Grid(int count)
        {
            // An empty or negative count gives zero rows, which Cells treats as nothing to lay
            // out.
            if (count <= 0)
            {
                return (1, 0);
            }
            // For example, 5 tiles give 3 columns and 2 rows, and 17 tiles give 4 columns and 5
            // rows. Above 9 tiles the column count stays at 4 and only rows grow.
            var cols = count == 1 ? 1 : count <= 4 ? 2 : count <= 9 ? 3 : 4;
            return (cols, (count + cols - 1) / cols);
        }

        /// <summary>
        /// The rectangle of each tile within a `width` by `height` area, in row-major order.
        /// The last tile of an incomplete row keeps its cell width rather than stretching.
        /// </summary>
        public static IReadOnlyList<(double X, double Y, double W, double H)> Cells(
            int count, double width, double height)
        {
            var (cols, rows) = Grid(count);
            var rects = new List<(double X, double Y, double W, double H)>();
            if (rows == 0)
            {
                return rects;
            }
            // Gaps sit only between cells, not at the edges. For example, 1920 wide with 3 columns
            // gives (1920 - 4) / 3 ≈ 638.7.
            var cellW = (width - Gap * (cols - 1)) / cols;
            var cellH = (height - Gap * (rows - 1)) / rows;
            for (var i = 0; i < count; i++)
            {
                // Tile 4 of 5 in 3 columns lands at column 1, row 1. The short last row is
                // left-aligned and keeps the full cell width.
                rects.Add((i % cols * (cellW + Gap), i / cols * (cellH + Gap), cellW, cellH));
            }
            return rects;
        }

        /// <summary>Font size for a tile's name label based on the tile's short side.</summary>
        public static double LabelSize(double cellWidth, double cellHeight)
        {
            // For example, a 638 by 358 tile gives 358 * 0.06 ≈ 21.5.
            return Math.Min(cellWidth, cellHeight) * LabelFraction;
        }
    }

    /// <summary>
    /// What one monitor is showing.
    /// Usage:
    ///     outputs.SendToScreen(screenId, OutputContent.Camera(id, name));
    ///     new OutputContent(OutputContentKind.Program);
    /// </summary>
    public sealed record OutputContent(
        OutputContentKind Kind,
        Guid? CameraId = null,
        string Name = "")
    {
        /// <summary>Switching to Program needs no extra data.</summary>
        public static readonly OutputContent Program =
            new(OutputContentKind.Program);

        /// <summary>The grid of cameras.</summary>
        public static readonly OutputContent Multiview =
            new(OutputContentKind.Multiview);

        public static OutputContent Camera(Guid id, string name)
        {
            return new OutputContent(OutputContentKind.Camera, id, name);
        }

        /// <summary>Title bar text of the output window.</summary>
        public string Title => Kind switch
        {
            OutputContentKind.Camera => Name,
            OutputContentKind.Multiview => L10n.Get("Multiview"),
            _ => L10n.Get("Program Output")
        };

        /// <summary>
        /// Suffix shown in the Others submenu, in parentheses: the camera's name, Multiview or Program.
        /// </summary>
        public string Suffix => Kind switch
        {
            OutputContentKind.Camera => $"({Name})",
            OutputContentKind.Multiview => $"({L10n.Get("Multiview")})",
            _ => $"({L10n.Get("Program")})"
        };
    }

    /// <summary>External screens as PelvaLia sees them, and the outputs that go to them.</summary>
    public sealed class ExternalOutputs
    {
        readonly IOutputWindowHost host;
        readonly Dictionary<string, IOutputWindow> _full = new();
        readonly Dictionary<string, OutputContent> _fullContent = new();
        readonly Dictionary<Guid, IOutputWindow> _floating = new();
        /// <summary>Raised whenever something that the statuses show may have changed.</summary>
        public event Action? Changed;
        /// <summary>Reason the last request could not be met, shown to the operator. Null once a request succeeds.</summary>
        public string? Message { get; private set; }
        /// <summary>Monitors that can take an output. Excludes the main monitor.</summary>
        public IReadOnlyList<ExternalScreenInfo> Screens()
        {
            // The main monitor is left out, so an output never opens over the operator's own
            // display.
            return host.Screens().Where(s => !s.IsMain).ToList();
        }

        /// <summary>Camera IDs+names currently available, for the multiview content picker. Must never throw.</summary>
        public Func<IReadOnlyList<(Guid Id, string Name)>> Cameras { get; set; } =
            () => [];

        /// <summary>The content of the output currently shown on this monitor, or null if none.</summary>
        public OutputContent? ContentOn(string screenId)
        {
            return _fullContent.GetValueOrDefault(screenId);
        }

        /// <summary>Suffix for this monitor's submenu entry, empty when nothing is sending to it.</summary>
        public string SuffixFor(string screenId)
        {
            return ContentOn(screenId)?.Suffix ?? "";
        }

        /// <summary>True while an output is going to this monitor.</summary>
        public bool IsSending(string screenId) => _full.ContainsKey(screenId);

        /// <summary>How many windows are floating right now, for the submenu's wording.</summary>
        public int FloatingCount => _floating.Count;

        /// <summary>True while anything at all is being sent.</summary>
        public bool Any => _full.Count > 0 || _floating.Count > 0;

        public ExternalOutputs(IOutputWindowHost host)
        {
            this.host = host;
        }

        /// <summary>Send content to this monitor, replacing whatever it was already showing.</summary>
        public void SendToScreen(string screenId, OutputContent? content = null)
        {
            // An unknown id, or the main screen's id, is ignored without changing Message or
            // raising Changed.
            var screen = Screens().FirstOrDefault(s => s.Id == screenId);
            if (screen == null)
            {
                return;
            }
            // No content means Program.
            content = content ?? OutputContent.Program;
            CloseFullScreen(screenId);
            var window = host.OpenFullScreen(screen, content);
            _full[screenId] = window;
            _fullContent[screenId] = content;
            window.Closed += () =>
            {
                // SendToScreen closes the old window before opening its replacement, so the old
                // window's Closed can fire after the new one is stored under the same screen. The
                // reference check lets only the current window clear the entry.
                if (_full.TryGetValue(screenId, out var current) && ReferenceEquals(current, window))
                {
                    _full.Remove(screenId);
                    _fullContent.Remove(screenId);
                    // Closing by the operator also clears any stale message.
                    Message = null;
                    Changed?.Invoke();
                }
            };
            Message = null;
            Changed?.Invoke();
        }

        /// <summary>A floating window the operator positions wherever it is convenient.</summary>
        public void OpenFloating()

        {
            OpenFloating(OutputContent.Program);
        }

        public void OpenFloating(OutputContent content)
        {
            // A fresh id per window lets several floating windows coexist.
            var id = Guid.NewGuid();
            var window = host.OpenFloating(id, content);
            _floating[id] = window;
            window.Closed += () =>
            {
                // This is false when CloseAllFloating already cleared the entry. Changed is then
                // raised once by the caller instead of once per window.
                if (_floating.Remove(id))
                {
                    Changed?.Invoke();
                }
            };
            Message = null;
            Changed?.Invoke();
        }

        /// <summary>Closes every floating window.</summary>
        public void CloseFloating()
        {
            // When nothing is floating, Changed is not raised.
            if (_floating.Count == 0)
            {
                return;
            }
            CloseAllFloating();
            Changed?.Invoke();
        }

        public void StopScreen(string screenId)
        {
            // Stopping a screen also closes every floating window, so floating windows count as
            // having had outputs.
            var hadOutputs = _full.ContainsKey(screenId) || _floating.Count > 0;
            CloseFullScreen(screenId);
            CloseAllFloating();
            // Null when something was stopped, which clears any earlier message.
            Message = ExternalOutputText.StopOutcome(hadOutputs, host.IsMirroring());
            Changed?.Invoke();
        }

        public void StopAll()
        {
            var hadOutputs = Any;
            // A copy is taken because CloseFullScreen removes keys from _full.
            foreach (var id in _full.Keys.ToList())
            {
                CloseFullScreen(id);
            }
            CloseAllFloating();
            Message = ExternalOutputText.StopOutcome(hadOutputs, host.IsMirroring());
            Changed?.Invoke();
        }

        /// <summary>
        /// Call this whenever the set of screens may have changed. An output on a screen
        /// that is still there survives; only outputs whose screen is actually gone are
        /// stopped, and the operator is told, since silently dropping one would be worse.
        /// </summary>
        public void ScreensChanged(IReadOnlyList<ExternalScreenInfo> previous)
        {
            var now = Screens().Select(s => s.Id).ToHashSet();
            // Only windows whose screen has vanished are closed. The copy lets CloseFullScreen
            // remove entries while looping.
            foreach (var id in _full.Keys.Where(id => !now.Contains(id)).ToList())
            {
                // Read the name from the old list, since the screen is already gone.
                var name = previous.FirstOrDefault(s => s.Id == id)?.Name ?? id;
                CloseFullScreen(id);
                // If several screens vanish at once, only the last name is kept in Message.
                Message = ExternalOutputText.Disconnected(name);
            }
            // Raised even when nothing closed, since the screen list itself may have changed.
            Changed?.Invoke();
        }

        void CloseFullScreen(string screenId)
        {
            // Content is removed even when no window exists, so the two dictionaries never
            // disagree.
            _fullContent.Remove(screenId);
            // The entry is removed before Close so that a Closed handler firing during Close finds
            // nothing and neither clears Message nor raises Changed. That keeps the Message that
            // StopScreen, StopAll or ScreensChanged sets afterwards.
            if (!_full.Remove(screenId, out var window))
            {
                return;
            }
            window.Close();
        }

        void CloseAllFloating()
        {
            // Copy and clear first. Each Closed handler's Remove then returns false, so closing n
            // windows raises no per-window Changed, and the dictionary is not changed while it is
            // enumerated.
            var windows = _floating.Values.ToList();
            _floating.Clear();
            foreach (var window in windows)
            {
                window.Close();
            }
        }
    }

    /// <summary>A screen as the host reports it.</summary>
    public sealed record ExternalScreenInfo(
        string Id,
        string Name,
        bool IsMain,
        int X,
        int Y,
        int Width,
        int Height);



    /// <summary>Hooks the Output menu uses to reach each output.</summary>

    public static class OutputsHub
    {
        /// <summary>Switch the NDI output on and off.</summary>
        public static Func<string, bool?> SetNdi { get; set; } = null!;
        /// <summary>The name the NDI source is found under on the network, or null until the engine has reported one.</summary>
        public static Func<string?> NdiName { get; set; } = null!;
        /// <summary>How many devices are receiving the NDI feed right now.</summary>
        public static Func<int> NdiConnections { get; set; } = null!;
        /// <summary>
        /// Every hook here starts as null and must be assigned before use. Invoking an unassigned
        /// one throws NullReferenceException.
        /// </summary>
        public static Func<bool> VirtualCameraSupported { get; set; } = null!;
        public static Func<bool> VirtualCameraInstalled { get; set; } = null!;
        public static Func<Task<bool>> InstallVirtualCamera { get; set; } = null!;
        /// <summary>The camera-source DLL's file name when it is not on disk, else null.</summary>
        public static Func<string?> VirtualCameraMissing { get; set; } = null!;
        public static Func<bool, Task<bool>> SetVirtualCamera { get; set; } = null!;
        public static Func<string?> VirtualCameraName { get; set; } = null!;
        public static ExternalOutputs External { get; set; } = null!;
    }

    /// <summary>Wording for the Output menu. Names of other people's products stay in English wherever they are used.</summary>
    public static class ExternalOutputText
    {
        public static string Disconnected(string screenName)
        {
            return L10n.Get("'%@' disconnected. It was showing an output from this Mac.", screenName);
        }

        /// <summary>The reason shown when a stop request did nothing. Null when something was stopped.</summary>
        public static string? StopOutcome(bool hadOutputs, bool isMirroring)
        {
            if (hadOutputs)
            {
                return null;
            }
            // Nothing was stopped and nothing is mirrored, so there is simply nothing to stop.
            if (!isMirroring)
            {
                return L10n.Get("PelvaLia is not sending anything to another screen right now.");
            }
            // Nothing was stopped, yet the external screen still shows this display because the
            // system is mirroring it.
            return L10n.Get("This PC is mirroring its screen, so the TV shows whatever is on this display. PelvaLia cannot stop that: change the mode in Windows display settings (Win+P).");
        }
    }
