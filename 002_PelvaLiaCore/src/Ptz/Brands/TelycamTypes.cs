namespace PelvaLia.Core.Ptz.Brands;

/// <summary>White-balance modes; the value is the VISCA mode byte.</summary>
public enum TelycamWhiteBalance : byte
{
    Auto = 0x00,
    Indoor = 0x01,
    Outdoor = 0x02,
    OnePush = 0x03,
    Atw = 0x04,
    Manual = 0x05,
    Temperature = 0x20,
}

/// <summary>Exposure modes; the wire code comes from <see cref="TelycamEnums.Code"/>.</summary>
public enum TelycamExposure { FullAuto, Manual, ShutterPriority, IrisPriority, Bright }

/// <summary>Image adjustments, each 0..15.</summary>
public enum TelycamImageSetting { Brightness, Sharpness, Saturation, Contrast, Gamma }

/// <summary>Tracking modes; the value is the byte sent after the tracking-on command.</summary>
public enum TelycamTrackingMode : byte { OnlyTracking = 0x00, HeadFraming = 0x01, BodyFraming = 0x02 }
