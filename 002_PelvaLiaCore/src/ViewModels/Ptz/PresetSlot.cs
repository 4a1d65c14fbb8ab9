/*
 * Holds one preset button's display state; stored slots offer recall or overwrite, empty ones
 * offer saving the current position.
 */
namespace PelvaLia.Core.ViewModels.Ptz;

using PelvaLia.Core.Ptz;

public sealed record PresetSlot(int Index, int Number, bool IsStored, string Name, CinematicSlotRole Role, bool MotionRunning)
{
    public string Tooltip => IsStored ? PtzText.Get("Tap to recall preset. Long-press to overwrite.") : PtzText.Get("Tap or long-press to save current camera position");
}
