namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>The pad's arrows and zoom buttons.</summary>
public enum PadDirection { Left, Right, Up, Down, ZoomIn, ZoomOut }

/// <summary>Which lens button is showing its "working" state; None when none is.</summary>
public enum LensConfirmation { None, Focus, Exposure, WhiteBalance }

/// <summary>A preset slot's part in the camera's cinematic motion.</summary>
public enum CinematicSlotRole { None, Start, End }
