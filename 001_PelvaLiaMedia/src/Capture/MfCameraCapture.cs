/*
 * Captures a local camera through Media Foundation. Start creates the device source, then a source
 * reader with video processing enabled, and requests RGB32 output. A background thread then reads
 * samples, converts them into pooled BGRA buffers and publishes them through a LatestFrameSlot and
 * FrameArrived. Close releases the runtime reference, the source, the reader and the UVC controls
 * together, and both a failed Start and Stop go through it. Status moves between Disconnected and
 * Active only through SetStatus.
 */
using PelvaLia.Core.Cameras;
using PelvaLia.Core.Ptz;
using Vortice.MediaFoundation;

namespace PelvaLia.Media.Capture;

/// <summary>
/// A local camera as a video source: Media Foundation opens the device by its symbolic link and a
/// source reader converts its frames to 32-bit RGB, which a reader thread hands on as BGRA. The
/// camera's pan, tilt and zoom controls, when it has them, are <see cref="Uvc"/>.
/// </summary>
public sealed class MfCameraCapture : IVideoSource
{
    private readonly MfCameraInfo _info;
    private readonly object _gate = new();
    private readonly LatestFrameSlot _frames = new();
    private IMFMediaSource? _source;
    private IMFSourceReader? _reader;
    private Thread? _thread;
    private volatile bool _stop;
    /// <summary>
    /// Records whether this instance holds a Media Foundation runtime reference, so that each
    /// Acquire is matched by exactly one Release in Close.
    /// </summary>
    private bool _runtimeHeld;
    private SourceStatus _status = SourceStatus.Disconnected;

    public MfCameraCapture(MfCameraInfo info) => _info = info;

    public Guid Id => _info.Id;
    public string Name => _info.Name;
    public SourceKind Kind => SourceKind.Local;
    public SourceStatus Status { get { lock (_gate) return _status; } }
    public bool IsRunning => _thread is not null;
    public bool HasEverReceivedFrame { get; private set; }
    public double CurrentFps => _frames.CurrentFps;
    public IVideoFrame? LatestFrame => _frames.Latest;

    /// <summary>The camera's UVC pan, tilt, zoom and focus controls; null while stopped or when
    /// the device has none.</summary>
    public IUvcControl? Uvc { get; private set; }

    public event Action<IVideoFrame>? FrameArrived;
    public event Action<SourceAudioBuffer>? AudioArrived { add { } remove { } }
    public event Action<SourceStatus>? StatusChanged;

