using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using System.Text.Json.Nodes;

namespace PelvaLia.Core.Ptz.Brands;

/// <summary>
/// One HTTP exchange, stated as data rather than as <see cref="HttpResponseMessage"/>:
/// a message cannot be kept, it must be disposed, and every caller would then
/// have to repeat the dispose-then-read order.
/// </summary>
public sealed record JvcHttpReply(int Status, IReadOnlyList<string> SetCookies, byte[] Data);

/// <summary>
/// A camera that has gone quiet does not refuse: the request hangs, unbounded
/// unless a ceiling is set, and the command behind it waits with it.
/// </summary>
public sealed class JvcHttp : IJvcHttp, IDisposable
{
    private readonly HttpClient _http;
    private readonly string _origin;

    public JvcHttp(string    host,
                   int       port,
                   CameraCredentials credentials,
                   TimeSpan  timeout,
                   HttpMessageHandler? handler = null)
    {
        _origin = JvcCamera.BaseUrl(host, port);
        // Cookies are off because the session id travels in the request body, and the reply's
        // Set-Cookie headers are read by hand in SendAsync.
        handler ??= new SocketsHttpHandler
        {
            UseCookies        = false,
            AllowAutoRedirect = false,
            PreAuthenticate   = false,
            Credentials       = new NetworkCredential(credentials.User, credentials.Password),
        };
        // The client owns the handler and disposes it, including one the caller passed in.
        _http = new HttpClient(handler, disposeHandler: true) { Timeout = timeout };
    }

    public Task<JvcHttpReply> GetAsync(string path, CancellationToken ct = default) =>
        SendAsync(new HttpRequestMessage(HttpMethod.Get, _origin + path), ct);

