namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>The slow moves a pack action or the API can ask a camera for.</summary>
public enum SlowMoveKind { PanLeft, PanRight, TiltUp, TiltDown, ZoomIn, ZoomOut }
