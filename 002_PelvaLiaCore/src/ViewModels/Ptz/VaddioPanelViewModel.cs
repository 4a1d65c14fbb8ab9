using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// Vaddio — camera control over <b>telnet</b>.
///
/// Whether the link comes up at all is visible, and so is a
/// missing login.
/// </summary>
public sealed partial class VaddioPanelViewModel : BrandPanelViewModel
{
    private readonly BrandContext _ctx;
    private VaddioCamera? _camera;
    private VaddioLink _link;

    private VaddioState _state = new();

    public VaddioPanelViewModel(BrandContext ctx) : base(ctx.SourceId)
    {
        _ctx = ctx;
        Build();
    }

    public override string Title => "Vaddio";

    /// <summary>What the Connected panel's hint line shows.</summary>
    public VaddioLink Link => _link;

    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    private VaddioCamera? Camera
    {
        get
        {
            if (_camera is not null) return _camera;
            if (_ctx.Host is not { } host) return null;
            // Created on first use.
            return _camera = new VaddioCamera(host, _ctx.Credentials, _ctx.Timeout, BrandHub.LineFactory);
        }
    }

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        if (Camera is not { } cam) return;
        try
        {
            _state = await cam.ReadStateAsync().ConfigureAwait(false);
            _link = VaddioLink.Connected;
        }
        catch (VaddioException ex) when (ex.Kind == VaddioErrorKind.NoLogin)
        {
            // Reached only for a missing login. This catch must stay above the general one, or
            // that one would take it.
            _link = VaddioLink.NoLogin;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure marks the link down but keeps the last state read. Cancellation is
            // not caught, so Build is skipped.
            _link = VaddioLink.Failed;
        }
        Build();
    }

    /// <summary>Fire one command. Never throws.</summary>
    private void Run(string command)
    {
        var cam = Camera;
        if (cam is null) return;
        // Runs on the thread pool and is not awaited. Errors are dropped and leave the link status
        // as it was.
        _ = Task.Run(async () =>
        {
            try { await cam.RunAsync(command).ConfigureAwait(false); }
            catch (Exception) { }
        });
    }

    /// <summary>Send a command keyed by its control, the latest
    /// value winning.</summary>
    private void Latest(string key, string command) => Camera?.RunLatestAsync(key, command);

    private void Reboot()
    {
        var cam = Camera;
        if (cam is null) return;
        _ = Task.Run(async () =>
        {
            try { await cam.RunAsync("system reboot").ConfigureAwait(false); }
            catch (Exception) { }
            // The unit has gone away. Close the connection and
            // show the panel as not connected.
            cam.Close();
            _link = VaddioLink.Failed;
            Build();
        });
    }

    private string StatusLine => _link switch
    {
        VaddioLink.Connecting => PtzText.Get("Connecting to the camera…"),
        VaddioLink.Connected => PtzText.Get("RoboSHOT connected"),
        VaddioLink.NoLogin => PtzText.Get("Enter the camera's administrator login in the PTZ settings."),
        _ => PtzText.Get("The camera did not answer on the telnet port."),
    };

    internal static BrandToggle Toggle(string id, string label, bool? value, Action<bool> set, bool enabled = true) =>
        new(id, label, value ?? false, set) { Enabled = enabled && value is not null };

    public override void Dispose()
    {
        base.Dispose();
        _camera?.Close();       // Its telnet connection
        // Cleared so the next access opens a new connection.
        _camera = null;
    }
}
