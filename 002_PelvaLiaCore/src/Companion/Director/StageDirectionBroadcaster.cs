using PelvaLia.Core.Companion.Master;

namespace PelvaLia.Core.Companion.Director;

/// <summary>Options for <see cref="StageDirectionBroadcaster"/>.</summary>
public sealed class StageDirectionOptions
{
    /// <summary>Source poll period. The wire is changed-only.</summary>
    public double TickSeconds { get; init; } = 0.5;
}

/// <summary>
/// Pushes <see cref="DirectorState"/> to connected devices: only on change
/// (a hash of the wire values) unless forced.
///
/// <para><see cref="Reset"/> clears the memory so the next poll repaints
/// everything.</para>
/// </summary>
public sealed class StageDirectionBroadcaster
{
    private readonly ICompanionSender _sender;
    private readonly ICompanionDeviceDirectory _devices;
    private readonly Func<DirectorState> _provider;
    private readonly StageDirectionOptions _options;
    private int _lastHash;

    public StageDirectionBroadcaster(
        ICompanionSender sender,
        ICompanionDeviceDirectory devices,
        Func<DirectorState> provider,
        StageDirectionOptions? options = null)
    {
        _sender = sender;
        _devices = devices;
        _provider = provider;
        _options = options ?? new StageDirectionOptions();
    }

    /// <summary>Surfaces per-device send failures to the host log.</summary>
    public Action<Exception>? SendFailed { get; set; }

    /// <summary>Forces one broadcast now regardless of the change gate.</summary>
    public void PushNow() => BroadcastIfChanged(force: true);

    /// <summary>Forgets the last-sent memory so the next poll repaints everything.</summary>
    public void Reset() => _lastHash = 0;

    /// <summary>Broadcasts when the state changed (or when forced).</summary>
    /// <returns>True if a broadcast went out.</returns>
    public bool BroadcastIfChanged(bool force = false)
    {
        var state = _provider();
        // Only the hash is remembered, so a change whose hash equals the last one is not sent.
        int hash = state.ChangeHash();
        if (!force && hash == _lastHash) return false;
        // Stored before sending, so a send that fails on one device is not retried until the state
        // changes or PushNow runs.
        _lastHash = hash;

        var payload = state.WirePayload();
        foreach (var device in _devices.Devices)
        {
            // Skipped devices receive the state only on a later change, a forced push or after
            // Reset.
            if (!device.IsConnected) continue;
            CompanionSend.Fire(_sender, device.DeviceId, "companionDirectorState",
                payload, SendFailed);
        }
        return true;
    }

    /// <summary>
    /// Polling loop. Polls <see cref="BroadcastIfChanged"/> every
    /// <see cref="StageDirectionOptions.TickSeconds"/> until cancelled, then
    /// clears the memory so a later run repaints from zero.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Read once per run and clamped to 50 ms, so a zero or negative option cannot spin the
        // loop.
        var interval = TimeSpan.FromSeconds(Math.Max(0.05, _options.TickSeconds));
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                BroadcastIfChanged();
                await Task.Delay(interval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on cancellation or on a throw, so the next run's first poll sends the current
            // state.
            Reset();
        }
    }
}
