/*
 * Provides two HTTP fixtures for tests. LocalHttpServer runs an HttpListener on a free loopback
 * port, answers each request with the JSON the test's function returns for the path, and records
 * every path and Authorization header. MemoryHandler is an HttpMessageHandler that answers every
 * request with a fixed body and status and records the requested URLs, with no network.
 */
using System.Net;
using System.Net.Sockets;

namespace PelvaLia.Core.Tests;

/// <summary>A stand-in server on 127.0.0.1 that the test starts and stops: each request is answered
/// with the JSON the test's function gives for its path.</summary>
public sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<string, string> _answer;
    public string Url { get; }
    public List<string> Paths { get; } = new();
    public List<string?> Authorizations { get; } = new();

    public LocalHttpServer(Func<string, string> answer)
    {
        _answer = answer;
        // A TcpListener on port 0 finds a free port, which is released and then handed to
        // HttpListener as its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // The request loop runs in the background, so the constructor returns as soon as the
        // listener has started.
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose stops the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var path = context.Request.Url!.AbsolutePath;
            // Both lists are appended under one lock, so the same index in each belongs to one
            // request.
            lock (Paths) { Paths.Add(path); Authorizations.Add(context.Request.Headers["Authorization"]); }
            var body = System.Text.Encoding.UTF8.GetBytes(_answer(path));
            context.Response.ContentType = "application/json";
            // ContentLength64 is the UTF-8 byte count of the answer, set before the body is
            // written.
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Errors from Stop and Close are swallowed, so a second Dispose does not throw.
    /// </summary>
    public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
}

/// <summary>An HTTP transport that answers every request from memory; nothing leaves the process.</summary>
public sealed class MemoryHandler(string body, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
{
    public List<string> Requested { get; } = new();

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requested.Add(request.RequestUri!.ToString());
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
