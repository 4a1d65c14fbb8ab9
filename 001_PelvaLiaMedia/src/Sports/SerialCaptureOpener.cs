using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace PelvaLia.Media.Sports;

/// <summary>
/// Opens a serial device and delivers its incoming bytes to a sink.
///
/// The machine-specific half of the one-way serial capture source, kept apart from the framing and reconnection
/// logic.
/// </summary>
public static class SerialCaptureOpener
{
    /// <summary>
    /// Reads the port and calls <paramref name="onBytes"/> for each block it receives; dispose the returned object
    /// to close the connection. Throws <see cref="IOException"/> when the device cannot be opened.
    ///
    /// The port is only read, never written to.
    /// </summary>
    public static IDisposable Open(string device, int baud, Action<byte[]> onBytes)
    {
        // Accept the Win32 device-path spelling as well as the bare port name.
        string path = device.Trim();
        // For example, "\\.\COM10" becomes "COM10"; the name is upper-cased below.
        if (path.StartsWith(@"\\.\", StringComparison.Ordinal))
            path = path[4..];

        SerialPort port;
        try
        {
            // No parity, 8 data bits, 1 stop bit, no flow control.
            port = new SerialPort(path.ToUpperInvariant(), baud, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
            };
            // This runs on a thread the port owns, not the caller's. The sink is called from
            // there.
            port.DataReceived += (_, _) =>
            {
                try
                {
                    int available = port.BytesToRead;
                    if (available <= 0)
                        return;
                    // A fresh array for every block, so the sink may keep it.
                    var buffer = new byte[available];
                    int read = port.Read(buffer, 0, available);
                    // Read can return fewer bytes than BytesToRead reported; the sink only ever
                    // sees the bytes actually read.
                    if (read > 0)
                        onBytes(read == available ? buffer : buffer[..read]);
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
                {
                }
            };
            port.Open();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Every open failure reaches the caller as IOException, as the summary promises.
            throw new IOException(ex.Message, ex);
        }

        return new Closer(port);
    }

    /// <summary>
    /// Closes and disposes the port, ignoring I/O errors from a device that has already gone.
    /// </summary>
    private sealed class Closer(SerialPort port) : IDisposable
    {
        public void Dispose()
        {
            try
            {
                port.Close();
            }
            catch (IOException)
            {
            }
            // Disposal still happens when Close threw.
            port.Dispose();
        }
    }
}
