using System.Collections.Generic;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Resolved connection parameters for a single PTZ source.
/// </summary>
public sealed record PtzConnectionConfig
{
    public PtzProtocol Protocol { get; init; }

    // VISCA over IP wire endpoint (the camera itself).
    public string ViscaHost { get; init; } = "";
    public int ViscaPort { get; init; } = 52381;

    // Optional UDP target for VISCA-over-IP commands.
    public string? DetectedViscaHost { get; init; } = "";
    /// <summary>
    /// The detected host defaults to an empty string rather than null, and both detected ports
    /// default to 0. An unset value may therefore be null, empty or 0.
    /// </summary>
    public int DetectedViscaPort { get; init; }
    public int DetectedViscaUdpPort { get; init; }

    // EMeet SmartCore HTTP target.
    public string HttpHost { get; init; } = "";
    public int HttpPort { get; init; } = 80;
    public string HttpPath { get; init; } = "/cgi-bin/ptzctrl.cgi";

    // OBSBOT RS232 target.
    public string Rs232DevicePath { get; init; } = "";
    public int Rs232BaudRate { get; init; } = 9600;

    public bool IsPtzCapable { get; init; }

    // ── ONVIF ────────────────────────────────────────────────
    public float DefaultSpeed { get; init; } = 0.5f;
    public string OnvifHost { get; init; } = "";
    public int OnvifPort { get; init; } = 80;
    public string OnvifProfileToken { get; init; } = "";
    /// <summary>
    /// A with-expression copies this reference, so copies share one dictionary. A preset number may
    /// have no token.
    /// </summary>
    public IReadOnlyDictionary<int, string> OnvifPresetTokens { get; init; }
        = new Dictionary<int, string>();

    // ── Pelco ────────────────────────────────────────────────
    public int PelcoAddress { get; init; } = 1;
    public string PelcoHost { get; init; } = "";
    public int PelcoPort { get; init; } = 4001;
    public bool PelcoUsesSerial { get; init; }

    // ── UVC ──────────────────────────────────────────────────
    /// <summary>Captured UVC PTZ positions keyed by preset number.</summary>
    public IReadOnlyDictionary<int, UvcPosition> UvcPresets { get; init; }
        = new Dictionary<int, UvcPosition>();
}

/// <summary>
/// Raw integer positions. As a record struct it compares equal only when all three values match.
/// </summary>
public readonly record struct UvcPosition(int Pan, int Tilt, int Zoom);
