/*
 * Tracks each named audio device as Active, Grace or Abandoned, using times supplied by the
 * caller, and returns lists of ResilienceEvent values for the caller to act on. A disconnect of an
 * Active device opens a grace window. A reconnect within that window restores the device.
 * TickGraceTimer abandons devices whose window has passed and asks the caller for a fallback name.
 * A user picking another device cancels every other pending grace. ResolveBootResume is static and
 * picks a device at startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelvaLia.Core.Audio;

public sealed class AudioResilienceStateMachine
{
    /// <summary>
    /// Read only when a disconnect occurs, so changing it leaves open windows unchanged.
    /// </summary>
    public TimeSpan GraceDuration { get; set; } = TimeSpan.FromSeconds(90);
    private readonly Dictionary<string, DeviceState> _state = new();
    /// <summary>
    /// Names seen through MarkActive or a reconnect; abandonment does not remove them.
    /// </summary>
    private readonly HashSet<string> _known = new();

    public IReadOnlyCollection<string> KnownDeviceNames => _known;

    public DeviceState? State(string name) => _state.TryGetValue(name, out var s) ? s : null;
    public bool IsInGracePeriod(string name) => _state.TryGetValue(name, out var s) && s.Kind == Kind.Grace;

    public void MarkActive(string name)
    {
        _state[name] = new DeviceState(Kind.Active);
        _known.Add(name);
    }

    public void MarkAbandoned(string name) => _state[name] = new DeviceState(Kind.Abandoned);

    public IReadOnlyList<ResilienceEvent> HandleDeviceDisconnected(string name, TimeSpan now)
    {
        // Disconnecting an unknown, already graced or abandoned device yields no event, so a
        // repeated disconnect never extends the window.
        if (_state.TryGetValue(name, out var s) && s.Kind == Kind.Active)
        {
            // Example: now = 10s with the default 90s gives an expiry of 100s.
            var expires = now + GraceDuration;
            _state[name] = new DeviceState(Kind.Grace, DisconnectedAt: now, ExpiresAt: expires);
            return new ResilienceEvent[] { new ResilienceEvent.EnteredGrace(name, expires) };
        }
        return Array.Empty<ResilienceEvent>();
    }

    public IReadOnlyList<ResilienceEvent> HandleDeviceReconnected(string name, TimeSpan now)
    {
        _known.Add(name);
        // An unknown device is recorded as known but gets no state.
        if (!_state.TryGetValue(name, out var s)) return Array.Empty<ResilienceEvent>();
        if (s.Kind == Kind.Grace)
        {
            _state[name] = new DeviceState(Kind.Active);
            return new ResilienceEvent[] { new ResilienceEvent.RecoveredFromGrace(name) };
        }
        if (s.Kind == Kind.Abandoned)
        {
            // Clearing the entry means MarkActive is needed before this device can enter grace
            // again.
            _state.Remove(name);
        }
        return Array.Empty<ResilienceEvent>();
    }

    public IReadOnlyList<ResilienceEvent> TickGraceTimer(TimeSpan now, Func<string, string> fallbackNameFor)
    {
        var events = new List<ResilienceEvent>();
        // Iterates a snapshot because entries are replaced inside the loop.
        foreach (var (name, s) in _state.ToList())
        {
            // Inclusive: a tick exactly at ExpiresAt already falls back.
            if (s.Kind == Kind.Grace && now >= s.ExpiresAt)
            {
                var fallback = fallbackNameFor(name);
                _state[name] = new DeviceState(Kind.Abandoned);
                events.Add(new ResilienceEvent.GraceExpiredFellBack(name, fallback));
            }
        }
        return events;
    }

    public IReadOnlyList<ResilienceEvent> HandleUserPickedDifferentDevice(string newName, TimeSpan now)
    {
        var events = new List<ResilienceEvent>();
        foreach (var (name, s) in _state.ToList())
        {
            // The picked device keeps its own grace window.
            if (s.Kind == Kind.Grace && name != newName)
            {
                _state[name] = new DeviceState(Kind.Abandoned);
                events.Add(new ResilienceEvent.GraceCancelledByUserPick(name, newName));
            }
        }
        return events;
    }

    public static (string name, ResilienceEvent ev) ResolveBootResume(string? savedName, IReadOnlyList<string> availableNames)
    {
        // Null when no device is available, and then every return below also carries null.
        string? target = availableNames.FirstOrDefault();
        if (string.IsNullOrEmpty(savedName))
            return (target!, new ResilienceEvent.BootResumedSameDevice(target ?? ""));
        if (availableNames.Contains(savedName))
            return (savedName, new ResilienceEvent.BootResumedSameDevice(savedName));
        return (target!, new ResilienceEvent.BootResumedDifferentDevice(savedName, target));
    }

    public IReadOnlyList<string> GracedDeviceNames() =>
        _state.Where(p => p.Value.Kind == Kind.Grace).Select(p => p.Key).ToList();

    public TimeSpan? SecondsRemainingInGrace(string name, TimeSpan now)
    {
        if (!_state.TryGetValue(name, out var s) || s.Kind != Kind.Grace) return null;
        var remaining = s.ExpiresAt - now;
        // Clamped, e.g. an expiry of 100s at now = 120s gives zero, not -20s.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    public readonly record struct DeviceState(Kind Kind, TimeSpan DisconnectedAt = default, TimeSpan ExpiresAt = default);
    public enum Kind { Active, Grace, Abandoned }
}
