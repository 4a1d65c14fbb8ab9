namespace PelvaLia.Core.Ptz.CourtTracking;

/// <summary>A point on the court.</summary>
public readonly record struct CourtPoint(double X, double Y);
