/*
 * Runs model downloads and the upload speed test against an HTTP listener on a loopback port
 * picked when the class is built. The listener loop counts every request in _requests, reads any
 * request body to its end, and answers each request with the same 200,000 random bytes, so tests
 * can compare file contents and count calls. xUnit builds a new instance for each test, so the
 * count starts at zero in each one, and Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using PelvaLia.Core.Vision;
using PelvaLia.Media.Platform;
using PelvaLia.Media.Vision;

namespace PelvaLia.Media.Tests;

/// <summary>Model downloads for vision and speech (jobs 13, 14, 20) and the stream settings' upload
/// test (job 18), against a server on this machine that the test starts and stops.</summary>
public sealed class DownloadTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly byte[] _body = RandomNumberGenerator.GetBytes(200_000);
    private int _requests;
    private readonly string _url;

    public DownloadTests()
    {
        // Port 0 makes the OS pick a free port, and the probe is stopped so HttpListener can take
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
        // The loop is not awaited and keeps running until Dispose closes the listener.
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                var context = await _server.GetContextAsync();
                // Interlocked is used because the loop writes the count while the test thread
                // reads it.
                Interlocked.Increment(ref _requests);
                // The request body is read to its end before the reply, so an upload completes
                // before the response goes out.
                context.Request.InputStream.CopyTo(Stream.Null);
                await context.Response.OutputStream.WriteAsync(_body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _server.Close();

    /// <summary>
    /// Every model points at the same URL and declares the exact body length, so only the expected
    /// hash differs between cases.
    /// </summary>
    private ModelInfo Model(string sha) => new("yunet", "yunet.onnx", _url + "yunet.onnx", sha, _body.Length, "MIT", "faces");

    [Fact]
    public async Task A_model_is_fetched_once_and_one_failing_its_checksum_is_refused_and_removed()
    {
        // The GUID-named directory gives each run its own empty store.
        var store = new ModelStore(Path.Combine(Path.GetTempPath(), "pelvalia-models-" + Guid.NewGuid().ToString("N")));
        // The served bytes will not hash to this value, so the download must be refused and leave
        // no file behind.
        var bad = Model(new string('0', 64));
        await Assert.ThrowsAsync<InvalidDataException>(() => store.EnsureAsync(bad));
        Assert.False(store.IsPresent(bad));
        Assert.Empty(Directory.GetFiles(store.Directory));

        // The expected hash is the lowercase hex SHA-256 of the served body.
        var good = Model(Convert.ToHexString(SHA256.HashData(_body)).ToLowerInvariant());
        var path = await store.EnsureAsync(good);
        Assert.Equal(_body, File.ReadAllBytes(path));
        Assert.Equal(path, await store.EnsureAsync(good));
        // Two requests means one refused fetch and one good one, so the repeated EnsureAsync was
        // answered from disk.
        Assert.Equal(2, _requests);
    }

    [Fact]
    public async Task The_upload_test_needs_a_server_and_reports_whether_the_rate_is_carried()
    {
        using var http = new HttpClient();
        // The refusal without a server is checked only when PELVALIA_SPEEDTEST_URL is unset or
        // empty.
        var none = Environment.GetEnvironmentVariable("PELVALIA_SPEEDTEST_URL") is { Length: > 0 }
            ? null : new UploadSpeedTest(http);
        if (none is not null)
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => none.RunAsync(1000, TimeSpan.FromSeconds(5), 1, default));
            Assert.Equal(UploadSpeedTest.NoServer, error.Message);
        }

        // The test expects exactly two requests after a run called with 2 as its third argument.
        var result = await new UploadSpeedTest(http, new Uri(_url)).RunAsync(1000, TimeSpan.FromSeconds(10), 2, default);
        Assert.True(result is { Ok: true, BestKbps: >= 1000 });
        Assert.Equal(2, _requests);
    }
}
