using System.Text.Json.Nodes;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Compositing;
using PelvaLia.Core.Json;
using PelvaLia.Core.State;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// The per-source virtual window — one region of the source, red box on the preview
/// (2026-07-19-PortableCameraPTZ.md §8, §10.1).
///
/// Execution is deliberately host-free: the Studio supplies every timer, source-size lookup,
/// persistence hook, suppression check and tunable as a closure, so rotating the shot needs no
/// edit here (§22.3). Every source type is handled the same way — the host reports the size the
/// next frame is *actually* composed at, and the clamps size the window against it.
/// </summary>
public sealed class WindowVirtualPtz(WindowVirtualPtz.Hooks hooks) : IVirtualPtz
{
    private readonly Hooks _h = hooks;

    /// <summary>
    /// Every dictionary is touched only under this gate, and the hooks are called while it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<Guid, VirtualPtzWindow> _windows = new();
    private readonly Dictionary<Guid, Velocity> _velocities = new();
    private readonly Dictionary<Guid, Glide> _glides = new();
    private readonly Dictionary<Guid, double> _lastAdvanced = new();
    // Last good rebuilt-shot size — helps size the window against it even in the instant
    // before the host reports one. The clamps take live values first.
    private readonly Dictionary<Guid, (double W, double H)> _knownSizes = new();
    private (double W, double H)? SizeOf(Guid id)
    {
        // Only a positive size is cached. A zero or missing report falls back to the last good
        // size, or to null if none was ever seen.
        if (_h.SourceSize(id) is var s && s is { W: > 0, H: > 0 })
        { _knownSizes[id] = (s.Value.W, s.Value.H); return s; }
        return _knownSizes.TryGetValue(id, out var last) ? last : null;
    }

    /// <summary>
    /// Eligibility needs a size that is actually known (§10). Without the <c>SizeOf</c>
    /// requirement a source lifted to <see cref="VirtualPtzWindow.Full"/> with a bound glide
    /// reports no crop at all — then <c>AirCropRect</c> (gliding) and <c>CropRect</c>
    /// (eligible) would disagree about the whole frame.
    /// </summary>
    private bool IsEligible(Guid id)
        => !_h.IsPtzCapable(id)
           && SizeOf(id) is { } s && VirtualPtzEngine.IsEligible(s.W, s.H);

    public bool IsFixedActive(Guid sourceId)
    { lock (_gate) return IsEligible(sourceId) && !_h.IsSuppressed(sourceId); }

    public bool IsActive(Guid sourceId)
    { lock (_gate) return IsFixedActive(sourceId) || HasActionWindowLocked(sourceId); }

    public bool HasActionWindow(Guid sourceId)
    { lock (_gate) return HasActionWindowLocked(sourceId); }

    private bool HasActionWindowLocked(Guid id)
        => _actionWindows.Contains(id) && !_h.IsSuppressed(id);

    public bool CanCropHead(Guid sourceId)
    {
        lock (_gate)
            return _h.IsPtzCapable(sourceId) && !_h.IsSuppressed(sourceId)
                   && SizeOf(sourceId) is { } s
                   && VirtualPtzEngine.IsEligible(s.W, s.H);
    }

    public bool IsReleasingActionWindow(Guid sourceId)
    { lock (_gate) return _releaseTokens.ContainsKey(sourceId); }

    private double MinimumSize(Guid id)
        => SizeOf(id) is { } s
            ? VirtualPtzEngine.MinimumSize(_h.Tuning().MinimumWindowShortSide, s.W, s.H, Aspect(id))
            : 1.0;

    private double Aspect(Guid id)
        => SizeOf(id) is { } s
            ? AutoFramingEngine.NormalizedAspect(_h.Tuning().ProgramAspect, new SizeD(s.W, s.H))
            : 1.0;

