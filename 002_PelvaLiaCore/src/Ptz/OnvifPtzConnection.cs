using System.Linq;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Sends <see cref="PtzCommand"/>s to an ONVIF camera through <see cref="OnvifClient"/>.
///
/// A camera's presets live on the camera, so storing or recalling one needs the
/// device token for the local slot index. The mapping is remembered here,
/// seeded from the constructor and added to as sends go past, so a recall
/// doesn't need a GetPresets round trip every time.
/// </summary>
public sealed class OnvifPtzConnection : IDisposable
{
    private readonly OnvifClient _client;
    private readonly string _profile;
    private readonly Action<int, string>? _onPresetToken;
    private readonly Action<string>? _log;

    /// <summary>Index → device token. Guarded by <see cref="_tokens"/>'s own lock.</summary>
    private readonly Dictionary<int, string> _tokens;

    /// <summary>
    /// One SOAP call at a time; later sends wait behind the slot.
    /// </summary>
    private readonly SemaphoreSlim _order = new(1, 1);

    public OnvifPtzConnection(
        OnvifClient client,
        string profileToken,
        IReadOnlyDictionary<int, string> presetTokens,
        Action<int, string>? onPresetToken = null,
        Action<string>? log = null)
    {
        _client = client;
        _profile = profileToken;
        _onPresetToken = onPresetToken;
        _log = log;
        // Copied, so remembered tokens never write back into the caller's dictionary; the caller
        // learns of new ones through onPresetToken instead.
        _tokens = new Dictionary<int, string>(presetTokens);
    }

    /// <summary>
    /// What a preset slot is called on the camera. Storing and recalling look
    /// the preset up by this name.
    /// </summary>
    public static string PresetName(int slot) => $"PelvaLia {slot}";

    public async Task SendAsync(PtzCommand command, CancellationToken ct = default)
    {
        // Arm order matters: the moving PanTilt and Zoom arms must come before the stop arm, which
        // catches their zero cases. A null op means the command has no ONVIF call.
        var op = command switch
        {
            // ONVIF's +x pans right, the command's +pan left, so the pan is negated.
            PtzCommand.PanTilt pt when pt.Pan != 0 || pt.Tilt != 0 => new Func<Task>(() =>
                _client.ContinuousMove(_profile, -pt.Pan, pt.Tilt, null, ct)),

            // ONVIF's zoom axis is signed, so Wide is just a negative Speed.
            PtzCommand.Zoom z when z.Speed != 0 => () =>
                _client.ContinuousMove(_profile, null, null, z.Speed, ct),

            // A zero pan/tilt or a zero zoom speed is a stop.
            PtzCommand.Stop or PtzCommand.PanTilt or PtzCommand.Zoom => () => _client.Stop(_profile, ct),

            PtzCommand.StorePreset sp => () => StoreAsync(sp.Index, ct),

            PtzCommand.RecallPreset rp => () => RecallAsync(rp.Index, rp.Speed, ct),

            _ => null,
        };

        // Commands without an ONVIF call return here without waiting for the send slot.
        if (op == null)
        {
            return;
        }

        // Taken outside the try, so a cancelled wait never releases a slot it was not given.
        await _order.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Cancellation from the call itself still reaches the caller; the finally releases the
            // slot either way.
            await op().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Send doesn't throw; failures are only logged.
            _log?.Invoke("ONVIF PTZ error: " + ex.Message);
        }
        finally
        {
            _order.Release();
        }
    }

    /// <summary>The device token remembered for <paramref name="slot"/>, if there is one.</summary>
    private string? Known(int slot)
    {
        lock (_tokens)
        {
            return _tokens.GetValueOrDefault(slot);
        }
    }

    private void Remember(int slot, string token)
    {
        lock (_tokens)
        {
            _tokens[slot] = token;
        }

        // Invoked outside the lock so the callback never runs while the dictionary is held.
        _onPresetToken?.Invoke(slot, token);
    }

    /// <summary>
    /// Stores the camera's current position under <see cref="PresetName"/>,
    /// updating the preset this slot already points at, if any.
    /// </summary>
    private async Task StoreAsync(int index, CancellationToken ct)
    {
        var updating = Known(index);
        var token = await _client.SetPreset(_profile, PresetName(index), updating, ct)
            .ConfigureAwait(false);

        // null: nothing was stored.
        if (token != null)
        {
            Remember(index, token);
        }
    }

    /// <summary>
    /// Moves to the preset for <paramref name="index"/>. An unknown slot is
    /// looked up on the device by <see cref="PresetName"/>, first match wins.
    /// </summary>
    private async Task RecallAsync(int index, float speed, CancellationToken ct)
    {
        var token = Known(index);
        if (token == null)
        {
            // Only found tokens are remembered, so a slot with no preset on the device costs a
            // GetPresets round trip on every recall.
            var presets = await _client.Presets(_profile, ct).ConfigureAwait(false);
            token = presets.FirstOrDefault(p => p.Name == PresetName(index))?.Token;
            if (token != null)
            {
                Remember(index, token);
            }
        }

        if (token == null)
        {
            // No preset stored for this slot: nothing to recall.
            return;
        }

        // A speed of 0 becomes 0.01 and still moves; anything above 1 runs at 1.
        await _client.GotoPreset(_profile, token, Math.Clamp(speed, 0.01f, 1f), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The client given to the constructor is disposed with this connection.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
