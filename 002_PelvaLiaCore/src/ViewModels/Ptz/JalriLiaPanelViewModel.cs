/*
 * Builds the settings panel for one JalriLia camera as sections of pickers, toggles, sliders and
 * buttons, and turns each user change into a CGI call sent on a background thread. Nothing is read
 * back from the camera. Every control shows state kept in this object, which starts unset or at
 * the slider defaults, so the panel reflects what was last sent. Each control callback updates the
 * fields, sends the command, then calls Build so the whole section list is rebuilt, with controls
 * shown or hidden for the new state. The chosen model is kept in the brand context store and
 * decides the sharpness range, tally support and the shutter and iris choices.
 */
using PelvaLia.Core.Ptz.Brands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>
/// The JalriLia camera panel: auto tracking, tally and the image, exposure,
/// white balance and focus CGI set.
/// </summary>
public sealed class JalriLiaPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Key under which the chosen model's raw value is kept in the context store; the Model getter
    /// reads it back from there on every access.
    /// </summary>
    public const string ModelKey = "jalriliaModel";

    /// <summary>
    /// Supplies the source id for the base class, the store that holds the model and the client
    /// used to build the camera.
    /// </summary>
    private readonly BrandContext _ctx;

    /// <summary>
    /// Created lazily by the Camera getter; it stays null while the context has no JalriLia client.
    /// </summary>
    private JalriLiaCamera _camera;

    /// <summary>
    /// These hold the last values sent from this panel. The nullable ones stay null, shown as Not
    /// set, until the user picks one, because the camera is never queried.
    /// </summary>
    private bool _tracking;
    private bool _tally;
    private JalriLiaExposureMode? _exposure;
    private JalriLiaWhiteBalanceMode? _wb;
    private bool? _focusAuto;
    private int? _shutter;
    private int? _iris;

    /// <summary>The last command error, or <see langword="null"/> when it worked.</summary>
    private string _error;

    /// <summary>The slider positions.</summary>
    private readonly Dictionary<string, int> _sliders = new()
    {
        ["brightness"] = 7,
        ["contrast"] = 7,
        ["saturation"] = 4,
        ["sharpness"] = 5,
        ["hue"] = 7,
        ["gain"] = 0,
        ["colortemp"] = 31,
        ["rgain"] = 128,
        ["bgain"] = 128,
    };

    /// <summary>
    /// Build needs _ctx to read Model, so the assignment comes first; running Build here fills
    /// Sections before the panel is first used.
    /// </summary>
    public JalriLiaPanelViewModel(BrandContext ctx)
        : base(ctx.SourceId)
    {
        _ctx = ctx;
        Build();
    }

    public override string Title => "JalriLia";

    /// <summary>No settings to poll, only commands to send.</summary>
    protected override double RefreshSeconds => 0;

    public JalriLiaModel Model
    {
        // A missing or unrecognised stored value falls back to the enum's default model.
        get => JalriLiaModelInfo.FromRawValue(_ctx.Stored(ModelKey)) ?? default;
        set
        {
            // Storing comes first because Build reads Model back from the context, not from value.
            _ctx.Store(ModelKey, JalriLiaModelInfo.RawValue(value));
            // Re-clamp the sliders and the pickers the new model does not accept.
            var range = JalriLiaModelInfo.SharpnessRange(value);
            // Only the upper bound is applied: a sharpness of 7 with a new range ending at 3
            // becomes Min(7, 3) = 3.
            _sliders["sharpness"] = System.Math.Min(_sliders["sharpness"], range.Item2);
            // Shutter and iris lists are model specific, so the old picks are cleared to Not set
            // rather than left pointing at values the new list may lack.
            _shutter = null;
            _iris = null;
            Build();
        }
    }

    /// <summary>
    /// The last command error, or <see langword="null"/> when it worked.
    /// </summary>
    public string Error => _error;

    /// <summary>
    /// The text for a failed command.
    /// </summary>
    public static string ErrorText =>
        PtzText.Get("The camera did not accept the command. Check its login in the camera settings.");

    private JalriLiaCamera Camera
    {
        // The camera is built once from the first available client; while none exists, each access
        // tries again and returns null.
        get
        {
            if (_camera == null && _ctx.Client(PtzBrand.JalriLia) is { } client)
            {
                _camera = new JalriLiaCamera(client);
            }

            return _camera;
        }
    }

    /// <summary>Sends a CGI call on a background thread.</summary>
    private void Send(string path)
    {
        // Read on the calling thread, so the camera is created before the task starts.
        var camera = Camera;
        if (camera == null)
        {
            // With no client the command is dropped and Error keeps its previous value.
            return;
        }

        // The caller does not wait for the request; the result only shows up later through Error
        // and StatusNote.
        Task.Run(async () =>
        {
            bool ok;
            try
            {
                ok = await camera.SendAsync(path).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any exception from the request counts the same as SendAsync returning false.
                ok = false;
            }

            // Success clears both the error and the status note; failure sets both to ErrorText.
            _error = ok ? null : ErrorText;
            StatusNote = _error ?? "";
        });
    }

    /// <summary>
    /// Returns at once; the panel's state comes only from its own fields, never from the camera.
    /// </summary>
    public override Task RefreshAsync(CancellationToken ct = default) =>
        Task.CompletedTask;

    private static string Id(Enum e) => e.ToString();

    /// <summary>
    /// Rebuilds every section from the current fields and replaces Sections with one assignment at
    /// the end.
    /// </summary>
    private void Build()
    {
        var model = Model;
        // Only sharpness takes its bounds from the model; the other image sliders are fixed at 0
        // to 14. When the slider sits on the model's auto sharpness value, its label reads Auto
        // instead of the number.
        var (sharpMin, sharpMax) = JalriLiaModelInfo.SharpnessRange(model);

        var sections = new List<BrandSection>
        {
            new("JalriLia",
                new BrandControl[]
                {
                    new BrandPicker("model", PtzText.Get("Model"),
                        Enum.GetValues<JalriLiaModel>()
                            .Select(m => new BrandChoice(
                                JalriLiaModelInfo.RawValue(m),
                                JalriLiaModelInfo.DisplayName(m))).ToList(),
                        JalriLiaModelInfo.RawValue(model), v => Model = JalriLiaModelInfo.FromRawValue(v) ?? default),
                }),
        };

        // Auto tracking and tally.
        var tracking = new List<BrandControl>
        {
            new BrandToggle("tracking", PtzText.Get("Auto Tracking"), _tracking, on =>
            {
                // The field changes before Send and Build, so the rebuilt toggle shows the new
                // state.
                _tracking = on;
                Send(JalriLiaCgi.AutoTracking(on));
                Build();
            }),
        };

        // The tally toggle appears only for models that support it; _tally keeps its value while
        // the toggle is hidden.
        if (JalriLiaModelInfo.SupportsTally(model))
        {
            tracking.Add(new BrandToggle("tally", PtzText.Get("Tally Light"), _tally, on =>
            {
                _tally = on;
                Send(JalriLiaCgi.Tally(on));
                Build();
            }));
        }

        sections.Add(new BrandSection(PtzText.Get("Auto Tracking"), tracking));

        // Image.
        var image = new List<BrandControl>
        {
            ImageSlider("brightness", "Brightness", 0, 14),
            ImageSlider("contrast", "Contrast", 0, 14),
            ImageSlider("saturation", "Saturation", 0, 14),
            ImageSlider("sharpness", "Sharpness", sharpMin, sharpMax,
                text: v => JalriLiaModelInfo.AutoSharpnessValue(model) == v
                    ? PtzText.Get("Auto") : v.ToString()),
            ImageSlider("hue", "Hue", 0, 14),
        };
        sections.Add(new BrandSection(PtzText.Get("Image"), image));

        // Exposure. Shutter and iris only mean something in their own mode.
        var exposure = new List<BrandControl>
        {
            new BrandPicker("exposure", PtzText.Get("Mode"),
                new[]
                {
                    new BrandChoice("Auto", PtzText.Get("Auto")),
                    new BrandChoice("Manual", PtzText.Get("Manual")),
                    new BrandChoice("ShutterPriority", PtzText.Get("Shutter Priority")),
                    new BrandChoice("IrisPriority", PtzText.Get("Iris Priority")),
                }, _exposure?.ToString(), v =>
                {
                    // Picker values are the enum member names listed above, so Parse maps them
                    // straight back.
                    _exposure = Enum.Parse<JalriLiaExposureMode>(v);
                    Send(JalriLiaCgi.ExposureMode(_exposure.Value));
                    Build();
                })
            { Unknown = PtzText.Get("Not set") },
        };

        // Shutter, iris and gain controls appear only when a mode is set and that mode uses them;
        // while the mode is Not set, none of them show.
        if (_exposure.HasValue && JalriLiaExposureModeInfo.UsesShutter(_exposure.Value))
        {
            exposure.Add(new BrandPicker("shutter", PtzText.Get("Shutter"),
                JalriLiaModelInfo.ShutterChoices(model)
                    .Select(c => new BrandChoice(c.Item1.ToString(), c.Item2)).ToList(),
                _shutter?.ToString(), v =>
                {
                    // Choice values are the numbers from ShutterChoices written as text, so
                    // int.Parse turns them back into the value sent.
                    _shutter = int.Parse(v);
                    Send(JalriLiaCgi.Shutter(_shutter.Value));
                    Build();
                })
            { Unknown = PtzText.Get("Not set") });
        }

        if (_exposure.HasValue && JalriLiaExposureModeInfo.UsesIris(_exposure.Value))
        {
            // Only the label Close is translated; other iris labels are shown as given by
            // IrisChoices.
            exposure.Add(new BrandPicker("iris", PtzText.Get("Iris"),
                JalriLiaModelInfo.IrisChoices(model)
                    .Select(c => new BrandChoice(c.Item1.ToString(),
                        c.Item2 == "Close" ? PtzText.Get("Close") : c.Item2)).ToList(),
                _iris?.ToString(), v =>
                {
                    _iris = int.Parse(v);
                    Send(JalriLiaCgi.Iris(_iris.Value));
                    Build();
                })
            { Unknown = PtzText.Get("Not set") });
        }

        if (_exposure.HasValue && JalriLiaExposureModeInfo.UsesGain(_exposure.Value))
        {
            // Gain bounds come from JalriLiaCgi.GainRange and do not depend on the model.
            exposure.Add(new BrandSlider("gain", PtzText.Get("Gain"),
                JalriLiaCgi.GainRange.Item1, JalriLiaCgi.GainRange.Item2, 1,
                _sliders["gain"], $"{_sliders["gain"]}", v =>
                {
                    _sliders["gain"] = (int)v;
                    Send(JalriLiaCgi.Gain((int)v));
                    Build();
                }));
        }

        sections.Add(new BrandSection(PtzText.Get("Exposure"), exposure));

        // White balance.
        var wb = new List<BrandControl>
        {
            new BrandPicker("wbmode", PtzText.Get("Mode"),
                new[]
                {
                    new BrandChoice("Auto", PtzText.Get("Auto")),
                    new BrandChoice("Indoor", PtzText.Get("Indoor")),
                    new BrandChoice("Outdoor", PtzText.Get("Outdoor")),
                    new BrandChoice("OnePush", PtzText.Get("One Push")),
                    new BrandChoice("Manual", PtzText.Get("Manual")),
                    new BrandChoice("Variable", PtzText.Get("Variable")),
                }, _wb?.ToString(), v =>
                {
                    _wb = Enum.Parse<JalriLiaWhiteBalanceMode>(v);
                    Send(JalriLiaCgi.WhiteBalanceMode(_wb.Value));
                    Build();
                })
            { Unknown = PtzText.Get("Not set") },
        };

        // Each white balance extra belongs to one mode: the trigger button for OnePush, colour
        // temperature for Variable, and red and blue gains for Manual.
        if (_wb.GetValueOrDefault() == JalriLiaWhiteBalanceMode.OnePush)
        {
            // The button only sends the trigger call and changes no field, so no rebuild follows.
            wb.Add(new BrandButton("onepush", PtzText.Get("One Push"), "\uE7B3",
                () => Send(JalriLiaCgi.OnePushWhiteBalance)));
        }

        if (_wb.GetValueOrDefault() == JalriLiaWhiteBalanceMode.Variable)
        {
            // The slider stores the raw CGI step, while its label shows that step converted to
            // kelvin by JalriLiaCgi.Kelvin.
            wb.Add(new BrandSlider("colortemp", PtzText.Get("Color Temperature"),
                JalriLiaCgi.ColorTemperatureRange.Item1, JalriLiaCgi.ColorTemperatureRange.Item2, 1,
                _sliders["colortemp"], $"{JalriLiaCgi.Kelvin(_sliders["colortemp"])}K", v =>
                {
                    _sliders["colortemp"] = (int)v;
                    Send(JalriLiaCgi.ColorTemperature((int)v));
                    Build();
                }));
        }

        if (_wb.GetValueOrDefault() == JalriLiaWhiteBalanceMode.Manual)
        {
            wb.Add(new BrandSlider("rgain", PtzText.Get("Red Gain"), 0, 255, 1,
                _sliders["rgain"], $"{_sliders["rgain"]}", v =>
                {
                    _sliders["rgain"] = (int)v;
                    Send(JalriLiaCgi.RedGain((int)v));
                    Build();
                }));
            wb.Add(new BrandSlider("bgain", PtzText.Get("Blue Gain"), 0, 255, 1,
                _sliders["bgain"], $"{_sliders["bgain"]}", v =>
                {
                    _sliders["bgain"] = (int)v;
                    Send(JalriLiaCgi.BlueGain((int)v));
                    Build();
                }));
        }

        sections.Add(new BrandSection(PtzText.Get("White Balance"), wb));

        // Focus.
        var focus = new List<BrandControl>
        {
            new BrandPicker("focusmode", PtzText.Get("Mode"),
                new[]
                {
                    new BrandChoice("auto", PtzText.Get("Auto")),
                    new BrandChoice("manual", PtzText.Get("Manual")),
                }, _focusAuto is { } f ? (f ? "auto" : "manual") : null, v =>
                {
                    // Any value other than auto counts as manual.
                    _focusAuto = v == "auto";
                    Send(JalriLiaCgi.FocusMode(_focusAuto.Value));
                    Build();
                })
            { Unknown = PtzText.Get("Not set") },

            new BrandButton("oneshot", PtzText.Get("One Push Focus"), "\uE7B3",
                () => Send("/cgi-bin/param.cgi?set_focus&one_shot_focus")),
        };

        sections.Add(new BrandSection(PtzText.Get("Focus"), focus));

        // Assigned last, once every section is complete.
        Sections = sections;
    }

    /// <summary>
    /// One of the <c>image_*</c> sliders, which all share one shape.
    /// </summary>
    private BrandSlider ImageSlider(
        string key,
        string label,
        int min,
        int max,
        Func<int, string> text = null) =>
        new(key, PtzText.Get(label), min, max, 1, _sliders[key],
            text?.Invoke(_sliders[key]) ?? $"{_sliders[key]}",
            v =>
            {
                // The slider reports a double; the cast truncates it before it is stored and sent.
                _sliders[key] = (int)v;
                // The CGI names brightness "luminance".
                var cgi = key switch { "brightness" => "luminance", "colortemp" => "colortemp", _ => key };
                Send(JalriLiaCgi.ImageValue(cgi, (int)v));
                Build();
            });
}
