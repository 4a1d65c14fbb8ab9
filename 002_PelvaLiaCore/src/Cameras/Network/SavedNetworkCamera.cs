/*
 * Holds one saved RTSP camera as a JSON record with fixed property names, and writes the ONVIF
 * fields only when they are set. Every derived identifier is built from Id and left out of JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Cameras.Network;

/// <summary>
/// A saved RTSP camera.
/// Password is in Keychain under service <see cref="KeychainService"/>, account "netcam.{Id}".
/// </summary>
public sealed record SavedNetworkCamera
{
    public const string KeychainService = "com.example.pelvalia.cameras";

    /// <summary>
    /// Defaults to a new upper-case Guid string. Changing it also changes KeychainAccount,
    /// SecretKey, DeviceId and SourceId.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString().ToUpperInvariant();

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("rtspURL")]
    public string RtspUrl { get; init; } = "";

    [JsonPropertyName("username")]
    public string Username { get; init; } = "";

    [JsonPropertyName("onvifHost")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OnvifHost { get; init; }

    [JsonPropertyName("onvifPort")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OnvifPort { get; init; }

    [JsonPropertyName("onvifProfileToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OnvifProfileToken { get; init; }

    [JsonIgnore] public string KeychainAccount => $"netcam.{Id}";
    /// <summary>
    /// Joins the service and the account with a slash into one lookup key.
    /// </summary>
    [JsonIgnore] public string SecretKey => $"{KeychainService}/{KeychainAccount}";
    [JsonIgnore] public string DeviceId => $"rtsp:{Id}";
    /// <summary>
    /// Derived from the rtsp-prefixed DeviceId, so it stays stable as long as Id does.
    /// </summary>
    [JsonIgnore] public Guid SourceId => SourceIdentity.LocalCameraId(DeviceId);
}
