using System;
using PelvaLia.Core.Settings;

namespace PelvaLia.Core.Recording;

/// <summary>
/// A programme Timecode: a frame count from Timecode zero, read at a display rate as HH:MM:SS:FF, with the
/// hour wrapping after 24.
/// </summary>
public readonly record struct Timecode
{
  /// <summary>The frame count from Timecode zero.</summary>
  public int Frames { get; }

  /// <summary>The display rate the count is read at.</summary>
  public TimecodeRate Rate { get; }

  public Timecode(int frames, TimecodeRate rate)
  {
    // A negative count clamps to zero, so Adding a negative step past zero stops at frame zero
    // rather than going below it.
    Frames = Math.Max(0, frames);
    Rate = rate;
  }

  /// <summary>
  /// The count for elapsed seconds at the rate's actual frames a second, rounded half away from zero;
  /// negative seconds count as zero.
  /// </summary>
  public static Timecode FromSeconds(double seconds, TimecodeRate rate) =>
    new((int)Math.Round(Math.Max(0, seconds) * TimecodeRates.Actual(rate), MidpointRounding.AwayFromZero),
      rate);

  /// <summary>Elapsed seconds at the actual rate.</summary>
  public double Seconds => Frames / TimecodeRates.Actual(Rate);

  /// <summary>Hours, minutes, seconds and frames, counting drop frames where the rate drops them.</summary>
  public (int Hours, int Minutes, int Seconds, int Frames) Components
  {
    get
    {
      var nominal = TimecodeRates.Nominal(Rate);
      var frames = Frames;
      var dropped = TimecodeRates.DroppedPerMinute(Rate);
      if (dropped > 0)
      {
        // SMPTE drop-frame count: every ten-minute block renders nine whole minutes plus a partial minute,
        // and the first frame numbers are skipped at the start of each non-tenth minute.
        var perTen = nominal * 60 * 10;
        var perMinute = nominal * 60;
        // With a nominal 30 and 2 dropped a minute, each ten-minute block holds 18000 - 18 = 17982
        // counted frames.
        var blocks = frames / (perTen - dropped * 9);
        var remainder = frames % (perTen - dropped * 9);
        frames += dropped * 9 * blocks;
        // With the same rate, count 1800 has a remainder of 1800, so 2 * (1798 / 1798) = 2 is
        // added, giving 1802, which reads 00:01:00;02.
        if (remainder > dropped) frames += dropped * ((remainder - dropped) / (perMinute - dropped));
      }

      // The fields divide by the nominal rate, not the actual one, and the hour wraps modulo 24.
      return (frames / nominal / 3600 % 24, frames / nominal / 60 % 60, frames / nominal % 60, frames % nominal);
    }
  }

  /// <summary>
  /// The HH:MM:SS:FF a mark is written in, with the standard's drop-frame separator where the rate is one.
  /// </summary>
  public string Label
  {
    get
    {
      var (hours, minutes, seconds, frames) = Components;
      return $"{hours:00}:{minutes:00}:{seconds:00}{(TimecodeRates.IsDropFrame(Rate) ? ';' : ':')}{frames:00}";
    }
  }

  /// <summary>The same rate, further along.</summary>
  public Timecode Adding(int frames) => new(Frames + frames, Rate);
}
