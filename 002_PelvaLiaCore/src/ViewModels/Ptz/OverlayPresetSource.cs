using Preset = PelvaLia.Core.Ptz.PresetTransfer.Preset;

namespace PelvaLia.Core.ViewModels.Ptz;

/// <summary>The overlays side of preset transfer: export them, name what is installed, install one.</summary>
public interface IOverlayPresetSource
{
    IReadOnlyList<Preset> Export();
    ISet<string> InstalledNames { get; }
    bool Apply(Preset preset);
}
