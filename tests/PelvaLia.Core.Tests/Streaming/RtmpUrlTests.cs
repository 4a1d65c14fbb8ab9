using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.Tests.Streaming;

public class RtmpUrlTests
{
    [Fact]
    public void Destination_url_parses_into_connect_parts_with_default_ports()
    {
        var url = RtmpUrl.TryParse(" rtmps://live.example.test/app/sk_123?key=abc ");

        Assert.NotNull(url);
        Assert.True(url!.Tls);
        Assert.Equal(443, url.Port);
        Assert.Equal("app/sk_123?key=abc", url.App);
        Assert.Equal("rtmps://live.example.test:443/app/sk_123?key=abc", url.TcUrl);
        Assert.Equal(1935, RtmpUrl.TryParse("rtmp://ingest.example.test/live/k")!.Port);
    }

    [Theory]
    [InlineData("")]
    [InlineData("srt://host:9000")]
    [InlineData("not a url")]
    public void Non_rtmp_destination_is_refused(string text) => Assert.Null(RtmpUrl.TryParse(text));
}
