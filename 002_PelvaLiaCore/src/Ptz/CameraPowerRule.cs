using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PelvaLia.Core.Ptz
{
  /// <summary>
  /// One row of the weekly camera power schedule: a weekday and a time of day, and whether the cameras it
  /// names go to sleep or wake there. The schedule is a weekly table rather than dated events, so the whole
  /// week recurs on its own and nothing has to be recreated for a new date.
  /// </summary>
  public sealed record CameraPowerRule
  {
    /// <summary>
    /// System.Text.Json builds the rule through this constructor before setting properties. A
    /// stored row with no "id" therefore gets a fresh one, and a row with no "isEnabled" loads as
    /// enabled.
    /// </summary>
    public CameraPowerRule()
    {
      Id = Guid.NewGuid();
      IsEnabled = true;
    }

    /// <summary>The rule's own identifier, so an edit finds the row it is editing.</summary>
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    /// <summary>Whether the rule fires; a paused rule keeps its clock time and its cameras.</summary>
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; init; }

    /// <summary>The weekday the rule fires on, as <c>DayOfWeek</c>'s enum value.</summary>
    [JsonPropertyName("weekday")]
    public int Weekday { get; init; }

    /// <summary>The clock time of day, in minutes since midnight.</summary>
    [JsonPropertyName("minuteOfDay")]
    public int MinuteOfDay { get; init; }

    /// <summary>
    /// True to wake the selected cameras, false to put them to sleep.
    /// </summary>
    [JsonPropertyName("wakes")]
    public bool Wakes { get; init; }

    /// <summary>The cameras the rule covers, by their stable identities; null covers every camera.</summary>
    [JsonPropertyName("cameraIds")]
    public IReadOnlyList<Guid>? CameraIds { get; init; }

    /// <summary>Rules are equal when every field matches and the camera lists hold the same cameras in order.</summary>
    public bool Equals(CameraPowerRule? other) =>
      other is not null && Id == other.Id && IsEnabled == other.IsEnabled && Weekday == other.Weekday &&
      MinuteOfDay == other.MinuteOfDay && Wakes == other.Wakes &&
      (CameraIds ?? Array.Empty<Guid>()).SequenceEqual(other.CameraIds ?? Array.Empty<Guid>()) &&
      (CameraIds is null) == (other.CameraIds is null);

    /// <summary>
    /// Leaves out CameraIds, so rules that are Equal still hash alike. Rules differing only in
    /// their cameras share a hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, IsEnabled, Weekday, MinuteOfDay, Wakes);
  }
}
