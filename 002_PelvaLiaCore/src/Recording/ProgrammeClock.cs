using System;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// The programme's timecode clock: the presentation time its first frame sits at, the frame rate the
/// recording is written at, and the Timecode of that first frame.
/// </summary>
public readonly record struct ProgrammeClock(
  double Epoch, TimecodeRate Rate, Timecode StartTimecode)
{
  /// <summary>A clock that runs from <paramref name="epoch"/>, starting at Timecode zero.</summary>
  public ProgrammeClock(double epoch, TimecodeRate rate = TimecodeRate.Fps30)
    : this(epoch, rate, new Timecode(0, rate)) { }

  /// <summary>
  /// The frame a presentation time falls on, against the actual rate, rounded half away from zero; times
  /// before the epoch fall on frame zero.
  /// </summary>
  public int Frame(double mediaTime) =>
    (int)Math.Round(Math.Max(0, mediaTime - Epoch) * TimecodeRates.Actual(Rate), MidpointRounding.AwayFromZero);

  /// <summary>The Timecode a presentation time is written at.</summary>
  public Timecode Timecode(double mediaTime) => StartTimecode.Adding(Frame(mediaTime));

  /// <summary>
  /// The Timecode a number of seconds after the programme's first frame, counted at the clock's rate.
  /// </summary>
  public Timecode TimecodeAtRelativeSeconds(double seconds) =>
    StartTimecode.Adding(PelvaLia.Core.Recording.Timecode.FromSeconds(seconds, Rate).Frames);

  /// <summary>
  /// The Timecode at the start of the given hour, at the rate's nominal frames a second; a negative hour
  /// counts as zero.
  /// </summary>
  public static Timecode StartForHour(int hour, TimecodeRate rate) =>
    new(Math.Max(0, hour) * 3600 * TimecodeRates.Nominal(rate), rate);
}
