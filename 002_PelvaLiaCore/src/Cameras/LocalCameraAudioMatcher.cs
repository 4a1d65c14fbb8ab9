namespace PelvaLia.Core.Cameras;

/// <summary>
/// Pairs a video device with its audio device, which on macOS is a separate
/// AVCaptureDevice entirely. AVFoundation's interleaved-stream recipe lists
/// the audio device directly after the video one in the same array, so
/// enumeration order alone would pair them — but PelvaLia enumerates its
/// virtual cameras separately and appends them after the real devices, which
/// strands a perfectly good companion mic. The USB container id is the
/// physical fact that actually identifies a pair; the leading-token name match
/// is kept as a fallback for devices that don't report one.
/// </summary>
public static class LocalCameraAudioMatcher {
    private static readonly HashSet<string> Stop =
        ["camera", "microphone", "mic", "audio", "desk", "view", "hd", "the", "input", "output"];

    /// <summary>One audio device, with the USB container that physically hosts it.</summary>
    public sealed record AudioDevice(string Id, string Name, string? ContainerId = null);

    /// <summary>
    /// The device's <see cref="AudioDevice.ContainerId"/> ties a webcam to its own microphone:
    /// the first audio device sharing the video device's container is taken. Failing that, the
    /// audio device whose id shares the longest prefix (at least 20 characters) with the video
    /// id wins, and only then the leading-word name match.
    /// </summary>
    public static AudioDevice? Find(
        string videoId, string videoName, string? videoContainerId, IReadOnlyList<AudioDevice> audio) {
        // Null or empty video container ids skip this step; an audio device with no container
        // never matches, and the comparison ignores case.
        if (!string.IsNullOrEmpty(videoContainerId)) {
            var partner = audio.FirstOrDefault(a =>
                string.Equals(a.ContainerId, videoContainerId, StringComparison.OrdinalIgnoreCase));
            if (partner is not null) return partner;
        }
        AudioDevice? best = null;
        int bestLen = 0;
        foreach (var dev in audio) {
            int len = CommonPrefixLength(videoId, dev.Id);
            // Fewer than 20 shared characters doesn't count as related; among equal lengths the
            // earliest device stays.
            if (len >= 20 && (best is null || len > bestLen)) { best = dev; bestLen = len; }
        }
        if (best is not null) return best;
        // Null when every word is a stop word or the name has no letters or digits, and then no
        // device is paired.
        var token = LeadingDeviceToken(videoName);
        if (token is null) return null;
        // Never the built-in mic or an NDI source: a phone or iPad camera (a Continuity
        // Camera is named after its owner's iPhone) would otherwise strap the whole Mac's
        // internal microphone to its low-latency bridge and broadcast the room instead of
        // the presenter.
        return audio.FirstOrDefault(dev =>
            LeadingDeviceToken(dev.Name) == token
            && dev.Id != "BuiltInMicrophoneDevice"
            && !dev.Name.Contains("ndi", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ordinal and case-sensitive: "usb-0a1" and "usb-0A1" share only 5 characters.
    /// </summary>
    public static int CommonPrefixLength(string a, string b) {
        int n = 0;
        while (n < a.Length && n < b.Length && a[n] == b[n]) n++;
        return n;
    }

    /// <summary>
    /// Any non-letter, non-digit splits words, so "Camera (Brio 4K)" yields camera, brio, 4k and
    /// returns "brio".
    /// </summary>
    public static string? LeadingDeviceToken(string name) {
        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        var lower = name.ToLowerInvariant();
        foreach (char ch in lower) {
            if (char.IsLetterOrDigit(ch)) cur.Append(ch);
            else if (cur.Length > 0) { words.Add(cur.ToString()); cur.Clear(); }
        }
        // Keeps a final word that no separator followed.
        if (cur.Length > 0) words.Add(cur.ToString());
        return words.FirstOrDefault(t => !Stop.Contains(t));
    }
}
