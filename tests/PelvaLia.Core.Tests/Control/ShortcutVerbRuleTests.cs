using PelvaLia.Core.Control;

namespace PelvaLia.Core.Tests.Control;

/// <summary>Launch verbs and pelvalia:// links turned into control calls.</summary>
public class ShortcutVerbRuleTests
{
    [Fact]
    public void Links_keep_the_names_case_and_other_schemes_are_not_ours()
    {
        // The host matches case-insensitively, while the escaped name is decoded with its case
        // kept: Bar%20Tab becomes "Bar Tab".
        var verb = ShortcutVerbs.FromUri(new Uri("pelvalia://Camera/Bar%20Tab"))!;
        Assert.Equal("switch_camera", verb.Method);
        Assert.Equal("Bar Tab", (string?)verb.Params["camera"]);
        Assert.True(ShortcutVerbs.FromUri(new Uri("pelvalia://status"))!.IsStatus);
        Assert.Null(ShortcutVerbs.FromUri(new Uri("https://camera/Bar")));
        // Another scheme or a scene link with no name gives null.
        Assert.Null(ShortcutVerbs.FromUri(new Uri("pelvalia://scene/")));
    }

    [Fact]
    public void Arguments_without_an_operand_or_unknown_are_passed_by()
    {
        var verbs = ShortcutVerbs.FromArguments(new[] { "--Start-Recording", "--bogus", "pelvalia://record/stop", "--switch-camera" });
        // --Start-Recording and the record link both give record, while --bogus and a
        // --switch-camera with no operand are skipped.
        Assert.Equal(new[] { "record", "record" }, verbs.Select(v => v.Method));
        // Quotes keep spaces inside one argument, and an empty pair of quotes still gives an empty
        // argument.
        Assert.Equal(new[] { "a", "pelvalia://camera/Bar Tab", "" }, ShortcutVerbs.SplitCommandLine("a \"pelvalia://camera/Bar Tab\" \"\""));
    }

    [Fact]
    public void The_status_sentence_says_starting_up_or_what_is_live()
    {
        Assert.Equal("PelvaLia is still starting up.", ShortcutVerbs.StatusSentence(new() { ["ready"] = false }));
        // A status with no ready flag set to false and nothing live reads "Off air.".
        Assert.Equal("Off air.", ShortcutVerbs.StatusSentence(new()));
    }
}
