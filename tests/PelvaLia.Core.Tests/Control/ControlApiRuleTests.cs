/*
 * Tests of the local control API's refusals, each run against a started AppFixture. Requests go
 * either through app.Call, which arms a session and keeps its token from the first call on, or
 * through app.Route, which sends a raw envelope with no token added. The expected codes and
 * messages pin down the envelope, session, on-air and watch-key gates and each method's parameter
 * checks. Two tests call the params readers and the local-origin check directly instead.
 */
using System.Text.Json.Nodes;
using PelvaLia.Core.AutoSwitcher;
using PelvaLia.Core.Control;
using static PelvaLia.Core.Tests.AppFixture;

namespace PelvaLia.Core.Tests.Control;

/// <summary>The local control API's envelope, session and gate rules, and the harmless mistakes
/// each job's method refuses.</summary>
public class ControlApiRuleTests
{
    /// <summary>
    /// Builds a one-key params object for app.Call.
    /// </summary>
    static JsonObject P(string key, JsonNode? value) => new() { [key] = value };

    /// <summary>
    /// Malformed envelopes come back as error replies, not exceptions: a JSON array is not an
    /// object, and a numeric method is not a name. An unknown method sent under a valid session
    /// gets its own code.
    /// </summary>
    [Fact]
    public async Task Envelope_mistakes_are_answered_not_thrown()
    {
        await using var app = await StartedAsync();
        var server = app.Host.Control!;
        Assert.Equal("bad_request", Error(await server.RouteAsync("[1,2]"u8.ToArray())));
        Assert.Equal("bad_request", Error(await server.RouteAsync("{\"method\":7}"u8.ToArray())));
        Assert.Equal("unknown_method", Error(await app.Call("no_such_method")));
    }

    /// <summary>
    /// The first app.Call arms and takes the one session. After that, a wrong token is sent for
    /// approval, a second request_control is refused while the session is active, and ending with a
    /// wrong token finds no session. settings_get is expected to answer with no token at all.
    /// </summary>
    [Fact]
    public async Task Sessions_need_the_current_token_and_one_at_a_time()
    {
        await using var app = await StartedAsync();
        Assert.True(Ok(await app.Call("scenes")));
        Assert.Equal("needs_approval", Error(await app.Route(new JsonObject { ["method"] = "fallback_now", ["token"] = "guess" })));
        Assert.Equal("already_active", Error(await app.Route(new JsonObject { ["method"] = "request_control" })));
        Assert.Equal("no_session", Error(await app.Route(new JsonObject { ["method"] = "end_control", ["token"] = "guess" })));
        Assert.True(Ok(await app.Route(new JsonObject { ["method"] = "settings_get" })));
    }

    /// <summary>
    /// Route is used here, so nothing is armed and the unawaited request stays pending. A second
    /// request is refused while the first waits. Denying the first completes it, with the
    /// operator's reason as the error message.
    /// </summary>
    [Fact]
    public async Task A_request_nobody_armed_waits_for_the_operator_and_a_denial_is_reported()
    {
        await using var app = await StartedAsync();
        var asking = app.Route(new JsonObject { ["method"] = "request_control", ["params"] = P("client", "agent") });
        Assert.NotNull(app.Host.ControlSessions!.Pending);
        Assert.Equal("already_pending", Error(await app.Route(new JsonObject { ["method"] = "request_control" })));

        app.Host.ControlSessions.DenyPending("No thanks");
        var reply = await asking;
        Assert.Equal("denied", Error(reply));
        Assert.Equal("No thanks", (string?)reply["error"]!["message"]);
    }

