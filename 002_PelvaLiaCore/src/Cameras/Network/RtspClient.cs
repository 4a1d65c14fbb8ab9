/*
 * Opens an RTSP session over one TCP connection and delivers video access units through a
 * callback. OpenAsync connects, which starts a background receive loop, then sends OPTIONS,
 * DESCRIBE, SETUP and PLAY in that order, each awaiting the response that the loop hands back
 * through the single pending-request slot. Interleaved packets on the negotiated RTP channel are
 * parsed and pushed into a depacketizer, and complete units go to OnAccessUnit. After PLAY, a
 * keep-alive loop and a frame watchdog run until the lifetime token is cancelled. Finish is the
 * one shutdown path: the first error wins, cancels everything, disposes the socket and fails any
 * waiting request.
 */
using System.Buffers.Binary; using System.Net; using System.Net.Sockets; using System.Text;
namespace PelvaLia.Core.Cameras.Network;

/// <summary>RTSP over TCP with interleaved H.264 RTP. Response/data split: responses complete pending requests; interleaved data feeds the NAL depacketizer and triggers access units.</summary>
public sealed partial class RtspClient : IDisposable
{
    /// <summary>
    /// _gate guards state shared by the request path, the receive loop and the background tasks:
    /// connection, pending request, challenge, session id, channel, depacketizer and last packet
    /// time.
    /// </summary>
    private readonly object _gate=new(); private readonly string _url,_user,_password; private readonly double _timeout;
    private readonly CancellationTokenSource _life=new();
    /// <summary>
    /// Completes once with the reason the session ended; asynchronous continuations keep awaiting
    /// code from running inline inside Finish while it still holds work to do.
    /// </summary>
    private readonly TaskCompletionSource<Exception> _closed=new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly RtspStreamParser _parser=new();
    private readonly SemaphoreSlim _writeLock=new(1,1);
    /// <summary>
    /// At most one request is outstanding; the next parsed response completes it, and the stored
    /// Cseq is not compared against the response.
    /// </summary>
    private TcpClient? _tcp; private NetworkStream? _stream; private (int Cseq,TaskCompletionSource<RtspResponse> Tcs)? _pending;
    /// <summary>
    /// _lastPacketTicks is in milliseconds from Environment.TickCount64, refreshed on every parsed
    /// RTP packet and read by the watchdog.
    /// </summary>
    private int _cseq; private RtspChallenge? _challenge; private int _nonceCount; private string? _sessionId; private byte _rtpChannel; private NalDepacketizer? _depacketizer; private long _lastPacketTicks=Environment.TickCount64;

    public RtspClient(string url,string user,string password,double timeoutSeconds){_url=url;_user=user;_password=password;_timeout=timeoutSeconds;}
    public Action<AccessUnit>? OnAccessUnit{get;set;}
    private TimeSpan Timeout=>TimeSpan.FromSeconds(_timeout);

