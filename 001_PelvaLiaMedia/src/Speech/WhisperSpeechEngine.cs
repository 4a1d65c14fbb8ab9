using System.Buffers;
using System.Diagnostics;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Scripture;
using PelvaLia.Core.Vision;
using PelvaLia.Core.Vision.Speech;
using PelvaLia.Media.Vision;

namespace PelvaLia.Media.Speech;

/// <summary>
/// The speech pipeline, from program audio to caption text.
///
/// Audio: the render thread hands finished program blocks to this object's tap, which passes them through the
/// caption gate, resamples them down to the speech rate (<see cref="MonoDownsampler"/>) and feeds the transcriber
/// — without ever waiting on the decoder.
///
/// Text: a background worker owns the single-threaded <see cref="StreamingTranscriber"/> and the Whisper
/// processor behind it, steps it whenever audio arrives, and publishes text as it comes.
/// </summary>
public sealed class WhisperSpeechEngine : IScriptureTranscriptSource, IDisposable
{
    private readonly ModelStore _models;
    private readonly ModelInfo _model;
    private readonly SpeechWindowSettings _settings;
    private readonly string _language;

    public WhisperSpeechEngine(ModelStore models, ModelInfo? model = null, SpeechWindowSettings? settings = null,
        string language = "en")
    {
        _models = models;
        _model = model ?? ModelCatalog.WhisperTinyEn;
        _settings = settings ?? new SpeechWindowSettings();
        _language = language;
        _gate = new CaptionProgramTap(Feed);
        // Program audio enters through Tap. Tap drives _gate, and _gate hands passed blocks to
        // Feed.
        Tap = new FlushingTap(this);
    }

    /// <summary>
    /// Attach this to the program mixer. Cheap, callback-safe, and allocation-free once the buffers have warmed up.
    /// </summary>
    public IProgramTap Tap { get; }

    public SpeechEngineState State { get; private set; }
    public Exception? Failure { get; private set; }

    /// <summary>
    /// `(state, download progress)`.
    /// </summary>
    public event Action<SpeechEngineState, double>? StateChanged;

    /// <summary>Live guess, speculative.</summary>
    public event Action<string>? Progress;

    /// <summary>Speech between two pauses, for the operator to place by hand.</summary>
    public event Action<string>? Final;

    #region Lifecycle

