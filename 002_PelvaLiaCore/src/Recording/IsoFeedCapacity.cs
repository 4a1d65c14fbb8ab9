using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>How many isolated feeds this machine can service without dropping frames or audio.</summary>
public static class IsoFeedCapacity
{
    /// <summary>
    /// The machine's cores less the mixer and the UI, at least one.
    /// </summary>
    public static int EncodingCores(int logicalProcessors)
        => System.Math.Max(1, logicalProcessors - 2);

    /// <summary>
    /// The ceiling, codec-aware: ProRes gets half the encoding cores, at least one; other codecs get them all.
    /// </summary>
    public static int Ceiling(int logicalProcessors, RecordingCodec codec)
    {
        // E.g. 8 logical processors give 6 encoding cores, and ProRes then gets 3.
        int cores = EncodingCores(logicalProcessors);
        return codec.IsProRes() ? System.Math.Max(1, cores / 2) : cores;
    }

    public static int Allowed(int setting, int logicalProcessors, RecordingCodec codec)
        => System.Math.Min(setting, Ceiling(logicalProcessors, codec));

    /// <returns>Why a feed past the ceiling is refused, or null when it is permitted.</returns>
    public static string? RefusalReason(int requested, int setting, int logicalProcessors, RecordingCodec codec)
    {
        int allowed = Allowed(setting, logicalProcessors, codec);
        if (requested <= allowed)
        {
            return null;
        }
        // Here the setting is the tighter limit, so raising it helps. Otherwise the machine is the
        // limit.
        if (setting <= Ceiling(logicalProcessors, codec))
        {
            return $"Recording {requested} isolated feeds needs the limit raised — it is set to {setting}.";
        }
        // Any codec other than ProRes and HEVC is named H.264.
        string name = codec.IsProRes() ? "ProRes" : codec == RecordingCodec.Hevc ? "HEVC" : "H.264";
        return $"This PC can sustain about {allowed} isolated {name} feeds. " +
               $"Lower the count, or choose a lighter codec.";
    }
}
