using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Sports;

namespace PelvaLia.Core.ViewModels.Sports;

public sealed partial class SportsPaneViewModel
{
  // ---- Multi-view ----------------------------------------------------------------
  //
  // Several camera views on program at once.

  private SportsMultiStripSettings Strips => _studio.SportsMultiStripSettings;
  private MultiStripController Controller => _studio.SportsStrips;

  public bool MultiOnAir => Controller.IsOnAir;

  public bool HasViews => Strips.Strips.Count > 0;

  public string MultiSummary
  {
    get
    {
      if (!HasViews) return L10n.Get("Not set up");
      // The ready count is the live strips, which can be fewer than the views set up.
      if (!Controller.IsOnAir) return L10n.Get("%lld views ready", Controller.LiveStrips(Strips).Count);
      // A selected id that no longer matches any view falls through to "all views".
      if (Controller.SelectedStripID is { } id && Strips.Strips.FirstOrDefault(s => s.Id == id) is { } strip)
        return L10n.Get("On program · %@", strip.Name);
      return L10n.Get("On program · all views");
    }
  }

  public string MultiShowButton => Controller.IsOnAir ? L10n.Get("Take Off Program") : L10n.Get("Show on Program");

  public string MultiEmptyText => L10n.Get("Several cameras on program at once, each with its own scorebug. Add each view and pick its camera to begin.");

  /// <summary>The views to pick between.</summary>
  public IReadOnlyList<SportsStrip> Views => Strips.Strips;

  /// <summary>Whether a view is among the live strips.</summary>
  public bool ViewIsLive(SportsStrip strip) => Controller.LiveStrips(Strips).Any(s => s.Id == strip.Id);

  /// <summary>The one view on the air; <c>null</c> is the full grid.</summary>
  public Guid? SelectedView => Controller.SelectedStripID;

  public void ToggleMulti()
  {
    // Show gets the current settings on every call, so edits to the views apply the next time they
    // go on program.
    if (Controller.IsOnAir) Controller.Hide();
    else Controller.Show(Strips);
  }

  public void SelectView(Guid? id) => Controller.Select(id, Strips);

  public string? MultiProblem => Controller.Problem;

  /// <summary>Views that have nothing to show, so the operator learns why a tile is empty.</summary>
  public string? LeftOffNames
  {
    get
    {
      // Null when every view has a picture, so the notice only appears while a tile is empty.
      var blank = Controller.StripsWithoutPicture(Strips);
      return blank.Count == 0 ? null : L10n.Get("Left off the grid — no camera or no picture: %@", string.Join(", ", blank.Select(s => s.Name)));
    }
  }
}
