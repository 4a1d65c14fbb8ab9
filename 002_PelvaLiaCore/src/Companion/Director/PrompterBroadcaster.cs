using System.Globalization;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;

namespace PelvaLia.Core.Companion.Director;

/// <summary>Options for <see cref="PrompterBroadcaster"/>.</summary>
public sealed class PrompterBroadcastOptions
{
    /// <summary>
    /// Update cadence in seconds, clamped at 0.05 s; 0.2 s (5 Hz) by default.
    /// Read live each loop pass so a cadence change takes effect without a
    /// restart.
    /// </summary>
    public Func<double> UpdateSeconds { get; init; } = () => 0.2;
}

/// <summary>
/// Sends the current prompter neighbourhood to Companions in the teleprompter
/// mode (<c>companionPrompterState</c>). Changed-only: a pass sends only when
/// the prompter's position generation or advance mode changed.
/// </summary>
public sealed class PrompterBroadcaster
{
    private readonly ICompanionSender _sender;
    private readonly ICompanionDeviceDirectory _devices;
    private readonly CompanionModesManager _modes;
    private readonly ICompanionModuleGate _gate;
    private readonly IPrompterSource _prompter;
    private readonly PrompterBroadcastOptions _options;
    private bool _sentWhileLocked;
    /// <summary>
    /// Starts at -1 so the first unlocked tick sends, unless the source's generation is also -1.
    /// </summary>
    private int _lastGeneration = -1;
    private string _lastAdvance = "";

    public PrompterBroadcaster(
        ICompanionSender sender,
        ICompanionDeviceDirectory devices,
        CompanionModesManager modes,
        ICompanionModuleGate gate,
        IPrompterSource prompter,
        PrompterBroadcastOptions? options = null)
    {
        _sender = sender;
        _devices = devices;
        _modes = modes;
        _gate = gate;
        _prompter = prompter;
        _options = options ?? new PrompterBroadcastOptions();
    }

    /// <summary>Surfaces per-device send failures to the host log.</summary>
    public Action<Exception>? SendFailed { get; set; }

    /// <summary>
    /// Forgets the last-sent memory so the next ungated tick repaints
    /// everything.
    /// </summary>
    public void Reset()
    {
        _lastGeneration = -1;
        _lastAdvance = "";
        _sentWhileLocked = false;
    }

    /// <summary>One poll pass; <see cref="RunAsync"/> calls it every cadence.</summary>
    public void Tick()
    {
        if (_gate.IsUnlocked("teleprompter"))
        {
            // Clearing this re-arms the single idle send for the next lock.
            _sentWhileLocked = false;
            var generation = _prompter.PositionGeneration;
            var window = PrompterWindowBuilder.Build(_prompter);
            // Only the generation and advance mode are compared; a change in title, running state
            // or progress alone sends nothing.
            if (generation != _lastGeneration || window.Advance != _lastAdvance)
            {
                _lastGeneration = generation;
                _lastAdvance = window.Advance;
                Broadcast(window);
            }
        }
        else if (!_sentWhileLocked)
        {
            // Locked: send one idle window on the lock edge so the devices
            // drop a stale cue; after that stay silent.
            _sentWhileLocked = true;
            // Clearing the memory makes the first tick after unlocking resend the current window.
            _lastGeneration = -1;
            _lastAdvance = "";
            Broadcast(PrompterWindow.Idle);
        }
    }

    /// <summary>Sends a window to every connected device in the teleprompter mode.</summary>
    public void Broadcast(PrompterWindow window) // unlocked, or one idle right after a lock
    {
        var payload = window.WirePayload();
        foreach (var device in _devices.Devices)
        {
            if (!device.IsConnected) continue;
            // A connected device is skipped unless its stored modes include the teleprompter.
            if (!_modes.StoredModes(device.DeviceId).Contains(CompanionMode.Teleprompter))
                continue;
            CompanionSend.Fire(_sender, device.DeviceId,
                "companionPrompterState", payload, SendFailed);
        }
    }

    /// <summary>
    /// Sends a window to one device (no mode gate). Without an explicit window
    /// it builds the current one and is a no-op while locked; it is always a
    /// no-op for an unknown or disconnected device.
    /// </summary>
    public void SendWindow(Guid deviceId, PrompterWindow? window = null)
    {
        // An explicit window is sent even while locked, so one device can be given the Idle
        // window.
        if (window is null && !_gate.IsUnlocked("teleprompter")) return;
        var device = _devices.Get(deviceId);
        if (device is null || !device.IsConnected) return;
        CompanionSend.Fire(_sender, deviceId, "companionPrompterState",
            (window ?? PrompterWindowBuilder.Build(_prompter)).WirePayload(), SendFailed);
    }

    /// <summary>
    /// Handles an incoming <c>companionPrompterSeek</c>: anchors the prompter
    /// to the named sentence and lets the next tick's generation check
    /// broadcast the result. Inert while locked, for unknown devices or
    /// devices outside the mode, and for an unparsable payload.
    /// </summary>
    public void HandleSeek(Guid deviceId, IReadOnlyDictionary<string, string> payload)
    {
        if (!_gate.IsUnlocked("teleprompter")) return;
        // The device only has to be known here; it need not be connected.
        if (_devices.Get(deviceId) is null) return;
        if (!_modes.StoredModes(deviceId).Contains(CompanionMode.Teleprompter))
            return;
        if (!payload.TryGetValue("sentenceIndex", out var value)
            || !int.TryParse(value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var sentenceIndex))
            return;
        // Sends nothing itself; devices see the result on a later Tick, once the position
        // generation moves.
        _prompter.AnchorToSentence(sentenceIndex);
    }

    /// <summary>Resets, then ticks every <see cref="PrompterBroadcastOptions.UpdateSeconds"/> until cancelled.</summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Resetting first makes each run open with the current window, or one idle window if
        // locked.
        Reset();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                Tick();
                // UpdateSeconds is read on every pass, so a new cadence applies from the next
                // wait.
                await Task.Delay(
                    TimeSpan.FromSeconds(Math.Max(0.05, _options.UpdateSeconds())),
                    cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
