using PelvaLia.Core.Control;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Companion.Link;

/// <summary>
/// Reads the remote control server's settings live, so a changed port, LAN access
/// or slow-move time is seen at once.
///
/// The panel-owned on-air permission does not live in <see cref="AppSettings"/>:
/// the caller supplies its getter and setter.
/// </summary>
public sealed class AppSettingsControlSettings(
    Func<AppSettings> current,
    Func<bool> panelAllowsOnAir,
    Action<bool> setPanelAllowsOnAir) : IControlSettings
{
    /// <summary>
    /// Each read goes to the current AppSettings with nothing cached, so a change applies on the
    /// next read.
    /// </summary>
    public int Port => current().ControlServerPort;

    public bool AllowsLan => current().ControlServerAllowsLAN;

    /// <summary>
    /// Get and set are forwarded to the caller's delegates, and this class keeps no copy.
    /// </summary>
    public bool PanelAllowsOnAir
    {
        get => panelAllowsOnAir();
        set => setPanelAllowsOnAir(value);
    }

    public double SlowMoveSeconds => current().SlowMoveSeconds;
}
