/*
 * Implements the virtual-PTZ interface with members that do nothing: every query answers false,
 * every command or window call is a no-op, and numeric calls return zero except Crawl, which
 * returns its seconds argument unchanged.
 */
namespace PelvaLia.Core.Ptz;

/// <summary>Inert virtual-PTZ service: no dolly. For tests and hosts without virtual PTZ.</summary>
public sealed class NoVirtualPtz : IVirtualPtz
{
    public bool IsFixedActive(Guid sourceId) => false;
    public bool IsActive(Guid sourceId) => false;
    public bool HasActionWindow(Guid sourceId) => false;
    public bool IsGliding(Guid sourceId) => false;
    public bool IsReleasingActionWindow(Guid sourceId) => false;
    public bool CanCropHead(Guid sourceId) => false;
    public void Handle(PtzCommand command, Guid sourceId) { }
    public void BeginActionWindow(Guid sourceId) { }
    public void ReleaseActionWindow(Guid sourceId) { }
    public double GlideSeconds(double speed) => 0;
    /// <summary>
    /// The pan, tilt and zoom arguments are ignored; only seconds shapes the result.
    /// </summary>
    public double Crawl(Guid sourceId, double pan, double tilt, double zoom, double seconds) => seconds;
    public double ZoomIn(Guid sourceId, double factor, double speed) => 0;
    public void ReleaseDolly(Guid sourceId, double overSeconds) { }
}
