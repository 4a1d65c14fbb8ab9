/*
 * Decodes H.264 access units from companion devices, keeping one decoder and a one-frame slot for
 * each device. Decode runs on the caller's thread under the device lock and stores each decoded
 * frame in the slot, disposing any frame still waiting there. A background thread started by the
 * constructor wakes on a semaphore, empties every slot and hands the frames to the attached camera
 * manager. New parameter sets or a decode error drop the decoder until the next key frame.
 */
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Video;
using PelvaLia.Core.Vision;
using PelvaLia.Media.Capture;

namespace PelvaLia.Media.Decode;

public sealed class MediaFoundationCompanionVideoDecoder : ICompanionVideoDecoder, IDisposable
{
    /// <summary>
    /// Per-device state: Gate guards every field, and Pending holds at most one frame waiting for
    /// the delivery thread.
    /// </summary>
    private sealed class Device
    {
        public readonly object Gate = new();
        public CompanionVideoParameterSets Sets;
        public H264DecoderMft Decoder;
        public bool NeedKeyFrame = true;
        public long Sequence;
        public CpuVideoFrame Pending;
        public double PendingCapture;
        public double PendingDevice;
        public double PendingArrival;
    }

    private readonly Dictionary<Guid, Device> _devices = new();
    private readonly object _gate = new();
    private CompanionCameraManager _manager;
    private readonly Thread _delivery;
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();

    public MediaFoundationCompanionVideoDecoder()
    {
        _delivery = new Thread(DeliverLoop) { IsBackground = true, Name = "Companion video delivery" };
        _delivery.Start();
    }

    public void Attach(CompanionCameraManager manager) { _manager = manager; }
    public event Action<Guid, Exception> DecodeFailed;

    /// <summary>
    /// Creates the entry on first use, so a unit for an unknown or stopped device gets an entry
    /// without parameter sets and Decode drops it.
    /// </summary>
    private Device For(Guid id)
    {
        lock (_gate)
            return _devices.TryGetValue(id, out var d) ? d : _devices[id] = new Device();
    }

    public void ParameterSetsChanged(CompanionVideoParameterSets sets)
    {
        var d = For(sets.DeviceId);
        lock (d.Gate)
        {
            // The decoder is dropped rather than reconfigured, and the next key frame builds a new
            // one from these sets.
            d.Sets = sets;
            d.Decoder?.Dispose();
            d.Decoder = null;
            d.NeedKeyFrame = true;
        }
    }

    public void Decode(CompanionVideoAccessUnit unit)
    {
        var d = For(unit.DeviceId);
        lock (d.Gate)
        {
            var sets = d.Sets;
            if (sets == null) return;
            try
            {
                if (d.Decoder == null)
                {
                    // A decoder is only created on a key frame, sized from the SPS coded
                    // dimensions, or 0 by 0 when Parse returns null.
                    if (!unit.IsKeyFrame) return;
                    var sps = H264Sps.Parse(sets.Sps);
                    d.Decoder = new H264DecoderMft(sps?.CodedWidth ?? 0, sps?.CodedHeight ?? 0);
                    d.NeedKeyFrame = true;
                }
                if (d.NeedKeyFrame && !unit.IsKeyFrame) return;

                var bytes = unit.AnnexB;
                // Key frames get the SPS and PPS in front: with 20 and 8 bytes of sets, a
                // 5000-byte unit becomes 5028 bytes with the unit starting at offset 28.
                if (unit.IsKeyFrame)
                {
                    var withSets = new byte[sets.AnnexBSps.Length + sets.AnnexBPps.Length + unit.AnnexB.Length];
                    var o = 0;
                    sets.AnnexBSps.AsSpan().CopyTo(withSets.AsSpan(o, sets.AnnexBSps.Length)); o += sets.AnnexBSps.Length;
                    sets.AnnexBPps.AsSpan().CopyTo(withSets.AsSpan(o, sets.AnnexBPps.Length)); o += sets.AnnexBPps.Length;
                    unit.AnnexB.AsSpan().CopyTo(withSets.AsSpan(o, unit.AnnexB.Length)); o += unit.AnnexB.Length;
                    bytes = withSets;
                }
                d.NeedKeyFrame = false;

                var arrival = HostClock.Now;
                // The callback runs synchronously inside Decode on this thread, so taking d.Gate
                // again inside it does not block.
                d.Decoder.Decode(bytes, (long)(arrival * 10_000_000), (bgra, w, h) =>
                {
                    _manager?.FrameArrived(unit.DeviceId);
                    // The frame timestamp falls back to the arrival time, while the pending
                    // capture time stays NaN so delivery passes null.
                    var frame = new CpuVideoFrame(bgra, w, h,
                        unit.CaptureHostTime ?? arrival, ++d.Sequence, 0);
                    CpuVideoFrame old;
                    lock (d.Gate)
                    {
                        old = d.Pending;
                        d.Pending = frame;
                        d.PendingCapture = unit.CaptureHostTime ?? double.NaN;
                        d.PendingDevice = unit.CaptureDeviceTime ?? double.NaN;
                        d.PendingArrival = arrival;
                    }
                    // Only the newest frame waits: an older one the delivery thread has not taken
                    // is disposed, and each frame releases the semaphore once.
                    old?.Dispose();
                    _signal.Release();
                });
            }
            catch (Exception e)
            {
                // Any failure drops the decoder and waits for a key frame before the error is
                // reported.
                d.Decoder?.Dispose();
                d.Decoder = null;
                d.NeedKeyFrame = true;
                DecodeFailed?.Invoke(unit.DeviceId, e);
            }
        }
    }

    public void DeviceStopped(Guid deviceId)
    {
        Device d;
        // The entry is removed first so later delivery passes no longer see it, then its decoder
        // and pending frame are disposed under the device lock.
        lock (_gate) { _devices.Remove(deviceId, out d); }
        if (d == null) return;
        lock (d.Gate)
        {
            d.Decoder?.Dispose();
            d.Decoder = null;
            d.Pending?.Dispose();
            d.Pending = null;
        }
    }

    /// <summary>
    /// Decode finishes on each device's receive thread, but frames are handed to the
    /// manager from this single consumer thread.
    /// In effect, this class gives frames a single-slot queue for each device.
    /// </summary>
    private void DeliverLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // Signals can outnumber pending frames, so a pass may find empty slots;
                // cancellation makes Wait throw and ends the loop.
                _signal.Wait(_cts.Token);
                KeyValuePair<Guid, Device>[] all;
                lock (_gate) all = _devices.ToArray();
                foreach (var (id, d) in all)
                {
                    CpuVideoFrame frame;
                    double capture, device, arrival;
                    lock (d.Gate)
                    {
                        frame = d.Pending; d.Pending = null;
                        capture = d.PendingCapture; device = d.PendingDevice; arrival = d.PendingArrival;
                    }
                    // With no manager attached, or when DeliverFrame returns false, the frame is
                    // disposed here; otherwise the manager keeps it.
                    if (frame == null || _manager == null) { frame?.Dispose(); continue; }
                    if (!_manager.DeliverFrame(id, frame, frame.Width, frame.Height,
                        double.IsNaN(capture) ? null : capture,
                        double.IsNaN(device) ? null : device, arrival))
                        frame.Dispose();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        // Delivery stops before the devices are torn down, then every decoder and pending frame is
        // disposed.
        _cts.Cancel();
        _delivery.Join();
        foreach (var id in _devices.Keys.ToArray()) DeviceStopped(id);
    }
}
