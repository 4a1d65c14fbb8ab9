using System.Text.Json.Nodes;

namespace PelvaLia.Core.Tests.State;

/// <summary>The weekly camera power schedule as the studio starts it: a rule that names no camera
/// covers every remembered camera.</summary>
public class CameraPowerRuleTests
{
    [Fact]
    public async Task A_new_rule_covers_every_remembered_camera_until_it_names_one()
    {
        await using var app = new AppFixture();
        Guid left = Guid.NewGuid(), right = Guid.NewGuid();
        // Two remembered cameras; neither has an address yet, so nothing is sent, but both count.
        File.WriteAllText(Path.Combine(app.Paths.AppDataDirectory, "CameraPowerSchedule.json"), new JsonObject
        {
            ["lastCheckedAt"] = DateTimeOffset.Now.ToString("O"),
            ["cameras"] = new JsonArray(
                new JsonObject { ["id"] = left.ToString(), ["name"] = "Left", ["host"] = "" },
                new JsonObject { ["id"] = right.ToString(), ["name"] = "Right", ["host"] = "" }),
        }.ToJsonString());
        app.Studio.StartCameraPowerSchedule();
        var power = app.Studio.CameraPower;

        power.Add(wakes: true);
        var rule = Assert.Single(power.Rules);
        Assert.Null(rule.CameraIds);
        // The rule's camera box offers all cameras first and no missing one.
        Assert.Equal(new Guid?[] { null, left, right },
            new PelvaLia.Core.ViewModels.Ptz.CameraPowerScheduleViewModel(power).CameraChoices(rule));
        power.RunNow(rule);
        Assert.StartsWith("Woke 2 camera(s)", power.LastResult);

        power.Update(rule with { CameraIds = [left] });
        power.RunNow(Assert.Single(power.Rules));
        Assert.StartsWith("Woke 1 camera(s)", power.LastResult);
    }

    [Fact]
    public async Task A_calendar_locked_at_start_is_read_on_a_later_tick_and_never_overwritten()
    {
        await using var app = new AppFixture();
        var file = Path.Combine(app.Paths.AppDataDirectory, "CameraPowerSchedule.json");
        File.WriteAllText(file, new JsonObject
        {
            ["lastCheckedAt"] = DateTimeOffset.Now.ToString("O"),
            ["rules"] = new JsonArray(),
            ["cameras"] = new JsonArray(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = "Left", ["host"] = "" }),
        }.ToJsonString());
        // Another program holds the calendar while the studio starts.
        using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
            app.Studio.StartCameraPowerSchedule();
        Assert.Contains("Left", File.ReadAllText(file));

        app.Studio.CameraPowerClockChanged();
        Assert.Equal("Left", Assert.Single(app.Studio.CameraPower.Cameras).Name);
        Assert.Empty(app.Studio.CameraPower.Rules);
    }
}