    /// <summary>
    /// InstructAsync asks for control and, with nothing armed, waits on that request. The director
    /// stays busy, so the second instruction returns without being recorded. After approval the
    /// transcript holds the one operator line plus one more entry.
    /// </summary>
    [Fact]
    public async Task The_ai_director_is_busy_while_its_request_waits_so_a_second_instruction_is_dropped()
    {
        await using var app = await StartedAsync();
        var director = app.Host.Director!;
        var first = director.InstructAsync("next camera");
        Assert.NotNull(app.Host.ControlSessions!.Pending);
        Assert.True(director.IsWorking);
        await director.InstructAsync("pause");

        app.Host.ControlSessions.ApprovePending(TimeSpan.FromMinutes(10), allowOnAir: true);
        await first;
        Assert.False(director.IsWorking);
        Assert.Equal(new[] { "next camera" }, director.Transcript.Where(t => t.Speaker == DirectorSpeaker.Operator).Select(t => t.Text));
        Assert.Equal(2, director.Transcript.Count);
    }

    /// <summary>
    /// onAir matters only on the first Call, which arms the session without on-air; later Calls
    /// reuse the same token and grant. Broadcast start gets the long refusal text and impact_flash
    /// the short one, while fallback_now passes without on-air.
    /// </summary>
    [Fact]
    public async Task On_air_methods_need_a_grant_with_on_air()
    {
        await using var app = await StartedAsync();
        var reply = await app.Call("broadcast", P("action", "start"), onAir: false);
        Assert.Equal("not_permitted", Error(reply));
        Assert.Equal(ControlMessages.NotOnAirLong, (string?)reply["error"]!["message"]);
        Assert.Equal(ControlMessages.NotOnAir, (string?)(await app.Call("impact_flash"))["error"]!["message"]);
        Assert.True(Ok(await app.Call("fallback_now")));
    }

    /// <summary>
    /// A watch key sent in place of a token is refused for fallback_now, and the refusal text must
    /// not echo the key.
    /// </summary>
    [Fact]
    public async Task A_watch_key_reaches_only_its_methods()
    {
        await using var app = await StartedAsync();
        var key = app.Host.ControlSessions!.IssueWatchKey();
        var refused = await app.Route(new JsonObject { ["method"] = "fallback_now", ["watchKey"] = key });
        Assert.Equal("not_permitted", Error(refused));
        Assert.DoesNotContain(key, refused.ToJsonString());
    }

    /// <summary>
    /// The fixture's platform has no cameras, so position 1 finds no camera and every named camera
    /// is unknown. A group letter outside the set and a missing position are parameter errors.
    /// </summary>
    [Fact]
    public async Task Switching_parameters_are_checked()
    {
        await using var app = await StartedAsync();
        Assert.Equal("bad_group", Error(await app.Call("cut_to_group", P("group", "E"))));
        Assert.Equal("bad_params", Error(await app.Call("cut_to_position", new JsonObject())));
        Assert.Equal("no_camera", Error(await app.Call("cut_to_position", P("position", 1))));
        Assert.Equal("unknown_camera", Error(await app.Call("switch_camera", P("camera", "Cam 9"))));
        Assert.Equal("unknown_camera", Error(await app.Call("camera_pool_add", P("camera", "Cam 9"))));
        Assert.Equal("unknown_camera", Error(await app.Call("camera_health", P("camera", "Cam 9"))));
        Assert.Equal("unknown_camera", Error(await app.Call("movement_run", P("camera", "Cam 9"))));
    }

    /// <summary>
    /// The started studio already holds a delete-protected scene. Renaming it with no new name, or
    /// asking for an overlay by shortcut with no params, is a parameter error.
    /// </summary>
    [Fact]
    public async Task Scene_and_overlay_mistakes_are_refused()
    {
        await using var app = await StartedAsync();
        var auto = app.Studio.Scenes.First(s => s.IsDeleteProtected);
        Assert.Equal("protected", Error(await app.Call("scene_delete", P("scene", auto.Name))));
        Assert.Equal("bad_params", Error(await app.Call("scene_rename", P("scene", auto.Name))));
        Assert.Equal("unknown_scene", Error(await app.Call("scene_activate", P("scene", "Nowhere"))));
        Assert.Equal("unknown_overlay", Error(await app.Call("overlay_toggle", P("overlay", "Nothing"))));
        Assert.Equal("bad_params", Error(await app.Call("overlay_by_shortcut", new JsonObject())));
    }

