namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Exposure modes of a Sony camera's CGI.</summary>
public enum SonyExposureMode { Auto, Manual, Shutter, Iris }

/// <summary>White-balance modes of a Sony camera's CGI.</summary>
public enum SonyWhiteBalanceMode { Auto, Atw, Indoor, Outdoor, OnePushWb, SodiumLamp, Manual }

/// <summary>Flicker reduction: off, or tuned to the mains frequency.</summary>
public enum SonyFlickerReduction { Off, Hz50, Hz60 }

/// <summary>Focus mode.</summary>
public enum SonyFocusMode { Auto, Manual }

/// <summary>Brightness of the tally lamp.</summary>
public enum SonyTallyLevel { Off, Low, High }

/// <summary>How much lead room auto framing leaves ahead of the subject.</summary>
public enum SonyLeadRoom { Off, Low, Middle, High }

/// <summary>Whether auto framing starts on its own or on demand.</summary>
public enum SonyTriggerType { Auto, Manual }
