/*
 * Exposes the commentary booth to the Sports pane. It lists connected guests with their
 * commentator, mute and live-voice flags, passes commentator and mute changes to the guest
 * service, and switches talkback through the sports commentary object. Each value is recomputed
 * from the studio on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Guests;
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.ViewModels.Sports;

public sealed partial class SportsPaneViewModel
{
  // ---- The booth -----------------------------------------------------------------

  /// <summary>The card shows while the booth is on or a guest is connected.</summary>
  public bool ShowsBooth => More && HasScoreboard && (_studio.SportsCommentary?.BoothIsOn == true || BoothGuests.Count > 0);

  /// <summary>
  /// Rebuilt on every read from connected guests only. The list is empty when the guest service
  /// hasn't been created, which keeps ShowsBooth false unless the booth itself is on.
  /// </summary>
  public IReadOnlyList<BoothGuestRow> BoothGuests => _studio.GuestsIfCreated is { } guests
    ? [.. guests.Directory.Guests.Where(x => x.IsConnected).Select(x => new BoothGuestRow(x.Id, x.DisplayName, guests.CommentatorIds.Contains(x.Id), x.IsMutedByHost, guests.IsVoiceLive(x.Id)))]
    : [];

  public static string CommentatorLabel => L10n.Get("Commentator");
  public static string CommentatorHelp => L10n.Get("Heard on the program without being on screen");
  public static string MuteLabel => L10n.Get("Mute");

  /// <summary>
  /// Both setters do nothing when the guest service has not been created yet.
  /// </summary>
  public void SetCommentator(string id, bool on) => _studio.GuestsIfCreated?.SetCommentator(id, on);
  public void SetGuestMuted(string id, bool muted) => _studio.GuestsIfCreated?.SetMuted(id, muted);

  public bool Talking => _studio.SportsCommentary?.IsTalking == true;
  public bool HasTalkbackInput => _studio.SportsCommentarySettings.TalkbackInputName is not null;
  public string TalkButton => Talking ? L10n.Get("Talking to the Booth") : L10n.Get("Talk to the Booth");
  public string TalkHelp => HasTalkbackInput
    ? L10n.Get("Talk to the booth and the remote commentators; click again to stop")
    : L10n.Get("Choose a talkback microphone in Settings › Sports › Commentary");
  /// <summary>
  /// Counts only guests who are both commentators and live on voice, so a connected commentator who
  /// isn't live is left out; each read rebuilds BoothGuests.
  /// </summary>
  public int CommentatorsOnAir => BoothGuests.Count(g => g.IsCommentator && g.IsVoiceLive);
  public string BoothSummary => Talking
    ? L10n.Get("Talking to the booth · %lld commentators on air", CommentatorsOnAir)
    : L10n.Get("%lld commentators on air", CommentatorsOnAir);
  public string? BoothProblem => _studio.SportsCommentary?.BoothProblem;

  public void ToggleTalk()
  {
    // The call is ignored without a talkback input or a commentary object. Otherwise it flips the
    // current talking state, so two calls bring it back where it was.
    if (!HasTalkbackInput || _studio.SportsCommentary is not { } commentary) return;
    commentary.SetTalking(!commentary.IsTalking);
  }

  public sealed record BoothGuestRow(string Id, string Name, bool IsCommentator, bool IsMuted, bool IsVoiceLive);
}
