/*
 * Builds the WinUI settings groups for RTSP output, SRT and WHIP, and TSL UMD tally. RTSP edits go
 * into studio.Settings and are followed by studio.SettingsChanged(), while SRT, WHIP and tally
 * edits replace studio.Protocols.Settings with a `with` copy. Parts that depend on state are
 * RecordingUi.Section instances, which rebuild through Refresh. Service and engine events are
 * subscribed on Loaded and dropped on Unloaded, and they reach the UI by posting to the dispatcher
 * queue captured when the group was built.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Net.Protocols;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming.RtspOutput;

namespace PelvaLia.App.Panels.Streaming;

// The settings for each network protocol the studio speaks.
internal static class ProtocolSettingsSections
{
    /// <summary>
    /// Key under which studio.Secrets holds the RTSP password. It is read each time the auth
    /// section builds and is written or removed only by its Save button.
    /// </summary>
    const string SecretKey = "PelvaLia.RTSPOutput/password";

    static TextBlock ProtocolCaption(string text)
    {
        // Caption text that wraps on whole words, so the long help texts flow under the controls.
        var caption = Kit.Caption(text, 11, 0.6);
        caption.TextWrapping = TextWrapping.WrapWholeWords;
        return caption;
    }

    // A number of milliseconds, which reaches the engine the moment it changes.
    static Grid NumberRow(string label, int value, Action<int> changed) => Kit.Row(label,
        Number(value, int.MinValue, int.MaxValue, 1, v => changed((int)v), 90));

    /// <summary>
    /// Shared NumberBox factory. SmallChange and LargeChange share one step, and the spin buttons
    /// are hidden for step 1 (the whole-number fields) but shown inline for fractional steps such
    /// as 0.5.
    /// </summary>
    static NumberBox Number(double value, double min, double max, double step, Action<double> changed, double width)
    {
        var box = new NumberBox
        {
            Value = value,
            Minimum = min,
            Maximum = max,
            SmallChange = step,
            LargeChange = step,
            Width = width,
            SpinButtonPlacementMode = step == 1 ? NumberBoxSpinButtonPlacementMode.Hidden : NumberBoxSpinButtonPlacementMode.Inline,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        box.ValueChanged += (_, e) =>
        {
            // The new value is NaN when the box is emptied. Skipping it leaves the last stored
            // setting untouched instead of passing NaN on, which NumberRow would otherwise cast to
            // int.
            if (!double.IsNaN(e.NewValue))
                changed(e.NewValue);
        };
        return box;
    }

    /// <summary>
    /// Pairs a NumberBox with a monospaced readout that formats the value, for example 1.5 becoming
    /// "1.5 s", or 0 becoming "Only on change" for the tally resend row.
    /// </summary>
    static Grid StepperRow(string label, double value, double min, double max, double step, Func<double, string> readout,
                           Action<double> changed)
    {
        var text = Kit.Mono(readout(value), 11, 0.9);
        text.VerticalAlignment = VerticalAlignment.Center;
        // The readout is updated before the setting callback, so the text always matches the value
        // that was just committed.
        var box = Number(value, min, max, step, v => { text.Text = readout(v); changed(v); }, 110);
        var row = Kit.HStack(8, text, box);
        row.HorizontalAlignment = HorizontalAlignment.Right;
        return Kit.Row(label, row);
    }

    public static UIElement RtspOutput(Studio studio)
    {
        // The service can be null when no AppHost instance exists. StatusLine then falls to its
        // default branch and shows "Off", and the Loaded and Unloaded handlers skip subscribing.
        var service = AppHost.Instance?.Media.RtspOutput;
        var s = studio.Settings;
        // Captured on the building thread so service events raised on any thread can be posted
        // back to it.
        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        var status = new RecordingUi.Section(() => StatusLine(service));
        status.Loaded += (_, _) => { if (service is not null) service.Changed += Changed; };
        status.Unloaded += (_, _) => { if (service is not null) service.Changed -= Changed; };

        var port = Number(s.RtspOutputPort, 1024, 65535, 1,
            v =>
            {
                // The (int) cast truncates a typed fraction, so 8554.7 becomes 8554, and the clamp
                // holds the port to 1024–65535 even past the box's own limits.
                s.RtspOutputPort = int.Clamp((int)v, 1024, 65535);
                studio.SettingsChanged();
            }, 90);
        // The path is stored on every keystroke, but SettingsChanged runs only when the field
        // loses focus, once the edit is finished.
        var path = Kit.Field("", s.RtspOutputPath, v => s.RtspOutputPath = v, 120);
        path.LostFocus += (_, _) => studio.SettingsChanged();
        var resolution = Kit.Combo(new[] { NDIOutputResolution.Hd720, NDIOutputResolution.Hd1080 },
            s.RtspOutputResolution, r => L10n.Get(r == NDIOutputResolution.Hd720 ? "720p (HD)" : "1080p (Full HD)"),
            r => { s.RtspOutputResolution = r; studio.SettingsChanged(); });
        int[] rungs = { 2000, 4000, 6000, 8000, 12000 };
        // A stored bitrate outside the rungs, such as 5000, shows as 6000 (6 Mbps) without being
        // written back until the user picks a rung. Labels divide by 1000, so 12000 reads as "12
        // Mbps".
        var bitrate = Kit.Combo(rungs, rungs.Contains(s.RtspOutputBitrateKbps) ? s.RtspOutputBitrateKbps : 6000,
            k => L10n.Get("%lld Mbps", (long)(k / 1000)),
            k => { s.RtspOutputBitrateKbps = k; studio.SettingsChanged(); });
        // Whole viewers from 1 to 16. Because the step is 1, the spinner is hidden.
        var clients = StepperRow("", s.RtspOutputMaxClients, 1, 16, 1,
            v => L10n.Get("Up to %lld viewers", (long)v),
            v => { s.RtspOutputMaxClients = (int)v; studio.SettingsChanged(); });

        // The password is a secret, so it lives in the credentials store, which
        // these settings deliberately omit.
        var auth = new RecordingUi.Section(() =>
        {
            // Returning null leaves the section empty. The Require password toggle calls
            // auth.Refresh so the credentials appear or vanish.
            if (!s.RtspOutputRequireAuth)
                return null;
            var user = Kit.Field("", s.RtspOutputUsername, v => s.RtspOutputUsername = v, 120);
            user.LostFocus += (_, _) => studio.SettingsChanged();
            // An absent secret shows as an empty box. Typing alone saves nothing.
            var pass = new PasswordBox { Password = studio.Secrets.Get(SecretKey) ?? "", Width = 120 };
            return Kit.HStack(8,
                Kit.Label(L10n.Get("Username")), user,
                Kit.Label(L10n.Get("Password")), pass,
                Kit.TextButton(L10n.Get("Save"), () =>
                {
                    // An empty password deletes the stored secret rather than storing an empty
                    // one. Either way ApplyRtspOutput then pushes the current configuration to the
                    // media host.
                    if (pass.Password.Length == 0)
                        studio.Secrets.Remove(SecretKey);
                    else
                        studio.Secrets.Set(SecretKey, pass.Password);
                    AppHost.Instance?.Media.ApplyRtspOutput(studio);
                }));
        });

        // Addresses is called once here, so the listed URLs use the port and path as they stood
        // when the group was built.
        return RecordingUi.Group(L10n.Get("RTSP Output"),
            Kit.Toggle(L10n.Get("Enable RTSP Output"), s.RtspOutputEnabled, v => { s.RtspOutputEnabled = v; studio.SettingsChanged(); }),
            ProtocolCaption(L10n.Get("Lets VLC, OBS or a recorder on your network play the program.")),
            status,
            Kit.HStack(8, Kit.Label(L10n.Get("Port")), port, Kit.Label(L10n.Get("Path")), path),
            Kit.HStack(8, Kit.Label(L10n.Get("Output Size")), resolution, Kit.Label(L10n.Get("Bitrate")), bitrate),
            clients,
            Kit.Toggle(L10n.Get("Require password"), s.RtspOutputRequireAuth, v => { s.RtspOutputRequireAuth = v; studio.SettingsChanged(); auth.Refresh(); }),
            auth,
            Addresses(s));

        void Changed() => RecordingUi.Post(queue, status.Refresh);
    }

    static UIElement StatusLine(RtspOutputService? service)
    {
        // Failed shows its message. Listening shows the encoder error if there is one, otherwise
        // "Waiting for viewers" at zero clients or the viewer count. A null service or any other
        // status reads "Off".
        var text = service?.CurrentStatus switch
        {
            RtspOutputService.Status.Failed f => f.Message,
            RtspOutputService.Status.Listening when service!.EncoderError is { } e => e,
            RtspOutputService.Status.Listening => service!.PlayingClients == 0
                ? L10n.Get("Waiting for viewers")
                : L10n.Get("%lld watching", (long)service.PlayingClients),
            _ => L10n.Get("Off"),
        };
        // Failed covers both a Failed status and any encoder error, even while listening. The dot
        // then takes the error fill first, the playing fill if clients are playing, and the
        // neutral fill otherwise.
        bool failed = service?.CurrentStatus is RtspOutputService.Status.Failed || service?.EncoderError is not null;
        var dot = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = failed ? Kit.Hex("#E5484D")
                : service?.HasPlayingClients == true ? Kit.Hex("#30A46C")
                : Kit.Hex("#808080"),
        };
        var line = failed ? RecordingUi.Colored(text, "StatusErrorBrush", 12, true) : Kit.Caption(text, 12, 0.7);
        return Kit.HStack(6, dot, Kit.Label(L10n.Get("Status")), line);
    }

    // Every address the URL answers on, each with its own copy button.
    static UIElement Addresses(AppSettings s)
    {
        var host = Kit.VStack(4, Kit.Label(L10n.Get("Addresses")));
        // Gets the machine's LAN IPv4 addresses. When there are none, a notice replaces the list.
        var urls = RtspOutputAddresses.LanIPv4();
        if (urls.Count == 0)
            host.Children.Add(Kit.Caption(L10n.Get("No network connection found."), 12, 0.7));
        foreach (var ip in urls)
        {
            // The path is normalized before it goes into each URL. Every Copy button captures its
            // own url string.
            string url = RtspOutputAddresses.Url(ip, s.RtspOutputPort, RtspOutputSettings.Normalize(s.RtspOutputPath));
            var link = Kit.Mono(url, 12, 1.0);
            link.IsTextSelectionEnabled = true;
            host.Children.Add(Kit.HStack(8, link, Kit.TextButton(L10n.Get("Copy"), () => RecordingUi.Copy(url))));
        }
        return host;
    }

    /// <summary>
    /// Both rows write by replacing p.Settings with a copy that changes one property. SRT latency
    /// uses the full int range, and the WHIP wait steps by 0.5 s from 0 to 10.
    /// </summary>
    public static UIElement SrtWhip(Studio studio)
    {
        var p = studio.Protocols;
        return RecordingUi.Group(L10n.Get("SRT & WHIP"),
            NumberRow(L10n.Get("SRT latency (ms)"), p.Settings.SrtLatencyMilliseconds, v => p.Settings = p.Settings with { SrtLatencyMilliseconds = v }),
            // This is latency added on purpose, so the receiver can resend lost
            // packets.
            ProtocolCaption(L10n.Get("How much delay the SRT receiver keeps to resend lost packets. 0 uses the receiver's own setting. Raise it on a weak connection: about four times the round trip to the receiver.")),
            StepperRow(L10n.Get("WHIP network check"), p.Settings.WhipIceGatherSeconds, 0, 10, 0.5,
                v => L10n.Get("%.1f s", v), v => p.Settings = p.Settings with { WhipIceGatherSeconds = v }),
            ProtocolCaption(L10n.Get("How long PelvaLia gathers its network addresses before offering a WHIP stream. Longer helps behind strict firewalls; shorter starts sooner.")));
    }

    public static UIElement TslTally(Studio studio)
    {
        var p = studio.Protocols;
        // Declared as null first so the lambdas below can refer to the sections before they are
        // assigned.
        RecordingUi.Section? details = null;
        RecordingUi.Section? error = null;
        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

        details = new RecordingUi.Section(() =>
        {
            // Settings are read when the section rebuilds, so each Refresh reflects the latest
            // version, host and port.
            var s = p.Settings;
            if (!s.TslEnabled)
                return null;

            var host = Kit.VStack(8);
            host.Children.Add(Kit.Row(L10n.Get("Address"), Kit.Field("192.168.1.50", s.TslHost, v => p.Settings = p.Settings with { TslHost = v }, 0)));
            host.Children.Add(NumberRow(L10n.Get("Port"), s.TslPort, v => p.Settings = p.Settings with { TslPort = v }));
            host.Children.Add(Kit.Row(L10n.Get("Version"), Kit.Segmented(new[] { TslUmdVersion.V31, TslUmdVersion.V5 }, s.TslVersion,
                v => TslUmdNames.Raw(v),
                v =>
                {
                    p.Settings = p.Settings with { TslVersion = v };
                    // Posted rather than run at once, so the rebuild that adds or removes the
                    // Screen row happens after this change handler returns.
                    RecordingUi.Post(queue, () => details?.Refresh());
                })));
            host.Children.Add(Kit.Row(L10n.Get("Transport"), Kit.Segmented(new[] { TslUmdTransport.Udp, TslUmdTransport.Tcp }, s.TslTransport,
                v => TslUmdNames.Raw(v),
                v => p.Settings = p.Settings with { TslTransport = v })));

            // Screen numbers only mean something under 5.0; 3.1 has none.
            if (s.TslVersion == TslUmdVersion.V5)
                host.Children.Add(NumberRow(L10n.Get("Screen"), s.TslScreen, v => p.Settings = p.Settings with { TslScreen = v }));

            // Added to each camera's display index to form its tally number, as the caption
            // explains.
            host.Children.Add(NumberRow(L10n.Get("Index offset"), s.TslIndexOffset, v => p.Settings = p.Settings with { TslIndexOffset = v }));
            // 0 means the tally is sent only when it changes. Otherwise it is resent every 0.5 to
            // 30 seconds.
            host.Children.Add(StepperRow(L10n.Get("Resend every"), s.TslRefreshSeconds, 0, 30, 0.5,
                v => v == 0 ? L10n.Get("Only on change") : L10n.Get("%.1f s", v),
                v => p.Settings = p.Settings with { TslRefreshSeconds = v }));

            // A new error section is made on every rebuild, and `error` always points to the
            // latest one, which ErrorChanged refreshes.
            error = new RecordingUi.Section(() => Error(p));
            host.Children.Add(error);
            return host;
        });
        // The tally error handler is attached only while the details are in the visual tree.
        details.Loaded += (_, _) => p.Tsl.LastErrorChanged += ErrorChanged;
        details.Unloaded += (_, _) => p.Tsl.LastErrorChanged -= ErrorChanged;

        return RecordingUi.Group(L10n.Get("Tally (TSL UMD)"),
            Kit.Toggle(L10n.Get("Send tally"), p.Settings.TslEnabled,
                v => { p.Settings = p.Settings with { TslEnabled = v }; details.Refresh(); }),
            details,
            ProtocolCaption(L10n.Get("Lights tally boxes, multiviewers and camera tally lights that speak TSL UMD. Each camera's number is its display index (plus the offset). Program is red, the AutoSwitcher's next camera is green, and the label is the camera's name.")));

        // Engine error events may come from another thread, so the refresh is posted to the
        // captured queue. The null check covers events that arrive while tally is off and no error
        // section exists.
        void ErrorChanged() => RecordingUi.Post(queue, () => error?.Refresh());
    }

    // The engine's own failure, if there is one.
    static UIElement? Error(BaseProtocols p)
        => p.Tsl.LastError is { } message ? RecordingUi.Notice("\uE7BA", message, "WarningBrush") : null;
}