    public async Task<SdpVideo> OpenAsync()
    {
        await ConnectAsync().ConfigureAwait(false);
        var options=await RequestAsync("OPTIONS",_url).ConfigureAwait(false);
        // The advertised methods decide later whether keep-alives use GET_PARAMETER or OPTIONS.
        var methods=RtspMessage.ParsePublic(options.Header("public"));
        var describe=await RequestAsync("DESCRIBE",_url,new[]{("Accept","application/sdp")}).ConfigureAwait(false);
        if(describe.StatusCode!=200) throw NetworkCameraException.Bad($"DESCRIBE {describe.StatusCode}");
        var desc=SdpParser.Parse(describe.BodyText);
        if(desc.Video is not {} video) throw NetworkCameraException.Unsupported(desc.UnsupportedVideoEncoding??"no video");
        // Content-Base, then Content-Location, is the base for resolving the track control URL;
        // PLAY also uses it and falls back to the original URL.
        var contentBase=describe.Header("content-base")??describe.Header("content-location");
        var setupUrl=SdpParser.ResolveControl(video.Control,contentBase,_url);
        var setup=await RequestAsync("SETUP",setupUrl,new[]{("Transport","RTP/AVP/TCP;unicast;interleaved=0-1")}).ConfigureAwait(false);
        if(setup.StatusCode!=200) throw NetworkCameraException.Bad($"SETUP {setup.StatusCode}");
        double? serverTimeout=null;
        // A Session value such as "abc;timeout=60" gives id "abc" and a server timeout of 60
        // seconds.
        if(setup.Header("session") is {} sh){var (sid,to)=RtspMessage.ParseSession(sh);lock(_gate){_sessionId=sid;} serverTimeout=to;}
        var transport=setup.Header("transport");
        // With no Transport header or no interleaved parameter, channel 0 is assumed.
        byte rtpChannel=transport!=null?RtspMessage.ParseInterleavedChannel(transport)??0:(byte)0;
        // The depacketizer exists only from here on, so Handle drops interleaved data that arrives
        // earlier; resetting the packet time makes the watchdog count from setup.
        lock(_gate){_rtpChannel=rtpChannel;_depacketizer=new NalDepacketizer(video.Codec);_lastPacketTicks=Environment.TickCount64;}
        var playUrl=contentBase??_url;
        var play=await RequestAsync("PLAY",playUrl,new[]{("Range","npt=0.000-")}).ConfigureAwait(false);
        if(play.StatusCode!=200) throw NetworkCameraException.Bad($"PLAY {play.StatusCode}");
        // Keep-alive based on SERVER timeout.
        var keepAlive=TimeSpan.FromSeconds(Math.Max(1,(serverTimeout??60)/2));
        // Keep-alive runs at half the server timeout, at least one second: timeout=60 gives 30 s,
        // no timeout gives 30 s, timeout=1 gives 1 s.
        var keepAliveMethod=methods.Contains("GET_PARAMETER")?"GET_PARAMETER":"OPTIONS";
        // The watchdog checks at half the client timeout, at least 0.5 s; with a 10 s timeout it
        // checks every 5 s, so a stall is noticed between 10 and 15 s after the last packet.
        var watchdog=TimeSpan.FromSeconds(Math.Max(0.5,_timeout/2));
        var ct=_life.Token;
        // Any failed keep-alive request closes the whole session and ends this loop.
        _=Task.Run(async()=>{while(!ct.IsCancellationRequested){try{await Task.Delay(keepAlive,ct).ConfigureAwait(false);}catch(OperationCanceledException){break;} try{await RequestAsync(keepAliveMethod,playUrl).ConfigureAwait(false);}catch(Exception ex){Close(ex);break;}}});
        // Frame timeout watchdog.
        _=Task.Run(async()=>{while(!ct.IsCancellationRequested){try{await Task.Delay(watchdog,ct).ConfigureAwait(false);}catch(OperationCanceledException){break;} long last; lock(_gate) last=_lastPacketTicks; if((Environment.TickCount64-last)/1000.0>_timeout){Close(NetworkCameraException.Unreachable("no video"));}}});
        return video;
    }

    /// <summary>
    /// The task yields the closing exception rather than throwing it.
    /// </summary>
    public Task<Exception> WaitForCloseAsync()=>_closed.Task;
    public void Close(Exception error)=>Finish(error);

    private async Task ConnectAsync()
    {
        if(NetworkCameraUrl.HostAndPort(_url) is not (var host,var port)||port<=0||port>65535) throw NetworkCameraException.Bad("bad address");
        var tcp=new TcpClient{NoDelay=true};
        // The linked token is cancelled either by the timeout or by Finish; the catch tells them
        // apart through _life to choose Closed or Unreachable.
        try{using var cts=CancellationTokenSource.CreateLinkedTokenSource(_life.Token);cts.CancelAfter(Timeout);await tcp.ConnectAsync(host,port,cts.Token).ConfigureAwait(false);}
        catch(OperationCanceledException){tcp.Dispose();throw _life.IsCancellationRequested?NetworkCameraException.Closed():NetworkCameraException.Unreachable("timed out");}
        catch(SocketException ex){tcp.Dispose();throw NetworkCameraException.Unreachable(ex.Message);}
        lock(_gate){_tcp=tcp;_stream=tcp.GetStream();}
        // The receive loop starts only after the stream is stored, because it reads _stream
        // immediately.
        _=Task.Run(ReceiveLoop);
    }