    public RectD? AirCropRect(Guid sourceId)
    {
        lock (_gate)
        {
            // Null tells the compositor to show the uncropped source.
            if (!IsFixedActive(sourceId) && !HasActionWindowLocked(sourceId)) return null;
            return VirtualPtzEngine.CropRect(Advance(sourceId), Aspect(sourceId));
        }
    }

    public VirtualPtzWindow CurrentWindow(Guid sourceId)
    { lock (_gate) return Advance(sourceId); }

    /// <summary>
    /// Advance an in-progress glide or move to "now". Called by the entries that read or move
    /// the window, so a finished glide settles on the frame it ends.
    /// </summary>
    private VirtualPtzWindow Advance(Guid id)
    {
        var now = _h.Now();
        // Restored is used only when nothing is held in memory yet, such as first use or after an
        // action-window cleanup.
        var w = _windows.TryGetValue(id, out var existing) ? existing : Restored(id);
        var t = _h.Tuning();
        var aspect = Aspect(id);
        var floor = MinimumSize(id);

        if (_glides.TryGetValue(id, out var glide))
        {
            var elapsed = now - glide.StartedAt;
            // A zero or negative duration counts as complete, so such a glide lands on its target
            // at the next read.
            var linear = glide.Duration > 0 ? elapsed / glide.Duration : 1.0;
            w = glide.Ramp is { } ramp
                ? VirtualPtzEngine.InterpolatedEased(glide.From, glide.To,
                    VirtualPtzEngine.RampedProgress(elapsed, glide.Duration, ramp))
                : VirtualPtzEngine.Interpolated(glide.From, glide.To, linear);
            // Completion is judged by linear time, not eased progress, so an eased glide still
            // ends exactly when its duration runs out.
            if (linear >= 1)
            {
                _glides.Remove(id);
                Settle(id, w);
            }
        }
        else if (_velocities.TryGetValue(id, out var v) && v.IsMoving
                 && _lastAdvanced.TryGetValue(id, out var prev))
        {
            // A step is taken only when a previous read time exists. Each read restarts the
            // interval, so the rate applies to wall time whoever reads.
            w = VirtualPtzEngine.Stepped(w, v.Pan, v.Tilt, v.Zoom, now - prev,
                t.PanRate, t.ZoomRate, floor, aspect);
        }
        else if (w != VirtualPtzWindow.Full)
        {
            // Read-time clamp: the rebuilt shot is the true input, so a zoom request can't
            // bind the shot before it has finished rebuilding — or at all (§7.3).
            w = VirtualPtzEngine.Clamped(w, aspect, floor);
        }

        // Every read stores both the window and the time, so the next step measures only the time
        // since this read.
        _windows[id] = w;
        _lastAdvanced[id] = now;
        return w;
    }

    /// <summary>
    /// The window a source last settled on. Backstopped by the host's persisted value, which
    /// is what makes the framing survive an application restart with nothing loaded.
    /// </summary>
    private VirtualPtzWindow Restored(Guid id)
    {
        // Action windows start fresh on every launch (§14.2) — do not restore from disk.
        if (_actionWindows.Contains(id)) return VirtualPtzWindow.Full;
        return _h.LoadWindow(id) ?? VirtualPtzWindow.Full;
    }

    private void Settle(Guid id, VirtualPtzWindow window)
    {
        // Action windows must NOT be persisted (§14.2): every launch begins with no action
        // window anyway.
        if (_actionWindows.Contains(id)) return;
        _h.SaveWindow(id, window);
    }

    // -- Commands ---------------------------------------------------------------

