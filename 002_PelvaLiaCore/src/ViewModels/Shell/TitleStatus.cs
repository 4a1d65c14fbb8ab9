using System.Diagnostics;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Shell;

/// <summary>How the memory reading in the title row is coloured.</summary>
public enum MemoryBand
{
    Normal,
    Warning,
    Error,
}

/// <summary>The title row's status texts: version, build and the app's memory use.</summary>
public static class TitleStatus
{
    /// <summary>From this many megabytes the memory reading warns, and from the next it alarms.</summary>
    public const double WarningMegabytes = 4096, ErrorMegabytes = 8192;

    public static string Version(string version) => L10n.Get("Version %@", version);

    public static string Build(int build) => L10n.Get("Build %lld", build);

    /// <summary>This process's private memory in megabytes.</summary>
    public static double PrivateMegabytes()
    {
        using var p = Process.GetCurrentProcess();
        return p.PrivateMemorySize64 / (1024.0 * 1024.0);
    }

    /// <summary>"812 MB" under a gigabyte, "1.4 GB" above.</summary>
    public static string Memory(double megabytes) => megabytes >= 1024
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.0} GB", megabytes / 1024)
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0} MB", megabytes);

    public static MemoryBand Band(double megabytes) =>
        megabytes >= ErrorMegabytes ? MemoryBand.Error : megabytes >= WarningMegabytes ? MemoryBand.Warning : MemoryBand.Normal;
}
