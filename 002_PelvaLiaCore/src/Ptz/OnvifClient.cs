using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// A SOAP client for one ONVIF camera: its media profiles and stream address, and PTZ moves and
/// presets on a profile. Requests carry a WS-Security UsernameToken digest when credentials are
/// given. The media and PTZ service addresses are asked of the device service once and kept.
/// </summary>
public sealed class OnvifClient : IDisposable
{
    private const string DeviceNs = "http://www.onvif.org/ver10/device/wsdl";
    private const string MediaNs = "http://www.onvif.org/ver10/media/wsdl";
    private const string PtzNs = "http://www.onvif.org/ver20/ptz/wsdl";
    private const string SchemaNs = "http://www.onvif.org/ver10/schema";

    private readonly HttpClient _http;
    private readonly string _deviceUrl;
    private readonly CameraCredentials? _credentials;
    private OnvifServices? _services;

    public OnvifClient(string host, int port, CameraCredentials? credentials, TimeSpan timeout,
                       HttpMessageHandler? handler = null)
    {
        // An IPv6 literal must be bracketed in a URI authority.
        var authority = host.Contains(':') && !host.StartsWith('[') ? $"[{host}]" : host;
        _deviceUrl = $"http://{authority}:{port}/onvif/device_service";
        _credentials = credentials;
        _http = new HttpClient(handler ?? new SocketsHttpHandler(), disposeHandler: true) { Timeout = timeout };
    }

    /// <summary>The camera's media profiles.</summary>
    public async Task<IReadOnlyList<OnvifProfile>> Profiles(CancellationToken ct = default)
    {
        var services = await Services(ct).ConfigureAwait(false);
        var reply = await CallAsync(services.MediaUrl ?? _deviceUrl, "<trt:GetProfiles/>", ct).ConfigureAwait(false);
        return OnvifParser.Profiles(reply);
    }

    /// <summary>The RTSP address of a profile's stream, as the camera reports it.</summary>
    public async Task<string> StreamUri(string profileToken, CancellationToken ct = default)
    {
        var services = await Services(ct).ConfigureAwait(false);
        var body = "<trt:GetStreamUri><trt:StreamSetup>"
                 + "<tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport>"
                 + $"</trt:StreamSetup><trt:ProfileToken>{Escape(profileToken)}</trt:ProfileToken></trt:GetStreamUri>";
        var reply = await CallAsync(services.MediaUrl ?? _deviceUrl, body, ct).ConfigureAwait(false);
        return OnvifParser.StreamUri(reply)
            ?? throw new InvalidOperationException("The camera named no stream address.");
    }

    /// <summary>Moves at the given speeds until stopped; a null axis is left out of the request.</summary>
    public async Task ContinuousMove(string profileToken, float? pan, float? tilt, float? zoom, CancellationToken ct = default)
    {
        var velocity = new StringBuilder();
        if (pan is not null || tilt is not null)
            velocity.Append($"<tt:PanTilt x=\"{Num(pan ?? 0)}\" y=\"{Num(tilt ?? 0)}\"/>");
        if (zoom is not null)
            velocity.Append($"<tt:Zoom x=\"{Num(zoom.Value)}\"/>");
        var body = $"<tptz:ContinuousMove><tptz:ProfileToken>{Escape(profileToken)}</tptz:ProfileToken>"
                 + $"<tptz:Velocity>{velocity}</tptz:Velocity></tptz:ContinuousMove>";
        await CallPtzAsync(body, ct).ConfigureAwait(false);
    }

    /// <summary>Stops pan, tilt and zoom.</summary>
    public Task Stop(string profileToken, CancellationToken ct = default) =>
        CallPtzAsync($"<tptz:Stop><tptz:ProfileToken>{Escape(profileToken)}</tptz:ProfileToken>"
                   + "<tptz:PanTilt>true</tptz:PanTilt><tptz:Zoom>true</tptz:Zoom></tptz:Stop>", ct);