    public void Start()
    {
        // A second Start while the reader thread exists does nothing.
        if (_thread is not null) return;
        try
        {
            MfRuntime.Acquire();
            _runtimeHeld = true;
            try
            {
                using (var attributes = MediaFactory.MFCreateAttributes(2))
                {
                    attributes.Set(CaptureDeviceAttributeKeys.SourceType, CaptureDeviceSourceTypeGuids.VideoCapture);
                    attributes.Set(CaptureDeviceAttributeKeys.SourceTypeVidcapSymbolicLink, _info.SymbolicLink);
                    _source = MediaFactory.MFCreateDeviceSource(attributes);
                }
                using (var readerAttributes = MediaFactory.MFCreateAttributes(1))
                {
                    readerAttributes.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
                    _reader = MediaFactory.MFCreateSourceReaderFromMediaSource(_source, readerAttributes);
                }
                using (var type = MediaFactory.MFCreateMediaType())
                {
                    type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                    type.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                    _reader.SetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream, type);
                }
            }
            catch
            {
                // A half-built source or reader is released and the runtime reference returned
                // before the error is rethrown. The outer handler then reports Disconnected for
                // the listed exception types; any other exception still propagates to the caller.
                Close();
                throw;
            }
            // The controls are opened only once the source and reader exist. They stay null when
            // the device offers no usable controls.
            Uvc = UvcCameraControl.TryOpen(_source!.NativePointer);
            _stop = false;
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "Camera " + _info.Name };
            _thread.Start();
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or PlatformNotSupportedException
                                       or System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            SetStatus(SourceStatus.Disconnected);
        }
    }

    private unsafe void ReadLoop()
    {
        var reader = _reader!;
        int width = 0, height = 0, stride = 0;
        try
        {
            using (var current = reader.GetCurrentMediaType((int)SourceReaderIndex.FirstVideoStream))
            {
                var size = current.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                // FrameSize packs the width in the upper 32 bits and the height in the lower 32,
                // so 1920 by 1080 arrives as 1920 << 32 | 1080.
                width = (int)(size >> 32);
                height = (int)(size & 0xFFFFFFFF);
                // Four bytes per pixel, tightly packed, is the fallback when the media type
                // carries no default stride.
                stride = width * 4;
                // A negative default stride marks a bottom-up image.
                try { stride = (int)current.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
                catch (SharpGen.Runtime.SharpGenException) { }
            }
            // Casting the UINT32 attribute to int recovers the sign. For example, 0xFFFFE200
            // becomes −7680 for a 1920-wide bottom-up image.
            bool bottomUp = stride < 0;
            int absStride = Math.Abs(stride);
            while (!_stop)
            {
                using var sample = reader.ReadSample((int)SourceReaderIndex.FirstVideoStream, 0, out _, out var flags, out _);
                if (flags.HasFlag(SourceReaderFlag.EndOfStream) || flags.HasFlag(SourceReaderFlag.Error))
                {
                    SetStatus(SourceStatus.Disconnected);
                    break;
                }
                // A null sample with no end or error flag is skipped and reading continues.
                if (sample is null) continue;
                using var buffer = sample.ConvertToContiguousBuffer();
                buffer.Lock(out var pointer, out _, out var length);
                try
                {
                    // A buffer shorter than the expected image is dropped. The continue still runs
                    // the finally, so the buffer is unlocked.
                    if (length < absStride * height) continue;
                    var bgra = FramePool.Rent(width * height * 4);
                    // The source span covers height rows at the absolute stride, and the bottom-up
                    // flag is passed on so the conversion can account for row order.
                    PixelConvert.BgraFromBgrx(new ReadOnlySpan<byte>((void*)pointer, absStride * height), absStride,
                        width, height, bgra.AsSpan(0, width * height * 4), true, bottomUp);
                    Publish(bgra, width, height);
                }
                finally { buffer.Unlock(); }
            }
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or PlatformNotSupportedException
                                       or System.Runtime.InteropServices.COMException)
        {
            SetStatus(SourceStatus.Disconnected);
        }
    }

    private void Publish(byte[] bgra, int width, int height)
    {
        var frame = _frames.Publish(bgra, width, height);
        HasEverReceivedFrame = true;
        FrameArrived?.Invoke(frame);
        // The first published frame switches the status to Active; SetStatus drops later calls as
        // repeats.
        SetStatus(SourceStatus.Active);
    }

    private void SetStatus(SourceStatus status)
    {
        // Repeated values are dropped under the lock, and StatusChanged is raised after the lock
        // is released.
        lock (_gate) { if (_status == status) return; _status = status; }
        StatusChanged?.Invoke(status);
    }

    public void Stop()
    {
        _stop = true;
        // Joining before Close keeps the reader alive until the loop has returned from its last
        // ReadSample and seen the stop flag.
        _thread?.Join();
        _thread = null;
        Close();
        _frames.Clear();
    }

    private void Close()
    {
        (Uvc as IDisposable)?.Dispose();
        Uvc = null;
        _reader?.Dispose();
        _reader = null;
        if (_source is not null)
        {
            // Shutdown errors are ignored so that the source is still disposed and the runtime
            // reference still released.
            try { _source.Shutdown(); } catch (Exception) { }
            _source.Dispose();
            _source = null;
        }
        if (_runtimeHeld)
        {
            _runtimeHeld = false;
            MfRuntime.Release();
        }
    }

    public void Dispose() => Stop();
}
