/*
 * Turns many narrow change events from a camera manager, and optionally a master-mode controller
 * and a walkie-talkie service, into one parameterless Changed event. The constructor attaches a
 * handler to each source event that ignores the event's arguments and calls Raise. It also records
 * a matching detach action in a list. Dispose runs those detach actions, and until it does, the
 * sources hold references to this feed.
 */
using System;
using System.Collections.Generic;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>The single seam by which a Companion session tells its pages "something changed, refresh". The
/// transport fires many narrow events, so the caller cannot safely guess which fired.
/// One feed, raised from all of them, and every page refreshes whole.</summary>
public sealed class CompanionChangeFeed : IDisposable
{
    private readonly List<Action> _unsubscribe = new();

    public CompanionChangeFeed(
        CompanionCameraManager manager,
        MasterModeController? master = null,
        WalkieTalkieService? walkie = null)
    {
        // The same delegate instance h is used to add and to remove the handler; a fresh lambda at
        // removal would not match, and the handler would stay attached.
        void Sub<T>(Action<Action<T>> add, Action<Action<T>> remove)
        {
            Action<T> h = _ => Raise();
            add(h);
            _unsubscribe.Add(() => remove(h));
        }

        Sub<PendingRegistration>(h => manager.RegistrationReceived += h, h => manager.RegistrationReceived -= h);
        Sub<CompanionCameraState>(h => manager.CameraRegistered += h, h => manager.CameraRegistered -= h);
        Sub<CompanionCameraState>(h => manager.CameraDisconnected += h, h => manager.CameraDisconnected -= h);
        Sub<CompanionCameraState>(h => manager.CaptureInterruptionChanged += h, h => manager.CaptureInterruptionChanged -= h);
        Sub<CompanionCameraState>(h => manager.SignalStallChanged += h, h => manager.SignalStallChanged -= h);
        Sub<CompanionCameraState>(h => manager.CapturePolicyAcknowledged += h, h => manager.CapturePolicyAcknowledged -= h);
        Sub<CompanionCameraState>(h => manager.ZoomStateChanged += h, h => manager.ZoomStateChanged -= h);

        // These two events have signatures that Sub's single-argument Action<T> cannot take, so
        // they are wired by hand using the same add-then-record pattern.
        Action<Guid, bool> shooting = (_, _) => Raise();
        manager.ShootingStateChanged += shooting;
        _unsubscribe.Add(() => manager.ShootingStateChanged -= shooting);

        Action all = Raise;
        manager.AllCamerasRemoved += all;
        _unsubscribe.Add(() => manager.AllCamerasRemoved -= all);

        manager.Modes.ModesChanged += OnModes;
        _unsubscribe.Add(() => manager.Modes.ModesChanged -= OnModes);

        // When master or walkie is null, only the manager's events feed Changed.
        if (master is not null)
        {
            Action<PendingMasterModeRequest> arrived = _ => Raise();
            master.RequestArrived += arrived;
            _unsubscribe.Add(() => master.RequestArrived -= arrived);

            Action<Guid, string> held = (_, _) => Raise();
            master.Held += held;
            _unsubscribe.Add(() => master.Held -= held);
        }

        if (walkie is not null)
        {
            // One handler serves both start and stop, since either just triggers a refresh, and a
            // single undo action detaches all three.
            Action<Guid> started = _ => Raise();
            walkie.StartedReceiving += started;
            walkie.StoppedReceiving += started;
            Action<WalkieTalkieMessage> message = _ => Raise();
            walkie.MessageAdded += message;
            _unsubscribe.Add(() =>
            {
                walkie.StartedReceiving -= started;
                walkie.StoppedReceiving -= started;
                walkie.MessageAdded -= message;
            });
        }
    }

    private void OnModes(CompanionModesChanged _) => Raise();

    /// <summary>Fires on whichever thread the source event was raised on. Subscribers marshal themselves if
    /// they need to.</summary>
    public event Action? Changed;

    /// <summary>
    /// Public so callers can force a refresh; with no subscribers the null-conditional makes it a
    /// no-op.
    /// </summary>
    public void Raise() => Changed?.Invoke();

    public void Dispose()
    {
        foreach (var u in _unsubscribe) u();
        // Clearing makes a second Dispose do nothing instead of detaching again.
        _unsubscribe.Clear();
    }
}
