namespace PelvaLia.Core.Cameras;

/// <summary>
/// Buckets a local video device by its AVFoundation name. Physical-device identity (entity,
/// transport, sensor) is the platform layer's job and overrides this in practice — it only
/// decides the family badge and the icon.
/// </summary>
public static class LocalCameraClassifier {
    /// <summary>
    /// The device's own name — the recursive camera's label and the fallback display name when
    /// the user hasn't set one. Deliberately the bare word, not "Local Camera", which would
    /// read like a device family instead of a human choice.
    /// </summary>
    public static string RawName(LocalCameraType t) => t switch {
        LocalCameraType.Webcam => "Webcam",
        LocalCameraType.VirtualCamera => "Virtual Camera",
        LocalCameraType.CaptureCard => "Capture Card",
        LocalCameraType.NetworkCamera => "Network Camera",
        _ => "Camera",
    };

    /// <summary>
    /// Bare device names (FaceTime, Continuity entities, UVC) carry no transport words, so
    /// they fall through to unknown here until region enrichment settles the kind.
    /// </summary>
    public static LocalCameraType Classify(string deviceName) {
        // Lower-cased once; every keyword list is lowercase, so matching ignores case.
        var n = deviceName.ToLowerInvariant();
        // Order settles overlaps: virtual beats capture and capture beats webcam, so "Logitech
        // Virtual Webcam" is a virtual camera and "Elgato Facecam" a capture card.
        if (Virtual.Any(n.Contains)) return LocalCameraType.VirtualCamera;
        if (Capture.Any(n.Contains)) return LocalCameraType.CaptureCard;
        if (WebcamNames.Any(n.Contains)) return LocalCameraType.Webcam;
        return LocalCameraType.Unknown;
    }

    /// <summary>
    /// Whether a discovered video source is PelvaLia's own CoreMediaIO output — by device
    /// name, or by device id under the project's reversed-domain namespace as the
    /// disambiguating fallback — so the recursive host never offers the app back as its own
    /// input.
    /// </summary>
    public static bool IsOwnVirtualCamera(string name, string deviceId) =>
        name is "PelvaLia Output" or "PelvaLia Camera"
        || deviceId.Contains("lumenaproductions", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keywords match as substrings anywhere in the name, not as whole words.
    /// </summary>
    private static readonly string[] Virtual = ["obs", "virtual", "snap camera", "mmhmm", "camo", "ndi"];

    private static readonly string[] Capture =
        ["capture", "cam link", "decklink", "intensity", "ultrastudio", "aja", "magewell",
         "elgato", "avermedia", "blackmagic"];

    private static readonly string[] WebcamNames = ["facetime", "built-in", "webcam", "logitech", "c920", "c922", "brio"];
}
