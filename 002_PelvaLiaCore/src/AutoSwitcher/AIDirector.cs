using System.Text;
using System.Text.Json.Nodes;
using PelvaLia.Core.Platform;

namespace PelvaLia.Core.AutoSwitcher;

public sealed class AIDirector
{
    /// <summary>Keychain location for the Anthropic API key.</summary>
    public const string KeyService = "com.talsafen.pelvalia.anthropic";
    public const string KeyAccount = "api-key";

    /// <summary>Preference keys. Chosen once and kept — changing them would orphan
    /// everyone's saved model choice and their written instructions.</summary>
    public const string ModelPreferenceKey = "aiDirectorModel";
    public const string BriefPreferenceKey = "aiDirectorBrief";

    private readonly IDirectorControl _control;
    private readonly IAnthropicClient _client;
    private readonly IChoreographyRig? _rig;
    private readonly ISecretStore _secrets;
    private readonly Func<double> _now;
    private readonly JsonArray _conversation = new();
    private readonly List<DirectorTurn> _transcript = new();

    /// <summary>Tunable knobs.</summary>
    public AIDirectorSettings Settings { get; set; } = new();

    private DirectorModel _model;

    /// <summary>The model the next request is addressed to. Changing it takes
    /// effect on the very next call — there is no queue to drain.</summary>
    public DirectorModel Model
    {
        get => _model;
        set
        {
            _model = value;
            _preferences?.SetString(ModelPreferenceKey, DirectorModelInfo.Raw(value));
            Changed?.Invoke();
        }
    }

    /// <summary>Free text the operator always wants the director to know. Written
    /// once in a quiet moment, read on every call.</summary>
    public string Brief
    {
        get => _brief;
        set
        {
            _brief = value ?? "";
            _preferences?.SetString(BriefPreferenceKey, _brief);
        }
    }
    private string _brief = "";
    private string? _token;
    private IPreferences? _preferences;

    /// <summary>Wires the model and the brief to <paramref name="preferences"/> and
    /// from this point on writes every change straight through. Seeding first,
    /// with the store already cleared, is what keeps the two from echoing each
    /// other.</summary>
    public void AttachPreferences(IPreferences preferences)
    {
        // Cleared first so the Model and Brief setters below do not write the values just read
        // straight back into the same store; the setters still fire Changed.
        _preferences = null;
        Model = DirectorModelInfo.Parse(preferences.GetString(ModelPreferenceKey));
        Brief = preferences.GetString(BriefPreferenceKey) ?? "";
        // From here on every setter writes through.
        _preferences = preferences;
    }

    public static string SkillsFolder(IAppPaths paths) =>
        Path.Combine(paths.AppDataDirectory, "DirectorSkills");

