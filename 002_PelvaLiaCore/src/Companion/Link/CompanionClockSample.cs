namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// One NTP-style round trip between the host and one device clock, in seconds.
/// </summary>
public readonly record struct CompanionClockSample(
    double HostSend,
    double DeviceReceive,
    double DeviceSend,
    double HostReceive)
{
    /// <summary>Round trip with the device processing interval excluded.</summary>
    public double RoundTrip => HostReceive - HostSend - (DeviceSend - DeviceReceive);

    /// <summary>Estimated device clock minus host clock.</summary>
    public double Offset =>
        ((DeviceReceive - HostSend) + (DeviceSend - HostReceive)) / 2.0;
}
