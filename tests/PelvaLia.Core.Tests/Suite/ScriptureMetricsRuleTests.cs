using System.Text.Json.Nodes;
using PelvaLia.Core.Scripture;
using static PelvaLia.Core.Tests.AppFixture;

namespace PelvaLia.Core.Tests.Suite;

/// <summary>Scripture metrics: a session that closes is written and reported, analysed against the Bible text on this PC.</summary>
public class ScriptureMetricsRuleTests
{
    /// <summary>Speech as the platform's recogniser hands it to the studio; nothing is said in this test.</summary>
    sealed class QuietTranscript : IScriptureTranscriptSource
    {
        public event Action<string>? Progress { add { } remove { } }
        public event Action<string>? Final { add { } remove { } }
    }

    [Fact]
    public async Task A_closed_session_is_reported_with_its_recited_verse()
    {
        await using var app = await StartedAsync();
        Directory.CreateDirectory(Path.Combine(app.Dir, "Bibles"));
        File.WriteAllText(Path.Combine(app.Dir, "Bibles", "KJV.txt"),
            "Joh 3:16|For God so loved the world that he gave his only begotten Son\nJoh 3:17|For God sent not his Son into the world to condemn the world\nnot a verse line\n");
        app.Studio.AttachScriptureTranscript(new QuietTranscript());
        for (var i = 0; i < 200 && app.Studio.ScriptureDetector.IndexState != ScriptureIndexState.Ready; i++) await Task.Delay(25);
        Assert.Equal(ScriptureIndexState.Ready, app.Studio.ScriptureDetector.IndexState);

        // The recorder is fed as the detector feeds it; live detection itself is the locked ministry pack's.
        var recorder = app.Studio.ScriptureMetrics!;
        recorder.Arm("Joh", 3, 16, true, ScriptureMetricsArmSource.SpokenReference, null);
        recorder.Bank("for god so loved the world that he gave his only begotten son".Split(' '));
        app.Studio.StopScripture();

        var reply = await app.Call("scripture_metrics", new JsonObject { ["format"] = "json" });
        var session = Assert.Single(Result(reply, "recent")!.AsArray())!;
        // The recital was never shown, so it counts as missed, found in the Bible text through the index.
        Assert.Null(session["note"]);
        var missed = Assert.Single(session["report"]!["missed"]!.AsArray())!;
        Assert.Equal(("Joh 3:16", true), ((string?)missed["verse"], (bool?)missed["uniqueInKJV"]));
    }
}