    private async Task ReceiveLoop()
    {
        // The 64 KiB buffer is reused on every read; the parser copies bytes into its own list, so
        // nothing holds onto it.
        var stream=_stream!;var buffer=new byte[64*1024];
        try
        {
            while(!_life.IsCancellationRequested)
            {
                var n=await stream.ReadAsync(buffer,_life.Token).ConfigureAwait(false);
                // A zero-byte read means the server closed the connection.
                if(n==0){Finish(NetworkCameraException.Closed());return;}
                Handle(buffer.AsSpan(0,n));
            }
        }
        catch(OperationCanceledException){}
        catch(Exception ex) when(ex is IOException or SocketException or ObjectDisposedException) {Finish(NetworkCameraException.Unreachable(ex.Message));}
    }

    private void Handle(ReadOnlySpan<byte> bytes)
    {
        foreach(var item in _parser.Feed(bytes))
        {
            switch(item)
            {
                case RtspStreamItem.Response(var response):
                    // Taking and clearing the slot under the lock lets one response complete one
                    // request; a response with nothing pending is dropped.
                    TaskCompletionSource<RtspResponse>? tcs=null;lock(_gate){if(_pending is {} pend){tcs=pend.Tcs;_pending=null;}}
                    tcs?.TrySetResult(response);
                    break;
                case RtspStreamItem.Interleaved(var channel,var payload):
                    // Frames on other channels, such as RTCP on the odd channel, are skipped with
                    // continue, which moves to the next parsed item.
                    NalDepacketizer? dep;lock(_gate){if(channel!=_rtpChannel||_depacketizer==null)continue;dep=_depacketizer;}
                    if(RtpPacket.Parse(payload) is {} pkt)
                    {
                        // Only packets that parse as RTP refresh the watchdog.
                        lock(_gate)_lastPacketTicks=Environment.TickCount64;
                        // The callback runs on the receive loop, outside the lock, once per
                        // completed access unit.
                        foreach(var unit in dep!.Push(pkt)) OnAccessUnit?.Invoke(unit);
                    }
                    break;
            }
        }
    }

    private void Finish(Exception error)
    {
        // TrySetResult makes Finish idempotent: later calls return here.
        if(!_closed.TrySetResult(error))return;
        _life.Cancel();
        // Disposing the stream also unblocks a ReadAsync still running in the receive loop.
        TaskCompletionSource<RtspResponse>? p;lock(_gate){p=_pending?.Tcs;_pending=null;_stream?.Dispose();_tcp?.Dispose();}
        p?.TrySetException(error);
    }

    /// <summary>Send with Digest/Basic auth; retries after 401 while the server sends a new challenge.</summary>
    private async Task<RtspResponse> RequestAsync(string method,string url,(string,string)[]? headers=null)
    {
        // A request is sent at most three times, each retry carrying credentials for the latest
        // challenge.
        for(int attempt=0;attempt<3;attempt++)
        {
            var response=await SendOnceAsync(method,url,headers??Array.Empty<(string,string)>()).ConfigureAwait(false);
            // Every non-401 status, errors included, is returned to the caller to check.
            if(response.StatusCode!=401)return response;
            // Parse the challenge; if the same challenge repeats, stop.
            if(_user.Length==0 || RtspAuth.ParseChallenge(response.HeadersNamed("www-authenticate")) is not {} c)
                throw NetworkCameraException.WrongPassword();
            lock(_gate)
            {
                // A challenge equal to the previous one means the credentials were rejected; a new
                // one resets the nonce count.
                if(_challenge==c) throw NetworkCameraException.WrongPassword();
                _challenge=c;_nonceCount=0;
            }
        }
        // Three 401 replies in a row are treated as a wrong password.
        throw NetworkCameraException.WrongPassword();
    }

    /// <summary>
    /// Dispose ends the session the same way as Close, with a Closed error.
    /// </summary>
    public void Dispose()=>Finish(NetworkCameraException.Closed());
}