    /// <summary>
    /// Levels out of range are clamped, not refused: a master level of 9 reads back as 4.0, and 120
    /// fps as 60. Unknown format strings are refused. NDI output is unavailable on the empty
    /// platform.
    /// </summary>
    [Fact]
    public async Task Audio_and_output_values_are_checked_or_clamped()
    {
        await using var app = await StartedAsync();
        Assert.Equal("bad_params", Error(await app.Call("audio_master_volume", new JsonObject())));
        Assert.Equal(4.0, (double)Result(await app.Call("audio_master_volume", P("level", 9)), "masterVolume")!);
        Assert.Equal("bad_action", Error(await app.Call("volume", P("action", "louder"))));
        Assert.Equal("bad_params", Error(await app.Call("recording_resolution", P("resolution", "1080P"))));
        Assert.Equal("bad_params", Error(await app.Call("stream_size", P("size", "low"))));
        Assert.Equal("bad_params", Error(await app.Call("stream_frame_rate", P("frameRate", "25fps"))));
        Assert.Equal("bad_params", Error(await app.Call("ndi_output_resolution", P("resolution", "4k"))));
        Assert.Equal("unavailable", Error(await app.Call("ndi_output")));
        Assert.Equal(60.0, (double)Result(await app.Call("minimum_fps", P("fps", 120)), "minimumFPS")!);
        Assert.Equal("bad_params", Error(await app.Call("minimum_fps", new JsonObject())));
    }

    [Fact]
    public async Task Action_words_outside_the_list_are_refused()
    {
        await using var app = await StartedAsync();
        Assert.Equal("bad_action", Error(await app.Call("autoswitcher", P("action", "jump"))));
        Assert.Equal("bad_action", Error(await app.Call("broadcast", P("action", "begin"))));
        Assert.Equal("bad_params", Error(await app.Call("sports_score", P("side", "home"))));
        Assert.Equal("bad_key", Error(await app.Call("shortcut_key", P("key", "Space"))));
        Assert.Equal("bad_params", Error(await app.Call("shortcut_key", P("digit", 0))));
        Assert.Equal("bad_params", Error(await app.Call("transient_message", P("text", ""))));
    }

    /// <summary>
    /// The readers accept a value only in its exact JSON type. 2.0 reads as the int 2, but 1e12 is
    /// past the int range, a string is not a double, 1 is not a bool, and a list holding null is
    /// not a string list. Str tries its keys in turn and returns the first one present.
    /// </summary>
    [Fact]
    public void Params_are_read_strictly_by_type()
    {
        var p = JsonNode.Parse("""{"n":2.0,"big":1e12,"s":"2","b":1,"t":true,"list":["a",null]}""")!.AsObject();
        Assert.Equal(2, p.Int("n"));
        Assert.Null(p.Int("big"));
        Assert.Null(p.Dbl("s"));
        Assert.Null(p.Bool("b"));
        Assert.True(p.Bool("t"));
        Assert.Null(p.StrList("list"));
        Assert.Equal("2", p.Str("missing", "s"));
    }

    /// <summary>
    /// A request counts as local only with a JSON content type, no Origin header and a Host port
    /// matching the one passed in. Changing any one of these makes it non-local.
    /// </summary>
    [Fact]
    public void Only_a_plain_local_json_request_counts_as_local()
    {
        const string ok = "POST / HTTP/1.1\r\nHost: 127.0.0.1:9000\r\nContent-Type: application/json";
        Assert.True(ControlHttp.IsLocallyOriginated(ok, 9000, false));
        Assert.False(ControlHttp.IsLocallyOriginated(ok + "\r\nOrigin: http://evil.test", 9000, false));
        Assert.False(ControlHttp.IsLocallyOriginated(ok.Replace("application/json", "text/plain"), 9000, false));
        Assert.False(ControlHttp.IsLocallyOriginated(ok.Replace("9000", "9001"), 9000, false));
    }
}