    public Task<JvcHttpReply> PostJsonAsync(string path, byte[] body, CancellationToken ct = default)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _origin + path)
        {
            Content = new ByteArrayContent(body),
        };
        // ByteArrayContent sends no Content-Type of its own, so without this line the body would
        // go out untyped.
        request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        return SendAsync(request, ct);
    }

    private async Task<JvcHttpReply> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The body and headers are copied out before the response is disposed. The returned record
        // then needs no disposal by anyone.
        using (req)
        using (var resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
        {
            byte[] data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // A reply without Set-Cookie yields an empty list, never null.
            List<string> cookies = resp.Headers.TryGetValues("Set-Cookie", out var values) ? [.. values] : [];
            return new JvcHttpReply((int)resp.StatusCode, cookies, data);
        }
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// One shooter. It does the dance the camera needs: ask api.php for a session
/// id, send it back with every command, and accept that the camera asks again
/// whenever it feels like it.
/// </summary>
public sealed class JvcCamera(IJvcHttp http)
{
    public static readonly CameraCredentials DefaultCredentials = new("jvc", "0000");

    // ── session ─────────────────────────────────────────────────

    private readonly object _gate = new();
    private string? _sessionId;

    public string? SessionId
    {
        get { lock (_gate) return _sessionId; }
        private set { lock (_gate) _sessionId = value; }
    }

    // ── the pure half ───────────────────────────────────────────

    /// <summary>
    /// The camera's origin from the resolver's values. An IPv6 address has to
    /// come bracketed.
    /// </summary>
    public static string BaseUrl(string host, int port)
    {
        string literal = host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;
        return $"http://{literal}:{port}";
    }

    /// <summary>
    /// The id out of a Set-Cookie value, or null when the value carries none.
    /// </summary>
    public static string? SessionIdFromSetCookie(string header)
    {
        // "SessionID=ab12; path=/" gives "ab12", because the value stops at the first character
        // that is not an ASCII letter or digit. "SessionID=;" gives null.
        int at = header.IndexOf("SessionID=", StringComparison.Ordinal);
        if (at < 0)
            return null;
        string value = new([.. header[(at + "SessionID=".Length)..].TakeWhile(char.IsAsciiLetterOrDigit)]);
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// <c>{"Request":{"Command":"…","SessionID":"…","Params":{…}}}</c> as bytes.
    /// Params is left off entirely when the command has none.
    /// </summary>
    public static byte[] RequestBody(JvcCommand command, string sessionId)
    {
        var request = new JsonObject
        {
            ["Command"]   = command.Name,
            ["SessionID"] = sessionId,
        };

        // With no Params, the key is left out rather than sent as null or as an empty object.
        if (command.Params is { } parameters)
        {
            var paramsObj = new JsonObject();
            foreach (var (key, value) in parameters)
                paramsObj[key] = value;
            request["Params"] = paramsObj;
        }

        var root = new JsonObject { ["Request"] = request };
        return BrandJson.Compact(root, true);
    }

    /// <summary>
    /// Null when there is no Response object to read, which is not a
    /// SessionError: a 200 with no Response at all is the camera answering in
    /// a language we do not share, and retrying it would only repeat the
    /// answer.
    /// </summary>
    public static JvcResponse? ParseResponse(byte[] data)
    {
        JsonObject? response = BrandJson.ParseObject(data)?["Response"] as JsonObject;
        if (response is null)
            return null;

        // A missing Requested or Result reads as "", so callers can compare it without a null
        // check.
        string requested = BrandJson.AsString(response["Requested"])?.Trim(' ', '\t') ?? "";
        string result    = BrandJson.AsString(response["Result"]) ?? "";
        // A missing Data becomes an empty object, so ParseStatus reads every member as null
        // instead of failing.
        JsonObject responseData = response["Data"] as JsonObject ?? new JsonObject();
        return new JvcResponse(requested, result, responseData);
    }

    /// <summary>
    /// The status map read member by member; a member the camera left out
    /// reads as null.
    /// </summary>
    public static JvcStatus ParseStatus(JsonObject data)
    {
        JsonObject? Object(string key) => data[key] as JsonObject;
        JvcReading Reading(string key) => new(BrandJson.AsString(Object(key)?["Status"]),
                                              BrandJson.AsString(Object(key)?["Value"]));

        return new JvcStatus
        {
            Recording    = BrandJson.AsString(Object("Camera")?["Status"]),
            Exposure     = BrandJson.AsString(Object("Exposure")?["Status"]),
            Iris         = Reading("Iris"),
            Gain         = Reading("Gain"),
            Shutter      = Reading("Shutter"),
            WhiteBalance = Reading("Whb"),
            Focus        = Reading("Focus"),
            ZoomPosition = BrandJson.AsInt(Object("Zoom")?["Position"]),
            Streaming    = BrandJson.AsString(Object("Streaming")?["Status"]),
            StudioTally  = BrandJson.AsString(Object("TallyLamp")?["StudioTally"]),
            Tracking     = BrandJson.AsString(Object("Tracking")?["Status"]),
        };
    }

    // ── transactions ────────────────────────────────────────────

    /// <summary>
    /// Signs in and keeps the session id the camera hands back in Set-Cookie.
    /// </summary>
    public async Task LoginAsync(CancellationToken ct = default)
    {
        JvcHttpReply reply = await http.GetAsync("/api.php", ct).ConfigureAwait(false);

        // A 401 is the whole signal: no SessionID minted and no Set-Cookie
        // sent, easily misread as something malformed otherwise.
        if (reply.Status == 401)
            throw new JvcException(JvcErrorKind.AuthFailed);

        // The first Set-Cookie that carries an id wins. When none does, the sign-in counts as
        // failed.
        string? sessionId = reply.SetCookies.Select(SessionIdFromSetCookie).FirstOrDefault(id => id is not null);
        SessionId = sessionId ?? throw new JvcException(JvcErrorKind.NoSession);
    }

    /// <summary>
    /// Sends one command, signing in first when no session is held and once
    /// more when the camera calls the session dead.
    /// </summary>
    public async Task<JvcResponse> SendAsync(JvcCommand command, CancellationToken ct = default)
    {
        bool retried = false;
        // The loop ends after at most two posts: one before the session is dropped and one after.
        // A failing sign-in throws out of the loop.
        while (true)
        {
            string? sessionId = SessionId;
            if (sessionId is null)
            {
                await LoginAsync(ct).ConfigureAwait(false);
                continue;
            }

            JvcHttpReply reply = await http
                .PostJsonAsync("/cgi-bin/api.cgi", RequestBody(command, sessionId), ct)
                .ConfigureAwait(false);

            // A 401 on a command is thrown at once. Only a SessionError earns a fresh sign-in.
            if (reply.Status == 401)
                throw new JvcException(JvcErrorKind.AuthFailed);

            JvcResponse response = ParseResponse(reply.Data) ?? throw new JvcException(JvcErrorKind.BadResponse);

            // Forget the id and sign in again once; a second refusal is
            // returned as it stands.
            if (response.Result == "SessionError" && !retried)
            {
                retried = true;
                SessionId = null;
                continue;
            }
            return response;
        }
    }

    public async Task<JvcStatus> StatusAsync(CancellationToken ct = default) =>
        ParseStatus((await SendAsync(JvcCommand.CamStatus, ct).ConfigureAwait(false)).Data);

    /// <summary>
    /// Forgets the session; the next command signs in again.
    /// </summary>
    public void Close() => SessionId = null;
}

/// <summary>
/// Serialises the work aimed at one camera and discards what has been
/// superseded.
///
/// A single lock is not enough, and the difference is the point. Holding the
/// port's client lock across a network call would keep the mutex safe but
/// guarantee a backlog: a drag emits dozens of identical moves a second, and a
/// queue of them drains long after the thumb stops, which is a visibly lagging
/// camera built from a correct mutex.
///
/// So a move waits for nothing that is about to be replaced. At most one is in
/// flight, and a new one overwrites any waiting one with the same key. Every
/// keyed command is latest-value-wins as sent, so nothing is lost by the
/// discarding.
///
/// A command with no key is never discarded.
/// </summary>
public sealed class KeyedLatestQueue
{
    private readonly object _gate = new();
    /// <summary>
    /// This is a list rather than a queue so that RemoveAll can drop by key. The replacement is
    /// added at the back, behind anything enqueued since the command it replaces.
    /// </summary>
    private readonly List<(string? Key, Func<CancellationToken, Task> Work)> _pending = [];
    private bool _running;
    private CancellationTokenSource _cts = new();
    private TaskCompletionSource _idle = Done();

    /// <summary>
    /// The idle task starts out completed, so WhenIdle on a queue that was never used resolves at
    /// once.
    /// </summary>
    private static TaskCompletionSource Done()
    {
        var t = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        t.SetResult();
        return t;
    }

    /// <summary>Whether anything is queued or in flight.</summary>
    public bool IsBusy
    {
        get { lock (_gate) return _running || _pending.Count > 0; }
    }

    /// <summary>
    /// Resolves when <see cref="IsBusy"/> next reads false.
    /// </summary>
    public Task WhenIdle
    {
        get { lock (_gate) return _idle.Task; }
    }

    public void Enqueue(string? key, Func<CancellationToken, Task> work)
    {
        lock (_gate)
        {
            if (key is not null)
                _pending.RemoveAll(p => p.Key == key);
            _pending.Add((key, work));
            // Only the call that finds the queue idle starts a drain. Drain clears _running under
            // this same lock, so no item can be left with nobody draining it.
            if (_running)
                return;
            _running = true;
            // Each busy spell gets a new idle task. Its continuations run asynchronously, so
            // awaiters never run inside the lock when Drain completes it.
            _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = Drain();
    }

    /// <summary>
    /// Discards the queue and cancels the one in flight.
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _pending.Clear();
            // The in-flight work keeps the cancelled token. Work enqueued later gets the new one.
            _cts.Cancel();
            _cts = new CancellationTokenSource();
        }
    }

    private async Task Drain()
    {
        while (true)
        {
            Func<CancellationToken, Task> work;
            CancellationToken ct;
            lock (_gate)
            {
                if (_pending.Count == 0)
                {
                    _running = false;
                    _idle.TrySetResult();
                    break;
                }
                work = _pending[0].Work;
                _pending.RemoveAt(0);
                // The token is taken under the same lock as the removal, so a Cancel either clears
                // this item first or cancels the token it runs with.
                ct = _cts.Token;
            }
            // Failures, cancellation included, are swallowed so that one bad command never stops
            // the commands queued behind it.
            try { await work(ct).ConfigureAwait(false); }
            catch { /* The queue is fire-and-forget; nothing here has anyone to report to. */ }
        }
    }
}