    /// <summary>
    /// One seam for the whole front: the mouse wheel, a macro and a control surface all emit a
    /// <see cref="PtzCommand"/> (2026-07-19-PortableCameraPTZ.md §22.2). The virtual branches
    /// are the five below.
    /// </summary>
    public void Handle(PtzCommand command, Guid sourceId)
    {
        lock (_gate)
        {
            switch (command)
            {
                case PtzCommand.PanTilt pt:
                    // Advancing first captures how far a running glide had got, so the manual move
                    // starts from that frame.
                    BeginManualMove(sourceId);
                    Vel(sourceId).Pan = pt.Pan;
                    Vel(sourceId).Tilt = pt.Tilt;
                    // A command with every speed at zero ends the move here rather than leaving an
                    // idle velocity entry.
                    EndIfStill(sourceId);
                    break;
                case PtzCommand.Zoom z:
                    BeginManualMove(sourceId);
                    Vel(sourceId).Zoom = z.Speed;
                    EndIfStill(sourceId);
                    break;
                case PtzCommand.Stop:
                    // Advancing before dropping the motion keeps the travel made up to this
                    // moment.
                    Advance(sourceId);
                    _velocities.Remove(sourceId);
                    _glides.Remove(sourceId);
                    Settle(sourceId, _windows.GetValueOrDefault(sourceId, VirtualPtzWindow.Full));
                    break;
                case PtzCommand.StorePreset sp:
                    // Store what the operator is looking at — the window as it stands now.
                    _h.SavePreset(sourceId, sp.Index, Advance(sourceId));
                    break;
                case PtzCommand.RecallPreset rp:
                    if (_h.LoadPreset(sourceId, rp.Index) is { } preset)
                        StartGlide(sourceId, preset, rp.Speed);
                    break;
            }
        }
    }

    private Velocity Vel(Guid id)
        => _velocities.TryGetValue(id, out var v) ? v : _velocities[id] = new Velocity();

    /// <summary>
    /// Taking the controls back mid-glide hands the window to the hand exactly where the
    /// machine had got to (§8.3).
    /// </summary>
    private void BeginManualMove(Guid id)
    {
        Advance(id);
        _glides.Remove(id);
    }

    /// <summary>
    /// A command at speed zero (wheel released, a surface knob back on centre) ends the move
    /// and settles the window where it stands (§2).
    /// </summary>
    private void EndIfStill(Guid id)
    {
        if (_velocities.TryGetValue(id, out var v) && v.IsMoving) return;
        _velocities.Remove(id);
        Settle(id, _windows.GetValueOrDefault(id, VirtualPtzWindow.Full));
    }

    /// <summary>
    /// Whether a spatial move is still travelling (§15.3). Reads the clock first: any code
    /// waiting out the gesture boundary must see a finished glide as finished.
    /// </summary>
    public bool IsGliding(Guid sourceId)
    {
        lock (_gate)
        {
            Advance(sourceId);
            return _glides.ContainsKey(sourceId);
        }
    }

    /// <summary>
    /// Glide length for a speed: the tuned <c>GlideSeconds</c> at speed 0.5, scaled inversely
    /// with the speed, which is held between 0.05 and 1.
    /// </summary>
    public double GlideSeconds(double speed)
        => _h.Tuning().GlideSeconds * 0.5 / Math.Min(1.0, Math.Max(0.05, speed));

    private void StartGlide(Guid id, VirtualPtzWindow target, double speed)
    {
        var from = Advance(id);
        _velocities.Remove(id);
        // A null ramp means linear interpolation. Preset recalls, frames and dolly steps use it.
        _glides[id] = new Glide(from, target, _h.Now(), GlideSeconds(speed), null);
    }

    public bool Frame(Guid sourceId, RectD region, bool animated)
    {
        lock (_gate)
        {
            if (!IsEligible(sourceId) || _h.IsSuppressed(sourceId)
                || region.Width <= 0 || region.Height <= 0) return false;
            var aspect = Aspect(sourceId);
            var (ew, eh) = VirtualPtzEngine.MaximumExtent(aspect);
            // Size is the larger ratio, so the whole region fits inside the window. With an extent
            // of 1 × 0.5, a 0.4 × 0.3 region gives max(0.4, 0.6) = 0.6.
            var size = Math.Max(region.Width / ew, region.Height / eh);
            var window = VirtualPtzEngine.Clamped(
                new VirtualPtzWindow(region.MidX, region.MidY, size), aspect, MinimumSize(sourceId));
            // Speed 0.5 makes the glide last exactly the tuned GlideSeconds.
            if (animated) StartGlide(sourceId, window, 0.5);
            else
            {
                Advance(sourceId);
                _velocities.Remove(sourceId);
                _glides.Remove(sourceId);
                _windows[sourceId] = window;
                Settle(sourceId, window);
            }
            return true;
        }
    }

