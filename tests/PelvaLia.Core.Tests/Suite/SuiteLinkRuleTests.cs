/*
 * Builds a real loopback TLS-PSK suite link. One side dials with SuiteTransport.DialAsync while
 * the other accepts with AcceptTlsAsync under the same name and secret. Each side then runs a read
 * loop and sends one frame to the other. Closing the dialed side must end both read loops and mark
 * the accepted side closed.
 */
using System.Net;
using System.Net.Sockets;
using PelvaLia.Core.Net;
using PelvaLia.Core.Suite;

namespace PelvaLia.Core.Tests.Suite;

/// <summary>The mesh link inside TLS-PSK: a paired link carries frames both ways while each side reads.</summary>
public class SuiteLinkRuleTests
{
    [Fact]
    public async Task A_paired_tls_link_carries_a_frame_each_way_while_both_sides_read()
    {
        // Both sides hold the same 32-byte secret under the name Lyrics, and the acceptor finds it
        // by that name in its list.
        var secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // The service record points at the loopback address and the listener's port, as a
            // discovered endpoint would.
            var endpoint = new MdnsServiceInfo("_suite._tcp", "Lyrics", "", [IPAddress.Loopback.ToString()],
                ((IPEndPoint)listener.LocalEndpoint).Port, new Dictionary<string, string>());
            // The dial is started before the accept and awaited after it, since the TLS handshake
            // needs both ends running at once.
            var dial = SuiteTransport.DialAsync(endpoint, secret, "Lyrics", TimeSpan.FromSeconds(10), () => 65536, CancellationToken.None);
            var accepted = await SuiteTransport.AcceptTlsAsync(await listener.AcceptTcpClientAsync(), [("Lyrics", secret)], TimeSpan.FromSeconds(10), () => 65536);
            var dialed = await dial;
            var atDialed = new TaskCompletionSource<SuiteMessage>();
            var atAccepted = new TaskCompletionSource<SuiteMessage>();
            // RunAsync starts each read loop, and each handler completes its TaskCompletionSource
            // with the first message seen.
            var dialedRun = dialed.RunAsync(m => atDialed.TrySetResult(m));
            var acceptedRun = accepted.RunAsync(m => atAccepted.TrySetResult(m));

            // SendAsync returns true once the frame is sent, and each frame is then checked at the
            // other side.
            Assert.True(await dialed.SendAsync(SuiteMessage.Create("verse", new Dictionary<string, string> { ["ref"] = "Joh 3:16" })).WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.True(await accepted.SendAsync(SuiteMessage.Create("clear")).WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("Joh 3:16", (await atAccepted.Task.WaitAsync(TimeSpan.FromSeconds(5))).Get("ref"));
            Assert.Equal("clear", (await atDialed.Task.WaitAsync(TimeSpan.FromSeconds(5))).Type);

            // Closing one side ends the read waiting on each side.
            dialed.Close();
            await Task.WhenAll(dialedRun, acceptedRun).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(accepted.IsClosed);
        }
        finally { listener.Stop(); }
    }
}
