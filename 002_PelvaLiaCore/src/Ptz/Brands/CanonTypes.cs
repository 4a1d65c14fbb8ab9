namespace PelvaLia.Core.Ptz.Brands;

/// <summary>The Canon CR bodies, in the order <see cref="CanonSeriesInfo.FromTypeString"/> tries them.</summary>
public enum CanonSeries { CrN100, CrN300, CrN350, CrN400, CrN500, CrN700, CrX300, CrX500 }

/// <summary>Exposure modes: full auto, or one of the manual-shooting programs.</summary>
public enum CanonExposure { FullAuto, Program, Tv, Av, Manual }

/// <summary>White-balance modes.</summary>
public enum CanonWhiteBalance { Auto, Manual, WbA, WbB, Daylight, Tungsten, Kelvin }

/// <summary>The two tally lamps.</summary>
public enum CanonTally { Program, Preview }