    /// <summary>
    /// One automatic dolly step, <paramref name="factor"/> per tick (§7.2). Returns the
    /// glide length so the caller's cadence matches the travel; <c>0</c> when there is nothing
    /// to zoom (not active, or no positive factor), which stops a scheduler re-arming blind.
    /// </summary>
    public double ZoomIn(Guid sourceId, double factor, double speed)
    {
        lock (_gate)
        {
            // A factor of zero or less would divide by zero or give a negative size, so it is
            // refused with 0.
            if ((!IsFixedActive(sourceId) && !HasActionWindowLocked(sourceId)) || factor <= 0) return 0;
            var window = Advance(sourceId);
            // Example: size 0.8 with factor 1.25 gives 0.64. A factor below 1 widens instead. The
            // clamp then holds the result to the floor.
            window = window with { Size = window.Size / factor };
            StartGlide(sourceId, VirtualPtzEngine.Clamped(window, Aspect(sourceId), MinimumSize(sourceId)), speed);
            // This equals the length the glide was just started with, because both use the same
            // speed.
            return GlideSeconds(speed);
        }
    }

    public double Crawl(Guid sourceId, double pan, double tilt, double zoom, double seconds)
    {
        lock (_gate)
        {
            if (!IsFixedActive(sourceId) && !HasActionWindowLocked(sourceId)) return 0;
            var from = Advance(sourceId);
            _velocities.Remove(sourceId);
            var t = _h.Tuning();
            var (target, length) = VirtualPtzEngine.CrawlPlan(from, pan, tilt, zoom, seconds,
                t.PanRate, t.ZoomRate, MinimumSize(sourceId), Aspect(sourceId));
            // Every live-work glide eases (§21.1): behind a wide crop the residual rebuild
            // step at the glide's end drew as a visible snap back to the full picture.
            _glides[sourceId] = new Glide(from, target, _h.Now(), length, t.CrawlEaseSeconds);
            return length;
        }
    }

    /// <summary>
    /// The detection window closed: unwind back to the full picture over
    /// <paramref name="overSeconds"/> (the exit linger, §17.2) so the framing is never yanked.
    /// Continues from wherever the zoom had got to.
    /// </summary>
    public void ReleaseDolly(Guid sourceId, double overSeconds)
    {
        lock (_gate)
        {
            var from = Advance(sourceId);
            _velocities.Remove(sourceId);
            _glides[sourceId] = new Glide(from, VirtualPtzWindow.Full, _h.Now(),
                Math.Max(0, overSeconds), _h.Tuning().CrawlEaseSeconds);
        }
    }

    private readonly HashSet<Guid> _actionWindows = new();

    /// <summary>
    /// Guards the delayed cleanup after a release — re-opening the window while it is still
    /// unwinding cancels that cleanup.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _releaseTokens = new();

    /// <summary>
    /// Open an automated action window (area-tracking, SOON.md §11 / §13 / §14). Starts from the
    /// full frame until the action emits Pan/Tilt/Zoom.
    /// </summary>
    public void BeginActionWindow(Guid sourceId)
    {
        lock (_gate)
        {
            // Re-opening during the unwind keeps the entry: dropping the token stops the
            // pending cleanup from removing it.
            _releaseTokens.Remove(sourceId);
            // If the window is already open, only the pending cleanup is cancelled and the
            // unwinding window carries on from where it is.
            if (_actionWindows.Contains(sourceId)) return;
            _windows[sourceId] = VirtualPtzWindow.Full;
            _velocities.Remove(sourceId);
            _glides.Remove(sourceId);
            // Clearing the timestamp means no later velocity step can measure its delta from a
            // previous session's time.
            _lastAdvanced.Remove(sourceId);
            _actionWindows.Add(sourceId);
        }
    }

