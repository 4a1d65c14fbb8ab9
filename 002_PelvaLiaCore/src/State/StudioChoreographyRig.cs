using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Ptz;

namespace PelvaLia.Core.State;

/// <summary>
/// The live view the camera-movement palette and the choreography screen share: which cameras are in the
/// pool, which presets each one has, and which of the studio's movements exist. It tracks the truth rather
/// than a copy (spec 3.4.2), so a camera removed mid-edit disappears from the palette on its own.
/// </summary>
public sealed class StudioChoreographyRig : IChoreographyRig
{
    private readonly Studio _s;
    private readonly StudioCommands _commands;

    public StudioChoreographyRig(Studio studio, StudioCommands commands)
    {
        _s = studio;
        _commands = commands;
    }

    /// <inheritdoc />
    public IReadOnlyList<CameraChoreography.CameraInfo> Cameras()
    {
        var ptz = _s.Ptz;
        // Cameras keep the order the commands give them.
        return _commands.OrderedCameras().Select(c =>
        {
            // Preset indexes become slot numbers, deduplicated and ascending; a camera with no PTZ
            // state gets an empty list.
            var slots = ptz?.State(c.Id)?.Presets
                .Select(p => CameraMovement.SlotNumber(p.PresetIndex))
                .Distinct().OrderBy(s => s).ToList() ?? [];
            // PTZ capability alone sets both known presets and go-to-preset support.
            var capable = ptz?.IsPtzCapable(c.Id) ?? false;

            return new CameraChoreography.CameraInfo(
                Id: c.Id,
                Name: _s.Settings.CameraDisplayName(c.Id),
                Presets: slots,
                CanZoom: ptz?.HasPtzControls(c.Id) ?? false,
                CanPan: ptz?.HasPtzControls(c.Id) ?? false,
                CanRunMovements: capable);
        }).ToList();
    }

    /// <inheritdoc />
    public IReadOnlyList<CameraChoreography.MovementInfo> Movements() =>
        _s.Movements.Resolved().Select(m => new CameraChoreography.MovementInfo(m.Id, m.Name)).ToList();
}
