/*
 * Builds and tears down the booth's output chain: a program buffer and a talk-back buffer, each
 * behind its own volume stage, feed one float stereo mixer that WASAPI plays to the chosen output,
 * with an optional microphone feeding the talk path. Start and Stop both take `_gate` and do their
 * work through StopLocked, so one teardown path clears every device and buffer. The running state
 * and device names are set only after playback starts. Failures come back as a message string, and
 * the chain is left fully stopped.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace PelvaLia.Media.Sports;

public sealed partial class WasapiBoothAudio : IDisposable
{
    /// <summary>
    /// Opens the output named <paramref name="outputName"/> with the program and talk-back mixed
    /// into it, and the microphone named <paramref name="inputName"/> when one is given. The program
    /// buffer holds <paramref name="maxPendingBuffers"/> 10 ms buffers before new program is dropped.
    /// Returns the problem to show, or null when the booth runs.
    /// </summary>
    public string? Start(string outputName, string? inputName, int maxPendingBuffers)
    {
        // The lock keeps a concurrent Stop or a second Start from seeing a half-built chain.
        lock (_gate)
        {
            // Any previous session is torn down first. An early return for a missing device
            // therefore leaves the booth stopped, not running on the old devices.
            StopLocked();
            try
            {
                using var devices = new MMDeviceEnumerator();
                var output = Find(devices, DataFlow.Render, outputName);
                if (output is null) return $"The booth output “{outputName}” is not connected.";
                MMDevice? input = null;
                if (!string.IsNullOrEmpty(inputName))
                {
                    input = Find(devices, DataFlow.Capture, inputName);
                    if (input is null) return $"The booth microphone “{inputName}” is not connected.";
                }

                // The program and talk buffers must share one format, because the mixer only
                // accepts inputs that match it.
                var format = WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2);
                // The capacity is 10 ms per pending buffer, with a floor of one. For example, 5
                // gives 50 ms, and 0 or a negative value gives 10 ms.
                _program = new BufferedWaveProvider(format, TimeSpan.FromMilliseconds(10 * Math.Max(1, maxPendingBuffers)))
                {
                    // When the buffer is full, new program audio is dropped. ReadFully makes an
                    // empty buffer return silence, so the output keeps playing through gaps.
                    DiscardOnBufferOverflow = true,
                    ReadFully = true,
                };
                _talk = new BufferedWaveProvider(format, TimeSpan.FromSeconds(1))
                {
                    DiscardOnBufferOverflow = true,
                    ReadFully = true,
                };
                // Each volume stage starts at the stored level, so a level set while stopped takes
                // effect on the next Start.
                _programVolume = new VolumeSampleProvider(_program.ToSampleProvider()) { Volume = _programLevel };
                _talkVolume = new VolumeSampleProvider(_talk.ToSampleProvider()) { Volume = _talkLevel };
                // With ReadFully set, the mixer keeps producing samples even when its inputs give
                // none, so playback never ends on its own.
                var mix = new MixingSampleProvider(format) { ReadFully = true };
                mix.AddMixerInput(_programVolume);
                mix.AddMixerInput(_talkVolume);

                // The output uses shared mode with event-driven sync and 40 ms latency.
                _out = new WasapiOut(output, AudioClientShareMode.Shared, true, 40);
                _out.Init(mix);
                _out.Play();
                // The microphone starts only after the output plays, and it is handed the talk
                // buffer.
                if (input is not null) _mic = StartMic(input, _talk);

                IsRunning = true;
                OutputName = outputName;
                // InputName stays null when no microphone was asked for.
                InputName = input is null ? null : inputName;
                return null;
            }
            catch (Exception e) when (e is COMException or InvalidOperationException or ArgumentException)
            {
                // Anything built before the exception is released here before the message is
                // returned.
                StopLocked();
                return $"The booth audio could not start: {e.Message}";
            }
        }
    }

    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    private void StopLocked()
    {
        // The talking flag is cleared on every teardown, so a new session never starts in talk
        // mode.
        _talking = false;
        if (_mic is not null)
        {
            // Exceptions from stopping are swallowed so that Dispose and the null assignment
            // always run.
            try { _mic.StopRecording(); } catch (Exception) { }
            _mic.Dispose();
            _mic = null;
        }
        if (_out is not null)
        {
            try { _out.Stop(); } catch (Exception) { }
            _out.Dispose();
            _out = null;
        }
        // The buffers and volume stages hold no devices, so dropping the references is enough to
        // release them.
        _program = null;
        _talk = null;
        _programVolume = null;
        _talkVolume = null;
        IsRunning = false;
        OutputName = null;
        InputName = null;
    }

    /// <summary>The active endpoint of that direction whose friendly name matches, ignoring case.</summary>
    private static MMDevice? Find(MMDeviceEnumerator devices, DataFlow flow, string name) =>
        devices.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .FirstOrDefault(d => string.Equals(d.FriendlyName, name, StringComparison.OrdinalIgnoreCase));
}
