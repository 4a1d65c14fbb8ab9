/*
 * Builds the Vaddio panel's four sections of controls from the cached camera state in _state. Each
 * handler writes the new value into that same state object, hands the matching VaddioTelnet
 * command to Latest under a per-setting key, and calls Build again. The whole section list is
 * therefore remade after every change, and manual controls tied to an auto switch appear or hide
 * at once.
 */
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

public sealed partial class VaddioPanelViewModel
{
    /// <summary>
    /// Lays the sections out from the last state read. A control whose value the camera did not
    /// report is drawn disabled; a manual level shows only while its auto switch is off. Every
    /// change is applied to the local state first, so the panel shows it before the next read.
    /// </summary>
    private void Build()
    {
        // Without a host there is no camera to address, so the sections are emptied and only the
        // note is shown.
        if (_ctx.Host is null)
        {
            StatusNote = PtzText.Get("Enter the camera's IP address to use the Vaddio controls.");
            Sections = [];
            return;
        }
        StatusNote = StatusLine;
        // s is the same object as _state, so writes made by the handlers are what the next Build
        // reads.
        var s = _state;

        var camera = new List<BrandControl>
        {
            Toggle("standby", PtzText.Get("Standby"), s.Standby, on =>
            {
                // The state is set before the command and the rebuild, so the redrawn toggle
                // already shows the new value.
                s.Standby = on;
                Latest("standby", VaddioTelnet.Standby(on));
                Build();
            }),
            Toggle("mute", PtzText.Get("Video Mute"), s.VideoMute, on =>
            {
                s.VideoMute = on;
                Latest("mute", VaddioTelnet.VideoMute(on));
                Build();
            }),
            Toggle("led", PtzText.Get("Tally Light"), s.Led, on =>
            {
                s.Led = on;
                Latest("led", VaddioTelnet.Led(on));
                Build();
            }),
            new BrandButton("reboot", PtzText.Get("Reboot"), "\uE777", Reboot)
            {
                Confirm = new BrandConfirmation(PtzText.Get("Reboot the camera?"),
                    PtzText.Get("The camera goes offline for about a minute while it restarts."),
                    PtzText.Get("Reboot")),
            },
        };

        // Near and Far are press-and-hold controls: pressing runs FocusNear or FocusFar, and
        // releasing runs FocusStop. They show only when AutoFocus is known to be false, so an
        // unreported (null) mode hides them as well.
        var focus = new List<BrandControl>
        {
            Toggle("autofocus", PtzText.Get("Auto Focus"), s.AutoFocus, on =>
            {
                s.AutoFocus = on;
                Latest("focusmode", VaddioTelnet.FocusMode(on));
                Build();
            }),
            new BrandHold("near", PtzText.Get("Near"), "\uE71F", () => Run(VaddioTelnet.FocusNear), () => Run(VaddioTelnet.FocusStop))
            { Visible = s.AutoFocus == false },
            new BrandHold("far", PtzText.Get("Far"), "\uE8A3", () => Run(VaddioTelnet.FocusFar), () => Run(VaddioTelnet.FocusStop))
            { Visible = s.AutoFocus == false },
        };

        // Iris and Gain share the Auto Iris condition, so Auto Iris being on or unreported hides
        // both.
        var exposure = new List<BrandControl>
        {
            Toggle("autoiris", PtzText.Get("Auto Iris"), s.AutoIris, on => Ccu("auto_iris", on, v => s.AutoIris = v)),
            Level("iris", PtzText.Get("Iris"), VaddioTelnet.IrisRange, s.Iris, v => s.Iris = v, show: s.AutoIris == false),
            Level("gain", PtzText.Get("Gain"), VaddioTelnet.GainRange, s.Gain, v => s.Gain = v, show: s.AutoIris == false),
            Toggle("backlight", PtzText.Get("Backlight Compensation"), s.Backlight,
                on => Ccu("backlight_compensation", on, v => s.Backlight = v)),
            Toggle("wdr", PtzText.Get("Wide Dynamic Range"), s.WideDynamicRange,
                on => Ccu("wide_dynamic_range", on, v => s.WideDynamicRange = v)),
        };

        // Detail, Chroma and Gamma have no auto switch, so each shows whenever the camera reported
        // its value.
        var color = new List<BrandControl>
        {
            Toggle("awb", PtzText.Get("Auto White Balance"), s.AutoWhiteBalance,
                on => Ccu("auto_white_balance", on, v => s.AutoWhiteBalance = v)),
            Level("red_gain", PtzText.Get("Red Gain"), VaddioTelnet.ColorGainRange, s.RedGain, v => s.RedGain = v, show: s.AutoWhiteBalance == false),
            Level("blue_gain", PtzText.Get("Blue Gain"), VaddioTelnet.ColorGainRange, s.BlueGain, v => s.BlueGain = v, show: s.AutoWhiteBalance == false),
            Level("detail", PtzText.Get("Detail"), VaddioTelnet.DetailRange, s.Detail, v => s.Detail = v),
            Level("chroma", PtzText.Get("Chroma"), VaddioTelnet.ChromaRange, s.Chroma, v => s.Chroma = v),
            Level("gamma", PtzText.Get("Gamma"), VaddioTelnet.GammaRange, s.Gamma, v => s.Gamma = v),
        };

        Sections =
        [
            new BrandSection(PtzText.Get("Camera"), camera),
            new BrandSection(PtzText.Get("Focus"), focus),
            new BrandSection(PtzText.Get("Exposure"), exposure),
            new BrandSection(PtzText.Get("Color"), color),
        ];
    }

    /// <summary>Switches a CCU setting, keeping the local state in step.</summary>
    private void Ccu(string param, bool on, Action<bool> local)
    {
        // The order is local state first, then the command keyed by the CCU parameter name, then a
        // rebuild.
        local(on);
        Latest(param, VaddioTelnet.CcuSet(param, on));
        Build();
    }

    /// <summary>A CCU level slider; hidden while the camera has not reported the value, or when not shown.</summary>
    private BrandSlider Level(string param, string label, (int Low, int High) range, int? value, Action<int> local,
        bool show = true) =>
        new(param, label, range.Low, range.High, 1, value ?? range.Low, value?.ToString() ?? "\u2014", v =>
        {
            // Slider values arrive as doubles and are rounded to whole levels. For example, 12.6
            // becomes 13, and 12.5 rounds to even, giving 12.
            var level = (int)Math.Round(v);
            local(level);
            Latest(param, VaddioTelnet.CcuSet(param, level));
            Build();
        })
        { Visible = show && value is not null };
}
