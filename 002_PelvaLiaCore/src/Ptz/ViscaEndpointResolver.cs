using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.Ptz;

/// <summary>
/// Where a camera's VISCA traffic goes: the operator's address when one is set, else the address
/// detected from its NDI source.
/// </summary>
public static class ViscaEndpointResolver
{
    /// <summary>Where commands go: UDP for the VISCA UDP protocol, TCP otherwise. Null without a host.</summary>
    public static ViscaEndpoint? Control(PtzConnectionConfig c)
    {
        var udp = c.Protocol == PtzProtocol.ViscaUdp;
        if (c.ViscaHost.Length > 0) return new ViscaEndpoint(c.ViscaHost, c.ViscaPort, udp);
        if (c.DetectedViscaHost is not { Length: > 0 } host) return null;
        var port = udp ? c.DetectedViscaUdpPort : c.DetectedViscaPort;
        return new ViscaEndpoint(host, port > 0 ? port : udp ? ViscaManufacturerPorts.FallbackUdp : ViscaManufacturerPorts.FallbackTcp, udp);
    }

    /// <summary>
    /// Where inquiries go. Only UDP carries replies back, so this is always a UDP endpoint: the
    /// operator's address (on its own port when it is a UDP one), else the detected address.
    /// </summary>
    public static ViscaEndpoint? Inquiry(PtzConnectionConfig c)
    {
        if (c.ViscaHost.Length > 0)
        {
            var port = c.Protocol == PtzProtocol.ViscaUdp || c.DetectedViscaUdpPort <= 0 ? c.ViscaPort : c.DetectedViscaUdpPort;
            return new ViscaEndpoint(c.ViscaHost, port, true);
        }
        if (c.DetectedViscaHost is not { Length: > 0 } host) return null;
        return new ViscaEndpoint(host, c.DetectedViscaUdpPort > 0 ? c.DetectedViscaUdpPort : ViscaManufacturerPorts.FallbackUdp, true);
    }
}
