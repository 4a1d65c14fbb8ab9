using System;
using System.Linq;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// The identity a camera is known by: the host it is addressed by, the HTTP port it answers on, and the
/// login it signs in with.
/// </summary>
public sealed record BrandCameraTarget(string Host, int? Port, CameraCredentials Credentials);

/// <summary>
/// The seams the camera services build their network speech on. They are static so that the layer above
/// can hand over a fake without building a screen.
/// </summary>
public static class BrandHub
{
    /// <summary>Finds the Mevo cameras on the network.</summary>
    public static IMevoDiscovery? MevoDiscovery { get; set; }

    /// <summary>The HTTP exchange with a Mevo camera.</summary>
    public static IMevoTransport? MevoTransport { get; set; }

    /// <summary>Opens the line connections to cameras.</summary>
    public static ILineConnectionFactory? LineFactory { get; set; }

    /// <summary>
    /// The address a camera is listed by: the first of its VISCA host, detected VISCA host and HTTP host
    /// that is set.
    /// </summary>
    public static string? HostFor(PtzConnectionConfig c) =>
        new[] { c.ViscaHost, c.DetectedViscaHost, c.HttpHost }.FirstOrDefault(h => !string.IsNullOrEmpty(h));

    /// <summary>The HTTP connection to a camera brand with a web interface, at its login on its port.</summary>
    public static Func<BrandCameraTarget, TimeSpan, ICameraHttpClient> HttpClient { get; set; } =
        (t, timeout) => new CameraHttpClient(t.Host, t.Port, t.Credentials, timeout);

    /// <summary>The HTTP connection to a JVC camera with the given login, on port 80 unless the target names one.</summary>
    public static Func<BrandCameraTarget, CameraCredentials, TimeSpan, IJvcHttp> JvcHttp { get; set; } =
        (t, login, timeout) => new JvcHttp(t.Host, t.Port ?? 80, login, timeout);

    /// <summary>Creates the transports VISCA commands are sent over.</summary>
    public static IViscaTransportFactory ViscaFactory { get; set; } = new DefaultViscaTransportFactory();
}