    /// <summary>
    /// Starts the worker. The model download, if any, blocks only this call, never the mixer callback calling in
    /// from the render thread.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // Only the first caller proceeds. A second call returns at once, even while the first is
        // still downloading.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        try
        {
            SetState(SpeechEngineState.Downloading, 0);
            string path = await _models.EnsureAsync(_model,
                new Progress<double>(p => SetState(SpeechEngineState.Downloading, p)),
                ct).ConfigureAwait(false);
            SetState(SpeechEngineState.Loading, 1);
            // Model load is CPU-heavy; keep it off the caller's thread.
            _backend = await Task.Run(() => new WhisperBackend(path, _language, _settings.SampleRate), ct)
                .ConfigureAwait(false);
            // Re-applied because `SetVocabulary` can run before the backend exists, e.g. during the download.
            _backend.SetPrompt(_prompt);

            StartWorker();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Failure = ex;
            // Cleared so a later StartAsync can try again. Cancellation is not caught here and
            // propagates to the caller.
            Interlocked.Exchange(ref _started, 0);
            SetState(SpeechEngineState.Failed, 0);
        }
        catch (OperationCanceledException)
        {
            // Cleared so a later StartAsync can try again; the cancellation still propagates.
            Interlocked.Exchange(ref _started, 0);
            throw;
        }
    }

    /// <summary>
    /// Recreates just the transcriber and worker, on the same gate and backend.
    ///
    /// Not <see cref="StartAsync"/>: that one guards with `_started` and refuses a second call. If the backend was
    /// never loaded, though, the whole startup is redone.
    /// </summary>
    public async Task RestartAsync(CancellationToken ct = default)
    {
        // Stop the current worker and drop its transcriber so nothing carries over into the new session.
        _ready = false;
        // _ready is lowered first, so Feed stops handing audio to the transcriber being dropped.
        _runCts?.Cancel();
        // The worker leaves its loop once the run token is cancelled; Join waits for that before
        // anything is replaced.
        _worker?.Join();
        _runCts?.Dispose();
        _runCts = null;
        _worker = null;
        _transcriber = null;
        SetState(SpeechEngineState.Idle, 0);

        if (_backend is null)
        {
            // Never got as far as loading the model (still downloading, or it failed). A startup still
            // in progress carries on; StartAsync returns at once for it.
            await StartAsync(ct).ConfigureAwait(false);
            return;
        }

        try
        {
            StartWorker();
        }
        catch (Exception ex)
        {
            Failure = ex;
            SetState(SpeechEngineState.Failed, 0);
        }
    }

    /// <summary>
    /// Biases Whisper's decode towards these terms by passing them as its prompt.
    /// </summary>
    public void SetVocabulary(IReadOnlyList<string> terms, int maximumCharacters)
    {
        // Trimmed by dropping whole terms from the tail rather than refusing the list.
        string joined = string.Join(", ", terms);
        if (joined.Length > maximumCharacters)
        {
            // For example, "Alpha, Beta, Gamma" with a limit of 12 cuts at the comma at index 11,
            // leaving "Alpha, Beta". With no comma inside the limit, the prompt becomes null.
            int cut = joined.LastIndexOf(',', Math.Max(0, maximumCharacters - 1));
            joined = cut >= 0 ? joined[..cut] : "";
        }
        _prompt = joined.Length == 0 ? null : joined;
        _backend?.SetPrompt(_prompt);
    }

    private void StartWorker()
    {
        // Only reached once _backend has been assigned.
        var transcriber = new StreamingTranscriber(_backend!, _settings);
        transcriber.Progress += text =>
        {
            // Every published update is counted for diagnostics.
            Interlocked.Increment(ref _updates);
            Progress?.Invoke(text);
        };
        transcriber.Final += text =>
        {
            Interlocked.Increment(ref _updates);
            Final?.Invoke(text);
        };
        // Counters restart with each session.
        Interlocked.Exchange(ref _buffers, 0);
        Interlocked.Exchange(ref _updates, 0);

        _transcriber = transcriber;
        // Linked to _cts, so Dispose stops the worker too. Cancelling _runCts alone ends just this
        // session.
        _runCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        _worker = new Thread(() => Work(transcriber, _runCts.Token))
        {
            IsBackground = true,
            Name = "Speech recognizer",
            // Below normal: program output always wins the cores over this.
            Priority = ThreadPriority.BelowNormal,
        };
        _worker.Start();
        // Raised only after the worker is running, so Feed never queues audio with nothing to step
        // it.
        _ready = true;
        SetState(SpeechEngineState.Listening, 1);
    }

    #endregion

    #region Feed

    // Counters and the last audible moment, for the diagnostics below.
    private long _buffers, _updates;
    private long _lastAudibleStamp;
    private PelvaLia.Core.Scripture.RecognizerNoiseFloor _noiseFloor;

    /// <summary>
    /// Audio blocks fed to the recognizer this session.
    /// </summary>
    public long BufferCount => Interlocked.Read(ref _buffers);

    /// <summary>
    /// Text updates published this session.
    /// </summary>
    public long TextUpdateCount => Interlocked.Read(ref _updates);

    /// <summary>
    /// Whether the caption gate held back the latest program block.
    /// </summary>
    public bool MainMixMuted => !_gate.LastGateOpen;

    /// <summary>
    /// Seconds since the engine last heard anything above its own noise floor, or <c>null</c> before anything has
    /// crossed it.
    /// </summary>
    public double? SecondsSinceAudible
    {
        get
        {
            long stamp = Interlocked.Read(ref _lastAudibleStamp);
            // A stamp of 0 means nothing has been audible yet.
            return stamp <= 0 ? null : Stopwatch.GetElapsedTime(stamp).TotalSeconds;
        }
    }

    private void SetState(SpeechEngineState state, double progress)
    {
        State = state;
        StateChanged?.Invoke(state, progress);
    }

    // Down-mixes and resamples a program block and hands it to the transcriber. Must not block on the decoder;
    // the downsampler and the scratch list are reused across calls.
    private readonly object _feedLock = new();

    private void Feed(ReadOnlySpan<float> left, ReadOnlySpan<float> right, int sampleRate)
    {
        // Read once, so a restart clearing _transcriber mid-call cannot change which transcriber
        // this block goes to.
        var transcriber = _transcriber;
        if (_disposed || !_ready || transcriber is null)
            return;
        // Counted for every block accepted, even one that produces no downsampled output.
        Interlocked.Increment(ref _buffers);

        lock (_feedLock)
        {
            // Measured on the full-rate block, before downsampling.
            float measured = MathF.Max(Rms(left), Rms(right));
            // The floor takes in this block before it is tested against it.
            _noiseFloor.Observe(measured);
            if (_noiseFloor.IsSpeechLikely(measured))
                Interlocked.Exchange(ref _lastAudibleStamp, Stopwatch.GetTimestamp());

            // A new downsampler is built whenever the program rate changes.
            if (_downsampler is null || _downsampler.InputRate != sampleRate)
                _downsampler = new MonoDownsampler(sampleRate, _settings.SampleRate);

            _scratch.Clear();
            _downsampler.Process(left, right, _scratch);
            if (_scratch.Count > 0)
                transcriber.Feed(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_scratch));
        }

        // Disposal may race this last feed after the dispose flag has gone up; the event being gone is not worth
        // handling any other way.
        try { _work.Set(); }
        catch (ObjectDisposedException) { }
    }

    // Root mean square rather than peak, so one hot sample does not count as audible.
    private static float Rms(ReadOnlySpan<float> block)
    {
        if (block.IsEmpty)
            return 0f;
        double sum = 0;
        foreach (var s in block)
            sum += s * s;
        return (float)Math.Sqrt(sum / block.Length);
    }

    private MonoDownsampler? _downsampler;
    private readonly List<float> _scratch = [];

    #endregion

    #region Worker

    private void Work(StreamingTranscriber transcriber, CancellationToken token)
    {
        var handles = new[] { _work, token.WaitHandle };
        // Index 0 is new audio; the token's handle ends the loop. Several Sets before a wake
        // collapse into a single step.
        while (WaitHandle.WaitAny(handles) == 0)
        {
            try
            {
                if (_flushRequested)
                {
                    // Cleared before flushing, so a request arriving during the flush triggers another
                    // one.
                    _flushRequested = false;
                    transcriber.Flush();
                }
                transcriber.Step();
            }
            catch (Exception ex)
            {
                // Surface a decode failure rather than leaving live speech stuck with no explanation.
                Failure = ex;
                SetState(SpeechEngineState.Failed, 0);
                // The worker ends here; only RestartAsync brings listening back.
                break;
            }
        }
    }

    public void Dispose()
    {
        // Flags go up first so Feed stops early. The worker is joined before the backend is
        // disposed, so no decode runs on a disposed processor.
        _disposed = true;
        _ready = false;
        _cts.Cancel();
        _worker?.Join();
        _runCts?.Dispose();
        _backend?.Dispose();
        // Feed may still call Set after this; that ObjectDisposedException is caught there.
        _work.Dispose();
        _cts.Dispose();
    }

    #endregion

    #region State

    // Everything below is touched from the render thread through the tap, from the caller's thread through the
    // public methods above, and from the worker. Cross-thread flags are simple volatile reads; `_feedLock`
    // guards the downsampler and scratch list only, never any of the transcriber work.
    private readonly CaptionProgramTap _gate;
    private CancellationTokenSource? _runCts;
    private volatile bool _disposed;
    private StreamingTranscriber? _transcriber;
    private WhisperBackend? _backend;
    private Thread? _worker;
    private readonly CancellationTokenSource _cts = new();
    private readonly AutoResetEvent _work = new(false);
    private volatile bool _flushRequested;
    private volatile bool _ready;
    private int _started;
    private string? _prompt;

    /// <summary>
    /// Passes program audio through the caption gate and, when the gate is closed while a segment is open, asks
    /// the worker to flush that segment.
    /// </summary>
    private sealed class FlushingTap(WhisperSpeechEngine owner) : IProgramTap
    {
        // The engine owns the gate; this tap only adds the flush while it is closed.
        public void OnProgram(ReadOnlySpan<float> left, ReadOnlySpan<float> right, in ProgramBlockInfo info)
        {
            owner._gate.OnProgram(left, right, in info);
            if (owner._gate.LastGateOpen)
                return;
            var transcriber = owner._transcriber;
            if (transcriber is null || !transcriber.IsSegmentOpen)
                return;
            // Set before the event, so the worker sees the request when it wakes.
            owner._flushRequested = true;
            owner._work.Set();
        }
    }

    #endregion
}
