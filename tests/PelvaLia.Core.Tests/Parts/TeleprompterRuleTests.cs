using PelvaLia.Core.ViewModels.Creators;

namespace PelvaLia.Core.Tests.Parts;

/// <summary>Teleprompter: a script file that cannot be read is reported, never thrown out of the panel.</summary>
public class TeleprompterRuleTests
{
    [Fact]
    public async Task A_missing_script_file_is_refused_with_a_reason_and_the_loaded_script_stays()
    {
        await using var app = new AppFixture();
        var prompter = new TeleprompterViewModel(app.Studio);
        var sermon = Path.Combine(app.Dir, "Sermon.txt");
        File.WriteAllText(sermon, "Good morning. Open your Bibles.");

        Assert.True(prompter.LoadFile(sermon));
        Assert.False(prompter.LoadFile(Path.Combine(app.Dir, "Gone.txt")));
        Assert.Contains("Gone.txt", prompter.LastError);
        Assert.Equal("Sermon", prompter.ScriptTitle);
    }
}
