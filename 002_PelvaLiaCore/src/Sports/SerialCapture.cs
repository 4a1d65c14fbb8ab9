using System.Globalization;

namespace PelvaLia.Core.Sports;

/// <summary>
/// Saves the bytes that arrive on the serial port to a file, so a machine's
/// protocol can be studied from a capture of what it actually sends.
///
/// Every byte handed to <see cref="Append"/> is kept, so the file means
/// "everything that came in".
/// </summary>
public sealed class SerialCapture
{
    private FileStream? _output;

    public long BytesCaptured { get; private set; }

    /// <summary>
    /// The invariant culture and the time written without colons give the same valid file name in
    /// every locale. For example, 14:05:09 becomes 140509.
    /// </summary>
    public static string FileName(DateTime now) =>
        $"Scoring machine capture {now.ToString("yyyy-MM-dd'T'HHmmss", CultureInfo.InvariantCulture)}.bin";

    public void Start(string file)
    {
        Stop();
        // Create empties a file that already exists. FileShare.Read lets the capture be opened
        // while it is still being written.
        _output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read);
        // The count is reset only here, so after Stop it still describes the last capture.
        BytesCaptured = 0;
    }

    public void Append(ReadOnlySpan<byte> data)
    {
        // Bytes that arrive when no capture is running are not kept.
        if (_output == null) return;
        _output.Write(data);
        BytesCaptured += data.Length;
    }

    public void Stop()
    {
        _output?.Dispose();
        _output = null;
    }

    /// <summary>What to tell the user once it is no longer recording, or null if nothing came in.</summary>
    public string? StatusAfterStop() => BytesCaptured <= 0
        ? null
        : Localization.L10n.Get("Captured %lld bytes", BytesCaptured);
}
