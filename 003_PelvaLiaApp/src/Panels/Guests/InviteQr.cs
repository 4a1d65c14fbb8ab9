using QRCoder;

namespace PelvaLia.App.Panels.Guests;

/// <summary>The QR code of a guest invite link, as a square of dark (true) and light modules.</summary>
internal static class InviteQr
{
    /// <summary>Modules in [row, column] order, quiet zone included, at medium error correction.</summary>
    public static bool[,] Modules(string url)
    {
        using var generator = new QRCodeGenerator();
        using QRCodeData data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var rows = data.ModuleMatrix;
        int n = rows.Count;
        var modules = new bool[n, n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
                modules[y, x] = rows[y][x];
        return modules;
    }
}
