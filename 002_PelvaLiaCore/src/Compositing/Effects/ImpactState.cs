namespace PelvaLia.Core.Compositing.Effects;

/// <summary>
/// The live state of the impact effects: toggle kinds latch until hit again, timed kinds run
/// out by themselves. Hit and Frame share one lock.
/// </summary>
public sealed class ImpactState(Func<CreatorEffectsTuning> tuning, Func<double>? seeds = null)
{
    private readonly object _gate = new();
    private readonly Dictionary<ImpactKind, (double Clock, double Seed)> _timed = [];
    /// <summary>
    /// The value is the on time; freeze expiry, dip and strobe all measure from it.
    /// </summary>
    private readonly Dictionary<ImpactKind, double> _toggles = [];
    // dip-to-black's release time: when the toggle goes off the frame eases back up to clear
    // over the tuned span.
    private double? _dipOffStart;
    /// <summary>
    /// Random isn't thread-safe; it is only reached through Hit, under the gate.
    /// </summary>
    private readonly Random _random = new();

    /// <summary>The seed for a timed hit: the injected source when given, else a random phase
    /// in 0..2π.</summary>
    private double NextSeed() => seeds?.Invoke() ?? _random.NextDouble() * 2 * Math.PI;

    public bool IsOn(ImpactKind kind) { lock (_gate) return _toggles.ContainsKey(kind); }

    /// <summary>The kinds currently toggled on.</summary>
    public IReadOnlyList<ImpactKind> ActiveToggles() { lock (_gate) return [.. _toggles.Keys]; }

    /// <summary>Toggle kinds flip and return whether they are now on; timed kinds stamp a clock
    /// and a seed and return true.</summary>
    public bool Hit(ImpactKind kind, double now)
    {
        lock (_gate)
        {
            if (!kind.IsToggle())
            {
                // Re-hitting a running timed kind restarts its clock with a fresh seed; runs never
                // stack.
                _timed[kind] = (now, NextSeed());
                return true;
            }
            if (_toggles.Remove(kind))
            {
                if (kind == ImpactKind.DipToBlack) _dipOffStart = now;
                return false;
            }
            _toggles[kind] = now;
            // A new on edge drops any pending fade-back, and the fade down measures from this on
            // time.
            if (kind == ImpactKind.DipToBlack) _dipOffStart = null;
            return true;
        }
    }

    /// <summary>The folded frame, or null when nothing's on or running (the host then composites
    /// plain). Timed kinds that have run out are dropped here.</summary>
    public ImpactFrame? Frame(double now)
    {
        // Read once, outside the lock, so the whole frame uses one tuning snapshot.
        var t = tuning();
        // Frame also prunes expired entries, so it needs the lock just as Hit does.
        lock (_gate)
        {
            var f = new ImpactFrame();
            bool any = false;

            // freeze: latched while the toggle is on; with FreezeUntilReleased=false it
            // expires after FreezeSeconds.
            if (_toggles.TryGetValue(ImpactKind.Freeze, out double frozen))
            {
                // Expiry happens here, not in Hit: the freeze leaves the toggles, so IsOn turns
                // false and the next Hit turns it on. A hit at 10 s ends on the first frame at
                // 11.5 s or later.
                if (!t.FreezeUntilReleased && now - frozen >= t.FreezeSeconds) _toggles.Remove(ImpactKind.Freeze);
                else { f = f with { Freeze = true }; any = true; }
            }
            // shake: offsets and scale from the damped jiggle
            if (_timed.TryGetValue(ImpactKind.Shake, out var shake))
            {
                // Shake must fold before the zoom pulse: shake assigns Scale and the pulse
                // multiplies onto it.
                if (ImpactMath.Shake(now - shake.Clock, t.ShakeSeconds, t.ShakeStrength, t.ShakeSpeed, shake.Seed) is { } sh)
                { f = f with { ShakeDx = sh.Dx, ShakeDy = sh.Dy, Scale = sh.Scale }; any = true; }
                else _timed.Remove(ImpactKind.Shake);
            }
            // the zoom pulse multiplies onto the current scale
            if (_timed.TryGetValue(ImpactKind.ZoomPulse, out var pulse))
            {
                if (ImpactMath.ZoomPulseScale(now - pulse.Clock, t.ZoomPulseSeconds, t.ZoomPulseAmount) is { } zs)
                { f = f with { Scale = f.Scale * zs }; any = true; }
                else _timed.Remove(ImpactKind.ZoomPulse);
            }
            // the per-frame tints — toggle-driven, they persist until the toggle clears
            bool mono = _toggles.ContainsKey(ImpactKind.Mono) || _toggles.ContainsKey(ImpactKind.SpotlightMono);
            // SpotlightMono sets both Mono and Spotlight.
            bool spot = _toggles.ContainsKey(ImpactKind.Spotlight) || _toggles.ContainsKey(ImpactKind.SpotlightMono);
            if (mono) { f = f with { Mono = true }; any = true; }
            if (spot)
            { f = f with { Spotlight = true, SpotlightRadius = t.SpotlightSize, SpotlightStrength = t.SpotlightStrength }; any = true; }
            // glitch: a timed channel split decaying over its span
            if (_timed.TryGetValue(ImpactKind.Glitch, out var glitch))
            {
                if (ImpactMath.GlitchSplit(now - glitch.Clock, t.GlitchSeconds, t.GlitchStrength, glitch.Seed) is { } gs)
                { f = f with { GlitchSplit = gs }; any = true; }
                else _timed.Remove(ImpactKind.Glitch);
            }
            // dip-to-black: while on, the frame fades to dark over DipSeconds; after the off edge
            // it eases back up to clear over DipSeconds — _dipOffStart latches the release
            // (cleared on the next on edge).
            if (_toggles.TryGetValue(ImpactKind.DipToBlack, out double dipped))
            { f = f with { DipAlpha = ImpactMath.DipAlpha(now - dipped, t.DipSeconds, raise: true) }; any = true; }
            else if (_dipOffStart is { } dipOff)
            {
                // The fade back depends only on time since the off edge, not on how dark the dip
                // had got; at zero the release is forgotten.
                double a = ImpactMath.DipAlpha(now - dipOff, t.DipSeconds, raise: false);
                if (a > 0) { f = f with { DipAlpha = a }; any = true; }
                else _dipOffStart = null;
            }
            // strobe: a per-frame on/off flash alpha while the toggle is on
            if (_toggles.TryGetValue(ImpactKind.Strobe, out double strobbed))
            {
                double s = ImpactMath.StrobeAlpha(now - strobbed, t.StrobeSeconds, t.StrobeFlashes);
                if (s > 0) f = f with { StrobeAlpha = s };
                // Counts as active even in an off phase with zero alpha, so the frame stays
                // non-null between flashes.
                any = true;
            }
            // flash: the timed after-image fading over FlashSeconds
            if (_timed.TryGetValue(ImpactKind.Flash, out var flash))
            {
                if (ImpactMath.FlashAlpha(now - flash.Clock, t.FlashSeconds) is { } a)
                { f = f with { FlashAlpha = a }; any = true; }
                else _timed.Remove(ImpactKind.Flash);
            }
            return any ? f : null;
        }
    }
}