    /// <summary>Close an action window: glide back to full frame, then drop the entry.</summary>
    public void ReleaseActionWindow(Guid sourceId)
    {
        // The token and length are captured under the lock so the delay can start after the lock
        // is released.
        Guid token;
        double length;
        lock (_gate)
        {
            // While an unwind is pending, a second release is ignored, so only one cleanup is ever
            // outstanding per source.
            if (!_actionWindows.Contains(sourceId) || _releaseTokens.ContainsKey(sourceId)) return;
            // Glide back to full frame and clean up the entry only after the glide completes —
            // otherwise Advance sees no glide, no velocity, and finds the window not Full, so it
            // clamps to the minimum size instantly and snaps the framing (SOON.md §13, §14).
            token = Guid.NewGuid();
            _releaseTokens[sourceId] = token;
            StartGlide(sourceId, VirtualPtzWindow.Full, 0.5);
            length = GlideSeconds(0.5);
        }
        // Cleanup runs after the unwind, outside the lock. Reopening removes the token, and a
        // later release stores a new one. Either way a stale continuation fails the token match
        // and leaves the entry alone.
        Task.Delay(TimeSpan.FromSeconds(Math.Max(0, length))).ContinueWith(_ =>
        {
            lock (_gate)
            {
                if (!_releaseTokens.TryGetValue(sourceId, out var current) || current != token) return;
                _releaseTokens.Remove(sourceId);
                _windows.Remove(sourceId);
                _velocities.Remove(sourceId);
                _glides.Remove(sourceId);
                _lastAdvanced.Remove(sourceId);
                _actionWindows.Remove(sourceId);
            }
        });
    }

    // -- Studio binding ---------------------------------------------------------

    /// <summary>
    /// The seam's whole node on the Studio (§2). Persistence reuses the camera's own config
    /// entry in <c>studio.PtzConfigs</c>, creating one when none exists, and triggers an
    /// autosave on every change (§14.1).
    /// </summary>
    public static Hooks StudioHooks(Studio studio,
        Func<Guid, bool> isPtzCapable, Func<Guid, (double W, double H)?> sourceSize,
        Func<double> now) => new()
    {
        IsPtzCapable = isPtzCapable,
        SourceSize = id => sourceSize(id) is var (w, h) ? (w, h) : null,
        IsSuppressed = id => studio.Settings.VirtualPTZDisabledSources.Contains(id),
        Tuning = () => new Tuning(
            studio.Settings.VirtualPTZPanRate,
            studio.Settings.VirtualPTZZoomRate,
            studio.Settings.VirtualPTZMinimumWindowShortSide,
            studio.Settings.VirtualPTZGlideSeconds,
            studio.Settings.VirtualPTZCrawlEaseSeconds,
            ProgramAspect: 16.0 / 9.0),
        Now = now,
        LoadWindow = id => ReadWindow(Config(studio, id)?["virtualWindow"]),
        SaveWindow = (id, w) =>
        {
            // Skipping an unchanged window avoids a config rewrite and an autosave on every stop
            // or settle.
            var existing = Config(studio, id)?["virtualWindow"];
            if (existing is not null && ReadWindow(existing) == w) return;
            // Config parses a fresh copy each call, so edits only stick once serialized back into
            // PtzConfigs.
            var config = Config(studio, id) ?? NewConfig(id);
            config["virtualWindow"] = WriteWindow(w);
            studio.PtzConfigs[id] = System.Text.Json.JsonSerializer.SerializeToElement(config);
            studio.TriggerAutosave();
        },
        LoadPreset = (id, index) =>
            ReadWindow(Config(studio, id)?["virtualPresetWindows"]?[index.ToString()]),
        SavePreset = (id, index, w) =>
        {
            var config = Config(studio, id) ?? NewConfig(id);
            // A missing or non-object preset map is replaced by an empty one before this index is
            // written.
            var windows = config["virtualPresetWindows"] as JsonObject ?? new JsonObject();
            windows[index.ToString()] = WriteWindow(w);
            config["virtualPresetWindows"] = windows;
            studio.PtzConfigs[id] = System.Text.Json.JsonSerializer.SerializeToElement(config);
            studio.TriggerAutosave();
        },
    };

