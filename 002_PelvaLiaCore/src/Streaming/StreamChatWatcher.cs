namespace PelvaLia.Core.Streaming;

/// <summary>Reads a YouTube broadcast's live chat while it runs, and summarises it in-process.</summary>
/// <remarks>
/// Single consumer (the UI thread starts and stops it); OAuth refresh is threaded through by the caller so this file does not reach back into the ViewModel.
/// </remarks>
public sealed class StreamChatWatcher
{
    public const double DefaultCheckSeconds = 60;

    /// <summary>The shortest wait between two polls of the chat, whatever the operator asks for.</summary>
    public const double MinimumCheckSeconds = 5;

    private readonly YouTubeLiveApi _api;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly List<ChatMessage> _messages = new();
    private CancellationTokenSource? _cts;
    private Task? _task;
    private DateTime _start;

    /// <summary>
    /// The delay is injectable so tests can run the loop without real waits; it defaults to
    /// Task.Delay.
    /// </summary>
    public StreamChatWatcher(YouTubeLiveApi api, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _api = api;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>How many messages have been read so far.</summary>
    public int MessageCount { get; private set; }

    public IReadOnlyList<ChatTheme> Themes { get; private set; } = Array.Empty<ChatTheme>();
    public IReadOnlyList<ChatMessage> Questions { get; private set; } = Array.Empty<ChatMessage>();
    public event Action? Changed;
    public string? Status { get; private set; }
    public bool IsRunning { get; private set; }

    /// <summary>Seconds until the next poll: YouTube's hint or the operator's, whichever is slower — never faster than YouTube asked for.</summary>
    public static double NextCheck(int? youTubeMillis, double operatorSeconds)
        => Math.Max((youTubeMillis ?? 0) / 1000.0, operatorSeconds);

    public void Start(IEnumerable<StreamingDestination> destinations, Func<StreamingDestination, Task<string>> freshToken, Func<double> checkSeconds, DateTime nowUtc)
    {
        // Stopping first means a second Start never leaves two loops appending to the same message
        // list.
        Stop();
        _messages.Clear();
        Themes = Array.Empty<ChatTheme>();
        Questions = Array.Empty<ChatMessage>();
        MessageCount = 0;
        // Every message's time becomes seconds since this moment.
        _start = nowUtc;
        // Only a YouTube destination signed in with Google, with a broadcast, can read its chat.
        var d = destinations.FirstOrDefault(x => x.Platform == StreamingPlatform.YouTube && x.UsesYouTubeOAuth && !string.IsNullOrEmpty(x.YouTubeBroadcastId));
        // With no usable destination, nothing runs and IsRunning stays false, but Changed is still
        // raised so the reason reaches the screen.
        if (d is null) { Status = "Chat summary needs a YouTube destination signed in with Google."; Changed?.Invoke(); return; }
        IsRunning = true; Status = "Reading chat…";
        _cts = new();
        _task = Task.Run(() => LoopAsync(d, freshToken, checkSeconds, _cts.Token));
        Changed?.Invoke();
    }

    private async Task LoopAsync(StreamingDestination d, Func<StreamingDestination, Task<string>> freshToken, Func<double> checkSeconds, CancellationToken ct)
    {
        // Cancellation from Stop ends the loop without touching Status. Any other failure leaves
        // its message as Status and clears IsRunning.
        try
        {
            // A token is asked for before every request, so a broadcast longer than one token's
            // life keeps reading.
            var chatId = await _api.LiveChatIdAsync(await freshToken(d), d.YouTubeBroadcastId!, ct);
            if (chatId is null) { Finish("This broadcast has no live chat."); return; }
            string? page = null;
            while (!ct.IsCancellationRequested)
            {
                var r = await _api.ChatMessagesAsync(await freshToken(d), chatId, page, ct);
                // Carrying the page token forward makes each poll continue from where the previous
                // one ended.
                page = r.NextPageToken;
                Absorb(r);
                // The operator's value is raised to 5 s first, then YouTube's hint may raise it
                // further. Asking for 2 s with a 3000 ms hint waits 5 s; asking for 60 s with a
                // 10000 ms hint waits 60 s.
                await _delay(TimeSpan.FromSeconds(NextCheck(r.PollingIntervalMillis, Math.Max(MinimumCheckSeconds, checkSeconds()))), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Finish($"Chat summary stopped: {ex.Message}"); }
    }

    private void Absorb(YouTubeChatPage page)
    {
        // Themes and questions are recomputed over the whole list on every poll, so the work grows
        // with the length of the chat.
        lock (_messages)
        {
            // A message without a timestamp is placed at offset 0. One stamped before Start gets a
            // negative offset.
            foreach (var (at, text, name) in page.Messages) _messages.Add(new ChatMessage((at ?? _start) - _start is var o ? o.TotalSeconds : 0, name, text));
            MessageCount = _messages.Count;
            Themes = StreamChatSummary.Themes(_messages);
            Questions = StreamChatSummary.Questions(_messages);
            Status = _messages.Count == 0 ? "No chat messages yet." : null;
        }
        // This is raised on the background loop's thread, so handlers that touch the UI must
        // marshal back themselves.
        Changed?.Invoke();
    }

    private void Finish(string reason) { Status = reason; IsRunning = false; Changed?.Invoke(); }

    /// <summary>
    /// This only cancels; Status is left as it was and Changed is not raised.
    /// </summary>
    public void Stop() { _cts?.Cancel(); _cts = null; IsRunning = false; }
}