    /// <summary>
    /// Stores the current position under a name, overwriting <paramref name="presetToken"/> when
    /// one is given. Returns the preset's token, or null when the camera named none.
    /// </summary>
    public async Task<string?> SetPreset(string profileToken, string name, string? presetToken, CancellationToken ct = default)
    {
        var body = $"<tptz:SetPreset><tptz:ProfileToken>{Escape(profileToken)}</tptz:ProfileToken>"
                 + $"<tptz:PresetName>{Escape(name)}</tptz:PresetName>"
                 + (presetToken is null ? "" : $"<tptz:PresetToken>{Escape(presetToken)}</tptz:PresetToken>")
                 + "</tptz:SetPreset>";
        var reply = await CallPtzAsync(body, ct).ConfigureAwait(false);
        return OnvifParser.PresetToken(reply) ?? presetToken;
    }

    /// <summary>The presets stored on the camera for a profile.</summary>
    public async Task<IReadOnlyList<OnvifPreset>> Presets(string profileToken, CancellationToken ct = default)
    {
        var reply = await CallPtzAsync(
            $"<tptz:GetPresets><tptz:ProfileToken>{Escape(profileToken)}</tptz:ProfileToken></tptz:GetPresets>", ct)
            .ConfigureAwait(false);
        return OnvifParser.Presets(reply);
    }

    /// <summary>Moves to a stored preset at a speed of 0 to 1 on every axis.</summary>
    public Task GotoPreset(string profileToken, string presetToken, float speed, CancellationToken ct = default) =>
        CallPtzAsync($"<tptz:GotoPreset><tptz:ProfileToken>{Escape(profileToken)}</tptz:ProfileToken>"
                   + $"<tptz:PresetToken>{Escape(presetToken)}</tptz:PresetToken>"
                   + $"<tptz:Speed><tt:PanTilt x=\"{Num(speed)}\" y=\"{Num(speed)}\"/><tt:Zoom x=\"{Num(speed)}\"/></tptz:Speed>"
                   + "</tptz:GotoPreset>", ct);

    private async Task<XDocument> CallPtzAsync(string body, CancellationToken ct)
    {
        var services = await Services(ct).ConfigureAwait(false);
        return await CallAsync(services.PtzUrl ?? _deviceUrl, body, ct).ConfigureAwait(false);
    }

    /// <summary>The media and PTZ addresses, asked once; a camera that names none is spoken to at its device service.</summary>
    private async Task<OnvifServices> Services(CancellationToken ct)
    {
        if (_services is { } known) return known;
        var reply = await CallAsync(_deviceUrl,
            "<tds:GetCapabilities><tds:Category>All</tds:Category></tds:GetCapabilities>", ct).ConfigureAwait(false);
        return _services = OnvifParser.Services(reply);
    }

    private async Task<XDocument> CallAsync(string url, string body, CancellationToken ct)
    {
        var envelope =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
            + "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\""
            + $" xmlns:tds=\"{DeviceNs}\" xmlns:trt=\"{MediaNs}\" xmlns:tptz=\"{PtzNs}\" xmlns:tt=\"{SchemaNs}\">"
            + $"<s:Header>{Security()}</s:Header><s:Body>{body}</s:Body></s:Envelope>";
        using var content = new StringContent(envelope, Encoding.UTF8);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/soap+xml") { CharSet = "utf-8" };
        using var response = await _http.PostAsync(url, content, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new OnvifAuthException();

        XDocument doc;
        try { doc = XDocument.Parse(text); }
        catch (XmlException) when (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"The camera answered {(int)response.StatusCode}.");
        }
        OnvifParser.ThrowIfFault(doc);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The camera answered {(int)response.StatusCode}.");
        return doc;
    }

    /// <summary>The WS-Security UsernameToken with a password digest, or nothing without credentials.</summary>
    private string Security()
    {
        if (_credentials is not { User.Length: > 0 } login) return "";
        var nonce = RandomNumberGenerator.GetBytes(16);
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
        var digest = SHA1.HashData([.. nonce, .. Encoding.UTF8.GetBytes(created), .. Encoding.UTF8.GetBytes(login.Password)]);
        return "<wsse:Security s:mustUnderstand=\"1\""
             + " xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\""
             + " xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">"
             + $"<wsse:UsernameToken><wsse:Username>{Escape(login.User)}</wsse:Username>"
             + "<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">"
             + $"{Convert.ToBase64String(digest)}</wsse:Password>"
             + "<wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">"
             + $"{Convert.ToBase64String(nonce)}</wsse:Nonce>"
             + $"<wsu:Created>{created}</wsu:Created></wsse:UsernameToken></wsse:Security>";
    }

