/*
 * Builds an Inspector section where the user picks a PTZ protocol for one camera, fills in that
 * protocol's connection fields, chooses a camera brand and, when the brand needs it, enters a
 * login. Every value lives in a PtzConnectionViewModel made for the camera, and the controls are
 * disposable. Build empties the panel and recreates every control from the view model's current
 * state. Choices that change the layout, and every Connect or Apply action, write to the view
 * model and then call Build again. Plain text edits write straight to the view model without a
 * rebuild, and some of them update a button's enabled state in place.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.ViewModels.Ptz;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.App.Panels.Ptz;

/// <summary>
/// The Inspector's section for PTZ control: the protocol, the connection
/// fields for that protocol, the camera brand and, where the brand needs
/// one, the camera login. The view is rebuilt from PtzConnectionViewModel
/// whenever a choice changes what it has to show.
/// </summary>
public sealed class PtzConnectionView : UserControl
{
    /// <summary>
    /// The only state kept across rebuilds; every control is thrown away and recreated from it.
    /// </summary>
    readonly PtzConnectionViewModel _vm;
    /// <summary>
    /// Serves as the control's Content; each Build clears it and adds the section's controls again.
    /// </summary>
    readonly StackPanel _root = new() { Spacing = 8 };

    public PtzConnectionView(ShellViewModel shell, Guid cameraId, Func<string>? sourceName = null)
    {
        // The optional sourceName delegate is passed through unchanged; the view itself never
        // calls it.
        _vm = new PtzConnectionViewModel(shell.Studio, shell.Studio.Ptz, cameraId, sourceName);
        Content = _root;
        Build();
    }

    /// <summary>
    /// Rebuilds the whole section top to bottom: the title, the protocol selector, the
    /// protocol-specific block, a divider, the brand picker and then the optional login block.
    /// </summary>
    void Build()
    {
        // Clearing first keeps each rebuild from adding a second copy of the section below the
        // first.
        _root.Children.Clear();
        _root.Children.Add(PtzUi.Text(PtzConnectionViewModel.Title, 13, true));

        // Protocol.
        _root.Children.Add(PtzUi.Segmented(PtzConnectionViewModel.Protocols, PtzConnectionViewModel.ProtocolLabel,
            _vm.Protocol, p => { _vm.Protocol = p; Build(); }));

        // Chooses the connection block for the current protocol; every value the named cases don't
        // cover falls through to the default serial block.
        switch (_vm.Protocol)
        {
            case PtzProtocol.Ndi:
                _root.Children.Add(PtzUi.Caption(PtzConnectionViewModel.NdiNote, 11, 0.7));
                break;

            case PtzProtocol.ViscaUdp or PtzProtocol.ViscaTcp:
                // The banner line appears only when the view model reports a detection.
                if (_vm.HasDetection)
                {
                    var banner = PtzUi.Row(6, PtzUi.Icon("\uE945", 12), PtzUi.Text(_vm.DetectedBanner, 11, false));
                    _root.Children.Add(banner);
                }
                var host = new TextBox { Header = PtzText.Get("IP Address"), PlaceholderText = _vm.HostPlaceholder, Text = _vm.ViscaHost, Width = 150 };
                var port = new TextBox { Header = PtzText.Get("Port"), PlaceholderText = _vm.PortPlaceholder, Text = _vm.ViscaPort, Width = 70 };
                // Typing updates the view model without a rebuild, so the text box keeps its focus
                // and caret.
                host.TextChanged += (_, _) => _vm.ViscaHost = host.Text;
                port.TextChanged += (_, _) => _vm.ViscaPort = port.Text;
                _root.Children.Add(PtzUi.Row(8, host, port));
                var apply = PtzUi.Pill(PtzText.Get("Apply"), () => { _vm.ApplyVisca(); Build(); }, enabled: _vm.CanApplyVisca);
                // Only host edits recheck CanApplyVisca; a port edit leaves the Apply button's
                // enabled state as it was built.
                host.TextChanged += (_, _) => apply.IsEnabled = _vm.CanApplyVisca;
                _root.Children.Add(apply);
                // The note is added only when the view model reports that detection is in use, and
                // it is refreshed on the next rebuild.
                if (_vm.UsingDetection)
                    _root.Children.Add(PtzUi.Caption(PtzConnectionViewModel.UsingDetectionNote, 10, 0.65));
                break;

            case PtzProtocol.HttpCgi:
                var hh = new TextBox { Header = PtzText.Get("IP Address"), Text = _vm.HttpHost, Width = 140 };
                var hp = new TextBox { Header = PtzText.Get("Port"), Text = _vm.HttpPort, Width = 55 };
                var path = new TextBox { Header = PtzText.Get("CGI Path"), Text = _vm.HttpPath, Width = 200 };
                hh.TextChanged += (_, _) => _vm.HttpHost = hh.Text;
                hp.TextChanged += (_, _) => _vm.HttpPort = hp.Text;
                path.TextChanged += (_, _) => _vm.HttpPath = path.Text;
                _root.Children.Add(PtzUi.Row(8, hh, hp));
                _root.Children.Add(path);
                // Unlike the other protocols, this Connect button is created with no enabled
                // condition.
                _root.Children.Add(PtzUi.Pill(PtzText.Get("Connect"), () => { _vm.ConnectHttp(); Build(); }));
                break;

            case PtzProtocol.Onvif:
            {
                var oh = new TextBox { Header = PtzText.Get("IP Address"), Text = _vm.OnvifHost, Width = 140 };
                var op = new TextBox { Header = PtzText.Get("Port"), Text = _vm.OnvifPort, Width = 55 };
                var token = new TextBox { Header = PtzText.Get("Profile token"), Text = _vm.OnvifProfile, Width = 200 };
                var connect = PtzUi.Pill(PtzText.Get("Connect"), () => { _vm.ConnectOnvif(); Build(); }, enabled: _vm.CanConnectOnvif);
                // Host and profile-token edits recheck CanConnectOnvif; port edits do not affect
                // the button.
                oh.TextChanged += (_, _) => { _vm.OnvifHost = oh.Text; connect.IsEnabled = _vm.CanConnectOnvif; };
                op.TextChanged += (_, _) => _vm.OnvifPort = op.Text;
                token.TextChanged += (_, _) => { _vm.OnvifProfile = token.Text; connect.IsEnabled = _vm.CanConnectOnvif; };
                _root.Children.Add(PtzUi.Row(8, oh, op));
                _root.Children.Add(token);
                _root.Children.Add(connect);
                _root.Children.Add(PtzUi.Caption(PtzConnectionViewModel.OnvifNote, 10, 0.65));
                break;
            }

            case PtzProtocol.PelcoD:
            {
                var link = new ComboBox { Header = PtzText.Get("Link") };
                link.MinWidth = 180;
                link.Items.Add(PtzText.Get("Serial gateway (IP)"));
                link.Items.Add(PtzText.Get("USB-RS485 adapter"));
                // Item 1 means a USB-RS485 adapter and item 0 a serial gateway. Changing the
                // selection rebuilds the section so the matching fields replace the old ones.
                link.SelectedIndex = _vm.PelcoSerial ? 1 : 0;
                link.SelectionChanged += (_, _) => { _vm.PelcoSerial = link.SelectedIndex == 1; Build(); };
                _root.Children.Add(link);
                // Declared before the link-specific boxes so their handlers can capture it. It is
                // assigned only after those boxes exist, so the handlers check for null before
                // touching it.
                Button? connect = null;

                if (_vm.PelcoSerial)
                {
                    var pdev = new TextBox { Header = PtzText.Get("Device path"), Text = _vm.DevicePath, Width = 160 };
                    var pbaud = new ComboBox { Header = PtzText.Get("Baud"), MinWidth = 100 };
                    foreach (var b in PtzConnectionViewModel.BaudRates) pbaud.Items.Add(b.ToString());
                    // IndexOf returns -1 when the stored baud isn't in BaudRates, which leaves the
                    // box with no selection.
                    pbaud.SelectedIndex = PtzConnectionViewModel.BaudRates.ToList().IndexOf(_vm.Baud);
                    pdev.TextChanged += (_, _) => { _vm.DevicePath = pdev.Text; if (connect != null) connect.IsEnabled = _vm.CanConnectPelco; };
                    // A negative index means nothing is selected, so the stored baud stays
                    // unchanged instead of indexing out of range.
                    pbaud.SelectionChanged += (_, _) => { if (pbaud.SelectedIndex >= 0) _vm.Baud = PtzConnectionViewModel.BaudRates[pbaud.SelectedIndex]; };
                    _root.Children.Add(PtzUi.Row(8, pdev, pbaud));
                }
                else
                {
                    var gh = new TextBox { Header = PtzText.Get("Gateway IP"), Text = _vm.PelcoHost, Width = 140 };
                    var gp = new TextBox { Header = PtzText.Get("Port"), Text = _vm.PelcoPort, Width = 60 };
                    gh.TextChanged += (_, _) => { _vm.PelcoHost = gh.Text; if (connect != null) connect.IsEnabled = _vm.CanConnectPelco; };
                    gp.TextChanged += (_, _) => _vm.PelcoPort = gp.Text;
                    _root.Children.Add(PtzUi.Row(8, gh, gp));
                }
                var addr = new TextBox { Header = PtzText.Get("Address"), PlaceholderText = "1", Text = _vm.PelcoAddress, Width = 60 };
                addr.TextChanged += (_, _) => _vm.PelcoAddress = addr.Text;
                _root.Children.Add(addr);
                // Built after the address box so it sits below all the Pelco fields; its enabled
                // state starts from CanConnectPelco.
                connect = PtzUi.Pill(PtzText.Get("Connect"), () => { _vm.ConnectPelco(); Build(); }, enabled: _vm.CanConnectPelco);
                _root.Children.Add(connect);
                _root.Children.Add(PtzUi.Caption(PtzConnectionViewModel.PelcoNote, 10, 0.65));
                break;
            }

            case PtzProtocol.Uvc:
                _root.Children.Add(PtzUi.Pill(PtzText.Get("Connect"), () => { _vm.ConnectUvc(); Build(); }));
                // UvcFound is null until a result exists, and then no status line is shown. True
                // or false picks one of the two messages.
                if (_vm.UvcFound is { } found)
                    _root.Children.Add(PtzUi.Text(found ? PtzText.Get("PTZ controls found") : PtzText.Get("This camera has no USB PTZ controls"), 11, true));
                _root.Children.Add(PtzUi.Caption(PtzConnectionViewModel.UvcNote, 10, 0.65));
                break;

            // Same device-path and baud layout as the Pelco serial branch, but with no enabled
            // check on Connect.
            default: // RS-232
                var dev = new TextBox { Header = PtzText.Get("Device path"), Text = _vm.DevicePath, Width = 160 };
                var baud = new ComboBox { Header = PtzText.Get("Baud"), MinWidth = 100 };
                foreach (var b in PtzConnectionViewModel.BaudRates) baud.Items.Add(b.ToString());
                baud.SelectedIndex = PtzConnectionViewModel.BaudRates.ToList().IndexOf(_vm.Baud);
                dev.TextChanged += (_, _) => _vm.DevicePath = dev.Text;
                baud.SelectionChanged += (_, _) => { if (baud.SelectedIndex >= 0) _vm.Baud = PtzConnectionViewModel.BaudRates[baud.SelectedIndex]; };
                _root.Children.Add(PtzUi.Row(8, dev, baud));
                _root.Children.Add(PtzUi.Pill(PtzText.Get("Connect"), () => { _vm.ConnectRs232(); Build(); }));
                break;
        }

        _root.Children.Add(PtzUi.Divider());
        var brand = new ComboBox { Header = PtzText.Get("Camera brand"), MinWidth = 160 };
        brand.Items.Add(PtzConnectionViewModel.AutomaticLabel);
        foreach (var b in PtzConnectionViewModel.Brands) brand.Items.Add(PtzBrandInfo.DisplayName(b));
        // Item 0 is the Automatic entry, so brand i in Brands is item i + 1. For example, an
        // override equal to Brands[2] selects item 3. An override missing from Brands gives
        // IndexOf -1, plus 1, which is 0 and shows Automatic.
        brand.SelectedIndex = _vm.BrandOverride is { } ov ? PtzConnectionViewModel.Brands.ToList().IndexOf(ov) + 1 : 0;
        // This reverses the offset from the line above, and item 0 clears the override. The
        // rebuild lets the recognized-brand caption and the login block follow the new brand.
        brand.SelectionChanged += (_, _) => { _vm.BrandOverride = brand.SelectedIndex > 0 ? PtzConnectionViewModel.Brands[brand.SelectedIndex - 1] : null; Build(); };
        _root.Children.Add(brand);
        // The caption is skipped when the view model has no recognized-brand text.
        if (_vm.RecognizedText.Length > 0) _root.Children.Add(PtzUi.Caption(_vm.RecognizedText, 10, 0.7));
        // The login fields appear only when UsesLogin is true. Both fields write to the view model
        // on every edit.
        if (_vm.UsesLogin)
        {
            _root.Children.Add(PtzUi.Text(PtzText.Get("Camera login"), 11, true));
            var user = new TextBox { Header = PtzText.Get("User name"), Text = _vm.UserName, Width = 110 };
            user.TextChanged += (_, _) => _vm.UserName = user.Text;
            var pass = new PasswordBox { Header = PtzText.Get("Password"), Password = _vm.Password, Width = 110 };
            pass.PasswordChanged += (_, _) => _vm.Password = pass.Password;
            _root.Children.Add(PtzUi.Row(8, user, pass));
            // Save calls SaveLogin directly and does not rebuild the section.
            _root.Children.Add(PtzUi.Pill(PtzText.Get("Save"), _vm.SaveLogin));
        }
    }
}
