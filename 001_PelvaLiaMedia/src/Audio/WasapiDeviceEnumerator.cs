using NAudio.CoreAudioApi;
using PelvaLia.Core.Audio;

namespace PelvaLia.Media.Audio;

/// <summary>
/// Audio endpoints from Windows Core Audio: the active capture and render devices, and their
/// add, remove, state, default and property changes as <see cref="DevicesChanged"/>.
/// </summary>
public sealed class WasapiDeviceEnumerator : IAudioDeviceEnumerator
{
    private readonly MMDeviceEnumerator _enumerator = new();
    private readonly MMDeviceNotificationClient _notifications;

    public event Action<DeviceChangeKind, string>? DevicesChanged;

    public WasapiDeviceEnumerator()
    {
        _notifications = _enumerator.CreateNotificationClient(false);
        _notifications.DeviceAdded += (_, e) => DevicesChanged?.Invoke(DeviceChangeKind.Added, e.DeviceId);
        _notifications.DeviceRemoved += (_, e) => DevicesChanged?.Invoke(DeviceChangeKind.Removed, e.DeviceId);
        _notifications.DeviceStateChanged += (_, e) => DevicesChanged?.Invoke(DeviceChangeKind.StateChanged, e.DeviceId);
        _notifications.DefaultDeviceChanged += (_, e) => DevicesChanged?.Invoke(DeviceChangeKind.DefaultChanged, e.DeviceId);
        _notifications.PropertyValueChanged += (_, e) => DevicesChanged?.Invoke(DeviceChangeKind.PropertyChanged, e.DeviceId);
    }

    public IReadOnlyList<AudioDeviceInfo> InputDevices() => List(DataFlow.Capture);

    public IReadOnlyList<AudioDeviceInfo> OutputDevices() => List(DataFlow.Render);

    private IReadOnlyList<AudioDeviceInfo> List(DataFlow flow)
    {
        var result = new List<AudioDeviceInfo>();
        foreach (var device in _enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            using (device)
            {
                int channels = 2, rate = 48000;
                try
                {
                    using var client = device.AudioClient;
                    channels = client.MixFormat.Channels;
                    rate = client.MixFormat.SampleRate;
                }
                catch (Exception) { }   // a device that refuses its mix format keeps the defaults
                result.Add(new AudioDeviceInfo(device.ID, device.FriendlyName, channels, rate,
                    flow == DataFlow.Capture && IsInternal(device)));
            }
        }
        return result;
    }

    /// <summary>The render device with this friendly name, or null (the default output) when none matches.</summary>
    public string? FindOutputIdByName(string? name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return OutputDevices().FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Id;
    }

    public bool IsInternalMicrophone(string deviceId)
    {
        try
        {
            using var device = _enumerator.GetDevice(deviceId);
            return IsInternal(device);
        }
        catch (Exception) { return false; }
    }

    /// <summary>A microphone built into the machine: Windows names those "Microphone Array" or
    /// "Internal Microphone", on the device or its adapter.</summary>
    private static bool IsInternal(MMDevice device)
    {
        var names = device.FriendlyName + " " + device.DeviceFriendlyName;
        return names.Contains("Microphone Array", StringComparison.OrdinalIgnoreCase)
            || names.Contains("Internal Mic", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        _notifications.Dispose();
        _enumerator.Dispose();
    }
}
