/*
 * Checks that a LiveCaptionFeed, run on a hand-set clock, applies a live-captions overlay's
 * profanity filter and stabilisation delay to the lines it returns.
 */
using System.Text.Json;
using PelvaLia.Core.Captions;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.Tests.Captions;

/// <summary>The live caption feed as MediaServices wires it to the recogniser: the overlay's filter
/// settings act on what it paints.</summary>
public class LiveCaptionFeedRuleTests
{
    [Fact]
    public void The_overlays_profanity_filter_and_stabilisation_delay_act_on_the_live_text()
    {
        double now = 10;
        var feed = new LiveCaptionFeed(() => now);
        var overlay = OverlayFactory.LiveCaptions();
        overlay.LiveCaptionsSettings = JsonSerializer.SerializeToElement(new
        {
            filtersProfanity = true, rollingPartialText = true, stabilizationDelayMs = 500, autoFadeAfterSilenceSeconds = 0,
        });
        Assert.Empty(feed.Lines(overlay));

        feed.OnFinal("well shit that was loud");
        feed.OnProgress("and");
        // Only 0.1 s passes, under the 500 ms delay, and the test expects the final line and "and"
        // to show but not the newer "then".
        now += 0.1;
        feed.OnProgress("and then");

        var shown = string.Join(' ', feed.Lines(overlay));
        Assert.StartsWith("well ", shown);
        Assert.DoesNotContain("shit", shown);
        Assert.EndsWith("loud and", shown);
    }
}
