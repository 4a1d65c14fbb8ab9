using System;

namespace PelvaLia.Core.Recording;

/// <summary>
/// A volume's total and available bytes.
/// </summary>
public readonly record struct DiskInfo(long TotalBytes, long AvailableBytes);

/// <summary>
/// Disk usage against the recording limit: percent floor-rounded (60.9% → `60`), bytes to free, and the user messages; GB = 10^9 (decimal, not 2^30).
/// </summary>
public static class DiskSpacePolicy
{
    /// <summary>The limit's own vocabulary: whole percent consumed (total − available), floor-rounded.</summary>
    public static int UsagePercent(DiskInfo d) =>
        d.TotalBytes > 0 ? (int)((double)(d.TotalBytes - d.AvailableBytes) / d.TotalBytes * 100) : 0;

    /// <summary>Bytes to free until usage sits a whole percent under the limit (never negative).</summary>
    public static long BytesToFree(DiskInfo d, int limitPercent) =>
        Math.Max(0, (long)(d.TotalBytes * (101 - limitPercent) / 100.0) - d.AvailableBytes);

    public static string FormatBytes(long bytes)
    {
        // Decimal units: GB = 10^9.
        string[] labels = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int index = 0;
        // The scale stops at TB, so larger sizes show as thousands of TB.
        while (value >= 1000 && index < labels.Length - 1) { value /= 1000; index++; }
        if (index == 0) return $"{bytes} bytes";
        // Three significant figures at most: 1,500,000,000 → "1.5 GB", 123,456,789,000 → "123 GB".
        return value >= 100 ? $"{value:0} {labels[index]}" : $"{value:0.#} {labels[index]}";
    }

    public static string StartFailureMessage(int usage, int limit, long bytesToFree) =>
        $"Disk usage is at {usage}% (limit: {limit}%). Free up at least {FormatBytes(bytesToFree)} to record.";

    public static string StoppedMessage(int usage, int limit, long bytesToFree) =>
        $"Disk usage reached {usage}% (limit {limit}%). Recording was stopped to protect the drive — everything recorded so far has been saved. Free up {FormatBytes(bytesToFree)} to record again.";

    /// <summary>
    /// The poll cadence ([[recording-pipeline]]) — time until the volume could plausibly hit the limit at the observed write rate (a 20x safety factor), never tighter than the writers' own health interval and never longer than 20 of them.
    /// </summary>
    public static TimeSpan NextCheck(long bytesUntilLimit, double bytesPerSecond, TimeSpan writerHealth)
    {
        var ceiling = writerHealth * 20;
        // With no observed write rate, the longest interval is used.
        if (bytesPerSecond <= 0) return ceiling;
        // For example, 10 GB left at 50 MB/s gives 200 s, divided by 20 = 10 s.
        double estimated = Math.Max(0, bytesUntilLimit) / bytesPerSecond / 20;
        // The estimate is held between one writer-health interval and twenty of them.
        return estimated < ceiling.TotalSeconds ? TimeSpan.FromSeconds(estimated) < writerHealth ? writerHealth : TimeSpan.FromSeconds(estimated) : ceiling;
    }
}
