/*
 * Drives a settings panel for one Mevo camera. It finds the camera through BrandHub discovery when
 * that is available, connects a MevoCamera to it, and turns the connection state and the camera's
 * settings JSON into BrandSection lists. RefreshAsync is the entry point: it starts discovery,
 * works out the target and a connection key, and reconnects when the key changes. Every user
 * action goes through Run, which allows one operation at a time and turns errors into notices.
 * Build regenerates Sections from the private fields after each change, including discovery
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

public sealed class MevoPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Setting keys shown as switches, each paired with its label. Build shows a switch only when
    /// the camera's settings hold a readable boolean for that key.
    /// </summary>
    private static readonly (string Key, string Label)[] Toggles =
    {
        ("ndi_mode", "NDI"), ("srt_mode", "SRT"), ("uvc_mode", "UVC"),
        ("wireless_webcam_mode", "Wireless Webcam"), ("multicam_mode", "Multicam"),
    };

    private readonly BrandContext _ctx;
    private readonly Func<string> _sourceName;

    private MevoCamera? _camera;
    /// <summary>
    /// Composite key of the live connection. It is null whenever no connection has succeeded since
    /// the last Disconnect.
    /// </summary>
    private string? _connectedKey;
    private MevoLink _link = MevoLink.Idle;
    private string? _error;
    /// <summary>
    /// Set when the last failure was a MevoException flagged SuggestsOtherController. Build then
    /// adds the note about closing the Mevo app.
    /// </summary>
    private bool _otherController;
    private string? _notice;
    /// <summary>
    /// True while Run executes an action. It blocks a second action and disables the toggles and
    /// buttons.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last settings object read from the camera. Disconnect resets it to empty so stale values are
    /// not shown.
    /// </summary>
    private JsonObject _settings = new();
    private bool _discoveryStarted;

    public MevoPanelViewModel(BrandContext ctx, Func<string> sourceName) : base(ctx.SourceId)
    {
        _ctx = ctx;
        _sourceName = sourceName;
        Build();
    }

    public override string Title => "Logitech Mevo";
    public MevoLink Link => _link;
    protected override double RefreshSeconds => 0;

    // The camera's own advertisement beats the address we were given: its serial is
    // what recalls the pairing, and it is the only thing that knows the port.
    private MevoDiscoveredCamera? Discovered =>
        BrandHub.MevoDiscovery is { } pick
            ? MevoDiscoveryMatch.MatchWithFallback(pick.Cameras, _sourceName(), _ctx.Host)
            : null;

    /// <summary>
    /// Prefers a discovered host with a non-empty address, using its advertised port or 38000 when
    /// it has none. Otherwise it falls back to the context host on 38000. It yields null when
    /// neither exists, which Build shows as still searching.
    /// </summary>
    private MevoTarget? Target
    {
        get
        {
            if (Discovered is { Host: { Length: > 0 } host } found)
            {
                return new MevoTarget(host, found.Port ?? 38000);
            }
            return _ctx.Host is { } ip ? new MevoTarget(ip, 38000) : null;
        }
    }

    /// <summary>
    /// Identity of the camera: the TXT serial if non-empty, else the discovery instance name, else
    /// the host. ConnectAsync also uses it to pick the stored client id.
    /// </summary>
    private string KeyFor(MevoTarget target) =>
        Discovered is { Txt: { Serial.Length: > 0 } txt } ? txt.Serial
        : Discovered is { Instance.Length: > 0 } found ? found.Instance
        : target.Host;

    private void StartDiscovery()
    {
        // Subscribes and starts discovery only once. StopPolling clears the flag, so a later
        // refresh can start discovery again.
        if (_discoveryStarted || BrandHub.MevoDiscovery is not { } pick) return;
        _discoveryStarted = true;
        pick.Changed += OnDiscoveryChanged;
        pick.Start();
    }

    private void OnDiscoveryChanged() => Build();

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        StartDiscovery();
        if (Target is not { } target)
        {
            Build();
            return;
        }
        var key = $"{SourceId}|{KeyFor(target)}|{target.Host}:{target.Port}";
        if (_connectedKey != key) Disconnect();
        // Only the Idle state connects. A failed connect leaves _connectedKey null, so the next
        // refresh disconnects and retries. A failure raised later through Run keeps the key, so
        // only Reconnect retries.
        if (_link == MevoLink.Idle) await ConnectAsync(target, key).ConfigureAwait(false);
        Build();
    }

    public async Task ReconnectAsync()
    {
        Disconnect();
        await RefreshAsync().ConfigureAwait(false);
    }

    private async Task ConnectAsync(MevoTarget target, string key)
    {
        _link = MevoLink.Connecting;
        _error = null;
        _otherController = false;
        // Build runs before awaiting, so the panel shows Connecting while the settings load.
        Build();
        try
        {
            var clientId = MevoProtocol.StoredClientId(KeyFor(target) ?? target.Host, _ctx.Stored, _ctx.Store);
            _camera = new MevoCamera(target, clientId, "1.0", _ctx.Timeout, BrandHub.MevoTransport);
            _settings = await _camera.GetSettingsAsync().ConfigureAwait(false);
            // The key is recorded only after the settings arrive, so a failed attempt never counts
            // as connected.
            _connectedKey = key;
            _link = MevoLink.Connected;
        }
        catch (Exception e)
        {
            Fail(e);
        }
    }

    /// <summary>
    /// Prefers the MevoException detail over the generic message and marks the link Failed, which
    /// makes Build offer Reconnect.
    /// </summary>
    private void Fail(Exception e)
    {
        _error = e is MevoException me ? me.Detail : e.Message;
        _otherController = e is MevoException { SuggestsOtherController: true };
        _camera?.Close();
        _link = MevoLink.Failed;
    }

    private void Disconnect()
    {
        _camera?.Close();
        _camera = null;
        _connectedKey = null;
        _link = MevoLink.Idle;
        _settings = new JsonObject();
    }

    private async Task Run(Func<MevoCamera, Task> work)
    {
        // Returns without doing anything when there is no camera or another action is still
        // running.
        if (_camera is not { } camera || _busy) return;
        _busy = true;
        _notice = null;
        Build();
        try
        {
            await work(camera).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // An other-controller error ends the session through Fail. Any other error only
            // becomes a notice, and the link state stays as it was.
            if (e is MevoException { SuggestsOtherController: true }) Fail(e);
            else _notice = e is MevoException m ? m.Detail : e.Message;
        }
        _busy = false;
        Build();
    }

    public Task SetToggleAsync(string key, bool on) => Run(async camera =>
    {
        // Sends only the changed key, built from the requested state and the currently stored
        // value. It then rereads the settings so the switch reflects what the camera holds.
        await camera.SetSettingsAsync(new JsonObject
        {
            [key] = MevoProtocol.BoolPayloadValue(on, _settings[key]),
        }).ConfigureAwait(false);
        _settings = await camera.GetSettingsAsync().ConfigureAwait(false);
    });

    public Task SetLedAsync(int value) => Run(async camera =>
    {
        // Clamps to the slider range, so 150 is sent as 100 and -5 as 0.
        await camera.SetSettingsAsync(new JsonObject { ["led_brightness"] = Math.Clamp(value, 0, 100) })
            .ConfigureAwait(false);
        _settings = await camera.GetSettingsAsync().ConfigureAwait(false);
    });

    public Task RefreshSettingsAsync() => Run(async camera =>
    {
        _settings = await camera.GetSettingsAsync().ConfigureAwait(false);
    });

    public Task RebootAsync() => Run(async camera =>
    {
        await camera.RebootAsync().ConfigureAwait(false);
        // Drops the session to Idle after the reboot. Disconnect does not clear _notice, so the
        // notice set next is shown beside Reconnect.
        Disconnect();
        _notice = PtzText.Get("Restarting. Reconnect in a moment.");
    });

    public Task ShutDownAsync() => Run(async camera =>
    {
        await camera.ShutDownAsync().ConfigureAwait(false);
        Disconnect();
        _notice = PtzText.Get("Shutting down.");
    });

    /// <summary>
    /// Detaches from discovery only if this instance started it, then closes any connection.
    /// </summary>
    public override void StopPolling()
    {
        base.StopPolling();
        if (BrandHub.MevoDiscovery is { } pick && _discoveryStarted)
        {
            pick.Changed -= OnDiscoveryChanged;
            pick.Stop();
            _discoveryStarted = false;
        }
        Disconnect();
    }

    private static string Dash(string s) => s.Length == 0 ? "—" : s;

    /// <summary>
    /// Rebuilds every section from the fields on each call, so it must run after any state change.
    /// The experimental note leads every layout and the footer ends it.
    /// </summary>
    private void Build()
    {
        //: Framing goes through Virtual PTZ today; the panel says so.
        StatusNote = "";
        var sections = new List<BrandSection>
        {
            new(Title, new BrandControl[] { new BrandNote("experimental", PtzText.Get("Experimental"), true) }),
        };
        var footer = new BrandNote("footer", PtzText.Get("Framing uses PelvaLia's Virtual PTZ for now."), false);

        // With no target, the panel shows only the searching note and the footer.
        if (Target is null)
        {
            sections[0] = new BrandSection(Title, new BrandControl[]
            {
                new BrandNote("experimental", PtzText.Get("Experimental"), true),
                new BrandNote("looking", PtzText.Get("Looking for the Mevo on the network."), false),
            });
            sections.Add(new BrandSection("", new BrandControl[] { footer }));
            Sections = sections;
            return;
        }

        // Readouts come from the discovery TXT record, or from a default MevoTxtInfo when there is
        // none. Battery 80 with Charging true reads "80% Charging". An unknown percentage shows a
        // dash.
        var txt = Discovered?.Txt ?? new MevoTxtInfo();
        sections.Add(new BrandSection(PtzText.Get("Status"), new BrandControl[]
        {
            new BrandReadout("name", PtzText.Get("Name"), Dash(txt.Name)),
            new BrandReadout("model", PtzText.Get("Model"), Dash(txt.Model)),
            new BrandReadout("serial", PtzText.Get("Serial"), Dash(txt.Serial)),
            new BrandReadout("firmware", PtzText.Get("Firmware"), Dash(txt.Firmware)),
            new BrandReadout("battery", PtzText.Get("Battery"),
                txt.BatteryPercent is { } pct
                    ? $"{pct}% {(txt.Charging == true ? PtzText.Get("Charging") : PtzText.Get("On battery"))}"
                    : "—"),
        }));

        var connection = new List<BrandControl>();
        // Idle and Failed both read as a dash; the notes added below explain failures.
        var linkState = _link switch
        {
            MevoLink.Connecting => PtzText.Get("Connecting"),
            MevoLink.Connected => PtzText.Get("Connected"),
            _ => "—",
        };
        connection.Add(new BrandReadout("link", PtzText.Get("Connection"), linkState));
        if (_link == MevoLink.Failed)
        {
            if (_otherController)
            {
                //: The camera takes one controller at a time.
                connection.Add(new BrandNote("other", PtzText.Get("Close the Mevo app — the camera accepts one controller at a time."), true));
            }
            if (_error is { Length: > 0 } error) connection.Add(new BrandNote("error", error, false));
        }
        if (_notice is { Length: > 0 } notice) connection.Add(new BrandNote("notice", notice, false));
        // Reconnect is offered only when no connection is active or pending.
        if (_link is MevoLink.Idle or MevoLink.Failed)
        {
            connection.Add(new BrandButton("reconnect", PtzText.Get("Reconnect"), "", () => { _ = ReconnectAsync(); }));
        }
        sections.Add(new BrandSection(PtzText.Get("Connection"), connection));

        // Settings and power controls exist only while connected.
        if (_link == MevoLink.Connected)
        {
            var settings = new List<BrandControl>();
            foreach (var (key, label) in Toggles)
            {
                if (MevoProtocol.BoolValue(_settings[key]) is bool on)
                {
                    settings.Add(new BrandToggle(key, PtzText.Get(label), on, v => _ = SetToggleAsync(key, v))
                    {
                        Enabled = !_busy,
                    });
                }
            }
            // The slider appears only when the camera reports a readable LED brightness.
            if (MevoProtocol.IntValue(_settings["led_brightness"]) is { } led)
            {
                settings.Add(new BrandSlider(
                    "led_brightness",
                    PtzText.Get("LED Brightness"),
                    0, 100, 1, led,
                    led.ToString(CultureInfo.InvariantCulture),
                    v => _ = SetLedAsync((int)v)));
            }
            settings.Add(new BrandButton("refresh", PtzText.Get("Refresh"), "", () => { _ = RefreshSettingsAsync(); }) { Enabled = !_busy });
            sections.Add(new BrandSection(PtzText.Get("Camera Settings (Experimental)"), settings));

            // Both power actions ask for confirmation, and each ends the session once the camera
            // call returns.
            sections.Add(new BrandSection(PtzText.Get("Power"), new BrandControl[]
            {
                new BrandButton("reboot", PtzText.Get("Reboot"), "", () => { _ = RebootAsync(); })
                {
                    Enabled = !_busy,
                    Confirm = new BrandConfirmation(
                        PtzText.Get("Reboot the camera?"),
                        PtzText.Get("The camera drops its video and restarts."),
                        PtzText.Get("Reboot"), Destructive: true),
                },
                new BrandButton("shutdown", PtzText.Get("Shut Down"), "", () => { _ = ShutDownAsync(); })
                {
                    Enabled = !_busy,
                    Confirm = new BrandConfirmation(
                        PtzText.Get("Shut down the camera?"),
                        PtzText.Get("The camera turns off and must be powered on by hand."),
                        PtzText.Get("Shut Down"), Destructive: true),
                },
            }));
        }

        sections.Add(new BrandSection("", new BrandControl[] { footer }));
        Sections = sections;
    }
}
