using System.Collections.Concurrent;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.State;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>What the studio offers a brand panel: the source's connection config, the camera's host and HTTP port, the stored camera credentials, and request timing. HTTP traffic goes through <see cref="BrandHub.HttpClient"/>.</summary>
public sealed class BrandContext
{
    public BrandContext(Studio studio, PtzController ptz, Guid sourceId)
    {
        Studio = studio;
        Ptz = ptz;
        SourceId = sourceId;
    }

    public Studio Studio { get; }

    public PtzController Ptz { get; }

    public Guid SourceId { get; }

    /// <summary>
    /// With no PTZ state for the source, an empty default config is used, so Host and Port see
    /// blank fields.
    /// </summary>
    public PtzConnectionConfig Config => Ptz.State(SourceId)?.Connection ?? new();

    /// <summary>The camera's host, what the panels reach over HTTP.</summary>
    public string? Host => BrandHub.HostFor(Config);

    /// <summary>The camera's HTTP service port when one is configured (for some brands only when it matches the host); null means the brand's well-known port.</summary>
    public int? Port(PtzBrand brand)
    {
        // Canon and Telycam take the configured port whenever an HTTP host is set. JalriLia and
        // JVC take it only when that host equals the resolved Host. Every other brand gets null.
        var config = Config;
        return brand switch
        {
            PtzBrand.Canon or PtzBrand.Telycam => config.HttpHost.Length > 0 ? config.HttpPort : null,
            PtzBrand.JalriLia or PtzBrand.Jvc => config.HttpHost.Length > 0 && config.HttpHost == Host ? config.HttpPort : null,
            _ => null,
        };
    }

    /// <summary>The stored camera login user name, or null for none.</summary>
    public string? UserName => PtzConfigFields.GetString(Studio, SourceId, "cameraUsername");

    public CameraCredentials? Credentials
    {
        get
        {
            var user = UserName ?? "";
            var pass = Studio.Secrets.Get(PtzConfigFields.PasswordKey(SourceId)) ?? "";
            // Null only when both user and password are empty; a password without a user name
            // gives an empty user.
            return user.Length == 0 && pass.Length == 0 ? null : new CameraCredentials(user, pass);
        }
    }

    /// <summary>
    /// Timeout is never below half a second; a setting of 0 gives 0.5 s.
    /// </summary>
    public TimeSpan Timeout => TimeSpan.FromSeconds(Math.Max(0.5, Studio.Settings.CameraRequestTimeoutSeconds));

    public double RefreshSeconds => Studio.Settings.CameraStatusRefreshSeconds;

    /// <summary>
    /// Null when no host resolves. The port and credentials are re-read on each call, so config
    /// edits take effect for new clients.
    /// </summary>
    public ICameraHttpClient? Client(PtzBrand brand) =>
        Host is { } host ? BrandHub.HttpClient!(new(host, Port(brand), Credentials), Timeout) : null;

    /// <summary>A stored per-source string config field.</summary>
    public string? Stored(string key) => PtzConfigFields.GetString(Studio, SourceId, key);

    public void Store(string key, string? value) => PtzConfigFields.SetString(Studio, SourceId, key, value);
}

/// <summary>Creates the right panel view model for a source's brand, or null for brands without one.</summary>
public static class BrandPanelFactory
{
    /// <summary>
    /// Each panel gets its own context; only Mevo also receives the source-name callback. Brands
    /// not listed get no panel.
    /// </summary>
    public static BrandPanelViewModel? Create(Studio studio, PtzController ptz, Guid sourceId, PtzBrand brand, Func<string> sourceName) =>
        brand switch
        {
            PtzBrand.JalriLia => new JalriLiaPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.Canon => new CanonPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.BirdDog => new BirdDogPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.Jvc => new JvcPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.Mevo => new MevoPanelViewModel(new(studio, ptz, sourceId), sourceName),
            PtzBrand.Panasonic => new PanasonicPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.Sony => new SonyPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.Telycam => new TelycamPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.Vaddio => new VaddioPanelViewModel(new(studio, ptz, sourceId)),
            PtzBrand.Zowietek => new ZowietekPanelViewModel(new(studio, ptz, sourceId)),
            _ => null,
        };
}
