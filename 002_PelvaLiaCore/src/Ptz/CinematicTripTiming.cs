/*
 * Holds one PTZ source's settings and maps the protocol enum to and from the strings used for
 * saving. Each state is tied to a fixed source id, while its connection, presets, motion settings
 * and trip timings can be replaced.
 */
using System;
using System.Collections.Generic;

namespace PelvaLia.Core.Ptz;

/// <summary>Speed 値と秒数の組で表す旅程時間。</summary>
public sealed record CinematicTripTiming(float Speed, double Seconds);

/// <summary>1 台ぶんの PTZ 設定状態。</summary>
public sealed class PtzSourceState
{
    public PtzSourceState(Guid sourceId)
    {
        // The constructor sets every member to a fresh empty object, so a new state has no null
        // members.
        SourceId = sourceId;
        Connection = new PtzConnectionConfig();
        Presets = new List<PtzPresetInfo>();
        CinematicMotion = new CinematicMotionConfig();
        TripTimings = new Dictionary<string, CinematicTripTiming>();
    }

    public Guid SourceId { get; }
    public PtzConnectionConfig Connection { get; set; }
    public List<PtzPresetInfo> Presets { get; set; }
    public CinematicMotionConfig CinematicMotion { get; set; }
    public Dictionary<string, CinematicTripTiming> TripTimings { get; set; }
}

/// <summary>
/// PtzProtocol と保存用の安定 raw 文字列とのブリッジ。enum 名は raw 値として使わない。
/// </summary>
public static class PtzProtocolInfo
{
    /// <summary>
    /// Rs232 and any value without its own case fall through to "RS-232".
    /// </summary>
    public static string RawValue(this PtzProtocol p) => p switch
    {
        PtzProtocol.Ndi => "NDI",
        PtzProtocol.ViscaTcp => "VISCA TCP",
        PtzProtocol.ViscaUdp => "VISCA UDP",
        PtzProtocol.HttpCgi => "HTTP CGI",
        PtzProtocol.Onvif => "ONVIF",
        PtzProtocol.PelcoD => "Pelco-D",
        PtzProtocol.Uvc => "USB (UVC)",
        _ => "RS-232",
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "NDI" or "visca tcp" all return Ndi.
    /// </summary>
    public static PtzProtocol FromRawValue(string? raw) => raw switch
    {
        "VISCA TCP" => PtzProtocol.ViscaTcp,
        "VISCA UDP" => PtzProtocol.ViscaUdp,
        "HTTP CGI" => PtzProtocol.HttpCgi,
        "RS-232" => PtzProtocol.Rs232,
        "ONVIF" => PtzProtocol.Onvif,
        "Pelco-D" => PtzProtocol.PelcoD,
        "USB (UVC)" => PtzProtocol.Uvc,
        _ => PtzProtocol.Ndi,
    };
}
