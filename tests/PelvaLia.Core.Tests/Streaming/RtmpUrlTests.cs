/*
 * Covers RtmpUrl parsing and the first command RtmpClient sends. A destination URL is trimmed and
 * split into TLS flag, port, app and tcUrl, with 443 for rtmps and 1935 for rtmp as default ports,
 * while non-RTMP text returns null. Against a bare TcpListener playing the server, the connect
 * command must carry the app object as its third AMF0 value.
 */
using System.Net;
using System.Net.Sockets;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.Tests.Streaming;

public class RtmpUrlTests
{
    [Fact]
    public void Destination_url_parses_into_connect_parts_with_default_ports()
    {
        // Surrounding spaces are trimmed. With rtmps and no port, 443 is filled in and written
        // into TcUrl, while App keeps the path after the host, query included.
        var url = RtmpUrl.TryParse(" rtmps://live.example.test/app/sk_123?key=abc ");

        Assert.NotNull(url);
        Assert.True(url!.Tls);
        Assert.Equal(443, url.Port);
        Assert.Equal("app/sk_123?key=abc", url.App);
        Assert.Equal("rtmps://live.example.test:443/app/sk_123?key=abc", url.TcUrl);
        Assert.Equal(1935, RtmpUrl.TryParse("rtmp://ingest.example.test/live/k")!.Port);
    }

    [Fact]
    public async Task Connect_sends_the_app_object_itself_after_the_command_name()
    {
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var client = new RtmpClient(new TcpRtmpTransport());
        // ConnectAsync is started but not awaited, because the test plays the server and must
        // answer the handshake before the client can go on.
        _ = client.ConnectAsync(RtmpUrl.TryParse($"rtmp://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/live")!, cts.Token);
        using var peer = await server.AcceptTcpClientAsync(cts.Token);
        var s = peer.GetStream();

        // The handshake: C0+C1 in, S0+S1 and S2 out (echoes will do), C2 in; then the connect command.
        var c0c1 = new byte[1537];
        // The 1537 bytes are C0, one version byte, plus the 1536-byte C1. Echoing them back serves
        // as S0 and S1, and echoing all but the first byte serves as S2.
        await s.ReadExactlyAsync(c0c1, cts.Token);
        await s.WriteAsync(c0c1, cts.Token);
        await s.WriteAsync(c0c1.AsMemory(1), cts.Token);
        await s.ReadExactlyAsync(new byte[1536], cts.Token);
        // After C2, the next chunk is the connect command, which DecodeAll splits into the command
        // name, the transaction id and then the command object.
        var connect = Amf0.DecodeAll((await new RtmpChunkReader(s).ReadAsync(cts.Token))!.Payload);
        // Cancelling ends the client's pending connect once the command has been captured.
        cts.Cancel();
        server.Stop();

        Assert.Equal("connect", connect[0]);
        Assert.Equal("live", Assert.IsType<Amf0Object>(connect[2]).GetString("app"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("srt://host:9000")]
    [InlineData("not a url")]
    public void Non_rtmp_destination_is_refused(string text) => Assert.Null(RtmpUrl.TryParse(text));
}
