/*
 * Drives the failure paths of destination tests and broadcasts against loopback ports that refuse
 * or never answer. A destination card's Test records a failed result naming the URL, and a failed
 * broadcast start gives an error line per destination, keyless SRT and WHIP ones included. Stop
 * during a pending connect ends the start as Offline. FreePort supplies a loopback port no one
 * listens on.
 */
using System.Net;
using System.Net.Sockets;
using PelvaLia.Core.Streaming;
using PelvaLia.Core.ViewModels.Streaming;

namespace PelvaLia.Core.Tests.Streaming;

/// <summary>A destination's Test button, with the streaming service the media part hands the hub.</summary>
public class StreamTestFailureRuleTests
{
    [Fact]
    public async Task A_destination_whose_port_refuses_is_recorded_as_a_failed_test_with_its_message()
    {
        await using var app = new AppFixture();
        var port = FreePort();
        using var http = new HttpClient();
        // StreamingHub.Service is static, so it is set for this test only and reset to null in
        // finally so later tests do not see it.
        StreamingHub.Service = new StreamingService(http, new OAuthCredentials(), app.Studio.Engine.Streaming, app.Studio.Clock, app.Log);
        try
        {
            var book = StreamingHub.BookFor(app.Studio);
            // The card wraps a new Custom entry added to the studio's book, then sets its URL and
            // key.
            var card = new DestinationViewModel(book, book.Add(StreamingPlatform.Custom, "Local"))
            {
                RtmpUrl = $"rtmp://127.0.0.1:{port}/live",
                StreamKey = "show",
            };

            await card.TestAsync();

            Assert.False(card.LastTest!.Success);
            Assert.Contains($"127.0.0.1:{port}/live", card.LastTest.Message);
            // Step2Done stays false because the test did not pass.
            Assert.False(card.Step2Done);
        }
        finally { StreamingHub.Service = null; }
    }

    [Fact]
    public async Task A_failed_start_names_each_destinations_own_error_keyless_srt_and_whip_included()
    {
        var port = FreePort();
        var dests = new List<StreamingDestination>
        {
            new("Hall", StreamingPlatform.Custom, $"rtmp://127.0.0.1:{port}/live", "hall"),
            new("Overflow", StreamingPlatform.Custom, $"rtmp://127.0.0.1:{port}/live", "overflow"),
            new("Relay", StreamingPlatform.Srt, $"srt://127.0.0.1:{port}", ""),
            new("Browser", StreamingPlatform.Whip, $"http://127.0.0.1:{port}/whip", ""),
        };
        // No encoder is reached: nothing connects.
        var broadcast = new BroadcastService(null!, delay: (_, _) => Task.CompletedTask);

        Assert.False(await broadcast.StartAsync(new BroadcastConfig(), dests));

        // Four destinations give five lines, so the reason holds one line beyond the
        // per-destination ones. Relay and Browser each end with their own reason even with no key.
        var lines = BroadcastFlow.NotConnectedReason(dests, broadcast.DestinationErrors).Split('\n');
        Assert.Equal(5, lines.Length);
        Assert.Contains(lines, l => l.StartsWith("“Relay”") && l.EndsWith("SRT streaming is not available in this build."));
        Assert.Contains(lines, l => l.StartsWith("“Browser”") && l.EndsWith("WHIP streaming is not available in this build."));
    }

    [Fact]
    public async Task Stop_while_a_destination_is_still_connecting_ends_the_start_offline()
    {
        // The server takes the connection and never answers the handshake.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var broadcast = new BroadcastService(null!, delay: (_, _) => Task.CompletedTask);
            // The listener accepts the TCP connection but never reads or writes, so the RTMP
            // handshake keeps waiting.
            var start = broadcast.StartAsync(new BroadcastConfig(),
                [new("Hall", StreamingPlatform.Custom, $"rtmp://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/live", "hall")]);

            // Stop runs while the start task is still pending. The start must then complete with
            // false within 10 seconds and leave the state Offline.
            broadcast.Stop();

            Assert.False(await start.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(BroadcastState.Offline, broadcast.State);
        }
        finally { silent.Stop(); }
    }

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port, which is read and released at once, so a connect
        // to it is refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