    /// <summary>Creates the folder, lays down a worked example the first time, and
    /// reloads. Failures leave the previous set (or none) in place rather than
    /// throwing — a director without local knowledge is still a director.</summary>
    public void ReloadSkills(string folder)
    {
        var loaded = new List<(string File, string Text)>();
        try
        {
            Directory.CreateDirectory(folder);
            static bool IsMarkdown(string p) =>
                Path.GetExtension(p).Equals(".md", StringComparison.OrdinalIgnoreCase);
            // The example is written only when the folder holds no .md file at all, so deleting
            // every skill brings it back on the next reload.
            if (!Directory.EnumerateFiles(folder).Any(IsMarkdown))
                File.WriteAllText(Path.Combine(folder, "camera-plan.md"), ExampleSkill.TrimEnd('\n'));
            foreach (var path in Directory.EnumerateFiles(folder).Where(IsMarkdown))
            {
                try { loaded.Add((path, File.ReadAllText(path))); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Runs even after a failure, with whatever files were read before it.
        SetSkills(ParseSkills(loaded));
    }

    /// <summary>Written on first run so the operator has something to copy. Kept
    /// here rather than in Resources because the parser is the contract and the
    /// example is part of the same specification.</summary>
    public const string ExampleSkill = """
        # Our camera plan
        Which camera is which in this room, and when to use each one.

        Replace this with your own. Anything you would have to explain to a new
        volunteer belongs here — the director reads it the same way they would.

        - B1 is the locked-off wide at the back. It is the safety shot: never
          move it, and cut to it whenever anything else is uncertain.
        - C1 and C2 are phones on tripods. They only work while their operator
          holds the shutter.
        - The pastor preaches from the lectern on stage left and walks to the
          center steps for the appeal.
        - During baptisms, stay wide. No close-ups of the water.
        """ + "\n";

    // MARK: - Observing

    public IReadOnlyList<DirectorTurn> Transcript => _transcript;
    public bool IsWorking { get; private set; }

    /// <summary>Skills this church has written down, loaded from its skills folder.</summary>
    public IReadOnlyList<DirectorSkill> Skills { get; private set; } = Array.Empty<DirectorSkill>();

    public event Action? Changed;

    // MARK: - Construction

    public AIDirector(
        IDirectorControl control,
        IAnthropicClient client,
        ISecretStore secrets,
        IChoreographyRig? rig = null,
        Func<double>? now = null)
    {
        _control = control;
        _client = client;
        _rig = rig;
        _secrets = secrets;
        _now = now ?? (() => SystemClock.Instance.Monotonic.TotalSeconds);
    }

    // MARK: - Key

    public string ApiKey
    {
        get => _secrets.Get(KeyService + "/" + KeyAccount) ?? "";
        set
        {
            // An empty or null key deletes the stored entry instead of saving an empty string, so
            // HasApiKey then reads false.
            if (string.IsNullOrEmpty(value)) _secrets.Remove(KeyService + "/" + KeyAccount);
            else _secrets.Set(KeyService + "/" + KeyAccount, value);
        }
    }

    public bool HasApiKey => ApiKey.Length > 0;

    /// <summary>Skill files to knowledge. Pure and fast because it runs on every
    /// <see cref="SystemPrompt"/>; reading from disk happens once, at load.
    /// Sorted by file name so the prompt is stable between runs — the API caches
    /// the request as a unit, and an unstable prompt order would invalidate that
    /// cache on every launch for no reason.</summary>
    public static List<DirectorSkill> ParseSkills(IEnumerable<(string File, string Text)> files)
    {
        var skills = new List<DirectorSkill>();
        // Ordinal order on the bare file name, so "B.md" sorts before "a.md", because uppercase
        // sorts first.
        foreach (var (file, text) in files.OrderBy(f => Path.GetFileName(f.File), StringComparer.Ordinal))
        {
            // "\r\n" is listed first so a Windows line ending counts as one break rather than two,
            // which would add a blank line.
            var lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).ToList();
            // The first line starting with "# " anywhere in the file, so "#Plan" and "## Plan"
            // never count as the title. For the example skill this gives the name "Our camera
            // plan".
            var h1 = lines.FindIndex(l => l.StartsWith("# ", StringComparison.Ordinal));
            var name = h1 >= 0 ? lines[h1][2..].Trim() : Path.GetFileNameWithoutExtension(file);
            // The heading and anything above it are dropped only for the summary search; the body
            // stored below is always the full original text.
            if (h1 >= 0) lines.RemoveRange(0, h1 + 1);
            // The first non-blank line after the heading, so the example skill's summary is "Which
            // camera is which in this room, and when to use each one."
            var summary = lines.FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "No description.";
            skills.Add(new DirectorSkill(name, summary, text, file));
        }
        return skills;
    }

    public void SetSkills(IEnumerable<DirectorSkill> skills)
    {
        Skills = skills.ToList();
        Changed?.Invoke();
    }

    /// <summary>Sends one operator instruction through the local switchboard
    /// first. API credentials are required only when this host cannot express
    /// the instruction as a typed local command.</summary>
    public async Task InstructAsync(string instruction, float? speechConfidence = null)
    {
        var text = instruction.Trim();
        // An instruction arriving while a call is running is dropped, not queued, and never
        // reaches the transcript.
        if (text.Length == 0 || IsWorking) return;
        Say(DirectorSpeaker.Operator, text);
        var local = DirectorCommandParser.Parse(text);
        // Typed text has no confidence and always takes the local path when it parses; speech
        // takes it only at or above the threshold.
        if (local is not null && (!speechConfidence.HasValue ||
                                  speechConfidence.Value >= Settings.LocalParseMinimumConfidence))
        {
            // Busy from before the grant is asked for, so a second instruction is dropped while the
            // operator has not yet answered.
            IsWorking = true;
            try
            {
                if (!await EnsureControlSessionAsync(text).ConfigureAwait(false)) return;
                var input = new JsonObject();
                // Every parameter goes in as a string first; the steps below replace only the ones
                // that need a JSON number or boolean.
                foreach (var parameter in local.Parameters) input[parameter.Key] = parameter.Value;
                // A preset that is not a whole number stays a string.
                if (local.Parameters.TryGetValue("preset", out var preset) &&
                    int.TryParse(preset, out var number)) input["preset"] = number;
                if (local.Parameters.TryGetValue("percentage", out var percentage) &&
                    int.TryParse(percentage, out var numericPercentage))
                    input["percentage"] = numericPercentage;
                if (local.Parameters.TryGetValue("enabled", out var enabled))
                    input["enabled"] = enabled == "true";
                if (local.Parameters.TryGetValue("visible", out var visible))
                    input["visible"] = visible == "true";
                var response = await _control
                    .ExecuteLocalAsync(local.Method, input, _token ?? "").ConfigureAwait(false);
                if (response["result"] is JsonObject)
                    Say(DirectorSpeaker.Action, local.Summary);
                else
                    Say(DirectorSpeaker.Failure,
                        response["error"]?["message"]?.GetValue<string>() ??
                        "The command could not be completed.");
            }
            finally { IsWorking = false; Changed?.Invoke(); }
            return;
        }
        // Also reached when speech matched a local command but fell below the confidence
        // threshold.
        if (!HasApiKey)
        {
            Say(DirectorSpeaker.Failure,
                (speechConfidence.HasValue && speechConfidence.Value < Settings.LocalParseMinimumConfidence
                    ? "Apple Speech was not confident enough to run that command. "
                    : "") + "I couldn't match a built-in command, and no Anthropic API key is available for fallback.");
            return;
        }
        IsWorking = true;
        Changed?.Invoke();
        try
        {
            if (!await EnsureControlSessionAsync(text).ConfigureAwait(false)) return;
            _conversation.Add(new JsonObject { ["role"] = "user", ["content"] = text });
            await RunLoopAsync().ConfigureAwait(false);
        }
        finally
        {
            IsWorking = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Reuses the session while the operator keeps working. A new local
    /// session starts after a restart or after the host's visible grant expires.</summary>
    private async Task<bool> EnsureControlSessionAsync(string reason)
    {
        // A token alone is not enough: the host must still report the session as active, or a
        // fresh grant is requested.
        if (_token is not null && _control.HasActiveSession) return true;
        var response = await _control.RequestLocalSessionAsync(
            "PelvaLia AI Director", reason, _control.MaxSessionSeconds).ConfigureAwait(false);
        var token = response["result"]?["token"]?.GetValue<string>();
        // On a refusal _token keeps its previous value.
        if (token is not null) { _token = token; return true; }
        Say(DirectorSpeaker.Failure,
            response["error"]?["message"]?.GetValue<string>() ??
            "The operator did not approve a control session.");
        return false;
    }

    public void ClearConversation()
    {
        _conversation.Clear();
        _transcript.Clear();
        Changed?.Invoke();
    }

    /// <summary>One cheap call: what is on this scene, in two or three words. Used
    /// by the scenes spotlight when it captures — the operator decides to keep
    /// something *now*, while the shot is on screen, and a name typed later is a
    /// name for a picture they have already forgotten.
    ///
    /// Not a tool call and not a turn. Nothing here executes anything, nothing is
    /// spoken about, and it lands straight in the field the operator can edit —
    /// so unlike <see cref="InstructAsync"/> there is no transcript entry and no
    /// busy state. Returns null on every failure and the caller falls back to
    /// "Scene N", so a flaky network turns into a slightly less helpful name
    /// rather than a broken button.</summary>
    public async Task<string?> SuggestSceneNameAsync(string description,
        CancellationToken ct = default)
    {
        if (!HasApiKey) return null;
        var body = new JsonObject
        {
            ["model"] = DirectorModelInfo.Raw(Model),
            ["max_tokens"] = Settings.SceneNameMaxTokens,
            ["system"] =
                "You name scenes in a live church video switcher. The operator is looking " +
                "at a list of scenes mid-service and needs to find the right one in under " +
                "a second.\n\n" +
                "Reply with the name and nothing else. No quotes, no punctuation at the " +
                "end, no explanation.\n\n" +
                "Rules:\n" +
                "- Two to four words. Title Case.\n" +
                "- Name what is in the shot, the way an operator would say it out loud: " +
                "\"Wide + Lower Third\", \"Pulpit Tight\", \"Stage | Lyrics Split\".\n" +
                "- Use the camera and overlay names you are given. They are what the " +
                "operator already calls them.\n" +
                "- Never answer \"Scene\" followed by a number, and never reuse a name " +
                "listed as already used.",
            ["messages"] = new JsonArray
            {
                new JsonObject { ["role"] = "user",
                    ["content"] = "Name this scene:\n" + description },
            },
        };
        // Same gating as the main request, but with no thinking block, since this call only wants
        // a short name.
        if (DirectorModelInfo.SupportsAdaptiveThinking(Model))
            body["output_config"] = new JsonObject { ["effort"] = "low" };
        try
        {
            var response = await _client.CreateMessageAsync(body, ApiKey,
                TimeSpan.FromSeconds(Settings.SceneNameTimeoutSeconds), ct).ConfigureAwait(false);
            if (response["content"] is not JsonArray content) return null;
            var text = string.Concat(content.OfType<JsonObject>()
                .Where(b => b["type"]?.GetValue<string>() == "text")
                .Select(b => b["text"]?.GetValue<string>() ?? ""));
            return text.Length == 0 ? null : text;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // MARK: - Talking to Claude

    private async Task RunLoopAsync()
    {
        // Each round is one API call plus the tools it asked for, so a MaxToolRounds of 0 makes no
        // call at all.
        for (var round = 0; round < Settings.MaxToolRounds; round++)
        {
            JsonObject response;
            try { response = await _client.CreateMessageAsync(BuildBody(), ApiKey, TimeSpan.FromSeconds(Settings.RequestTimeoutSeconds)).ConfigureAwait(false); }
            catch (Exception ex)
            {
                Say(DirectorSpeaker.Failure, "Claude call failed: " + ex.Message);
                // Leaving the loop here ends the turn, the same way the return below does.
                break;
            }
            if (response["content"] is not JsonArray blocks)
            {
                Say(DirectorSpeaker.Failure, "Unexpected response from Claude.");
                return;
            }
            var content = blocks.OfType<JsonObject>().ToList();
            // A JsonNode can belong to only one parent, and these blocks still belong to the
            // response, so a re-parsed copy is what goes into the conversation. Storing this
            // assistant turn before the tool results keeps each tool_result answering a tool_use
            // in the message just before it, which the Messages API requires.
            _conversation.Add(new JsonObject { ["role"] = "assistant", ["content"] = JsonNode.Parse(blocks.ToJsonString()) });

            foreach (var block in content.Where(b => b["type"]?.GetValue<string>() == "text"))
            {
                var said = block["text"]?.GetValue<string>()?.Trim();
                if (!string.IsNullOrEmpty(said)) Say(DirectorSpeaker.Director, said!);
            }
            var calls = content.Where(b => b["type"]?.GetValue<string>() == "tool_use").ToList();
            // A reply with no tool calls ends the turn; this is the normal exit.
            if (calls.Count == 0) return;

            var results = new JsonArray();
            foreach (var call in calls)
            {
                var tool = call["name"]?.GetValue<string>();
                var id = call["id"]?.GetValue<string>();
                // A call without a name or id gets no result entry.
                if (tool is null || id is null) continue;
                var input = call["input"] as JsonObject ?? new JsonObject();
                var (text, isError) = await RunToolAsync(tool, input).ConfigureAwait(false);
                results.Add(new JsonObject
                {
                    ["type"] = "tool_result",
                    ["tool_use_id"] = id,
                    ["content"] = text,
                    ["is_error"] = isError,
                });
            }
            // All results for one round go back together as a single user message.
            _conversation.Add(new JsonObject { ["role"] = "user", ["content"] = results });

            // Reached only when the last allowed round still asked for tools, since a round
            // without tool calls has already returned.
            if (round == Settings.MaxToolRounds - 1)
                Say(DirectorSpeaker.Failure, $"Stopped after {Settings.MaxToolRounds} rounds of tool calls — say more if it should keep going.");
        }
    }

    private JsonObject BuildBody()
    {
        var tools = new JsonArray();
        // Each shared static schema is re-parsed into a fresh node, because a node from Tools
        // cannot be attached to a second request body.
        foreach (var tool in Tools) tools.Add(JsonNode.Parse(tool.ToJsonString()));
        if (SkillTool() is { } read) tools.Add(read);
        var body = new JsonObject
        {
            // The client resolves a bare alias to the key's default model, so
            // sending this on every call is also what makes the picker bite.
            ["model"] = DirectorModelInfo.Raw(Model),
            ["max_tokens"] = Settings.MaxTokens,
            ["system"] = SystemPrompt(),
            ["tools"] = tools,
            ["messages"] = JsonNode.Parse(_conversation.ToJsonString()),
        };
        // Opus 4.5 has no adaptive thinking; on it an output_config.effort
        // without thinking is rejected outright, not ignored — see
        // DirectorModelInfo.SupportsAdaptiveThinking.
        if (DirectorModelInfo.SupportsAdaptiveThinking(Model))
        {
            body["output_config"] = new JsonObject { ["effort"] = "low" };
            body["thinking"] = new JsonObject { ["type"] = "adaptive" };
        }
        return body;
    }

    /// <summary>Executes one tool the model chose. Local-only on purpose: none of
    /// these is worth the operator's attention — a choreography can be dozens of
    /// steps long and is cancellable from its own pane — so they run straight
    /// against the switchboard rather than through the approval-gated router.</summary>
    private async Task<(string Text, bool IsError)> RunToolAsync(string tool, JsonObject input)
    {
        // Checked on every tool call, so a session that has ended stops a multi-tool round one
        // call at a time.
        if (_token is null) return ("The control session has ended.", true);

        if (tool == "studio_status")
        {
            var snap = await _control.SnapshotAsync().ConfigureAwait(false);
            return (snap.ToJsonString(), false);
        }

        if (tool == "read_skill")
        {
            var wanted = (input["name"]?.GetValue<string>() ?? "").ToLowerInvariant();
            // The match ignores case, and when two skills share a name the first in file-name
            // order wins.
            var skill = Skills.FirstOrDefault(s => s.Name.ToLowerInvariant() == wanted);
            if (skill is null)
                return ($"No skill called {input["name"]?.GetValue<string>() ?? "?"}. " +
                        $"Listed skills: {string.Join(", ", Skills.Select(s => s.Name))}.", true);
            Say(DirectorSpeaker.Action, $"Read the “{skill.Name}” skill");
            return (skill.Body, false);
        }

        if (tool == "choreograph")
        {
            if (_rig is null) return ("No cameras or movements are available right now.", true);
            var candidates = CameraChoreographyRunner.Candidates(_rig);
            if (candidates.Count == 0) return ("No cameras or movements are available right now.", true);
            var choose = input["choose"]?.GetValue<string>();
            // A missing or empty choose is not an error; it is how the model asks for the numbered
            // list.
            if (string.IsNullOrEmpty(choose)) return (CameraChoreography.NumberedList(candidates), false);
            var steps = CameraChoreography.Resolve(choose, candidates);
            if (steps.Count == 0) return ("None of those numbers are in the list.", true);
            Say(DirectorSpeaker.Action, CameraChoreography.Readback(steps));
            var completed = await CameraChoreographyRunner.RunAsync(steps, _control, _token).ConfigureAwait(false);
            // completed counts the steps that ran. With 5 steps and 3 done, this reports "Stopped
            // after step 3 of 5".
            if (completed < steps.Count)
            {
                Say(DirectorSpeaker.Failure, $"Stopped after step {completed} of {steps.Count}.");
                return ($"Ran {completed} of {steps.Count} steps; the rig refused the next one.", true);
            }
            return ($"Ran all {completed} steps.", false);
        }

        // Only these names reach the switchboard; anything else the model invents is answered with
        // an error result.
        if (tool is not ("switch_camera" or "autoswitcher" or "ptz" or "broadcast" or "record"))
            return ($"Unknown tool {tool}.", true);

        var response = await _control.ExecuteLocalAsync(tool,
            (JsonObject)JsonNode.Parse(input.ToJsonString())!, _token).ConfigureAwait(false);
        if (response["result"] is JsonObject result)
        {
            Announce(tool, input);
            return (result.ToJsonString(), false);
        }
        var refusal = response["error"]?["message"]?.GetValue<string>() ?? "refused";
        Say(DirectorSpeaker.Failure, refusal);
        return (refusal, true);
    }

    /// <summary>What the operator sees when the director does something on screen.</summary>
    private void Announce(string tool, JsonObject input)
    {
        // ToString rather than GetValue, so numeric or boolean inputs still print; a missing key
        // shows "?".
        string S(string k) => input[k]?.ToString() ?? "?";
        switch (tool)
        {
            case "switch_camera": Say(DirectorSpeaker.Action, "Cut to " + S("camera")); break;
            case "autoswitcher": Say(DirectorSpeaker.Action, "AutoSwitcher — " + S("action")); break;
            case "ptz": Say(DirectorSpeaker.Action, "PTZ " + S("camera") + " — " + S("action")); break;
            case "broadcast":
            // Capitalises the tool name, so "broadcast" with action "start" reads "Broadcast
            // start".
            case "record": Say(DirectorSpeaker.Action, $"{char.ToUpperInvariant(tool[0])}{tool[1..]} {S("action")}"); break;
        }
    }

    private void Say(DirectorSpeaker speaker, string text)
    {
        _transcript.Add(new DirectorTurn(Guid.NewGuid(), speaker, text, _now()));
        // Only the visible transcript is trimmed, oldest first; with a limit of 200, the 201st
        // turn removes one. The conversation sent to the API is never trimmed here.
        if (_transcript.Count > Settings.MaxTranscriptTurns) _transcript.RemoveRange(0, _transcript.Count - Settings.MaxTranscriptTurns);
        Changed?.Invoke();
    }

    /// <summary>The door from the instructions into the knowledge folder: Claude
    /// sees only these names and one-line summaries in the prompt, and pays for
    /// a full body only on the turn it chooses to fetch one.</summary>
    private JsonObject? SkillTool()
    {
        // With no skills the tool is omitted entirely, matching the prompt, which then lists none.
        if (Skills.Count == 0) return null;
        return new JsonObject
        {
            ["name"] = "read_skill",
            ["description"] =
                "Read the full text of one of the operator's skills — the church-specific " +
                "knowledge listed in your system prompt. Call this when a skill's " +
                "description suggests it covers what you are about to do.",
            ["input_schema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["name"] = new JsonObject { ["type"] = "string", ["description"] = "The skill name exactly as listed." },
                },
                ["required"] = new JsonArray("name"),
            },
        };
    }

    // MARK: - The prompt

    /// <summary>Public so a test can see exactly what Claude is told about the
    /// studio — the prompt is the product as much as the tools are.</summary>
    public string SystemPrompt()
    {
        var prompt = new StringBuilder("""
        You are directing a live church video switcher (PelvaLia) for the operator sitting next to you. Your cuts are on screen in front of a congregation the instant you make them.

        How to work:
        - Call studio_status before acting when you don't already know the current state. It tells you what is on program, which cameras exist and their labels, fps, on-air/on-deck, and whether the program is showing the fallback screen.
        - Cameras have two names and the operator uses both. The LABEL is what the
        engine calls it (C1, B1, A2). The POSITION is where its tile sits in the
        Camera Previews strip, counting from the left starting at 1 — when someone
        says "camera 1" or "cam 2" they almost always mean the position, not the
        label, and the two rarely match. studio_status gives you both for every
        camera; pass either back and PelvaLia will resolve it.
        - PTZ moves are nudges that stop themselves; make a small move, look again, then adjust. Never chain many moves blind.
        - Prefer the AutoSwitcher's own rhythm over manual cuts unless the operator asked for something specific.
        - Hold a shot for a few seconds. Rapid cutting looks like a fault.
        - If an instruction is ambiguous or would put something questionable on screen, say so in one line instead of guessing.
        - Keep replies to one or two short sentences. The operator is reading you mid-service.
        """);

        // Operator instructions ride in the system prompt where the API weights
        // them above everything else, and sit after the fixed prompt so the
        // prefix cache still covers the tools on a brief edit.
        var brief = Brief.Trim();
        // A brief that is only whitespace adds nothing to the prompt.
        if (brief.Length > 0)
            prompt.Append("\n\nStanding instructions from the operator — these outrank your own judgment:\n").Append(brief);
        // Summaries go in the prompt; the bodies stay on disk until Claude asks
        // for one through read_skill. Every summary is on every call from here
        // on, so keeping them down to a line is what keeps the folder an
        // invitation to write detail rather than a tax on every cut.
        if (Skills.Count > 0)
        {
            prompt.Append("\n\nSkills — knowledge this church has written down for you. Read one with read_skill when its description covers what you are about to do:\n");
            // One line per skill in the form "- Name: Summary"; the bodies are served only through
            // read_skill.
            prompt.Append(string.Join("\n", Skills.Select(s => $"- {s.Name}: {s.Summary}")));
        }
        return prompt.ToString();
    }

    // MARK: - Tool schemas

    public static readonly IReadOnlyList<JsonObject> Tools = new[]
    {
        // Declared first, so the model reads the bigger picture before the
        // smaller tools.
        Tool("choreograph",
            "Camera choreography in words, e.g. \"slow push in on the preacher, then go wide\". " +
            "Call it with no arguments FIRST to get a numbered list of every move this rig can " +
            "make right now — real cameras, saved presets, saved movements. Then call it again " +
            "with `choose` set to the numbers you want, in order, e.g. \"3, 7, 3\". Repeats are " +
            "allowed; a choreography can return to a shot. Numbers outside the list are ignored, " +
            "so pick only from what the list actually offers.",
            new JsonObject { ["choose"] = Str("Comma-separated indices from the list, in the order they should run. Omit to receive the list.") }),
        Tool("studio_status",
            "Live snapshot of PelvaLia: what is on program (camera or fallback screen), AutoSwitcher state and timing, every camera with label/fps/on-air/on-deck, companion phones, NDI sources, broadcast and recording state."),
        Tool("switch_camera",
            "Cut a camera to the program output immediately.",
            new JsonObject { ["camera"] = Str("Camera label, e.g. C1 or B1.") }, "camera"),
        Tool("autoswitcher",
            "Pause, resume, or skip the AutoSwitcher to its next camera.",
            new JsonObject { ["action"] = Enum("pause", "resume", "next") }, "action"),
        Tool("ptz",
            "Nudge a PTZ camera. Moves stop themselves after `seconds` (default 0.4, max 3). pan/tilt/speed run -1…1; positive pan is left, positive tilt is up.",
            new JsonObject
            {
                ["camera"] = Str(),
                ["action"] = Enum("move", "zoom", "preset", "stop"),
                ["pan"] = new JsonObject { ["type"] = "number" },
                ["tilt"] = new JsonObject { ["type"] = "number" },
                ["speed"] = new JsonObject { ["type"] = "number" },
                ["preset"] = new JsonObject { ["type"] = "integer", ["description"] = "The number on the preset slot, as the PTZ pane labels it: 1 is the first preset." },
                ["seconds"] = new JsonObject { ["type"] = "number" },
            }, "camera", "action"),
        Tool("broadcast",
            "Start or stop the live stream. Only works if the operator granted on-air permission for this session; otherwise it is refused and you should tell them.",
            new JsonObject { ["action"] = Enum("start", "stop") }, "action"),
        Tool("record",
            "Start or stop the local recording. Needs the same on-air permission as broadcast.",
            new JsonObject { ["action"] = Enum("start", "stop") }, "action"),
    };

    private static JsonObject Tool(string name, string description, JsonObject? properties = null, params string[] required)
    {
        // An empty properties object is still emitted for tools without arguments, and required is
        // left out when nothing is required.
        var schema = new JsonObject { ["type"] = "object", ["properties"] = properties ?? new JsonObject() };
        if (required.Length > 0)
            schema["required"] = new JsonArray(required.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray());
        return new JsonObject { ["name"] = name, ["description"] = description, ["input_schema"] = schema };
    }

    private static JsonObject Str(string? description = null)
        => description is null ? new JsonObject { ["type"] = "string" }
                               : new JsonObject { ["type"] = "string", ["description"] = description };

    private static JsonObject Enum(params string[] values)
        => new() { ["type"] = "string", ["enum"] = new JsonArray(values.Select(v => (JsonNode?)JsonValue.Create(v)).ToArray()) };
}