    /// <summary>
    /// An entry that isn't a JSON object counts as absent, so a save replaces it with a new config.
    /// </summary>
    private static JsonObject? Config(Studio studio, Guid id)
        => studio.PtzConfigs.TryGetValue(id, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Object
            ? JsonNode.Parse(el.GetRawText())?.AsObject() : null;

    /// <summary>
    /// A new config gets its own fresh id. The source id is stored uppercase in "D" format.
    /// </summary>
    private static JsonObject NewConfig(Guid id) => new()
    {
        ["id"] = Guid.NewGuid().ToString("D").ToUpperInvariant(),
        ["sourceId"] = id.ToString("D").ToUpperInvariant(),
    };

    private static JsonObject WriteWindow(VirtualPtzWindow w) => new()
    {
        ["centerX"] = w.CenterX, ["centerY"] = w.CenterY, ["size"] = w.Size,
    };

    /// <summary>
    /// Missing or non-numeric fields fall back to centre 0.5, 0.5 and size 1.0.
    /// </summary>
    private static VirtualPtzWindow? ReadWindow(JsonNode? n)
        => n is JsonObject o
            ? new VirtualPtzWindow(Num(o["centerX"], 0.5), Num(o["centerY"], 0.5), Num(o["size"], 1.0))
            : null;

    private static double Num(JsonNode? n, double fallback)
        => n is JsonValue v && v.TryGetValue<double>(out var x) ? x : fallback;

    public sealed class Hooks
    {
        public required Func<Guid, bool> IsPtzCapable { get; init; }
        public required Func<Guid, (double W, double H)?> SourceSize { get; init; }
        public required Func<Guid, bool> IsSuppressed { get; init; }
        public required Func<Tuning> Tuning { get; init; }
        public required Func<double> Now { get; init; }
        /// <summary>
        /// Restored on first use, so the framing survives an application restart
        /// (2026-07-19-PortableCameraPTZ.md §6, §14.1). No-op and <c>null</c> when the host has
        /// nowhere to keep it — the seam still works, it just starts from the full frame.
        /// </summary>
        public Func<Guid, VirtualPtzWindow?> LoadWindow { get; init; } = _ => null;
        public Action<Guid, VirtualPtzWindow> SaveWindow { get; init; } = (_, _) => { };
        /// <summary>Bank memory — answers "this bank was never stored" with <c>null</c>.</summary>
        public Func<Guid, int, VirtualPtzWindow?> LoadPreset { get; init; } = (_, _) => null;
        public Action<Guid, int, VirtualPtzWindow> SavePreset { get; init; } = (_, _, _) => { };
    }

    /// <summary>The tunables, supplied by the host.</summary>
    public sealed record Tuning(double PanRate, double ZoomRate, double MinimumWindowShortSide,
        double GlideSeconds, double CrawlEaseSeconds, double ProgramAspect);

    private sealed class Velocity
    {
        public double Pan, Tilt, Zoom;
        /// <summary>
        /// Only an exact zero counts as still, so a tiny residual speed keeps the move alive.
        /// </summary>
        public bool IsMoving => Pan != 0 || Tilt != 0 || Zoom != 0;
    }

    private sealed record Glide(VirtualPtzWindow From, VirtualPtzWindow To,
        double StartedAt, double Duration, double? Ramp);
}
