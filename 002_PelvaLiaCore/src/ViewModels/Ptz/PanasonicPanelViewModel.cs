/*
 * Builds the Panasonic control panel as sections of readouts, pickers, sliders, toggles and
 * buttons, and keeps it in step with one camera. RefreshAsync reads the model once to choose a
 * family, then runs that family's state queries, and reads positions on every call. Build turns
 * the current state into Sections. Each control calls Send, which changes the local state at once,
 * queues the command and rebuilds. Read or send failures are stored as an error line with a Retry
 * button, and a failed read stops polling until the error is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaLia.Core.Ptz.Brands;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>Controls for Panasonic cameras.</summary>
public sealed class PanasonicPanelViewModel : BrandPanelViewModel
{
    /// <summary>
    /// Source of the host, the client, the source id and the refresh interval used throughout.
    /// </summary>
    private readonly BrandContext _ctx;

    /// <summary>
    /// Filled lazily by the Camera property and reused afterwards.
    /// </summary>
    private PanasonicCamera? _camera;
    /// <summary>
    /// Runs queued commands from Send, optionally under a key; RefreshAsync checks its IsBusy
    /// before trusting lens readings.
    /// </summary>
    private readonly KeyedLatestQueue _sender = new();

    /// <summary>
    /// Last known camera state, replaced as a whole by reads and by the `with` copies made when
    /// controls change.
    /// </summary>
    private PanasonicState _state = new();
    /// <summary>
    /// Stays Generic until the first read; it becomes Unknown when no model name is known.
    /// </summary>
    private PanasonicFamily _family = PanasonicFamily.Generic;

    /// <summary>
    /// Set only after the model and state reads both succeed, so a failure repeats them on the next
    /// refresh.
    /// </summary>
    private bool _initialRead;
    /// <summary>
    /// Null, or the line shown in the panel; RefreshAsync compares it with NoAnswer to decide
    /// whether to poll.
    /// </summary>
    private string? _error;

    // Only remembered here.
    private int _presetIndex;
    /// <summary>
    /// Last slider value the user chose; Build prefers it over the reported value so the slider
    /// does not jump back while the camera catches up.
    /// </summary>
    private int? _irisPosition;
    /// <summary>
    /// Fallback for when the camera has not reported the mode; starting at true keeps the manual
    /// slider hidden until the mode is known.
    /// </summary>
    private bool _irisAuto = true;
    private int? _focusPosition;
    private bool _focusAuto = true;

    /// <summary>
    /// Build runs here so Sections exist before the first refresh.
    /// </summary>
    public PanasonicPanelViewModel(BrandContext ctx) : base(ctx.SourceId)
    {
        _ctx = ctx;
        Build();
    }

    public override string Title => "Panasonic";

    /// <summary>What the connected camera is, by family.</summary>
    public PanasonicFamily Family => _family;

    /// <summary>A line to show, or null.</summary>
    public string? Error => _error;

    protected override double RefreshSeconds => _ctx.RefreshSeconds;

    /// <summary>
    /// The `??=` caches a camera only once a client exists, so a null client is asked for again on
    /// the next access.
    /// </summary>
    private PanasonicCamera? Camera =>
        _camera ??= _ctx.Client(PtzBrand.Panasonic) is { } client ? new PanasonicCamera(client) : null;

    // ------------------------------------------------------------- text

    /// <summary>What to say about a command that was not carried out.</summary>
    public static string Message(PanasonicRefusal r) => r switch
    {
        PanasonicRefusal.Unsupported => PtzText.Get("The camera does not support that command."),
        PanasonicRefusal.Busy => PtzText.Get("The camera is in standby or busy."),
        _ => PtzText.Get("The camera rejected that value."),
    };

    /// <summary>What to say when the camera does not answer.</summary>
    public static string NoAnswer => PtzText.Get("The camera did not answer.");

    /// <summary>
    /// Build runs first so the error note and Retry button go away before the read, and clearing
    /// _initialRead makes that read repeat the model and state queries.
    /// </summary>
    public Task RetryAsync()
    {
        _error = null;
        _initialRead = false;
        Build();
        return RefreshAsync();
    }

    // ------------------------------------------------------------- reading

    public override async Task RefreshAsync(CancellationToken ct = default)
    {
        var camera = Camera;
        // Only the no-answer error stops polling; refusal messages do not.
        if (camera is null || _error == NoAnswer)
        {
            return;
        }
        try
        {
            if (!_initialRead)
            {
                try
                {
                    // A refused model query is ignored so the state queries still run, and with no
                    // model name the family then becomes Unknown.
                    var model = await camera.SendAsync(PanasonicCamera.QueryModel, ct).ConfigureAwait(false);
                    _state = PanasonicCamera.Apply(model, _state);
                }
                catch (PanasonicRefusedException) { }

                // The family has to be known here because it selects which state and position
                // queries are sent.
                _family = _state.Model is { } name ? PanasonicCamera.FamilyForModel(name) : PanasonicFamily.Unknown;

                _state = await camera.ReadAsync(PanasonicCamera.StateQueries(_family), _state, ct)
                    .ConfigureAwait(false);
                // Reached only when both reads succeed; an exception skips it and leaves the error
                // set.
                _initialRead = true;
                _error = null;
            }

            // Snapshot of focus and iris before the read, in case the fresh values must be
            // discarded.
            var kept = _state;
            var fresh = await camera.ReadAsync(PanasonicCamera.PositionQueries(_family), _state, ct)
                .ConfigureAwait(false);

            // While commands are still pending, the freshly read focus and iris are replaced by
            // the kept ones, so a reading taken mid-move does not overwrite the value just set.
            _state = camera.SenderBusy || _sender.IsBusy
                ? fresh with { Focus = kept.Focus, Iris = kept.Iris }
                : fresh;
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Any failure except cancellation counts as no answer and halts further refreshes;
            // cancellation propagates without rebuilding.
            _error = NoAnswer;
        }
        // Rebuild after both success and failure so the state or error line is shown.
        Build();
    }

    // ------------------------------------------------------------- sending

    private void Send(PanasonicCommand command, string? key = null,
        Func<PanasonicState, PanasonicState>? local = null)
    {
        // The local change is applied before sending so the panel shows it at once; it is not
        // undone if the camera refuses.
        if (local is not null)
        {
            _state = local(_state);
        }
        var camera = Camera;
        if (camera is not null)
        {
            // The closure runs later on the queue, using the camera captured here.
            _sender.Enqueue(key, async ct =>
            {
                try
                {
                    await camera.SendAsync(command, ct).ConfigureAwait(false);
                    // A success clears any error, NoAnswer included, which lets refreshes resume.
                    _error = null;
                }
                catch (PanasonicRefusedException ex)
                {
                    _error = Message(ex.Refusal);
                    // The outer Build has already run, so the queued task must rebuild to show the
                    // refusal.
                    Build();
                }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    _error = NoAnswer;
                    Build();
                }
            });
        }
        // Rebuilds even without a camera so the local change still shows.
        Build();
    }

    // ------------------------------------------------------------- controls

    private BrandPicker Options(string id, string label, IReadOnlyList<PanasonicOption> options, int? current,
        Action<int> set)
    {
        // Choices carry invariant-culture codes; the current code is selected only if it matches
        // an option, otherwise the picker shows the Unknown text.
        return new BrandPicker(id, label,
            options.Select(o => new BrandChoice(o.Code.ToString(System.Globalization.CultureInfo.InvariantCulture), o.Label)).ToList(),
            current is { } c && options.Any(o => o.Code == c) ? c.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
            v => set(int.Parse(v, System.Globalization.CultureInfo.InvariantCulture)))
        {
            Unknown = PtzText.Get("Not set"),
        };
    }

    // The lens position, as a percentage of its travel.
    private static string Percent(int? axis) => axis is not { } a ? "—" :
        $"{Math.Clamp(a * 100 / 0x555, 0, 100)}%";

    // ------------------------------------------------------------- building

    private void Build()
    {
        // Without a host there is nothing to control, so only the prompt is shown.
        if (_ctx.Host is null)
        {
            StatusNote = PtzText.Get("Enter the camera's address to use the Panasonic controls.");
            Sections = Array.Empty<BrandSection>();
            return;
        }
        StatusNote = "";

        var s = _state;

        // Camera.
        var camera = new List<BrandControl>();
        if (s.Model is { Length: > 0 } model)
        {
            camera.Add(new BrandReadout("model", PtzText.Get("Model"), model));
        }
        // A power state that has not been reported shows as a dash.
        camera.Add(new BrandReadout("power", PtzText.Get("Power"), s.IsOn switch
        {
            true => PtzText.Get("On"),
            false => PtzText.Get("Standby"),
            _ => "—",
        }));
        camera.Add(new BrandButton("poweron", PtzText.Get("Power On"), "", () => Send(PanasonicCamera.Power(true),
            local: x => x with { IsOn = true })));
        // Standby asks for confirmation first, and its local change marks the camera as off right
        // away.
        camera.Add(new BrandButton("standby", PtzText.Get("Standby"), "", () => Send(PanasonicCamera.Power(false),
            local: x => x with { IsOn = false })) { Confirm = new BrandConfirmation(
            PtzText.Get("Put the camera in standby?"),
            PtzText.Get("The camera stops responding to other controls until it is powered on again."),
            PtzText.Get("Standby"), true) });
        // A tally that has not been reported is shown as off.
        camera.Add(new BrandToggle("redtally", PtzText.Get("Red Tally"), s.RedTally ?? false, on =>
            Send(PanasonicCamera.RedTallyCommand(on), local: x => x with { RedTally = on })));
        if (PanasonicFamilyInfo.HasGreenTally(_family))
        {
            camera.Add(new BrandToggle("greentally", PtzText.Get("Green Tally"), s.GreenTally ?? false, on =>
                Send(PanasonicCamera.GreenTallyCommand(on), local: x => x with { GreenTally = on })));
        }
        // The error line and Retry button appear only while an error is held.
        if (_error is { } error)
        {
            camera.Add(new BrandNote("error", error, true));
            camera.Add(new BrandButton("retry", PtzText.Get("Retry"), "", () => _ = RetryAsync()));
        }
        var sCam = new BrandSection(PtzText.Get("Camera"), camera);

        // Presets.
        var speed = s.PresetSpeed;
        // Choice values are zero-based and labels one-based: choosing label 5 stores 4, and after
        // Recall the readout shows #4. Choosing only rebuilds; nothing is sent until Recall.
        var sPresets = new BrandSection(PtzText.Get("Presets"), new BrandControl[]
        {
            new BrandPicker("preset", PtzText.Get("Preset"), Enumerable.Range(1, 100)
                .Select(i => new BrandChoice((i - 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    i.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList(),
                _presetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture),
                v => { _presetIndex = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); Build(); }),
            new BrandButton("recall", PtzText.Get("Recall"), "", () => Send(PanasonicCamera.RecallPreset(_presetIndex),
                local: x => x with { LastPreset = _presetIndex })),
            new BrandReadout("last", PtzText.Get("Preset"), s.LastPreset is { } last ? $"#{last}" : "—"),
            new BrandSlider("presetspeed", PtzText.Get("Preset Speed"), 1, 31, 1, speed ?? 1,
                speed switch { null => "—", 31 => PtzText.Get("Max"), var n => n.Value.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) }, v =>
            {
                    // The state is set directly rather than through Send's local step; families
                    // with a speed unit first get an unkeyed unit command, then the speed is
                    // queued under its own key.
                    var n = (int)v;
                    _state = _state with { PresetSpeed = n };
                    if (PanasonicFamilyInfo.HasPresetSpeedUnit(_family))
                    {
                        Send(PanasonicCamera.PresetSpeedUnitSpeed);
                    }
                    Send(PanasonicCamera.PresetSpeed(n), "presetSpeed");
                }),
            Options("scope", PtzText.Get("Preset Scope"), PanasonicCamera.PresetScopes, s.PresetScope,
                c => Send(PanasonicCamera.PresetScope(c), local: x => x with { PresetScope = c })),
        });

        // Iris and gain.
        var exposure = new List<BrandControl>();
        // A reported mode wins over the remembered one.
        var autoIris = s.IrisAuto ?? _irisAuto;
        exposure.Add(new BrandToggle("autoiris", PtzText.Get("Auto Iris"), autoIris,
            on => { _irisAuto = on; Send(PanasonicCamera.IrisAuto(on), local: x => x with { IrisAuto = on }); }));
        if (!autoIris)
        {
            // The reported iris is clamped to the slider range 0 to 0x555 when no remembered value
            // exists.
            var iris = _irisPosition ?? Math.Clamp(s.Iris ?? 0, 0, 0x555);
            exposure.Add(new BrandSlider("iris", PtzText.Get("Iris"), 0, 0x555, 1, iris, Percent(iris),
                v => { _irisPosition = (int)v; Send(PanasonicCamera.IrisPosition((int)v), "iris"); }));
        }
        // Gain appears only for families that report gain options.
        if (PanasonicFamilyInfo.HasGain(_family))
        {
            exposure.Add(Options("gain", PtzText.Get("Gain"), PanasonicFamilyInfo.GainOptions(_family), s.Gain,
                c => Send(PanasonicCamera.Gain(c), local: x => x with { Gain = c })));
        }
        // Shutter in steps where the family has them, otherwise by mode.
        if (PanasonicFamilyInfo.ShutterSteps(_family) is { } shutter)
        {
            // When the family has shutter steps, one picker sets the step directly.
            exposure.Add(Options("shutter", PtzText.Get("Shutter"), shutter, s.Shutter,
                c => Send(PanasonicCamera.ShutterStep(c), local: x => x with { Shutter = c })));
        }
        else if (PanasonicFamilyInfo.HasShutterMode(_family))
        {
            // Otherwise a mode picker is shown, and both pickers store into the same Shutter
            // field.
            exposure.Add(Options("shuttermode", PtzText.Get("Shutter"), PanasonicCamera.ShutterModes, s.Shutter,
                c => Send(PanasonicCamera.ShutterMode(c), local: x => x with { Shutter = c })));
            // In mode 1 the step buttons appear, each followed by a query of the new step value.
            if (s.Shutter == 1)
            {
                exposure.Add(new BrandButton("stepup", PtzText.Get("Step Up"), "", () =>
                { Send(PanasonicCamera.ShutterStepUp); Send(PanasonicCamera.QueryShutterStepValue); }));
                exposure.Add(new BrandButton("stepdown", PtzText.Get("Step Down"), "", () =>
                { Send(PanasonicCamera.ShutterStepDown); Send(PanasonicCamera.QueryShutterStepValue); }));
                if (s.ShutterStep is { } stepValue)
                {
                    // The step value is shown as a fraction, so 60 reads 1/60.
                    exposure.Add(new BrandReadout("step", PtzText.Get("Shutter"),
                        $"1/{stepValue}"));
                }
            }
        }
        var sExposure = new BrandSection(PtzText.Get("Exposure"), exposure);

        // White balance.
        var white = new List<BrandControl>
        {
            Options("wb", PtzText.Get("Mode"), PanasonicCamera.WhiteBalanceModes, s.WhiteBalance,
                c => Send(PanasonicCamera.WhiteBalance(c), local: x => x with { WhiteBalance = c })),
        };
        // Set White appears only for white balance modes 1 and 2.
        if (s.WhiteBalance is (1 or 2))
        {
            white.Add(new BrandButton("setwhite", PtzText.Get("Set White"), "",
                () => Send(PanasonicCamera.ExecuteAwb)));
        }
        // The temperature slider appears only in mode 9 and only for families that support it.
        if (s.WhiteBalance == 9 && PanasonicFamilyInfo.HasColorTemperature(_family))
        {
            // This family takes an index, 0..75, rather than kelvin.
            if (_family == PanasonicFamily.Generic)
            {
                // An unknown temperature defaults to 5600, giving index (5600 - 2400) / 100 = 32,
                // clamped to 0..0x4B.
                var index = Math.Clamp(((s.ColorTemperature ?? 5600) - 2400) / 100, 0, 0x4B);
                white.Add(new BrandSlider("colortemp", PtzText.Get("Color Temperature"), 0, 0x4B, 1, index,
                    $"{PanasonicCamera.ColorTemperatureKelvinForIndex(index)}K", v =>
                    {
                        var i = (int)v;
                        Send(PanasonicCamera.ColorTemperatureIndex(i), "colorTemperature",
                            x => x with { ColorTemperature = PanasonicCamera.ColorTemperatureKelvinForIndex(i) });
                    }));
            }
            else
            {
                // Other families use kelvin directly, from 2000 to 15000 in steps of 100, again
                // starting from 5600 when unknown.
                var kelvin = s.ColorTemperature ?? 5600;
                white.Add(new BrandSlider("colortemp", PtzText.Get("Color Temperature"), 2000, 15000, 100, kelvin,
                    $"{kelvin}K", v => Send(PanasonicCamera.ColorTemperatureKelvin((int)v), "colorTemperature",
                        x => x with { ColorTemperature = (int)v })));
            }
        }
        var sWhite = new BrandSection(PtzText.Get("White Balance"), white);

        // Focus.
        var autoFocus = s.FocusAuto ?? _focusAuto;
        // As with iris, a reported auto-focus mode wins over the remembered one.
        var focus = new List<BrandControl>
        {
            new BrandToggle("af", PtzText.Get("Auto Focus"), autoFocus,
                on => { _focusAuto = on; Send(PanasonicCamera.FocusAuto(on), local: x => x with { FocusAuto = on }); }),
        };
        if (!autoFocus)
        {
            // A remembered focus position wins over the reported one, which is clamped to
            // 0..0x555.
            var focusPos = _focusPosition ?? Math.Clamp(s.Focus ?? 0, 0, 0x555);
            focus.Add(new BrandSlider("focus", PtzText.Get("Focus"), 0, 0x555, 1, focusPos, Percent(focusPos), v =>
            { _focusPosition = (int)v; Send(PanasonicCamera.FocusPosition((int)v), "focus"); }));
            // One-push AF is offered only in manual focus.
            focus.Add(new BrandButton("onepushaf", PtzText.Get("One Push AF"), "",
                () => Send(PanasonicCamera.PushAutoFocus)));
        }
        var sFocus = new BrandSection(PtzText.Get("Focus"), focus);

        // Scene file.
        var sections = new List<BrandSection>();
        // The Scene section appears only for families with scene files, numbered 1 to 4.
        if (PanasonicFamilyInfo.HasScenes(_family))
        {
            sections.Add(new BrandSection(PtzText.Get("Scene"), new BrandControl[]
            {
                new BrandPicker("scene", PtzText.Get("Scene File"),
                    Enumerable.Range(1, 4).Select(i =>
                        new BrandChoice(i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            PtzText.Get("Scene %lld", i))).ToList(),
                    s.Scene?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    v => Send(PanasonicCamera.Scene(int.Parse(v, System.Globalization.CultureInfo.InvariantCulture)),
                        local: x => x with
                        { Scene = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture) }))
                { Unknown = PtzText.Get("Not set") },
            }));
        }

        // Reported position.
        var sPosition = new BrandSection(PtzText.Get("Position"), new BrandControl[]
        {
            new BrandReadout("pan", PtzText.Get("Pan"), s.Pan?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"),
            new BrandReadout("tilt", PtzText.Get("Tilt"), s.Tilt?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"),
            new BrandReadout("zoom", PtzText.Get("Zoom"), s.Zoom?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"),
            new BrandReadout("focuspos", PtzText.Get("Focus"), s.Focus?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"),
            new BrandReadout("irispos", PtzText.Get("Iris"), Percent(s.Iris)),
        });

        // Section order is fixed, with Scene placed between Focus and Position when present.
        Sections = new[] { sCam, sPresets, sExposure, sWhite, sFocus }.Concat(sections).Concat(new[] { sPosition })
            .ToList();
    }

    /// <summary>
    /// Stops the panel's queued commands and, if a camera was created, its own sender.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        _sender.Cancel();
        _camera?.CancelSender();
    }
}