    private static string Num(float v) => Math.Clamp(v, -1f, 1f).ToString("0.###", CultureInfo.InvariantCulture);

    private static string Escape(string s) => s
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");

    public void Dispose() => _http.Dispose();
}

/// <summary>Reads ONVIF SOAP replies, matching elements by local name so any prefix will do.</summary>
public static class OnvifParser
{
    private static IEnumerable<XElement> All(XContainer x, string local) =>
        x.Descendants().Where(e => e.Name.LocalName == local);

    private static XElement? First(XContainer x, string local) => All(x, local).FirstOrDefault();

    /// <summary>Throws for a SOAP fault: a refused login as <see cref="OnvifAuthException"/>, anything else as InvalidOperationException.</summary>
    public static void ThrowIfFault(XDocument reply)
    {
        if (First(reply, "Fault") is not { } fault) return;
        var codes = All(fault, "Value").Select(v => v.Value.Trim()).ToList();
        if (codes.Any(c => c.EndsWith("NotAuthorized", StringComparison.OrdinalIgnoreCase)
                        || c.EndsWith("FailedAuthentication", StringComparison.OrdinalIgnoreCase)))
            throw new OnvifAuthException();
        var reason = First(fault, "Text")?.Value.Trim();
        throw new InvalidOperationException(string.IsNullOrEmpty(reason) ? "The camera refused the request." : reason);
    }

    /// <summary>The media and PTZ service addresses from a GetCapabilities reply.</summary>
    public static OnvifServices Services(XDocument reply)
    {
        string? Address(string section) =>
            First(reply, section) is { } s && s.Elements().FirstOrDefault(e => e.Name.LocalName == "XAddr") is { } a
                && a.Value.Trim() is { Length: > 0 } url ? url : null;
        return new OnvifServices(Address("Media"), Address("PTZ"));
    }

    /// <summary>The profiles in a GetProfiles reply.</summary>
    public static IReadOnlyList<OnvifProfile> Profiles(XDocument reply) =>
        All(reply, "Profiles").Select(p =>
        {
            var encoder = p.Elements().FirstOrDefault(e => e.Name.LocalName == "VideoEncoderConfiguration");
            var resolution = encoder is null ? null : First(encoder, "Resolution");
            int Dim(string local) => int.TryParse(resolution is null ? null : First(resolution, local)?.Value,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
            return new OnvifProfile(
                Token: (string?)p.Attribute("token") ?? "",
                Name: p.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value ?? "",
                Encoding: encoder is null ? "" : First(encoder, "Encoding")?.Value ?? "",
                Width: Dim("Width"),
                Height: Dim("Height"),
                HasPtz: p.Elements().Any(e => e.Name.LocalName == "PTZConfiguration"));
        }).ToList();

    /// <summary>
    /// The profile to use when the operator picks none: the largest H.264 profile with PTZ, else
    /// the largest with PTZ; null when no profile carries PTZ.
    /// </summary>
    public static OnvifProfile? DefaultProfile(IReadOnlyList<OnvifProfile> profiles) =>
        profiles.Where(p => p.HasPtz)
            .OrderByDescending(p => p.Encoding.Equals("H264", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(p => (long)p.Width * p.Height)
            .FirstOrDefault();

    /// <summary>The stream address in a GetStreamUri reply.</summary>
    public static string? StreamUri(XDocument reply) =>
        First(reply, "MediaUri") is { } media && First(media, "Uri")?.Value.Trim() is { Length: > 0 } uri ? uri : null;

    /// <summary>The presets in a GetPresets reply.</summary>
    public static IReadOnlyList<OnvifPreset> Presets(XDocument reply) =>
        All(reply, "Preset")
            .Select(p => new OnvifPreset((string?)p.Attribute("token") ?? "",
                p.Elements().FirstOrDefault(e => e.Name.LocalName == "Name")?.Value ?? ""))
            .Where(p => p.Token.Length > 0)
            .ToList();

    /// <summary>The token a SetPreset reply names.</summary>
    public static string? PresetToken(XDocument reply) =>
        First(reply, "PresetToken")?.Value.Trim() is { Length: > 0 } token ? token : null;
}
