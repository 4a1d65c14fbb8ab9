namespace PelvaLia.Core.Ptz.Brands;

/// <summary>Exposure modes; the numeric value is the <c>aemode</c> sent.</summary>
public enum JalriLiaExposureMode { Auto = 0, Manual = 1, ShutterPriority = 2, IrisPriority = 3 }

/// <summary>White-balance modes; the numeric value is the <c>wbmode</c> sent.</summary>
public enum JalriLiaWhiteBalanceMode { Auto = 0, Indoor = 1, Outdoor = 2, OnePush = 3, Manual = 4, Variable = 5 }
