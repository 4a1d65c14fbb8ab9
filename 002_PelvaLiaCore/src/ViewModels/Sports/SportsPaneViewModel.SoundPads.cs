using System.Linq;
using PelvaLia.Core.Audio;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.SettingsViews;

namespace PelvaLia.Core.ViewModels.Sports;

public sealed partial class SportsPaneViewModel
{
  /// <summary>The pads card shows at More with the scoreboard, once any pad is visible.</summary>
  public bool ShowsPads => More && HasScoreboard && _studio.SoundPads is not null && _studio.SportsAudio.Pads.Any(p => !p.IsHidden);
}
