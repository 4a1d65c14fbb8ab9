using System.IO.Ports;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Media.Ptz;

/// <summary>
/// <see cref="System.IO.Ports.SerialPort"/>-backed implementation of the serial control link. This type
/// only writes command bytes (<see cref="ISerialLink.Write"/>) and owns the port's lifetime.
/// </summary>
public sealed class SerialLinkFactory : ISerialLinkFactory
{
    public ISerialLink? Open(string devicePath, int baudRate)
    {
        // Unusable paths return null without touching any port.
        if (!SerialSettings.IsUsableDevicePath(devicePath)) return null;
        // Windows accepts both COM3 and \\.\COM3.
        var name = devicePath.Trim();
        // The prefix is stripped and the name upper-cased, so both spellings open the same port.
        if (name.StartsWith(@"\\.\", StringComparison.Ordinal)) name = name[4..];
        try
        {
            // 8 data bits, no parity, one stop bit, no flow control.
            var port = new SerialPort(name.ToUpperInvariant(), SerialSettings.NormalizeBaud(baudRate), Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
            };
            port.Open();
            return new Link(port);
        }
        // A missing or misnamed device must look like a soft "no link", never a crash.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        { return null; }
    }

    /// <summary>
    /// The link owns the port, and disposing it closes the port.
    /// </summary>
    private sealed class Link(SerialPort port) : ISerialLink
    {
        public void Write(byte[] data) => port.Write(data, 0, data.Length);

        public void Dispose()
        {
            try { port.Close(); }
            catch (IOException) { /* already gone (cable pulled mid-session) */ }
            // Dispose still runs when Close threw.
            port.Dispose();
        }
    }
}
