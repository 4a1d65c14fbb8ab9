/*
 * Indexes the settings window's searchable entries, held in two static arrays, and answers
 * free-text queries against them. Search filters every query to the panes the current control
 * level shows. It then tries, in order, the whole phrase, all space-separated words inside one
 * entry, and finally word-by-word typo correction against a vocabulary built from the entries' own
 * words. Each stage returns as soon as it finds anything. The merged entry list and the vocabulary
 * are built lazily on first use and shared by every caller. Nearest ranks vocabulary terms using
 * the capped Distance, and PanesWithMatches is derived from Search rather than computed
 * separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Shell;

namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>
/// Search for the settings window: free text filtered down to the panes that contain a
/// match, and within those panes only the matching sections and rows.
/// </summary>
/// <remarks>
/// Nothing is stemmed. Matching is on the words as written. Typos are covered a
/// different way: a term with no *literal* match is corrected against
/// <see cref="Vocabulary"/>, and the correction is returned visibly rather than applied
/// silently, so the owner sees what was searched for instead and can retype.
/// </remarks>
public static class SettingsSearchIndex
{
    /// <summary>
    /// The merged, de-duplicated list behind All and Vocabulary. Lazy defers the Concat until the
    /// first read. Static field initializers run in textual order, so a plain initializer here
    /// would run before SectionEntries and RowEntries further down were assigned, and Concat would
    /// be handed null. GroupBy keeps groups in first-seen order and First() takes the earliest
    /// entry with each Id. Because SectionEntries is concatenated ahead of RowEntries, a section
    /// entry is kept over a row entry that shares its Id.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<SettingsSearchEntry>> AllEntries =
        new(() => SectionEntries.Concat(RowEntries)
            .GroupBy(e => e.Id)
            .Select(g => g.First())
            .ToList());

    // Drawn from the entries rather than kept as a second list, so a new entry is
    // a correctable term the moment it exists.
    private static readonly Lazy<HashSet<string>> Vocabulary = new(() =>
        AllEntries.Value.SelectMany(e => e.Words).SelectMany(Terms).ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// The individual terms in a text, the way both the index and the search read one:
    /// alphanumeric runs, lower-cased. Everything else is a separator — so
    /// "out-of-the-box" is four terms.
    /// </summary>
    public static IEnumerable<string> Terms(string text) =>
        text.ToLowerInvariant().SplitWhere(c => !char.IsLetterOrDigit(c)).Where(t => t.Length > 0);

    // Regex.Split keeps captured separators, which reads badly; scan for the words instead.
    private static string[] SplitWhere(this string s, Func<char, bool> separator)
    {
        // Every run between separators is collected here, including empty ones, and returned as an
        // array. Callers such as Terms filter out the empties.
        var parts = new List<string>();
        // start marks the first character of the run being scanned. It only moves forward, to just
        // past each separator found.
        var start = 0;
        // The loop runs one step past the last index so the final run, which has no separator
        // after it, is still flushed when i reaches s.Length. Worked example, "a--b": i=1 adds
        // "a", i=2 adds "" because two separators sit back to back, and i=4 (the end) adds "b". An
        // empty input gives one "" part.
        for (var i = 0; i <= s.Length; i++)
            if (i == s.Length || separator(s[i]))
            {
                // The range start..i excludes index i, so the separator itself never lands in a
                // part. When start equals i, the part is the empty string.
                parts.Add(s[start..i]);
                // Step past the separator so the next run begins on the character after it.
                start = i + 1;
            }

        // Parts come back in the order they appear in the text. Repeated words are not collapsed
        // here.
        return parts.ToArray();
    }

    /// <summary>
    /// The first read of this property forces the lazy build of the merged list. Later reads return
    /// the same list.
    /// </summary>
    public static IReadOnlyList<SettingsSearchEntry> All => AllEntries.Value;

    /// <summary>
    /// Searches in stages and stops at the first that finds anything: blank query, whole phrase,
    /// all words in one entry, then correction of unknown words. Corrections are returned only from
    /// the last stage, and only when it found entries. The default level of Full searches whatever
    /// SettingsPanes.Shown(Full) returns.
    /// </summary>
    public static SettingsSearchResult Search(string raw, ControlLevel level = ControlLevel.Full)
    {
        // What the current level shows at all, so a term that matched a hidden setting
        // cannot produce a result for something the owner cannot see.
        var shown = SettingsPanes.Shown(level).Select(p => p.Id).ToHashSet();
        // Every later stage, including the literal check inside the correction loop, searches only
        // this filtered list. Hidden entries therefore never appear in a result, whichever stage
        // produced it. The list keeps All's order, so results do too, except where the fallback
        // sorts them.
        var visible = All.Where(e => shown.Contains(e.PaneId)).ToList();

        // The query is trimmed and lower-cased but not split. The literal stage compares the whole
        // phrase as typed, spaces and punctuation included. ToLowerInvariant keeps the result
        // independent of the machine's culture setting.
        var query = raw.Trim().ToLowerInvariant();
        // A blank or whitespace-only query returns every visible entry with no corrections, so
        // clearing the search box brings back the full list for the level.
        if (query.Length == 0)
            return new SettingsSearchResult(visible, Array.Empty<(string, string)>());

        // The phrase as typed, lower-cased — the first preference, so a correct spelling
        // never triggers a correction.
        var literal = visible.Where(e => e.MatchesLiteral(query)).ToList();
        // Any hit on the whole phrase ends the search with no corrections, so the per-word stages
        // never run for a phrase some entry already matches.
        if (literal.Count > 0)
            return new SettingsSearchResult(literal, Array.Empty<(string, string)>());

        // Word by word, preferring an entry that carries every corrected word — "scripture
        // autodisplay" wants the setting called Scripture Auto-Display, not the base
        // Scripture pane beside it.
        var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Several words that each appear somewhere in one entry find that entry before
        // any of them is corrected.
        if (words.Length > 1)
        {
            // Each word must match the same entry, but they need not be adjacent or in order.
            // "scripture dwell" finds an entry that matches "scripture" and "dwell" separately.
            // The guard above skips this for a single word: the query is trimmed and split on
            // spaces, so a lone word equals the query and would only repeat the literal stage.
            var adjacent = visible.Where(e => words.All(e.MatchesLiteral)).ToList();
            // Words that all match literally somewhere in one entry win here, before any of them
            // is corrected.
            if (adjacent.Count > 0)
                return new SettingsSearchResult(adjacent, Array.Empty<(string, string)>());
        }

        // Pairs of the word as typed and its replacement. They go back to the caller so the owner
        // can see what was searched for instead.
        var corrections = new List<(string From, string To)>();
        // Holds every query word in order, either as typed or as corrected. This list, not the raw
        // words, drives the final matching.
        var fixedWords = new List<string>();
        // Words are handled one at a time and independently. A word's correction never depends on
        // its neighbours, and one uncorrectable word ends the whole search.
        foreach (var w in words)
        {
            // A word is left alone if it is a known term anywhere in the index, or if some visible
            // entry matches it literally. Vocabulary is drawn from all entries, including panes
            // this level hides. The literal check covers words that Vocabulary cannot hold:
            // "auto-display" matches literally, but Terms breaks it into "auto" and "display", so
            // the set never contains the hyphenated form.
            if (Vocabulary.Value.Contains(w) || visible.Any(e => e.MatchesLiteral(w)))
            {
                // A known word goes into the final word list unchanged and adds no correction.
                fixedWords.Add(w);
                // Skip the correction attempt for this word.
                continue;
            }

            // Looks for the closest vocabulary term within the length-scaled edit budget. For
            // example, "scripure" has eight letters, so its budget is 2, and it comes back as
            // "scripture", one insertion away.
            var nearest = Nearest(w);
            // A null means the word is under three characters or no term lies within budget. The
            // search then returns nothing at all, even if the other words were known or
            // correctable.
            if (nearest is null)
                return new SettingsSearchResult(Array.Empty<SettingsSearchEntry>(), Array.Empty<(string, string)>());
            // Record what was typed against what is searched instead, in query order.
            corrections.Add((w, nearest));
            // The corrected term takes the typed word's place in the final matching, so the typo
            // itself is never searched for.
            fixedWords.Add(nearest);
        }

        // Reaching this point with no corrections means every word was known, yet neither the
        // phrase nor all the words together matched a visible entry. That can happen when the
        // words belong to different entries, or when a word is only in Vocabulary through a hidden
        // pane. Nothing was corrected, so an empty result is returned.
        if (corrections.Count == 0)
            return new SettingsSearchResult(Array.Empty<SettingsSearchEntry>(), Array.Empty<(string, string)>());

        // All the corrected words, or — rarely, two corrections that interact — any one.
        var matches = visible.Where(e => fixedWords.All(e.MatchesLiteral)).ToList();
        // This fallback runs when the corrected words do not all occur in one entry. It takes
        // entries matching at least one of them and ranks them by how many they match. With words
        // {a, b, c}, an entry matching two comes before one matching one. OrderByDescending is a
        // stable sort, so entries with equal counts keep All's order.
        if (matches.Count == 0)
            matches = visible.Where(e => fixedWords.Any(e.MatchesLiteral))
                .OrderByDescending(e => fixedWords.Count(e.MatchesLiteral)).ToList();

        // Corrections travel only with results. An empty result carries none, so the window never
        // announces a correction that found nothing.
        return new SettingsSearchResult(matches, matches.Count == 0 ? Array.Empty<(string, string)>() : corrections);
    }

    /// <summary>Pane ids that contain at least one match — the selector's own test for
    /// what <see cref="Search"/> would return, so the two can never disagree.</summary>
    public static IReadOnlySet<string> PanesWithMatches(string raw, ControlLevel level = ControlLevel.Full) =>
        Search(raw, level).Entries.Select(e => e.PaneId).ToHashSet();

    /// <summary>
    /// The vocabulary word closest to <paramref name="word"/> in edit distance, or null
    /// when nothing is close enough to be a plausible typo.
    ///
    /// The distance budget scales with length: one edit for words under six characters,
    /// two from six up, because on a short word one edit is already most of the word.
    /// </summary>
    public static string? Nearest(string word)
    {
        // Words shorter than three characters are not typed wrong; they are fragments.
        if (word.Length < 3)
            return null;

        // The budget depends on the typed word's length alone. "vido" (4 letters) allows 1 edit,
        // and "straem" (6 letters) allows 2, enough for one transposition plus one more slip.
        var budget = word.Length >= 6 ? 2 : 1;
        // Stays null until some candidate comes within budget. If none does, the method returns
        // null, which Search treats as an uncorrectable word.
        string? best = null;
        // The MaxValue sentinel makes the first in-budget candidate win on cost < bestCost.
        // Because || short-circuits, that also keeps best! below from being read while best is
        // still null.
        var bestCost = int.MaxValue;
        // The set's enumeration order is unspecified. The tie-break below makes the winner the
        // same whatever order the terms come out in.
        foreach (var candidate in Vocabulary.Value)
        {
            // Edit distance is never less than the length difference, since only insertions and
            // deletions change length, by one each. Candidates further apart than the budget are
            // skipped without building a table. With "cam" (budget 1), "camera" is skipped
            // outright because it differs by 3.
            if (Math.Abs(candidate.Length - word.Length) > budget)
                continue;
            // Capped at the budget: most candidates are a long way off, and abandoning
            // those early is what keeps a keystroke cheap at this vocabulary's size.
            var cost = Distance(word, candidate, cap: budget);
            // Anything over budget, or costing more than the current best, is dropped. A candidate
            // at equal cost falls through to the tie-break: of two terms both one edit away, the
            // shorter one is kept, and between equal lengths the ordinally smaller one.
            if (cost > budget || cost > bestCost)
                continue;
            // Ties go to the shorter word, then to the ordinal first, so the answer does
            // not depend on the order of the set.
            if (cost < bestCost || candidate.Length < best!.Length
                || (candidate.Length == best.Length && string.CompareOrdinal(candidate, best) < 0))
            {
                // A strictly cheaper candidate, or an equally cheap one that wins the tie-break,
                // becomes the answer so far.
                best = candidate;
                // Lowering bestCost also tightens the filter above, so later candidates must match
                // or beat it.
                bestCost = cost;
            }
        }

        // Null when nothing in the vocabulary came within budget. Otherwise this is the cheapest
        // term, ties resolved by length and then ordinal order.
        return best;
    }

    /// <summary>Optimal string alignment distance, which counts a swapped pair of
    /// adjacent characters as one edit: how "straem" is one edit from "stream".</summary>
    public static int Distance(string a, string b, int cap = int.MaxValue)
    {
        // d[i, j] holds the distance between the first i characters of a and the first j of b. The
        // extra row and column stand for the empty prefixes. A new table of (a.Length+1) ×
        // (b.Length+1) cells is allocated on every call.
        var d = new int[a.Length + 1, b.Length + 1];
        // Turning i characters of a into an empty string takes i deletions.
        for (var i = 0; i <= a.Length; i++)
            d[i, 0] = i;
        // Building j characters of b from an empty string takes j insertions.
        for (var j = 0; j <= b.Length; j++)
            d[0, j] = j;

        // Rows follow a's characters. The cap check runs only after a whole row is filled, because
        // a row's minimum is known only then.
        for (var i = 1; i <= a.Length; i++)
        {
            // rowBest tracks the smallest cell in columns 1 and up of this row. Column 0 is left
            // out, since its value, i, is fixed.
            var rowBest = int.MaxValue;
            // Columns follow b's characters. Each cell depends only on cells above, to the left,
            // and up to two rows and columns back.
            for (var j = 1; j <= b.Length; j++)
            {
                // The comparison is exact, character by character, so case matters here. Search
                // lower-cases the query and Terms lower-cases the vocabulary, so both sides arrive
                // already lower-cased.
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Three ways into this cell: delete a's character (the cell above plus 1), insert
                // b's character (the cell to the left plus 1), or substitute or match (the
                // diagonal plus 0 or 1).
                var best = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                // When a's last two characters are b's last two swapped, the cell can also be
                // reached from two rows and columns back for one edit. Tracing "straem" against
                // "stream" at i=5, j=5: 'e' equals b[3] and 'a' equals b[4], so d[5,5] = d[3,3] +
                // 1 = 1. The matching final 'm' then gives d[6,6] = 1.
                if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                    best = Math.Min(best, d[i - 2, j - 2] + 1);
                // The cell's value is stored so later cells, including transpositions two rows
                // down, can build on it.
                d[i, j] = best;
                // The row's minimum feeds the early-exit check once the row is complete.
                rowBest = Math.Min(rowBest, best);
            }

            // A row that has passed the cap cannot come back under it, since an edit
            // never removes more than one unit of cost. The caller discards anything
            // past the cap, so finishing the table cannot change the answer.
            if (rowBest > cap)
                return cap + 1;
        }

        // The bottom-right cell is the full distance, reached only when no row went over the cap.
        // For "straem" and "stream" it is 1, within Nearest's budget of 2 for a six-letter word.
        return d[a.Length, b.Length];
    }

    // Every section, on the pane the reader selects for it. The words are what make
    // "streaming destination" or "dip to black" findable without knowing which
    // tab the control happens to live on.
    private static readonly SettingsSearchEntry[] SectionEntries =
    [
        new("general", "Layout", "", ["layout", "panes", "tray", "workspace", "mirrored", "extended"], "Choose how panels and trays are arranged", false),
        new("general", "Transitions", "", ["transition", "crossfade", "cut", "fade", "dissolve", "duration"], "Cut or crossfade between cameras, and how long it takes", false),
        new("general", "Media", "", ["media", "image", "video", "stills", "photo"], "How media behaves across the app", false),
        new("general", "Camera Tile", "", ["camera tile", "tile", "preview tile", "speed dial", "dial", "quality chip", "chip", "percentage", "click to override", "health"], "The speed dial, the quality chip and click-to-override on a preview", false),
        new("general", "Quality Chip Metric", "", ["quality", "chip", "percentage", "fps stability", "frame quality", "connection signal", "health"], "What the percentage chip in the corner of a preview reports", false),
        new("general", "Click to Override Preview", "", ["click", "override", "preview", "tap", "on air"], "Clicking a camera preview puts it On Air", false),
        new("general", "Interface", "", ["interface", "font", "size", "scale", "text", "big button", "large", "accessibility", "tooltip", "simple mode"], "Text size, big-button mode and tooltips", false),
        new("general", "Setup Checklist Banner", "", ["banner", "setup checklist", "checklist", "how long", "duration", "seconds"], "How long the checklist banner stays when Settings opens", false),
        new("general", "Confirmations", "", ["confirmation", "confirmations", "saved", "toast", "how long", "duration", "seconds"], "How long Saved and other confirmations stay on screen", false),
        new("general", "Remembered Cameras", "", ["remembered", "forget", "known cameras", "purge", "stale", "ghost"], "Forget cameras the app is still holding names for", false),
        new("general", "Behavior", "", ["behaviour", "behavior", "pause", "inactive", "idle", "autosave", "confirm", "dock", "bounce", "notification", "alert", "background", "tooltips", "tooltip", "hover", "hint", "delay"], "What the app does on its own while you are not touching it", false),
        new("general", "Language", "", ["language", "locale", "localization", "localisation", "translation"], "Pick the app's display language", false),
        new("general", "Control API", "", ["control", "api", "mcp", "automation", "remote control", "claude", "port"], "The local control API other tools drive PelvaLia with", false),

        new("liveCaptions", "Caption Vocabulary", "", ["caption", "captions", "subtitle", "subtitles", "vocabulary", "words", "names", "spelling", "transcription", "speech"], "Teach the recognizer names and words it keeps getting wrong", false),
        new("liveCaptions", "Caption Inheritance", "", ["caption", "captions", "inheritance", "inherit", "scene", "overlay"], "Which captions a scene inherits from the one before it", false),

        new("scriptureAutoDisplay", "Scripture Auto-Display", "", ["scripture", "bible", "verse", "verses", "passage", "reference", "kjv", "king james", "chapter", "sermon", "preaching", "recite", "recitation", "auto display", "auto-display", "book", "sticky call-outs", "unique verse", "false pop-ups", "armed", "recited words", "pill"], "Listen for a spoken reference and put the verse on your program output", false),
        new("scriptureAutoDisplay", "Listen For Scripture", "", ["scripture", "listen", "any verse", "any scripture", "call-outs", "callouts", "call out", "reference", "wait for callouts", "wordontop", "snapsermons"], "Listen for any scripture being read, for call-outs, or both", false),
        new("scriptureAutoDisplay", "When Scripture Displays", "", ["scripture", "display", "immediately", "recital", "being read", "confirm", "manual", "manual display", "wait for recital", "auto-display"], "Show scripture as soon as it's recognized, when it's being read, or when you confirm it", false),
        new("scriptureAutoDisplay", "Scripture Dwell Time", "", ["scripture", "bible", "verse", "dwell", "keep on screen", "how long", "linger", "timeout"], "How long a verse stays up after the speaker moves on", false),
        new("scriptureAutoDisplay", "Bible Version", "", ["bible", "version", "kjv", "king james", "translation", "scripture"], "King James Version is the translation auto-display recognizes", false),

        new("sports", "Instant Replay Buffer", "", ["replay", "instant replay", "buffer", "keyframe", "multi-angle", "angles", "scrub", "dial", "mark start", "mark end", "before", "after", "seconds", "sports"], "How far back every camera is held, and how replays play", false),
        new("sports", "Replay Indicator and Intro", "", ["replay", "indicator", "badge", "intro", "outro", "stinger", "sports"], "The REPLAY badge and the clips played before and after a replay", false),
        new("sports", "Play Review and Challenges", "", ["review", "challenge", "official review", "var", "under review", "ruling", "overturned", "referee", "review station", "sports"], "Challenge rules, the review clock and what Review Stations receive", false),
        new("sports", "Scorebug and Teams", "", ["scorebug", "scoreboard", "score", "team", "teams", "roster", "clock", "period", "style", "sports"], "The scorebug's look, the teams, and the game clock", false),
        new("sports", "Scoring Machine and Board Reader", "", ["fencing", "scoring machine", "cyrano", "serial", "repeater", "board reader", "ocr", "scoreboard camera"], "Read scores from a fencing machine or a camera on the gym scoreboard", false),
        new("sports", "Multi-View", "", ["multi-view", "multiview", "multi-strip", "multistrip", "views", "strips", "pistes", "courts", "grid", "tournament"], "Several cameras on program as tiles, each with its own scorebug", false),
        new("sports", "Game Cards and Sponsors", "", ["timeout", "halftime", "final", "card", "sponsor", "commercial", "break"], "Timeout, halftime and final cards, and the Sponsor Manager", false),
        new("sports", "Sports Camera Automation", "", ["camera automation", "auto switch", "game clock", "cut", "wide shot", "sports"], "Let the game clock and scoring plays pick the camera", false),
        new("sports", "Crowd Ducking and Sound Pads", "", ["crowd", "duck", "ducking", "sound pad", "sound pads", "horn", "audio", "sports"], "Lower the crowd under commentary and fire sound effects", false),
        new("sports", "Commentary Booth and Talkback", "", ["commentary", "commentator", "booth", "talkback", "mix-minus", "mix minus", "ifb", "return feed", "remote guest", "headphones"], "Remote commentators in the program, the booth's headphones and talkback", false),
        new("sports", "Clean Feed", "", ["clean feed", "no graphics", "ndi", "iso", "sports"], "A second output without the scorebug and graphics", false),

        new("video", "Camera List Order", "", ["camera", "list", "order", "sort", "auto-sort", "group", "arrange"], "Keep cameras grouped A→D, or arrange them by hand", false),
        new("video", "NDI Camera Recovery", "", ["ndi", "no video", "repair", "rebuild", "recovery", "local network", "frozen", "dark"], "How long an NDI camera may show no video before PelvaLia rebuilds it", false),
        new("video", "PTZ Control", "", ["ptz", "throttle", "command", "gap", "safety", "stop", "watchdog", "rate", "cinematic", "motion"], "How fast PelvaLia talks to PTZ cameras, and when a held move stops itself", false),
        new("video", "Broadcast Orientation", "", ["portrait", "vertical", "9:16", "landscape", "16:9", "orientation", "broadcast", "reels", "shorts", "tiktok"], "Send a 9:16 portrait program output instead of 16:9", false),
        new("video", "Letterbox Style", "", ["letterbox", "pillarbox", "portrait", "aspect", "blurred", "black bars", "fill", "phone video"], "How portrait or non-16:9 video fills the frame", false),
        new("video", "Frame Intelligence", "", ["frame", "intelligence", "auto-frame", "auto frame", "4k", "crop", "vision", "sampling", "interval", "AI-030", "auto-framing", "tracking", "AI-005", "AI-083", "watch program output", "screen guard", "menu bar", "finder", "file browser", "notification"], "How often the frame-intelligence pipeline samples the picture, plus 4K auto-framing, program-frame checks and screen-source guarding", false),

        new("defaultScreen", "Default Screen Media", "", ["default", "screen", "image", "video", "fallback", "placeholder", "holding slide", "no camera", "logo"], "Picture or video shown when no camera is on air", false),
        new("defaultScreen", "Default Screen Video Options", "", ["default", "screen", "video", "loop", "mute", "audio", "fallback"], "Looping and audio for the default-screen video", false),
        new("defaultScreen", "Minimum FPS", "", ["fps", "minimum", "frame rate", "threshold", "quality", "drop", "fallback", "stutter"], "Below this rate a camera shows the default screen instead", false),

        new("recording", "Recordings Folder", "", ["recording", "folder", "location", "save", "directory", "where", "disk"], "Where recordings get saved on disk", false),
        new("recording", "Recording Quality", "", ["recording", "quality", "resolution", "bitrate", "1080", "720", "4k"], "Resolution and bitrate for the program recording", false),
        new("recording", "Record Individual Feeds", "", ["individual", "feeds", "per camera", "iso", "isos", "multi-feed", "multitrack", "separate cameras"], "Save each camera as its own file alongside the program", false),
        new("recording", "Record Separate Audio", "", ["audio", "separate", "wav", "stems", "track", "sound file"], "Save audio as its own file alongside the video", false),
        new("recording", "Max Disk Usage", "", ["disk", "usage", "limit", "storage", "percent", "full", "space"], "Stop recording when the drive is this full", false),
        new("recording", "Stills Folder", "", ["still", "stills", "capture", "screenshot", "photo", "folder", "location"], "Where captured stills get saved", false),

        new("streaming", "Stream Quality", "", ["stream", "quality", "resolution", "1080", "720", "size", "fps", "frame rate", "bitrate", "audio quality"], "Resolution, frame rate and audio quality for the live stream", false),
        new("streaming", "Streaming Destinations", "", ["stream", "rtmp", "destination", "youtube", "facebook", "twitch", "key", "stream key", "rtmp key", "credential", "ingest", "server url", "url", "go live", "broadcast"], "Where your live broadcast goes — RTMP server URL and stream key", false),
        new("streaming", "NDI Output", "", ["ndi", "output", "network", "send", "virtual camera", "resolution"], "Publish the program output back onto the network as NDI", false),
        new("streaming", "RTSP Output", "", ["rtsp", "output", "network", "vlc", "obs", "nvr", "ffplay", "h.264", "stream url", "lan"], "Lets VLC, OBS or a recorder on your network play the program", false),
        new("streaming", "Streaming Announcements", "", ["announcement", "announce", "notify", "going live", "post", "social"], "Tell people when the broadcast starts", false),

        new("autoSwitcher", "Timing Algorithm", "", ["timing", "algorithm", "random", "rotation", "switching", "pace", "mode", "how often", "autoswitcher"], "How the AutoSwitcher decides when to change camera", false),
        new("autoSwitcher", "Group C/D Recording Requirement", "", ["group", "c", "d", "recording", "eligible", "require"], "Cameras in Groups C and D must be recording to be picked", false),
        new("autoSwitcher", "PTZ Restriction", "", ["ptz", "restriction", "block", "live", "on air", "move", "pan", "tilt", "zoom"], "Stop a camera being moved while it is on Program Output", false),
        new("autoSwitcher", "Camera Actions", "", ["camera actions", "movement", "movements", "preset", "sequence", "arm", "fire", "schedule", "action schedule"], "How built camera movements behave while the engine is running", false),
        new("autoSwitcher", "Stage Zone Detection", "", ["stage", "zone", "zones", "polygon", "presence", "person", "people", "face", "apple vision", "motion", "containment", "detect", "AI-043", "anticipatory", "auto-focus", "autofocus", "approaching", "watch the stage", "not the clock"], "Whether zones use Apple Vision to find people, or motion alone", false),
        new("autoSwitcher", "Fallback to Default Screen", "", ["fallback", "default screen", "no camera", "empty", "nothing eligible"], "What goes on air when no camera is eligible", false),

        new("companionDevices", "Companion Camera Server", "", ["companion", "iphone", "ipad", "android", "phone", "pair", "pairing", "connect", "mobile", "server", "port", "wireless"], "Pair a phone or tablet as a wireless camera", false),
        new("companionDevices", "Mounted Camera Movement", "", ["mounted", "movement", "tripod", "handheld", "shake", "stability"], "How a phone on a mount is treated compared with one in a hand", false),
        new("companionDevices", "Video Link Recovery", "", ["recovery", "reconnect", "reconnection", "drop", "dropout", "link", "wifi", "network", "lost connection", "rejoin", "lost", "silent", "heartbeat", "frame silence", "adaptive", "jitter"], "How a companion camera gets its picture back after a drop", false),
        new("connectionQuality", "Connection Quality", "", ["connection", "quality", "network", "wifi", "wi-fi", "round trip", "latency", "ping", "drops", "dropouts", "stalls", "signal", "router", "speed", "companion", "health"], "How well the companion cameras reach the Studio, and what to change", false),
        new("companionDevices", "Program Preview on Companions", "", ["program", "preview", "return feed", "companion", "phone", "see output"], "Send the program output back to the phones as a return feed", false),
        new("companionDevices", "Companion Clock Sync", "", ["clock", "sync", "time", "drift", "timestamp", "latency"], "Keep the phones' clocks in step with this computer", false),
        new("companionDevices", "Teleprompter on Companions", "", ["teleprompter", "prompter", "script", "lyrics", "notes", "read"], "Put the teleprompter on a companion camera's screen", false),
        new("companionDevices", "Pending Pairing Requests", "", ["pending", "request", "requests", "approve", "blocked", "allow", "trust"], "Approve or block phones asking to join", false),
        new("companionDevices", "Connected Companion Cameras", "", ["connected", "cameras", "devices", "list", "disconnect", "master mode"], "What is joined right now, and how to drop it", false),

        new("general", "Diagnostic Log", "", ["diagnostic", "diagnostics", "diagnostic log", "debug", "debugging", "debug log", "log", "logs", "logging", "support", "troubleshoot", "troubleshooting", "save log", "export log", "email support", "show in finder", "errors", "bug", "report a bug", "problem", "crash", "crash report"], "Save the diagnostic log to send to support, or show it in Finder", false),
        new("general", "Crash Report", "", ["crash", "crashed", "crashes", "crash report", "crash log", "debug", "debugging", "quit unexpectedly", "closed unexpectedly", "force quit", "freeze", "froze", "hang", "hung", "diagnostic", "diagnostics", "log", "logs", "support", "troubleshoot"], "Save a log that traces a crash to the app or to the Mac, and send it to support", false),
        new("general", "Last Session Closed Unexpectedly", "", ["crash", "crashed", "unclean exit", "did not close normally", "closed unexpectedly", "quit unexpectedly", "last session", "freeze", "hang", "debug", "diagnostic", "log"], "The notice shown after the app did not close normally, and where its log is", false),
        new("general", "Health Check Interval", "", ["health check", "health", "heartbeat", "watchdog", "interval", "seconds", "freeze", "hang", "hung", "debug", "diagnostic", "diagnostics", "crash", "log"], "How often the app records that it is still running, so a freeze or crash can be traced", false),
        new("general", "Performance In The Field", "", ["field performance", "verdict", "real services", "diagnostic", "diagnostics", "debug", "crash", "crashed", "support", "troubleshoot", "log", "logs", "health check"], "How this Mac has coped during real services, plus the diagnostic log and crash notice", false),
        new("general", "Lower Third Text", "", ["lower third", "lower thirds", "letters arrive", "letters", "glyph", "stagger", "name arrives", "animation", "typewriter", "reveal", "title", "speed", "all at once", "gently", "quickly", "normal"], "How a name arrives on the lower third, letter by letter or all at once", false),
        new("general", "Controls: Basic, More, Full", "", ["simple", "simple mode", "volunteer", "large buttons", "big buttons", "fewer settings", "beginner", "easy", "basic", "more", "full", "control level", "advanced", "lock", "passcode"], "How much of the app shows: Basic for volunteers, More for creative control, Full for everything", false),
        new("general", "Click Camera to Override", "", ["click", "override", "camera override", "preview click", "tap", "on air", "take"], "Clicking a camera preview puts that camera on air", false),
        new("general", "Pause When App Is Inactive", "", ["pause", "inactive", "background", "idle", "switch away", "cpu", "battery", "power"], "Pause live work while another app is in front", false),
        new("general", "Tooltips and Tips", "", ["tooltip", "tooltips", "hover", "hints", "show tips", "tips", "coach", "help"], "Hover tooltips and the hints shown after you have run a service", false),
        new("general", "Speed Dial", "", ["speed dial", "dial", "arc", "buttons on the dial", "learned order", "reset learned order", "fold shut", "camera actions", "preview button"], "The button on each camera preview that fans out your most-used actions", false),
        new("general", "Default Transition", "", ["default transition", "transition", "cut", "fade", "dip", "wipe", "dissolve", "style"], "The transition used when a camera or scene changes", false),
        new("general", "Dip Color", "", ["dip", "dip color", "dip to black", "dip to white", "color", "colour", "fade through"], "The color a dip transition passes through", false),
        new("general", "Control API Port", "", ["port", "control port", "apply", "listening", "pelvalia_control_url", "mcp", "api", "debug"], "The port other tools use to reach this app", false),
        new("general", "Allow Other Computers on This Network", "", ["lan", "network", "other computers", "remote", "mcp", "other machine", "ip address", "allow remote", "wifi"], "Let a computer on the network drive this app through the control API", false),
        new("general", "Hardware Control Panel", "", ["stream deck", "streamdeck", "hardware panel", "control panel", "panel key", "reveal", "copy", "regenerate", "key", "panel can start and stop the broadcast", "button box"], "Let a Stream Deck or similar panel control PelvaLia with its own key", false),
        new("general", "Updates", "", ["update", "updates", "check for updates", "check now", "version", "build", "download", "skip this version", "release", "new version", "upgrade", "check every", "direct"], "This copy's version, and how often it looks for a newer one", false),
        new("general", "Word On Top Devices", "", ["word on top", "wordontop", "studioconnect", "studio connect", "pair", "pairing code", "encrypted", "encryption", "tls", "approved devices", "handshake timeout", "remove device", "allowed devices", "secure"], "Pair and manage the Word On Top devices allowed to put content on program", false),

        new("scriptureAutoDisplay", "Show Heard Words on the Preview", "", ["debug", "debug overlay", "heard words", "recognizer", "microphone check", "transcript", "verbose", "scripture", "what it hears", "diagnostic"], "Overlay the words the recognizer hears so you can confirm the microphone works", false),
        new("scriptureAutoDisplay", "Test Speech Recognizer", "", ["test", "debug", "diagnostic", "diagnostics", "speech recognizer", "test scripture audio", "microphone", "lifecycle", "troubleshoot", "scripture"], "Run a check on the speech recognizer and the scripture audio path", false),
        new("scriptureAutoDisplay", "Speech Recognition Watchdog", "", ["restart", "stall", "stalled", "stops hearing words", "freeze", "hang", "recognition stalls", "cooldown", "restart after no words", "wait between restarts", "teleprompter", "follow speech"], "Restart speech recognition when it stops hearing words", false),

        new("snapPresenter", "SnapPresenter Bridge", "", ["bridge", "enable bridge", "connect", "connection", "retry", "retry every", "reconnect", "link", "not connected", "restart connection", "snappresenter"], "Turn the SnapPresenter bridge on, see whether it is connected, and retry it", false),
        new("snapPresenter", "How to Set Up SnapPresenter", "", ["setup", "set up", "guide", "instructions", "steps", "how to", "snappresenter"], "The five steps for connecting SnapPresenter", false),
        new("snapPresenter", "Receive Scripture from SnapSuite", "", ["receive", "wordontop", "word on top", "snapsermons", "suite link", "callout", "call-out", "scripture", "verse", "display immediately", "remove after reading"], "Accept scripture sent from WordOnTap, SnapSermons and SnapPresenter", false),
        new("snapPresenter", "SnapPresenter Automation", "", ["automation", "switch scene on song change", "lower third on song change", "recall ptz preset", "slide change", "song change", "auto scene", "auto lower third"], "What PelvaLia does by itself when SnapPresenter changes song or slide", false),
        new("snapPresenter", "Cues from SnapPresenter", "", ["cues", "cue", "camera cues", "ptz cues", "scene cues", "lyric cues", "audio cues", "audio profile", "follow snappresenter audio", "pause cues", "allow", "refuse"], "Which cues in a song file PelvaLia is allowed to act on", false),
        new("snapPresenter", "Recent Cues Log", "", ["recent cues", "cue log", "log", "debug", "history", "clear", "refused", "failed", "troubleshoot", "diagnostic"], "The latest cues received, and whether each was accepted or refused", false),
        new("snapPresenter", "Lyric Templates", "", ["lyric", "lyrics", "template", "templates", "style", "lower third", "font", "color", "restore built-in templates", "uppercase", "alignment"], "How a song's words are drawn on the lower third", false),
        new("snapPresenter", "PTZ Camera for Presets", "", ["ptz", "preset", "presets", "camera", "ptz camera", "slide change"], "Which PTZ camera recalls the presets SnapPresenter sends", false),
        new("snapPresenter", "Camera Roles", "", ["roles", "role", "take", "choir", "band", "pulpit", "add role", "clear", "camera names"], "Name a role such as CHOIR and choose which cameras fill it", false),
        new("snapPresenter", "Camera Labels", "", ["shot", "wide", "close", "close-up", "medium", "label", "labels", "shot type"], "Say which camera gives which shot, for {SHOT:CLOSE} cues", false),
        new("snapPresenter", "Following a Person", "", ["follow", "following", "person", "re-check", "vanish", "grace", "shortest shot", "tracking"], "How a cue that follows a person looks for them and how fast it may cut", false),
        new("snapPresenter", "Camera Moves for Cues", "", ["settle", "settling", "nudge", "take waits", "ptz", "move", "camera moves", "travel"], "How long a camera is assumed to take to move, and how long a nudge lasts", false),

        new("video", "Virtual PTZ", "", ["virtual ptz", "pan", "tilt", "zoom", "window", "digital ptz", "fixed camera", "pad", "speed", "preset glide", "smallest window", "resolution floor", "shots per second"], "Pan, tilt and zoom a window within a fixed camera's picture", false),
        new("video", "Upscaling", "", ["upscale", "upscaling", "metalfx", "sharpen", "small cameras", "720p", "enlarge", "soft"], "Sharpen a small camera picture when it is enlarged on program", false),
        new("video", "Camera Shake", "", ["shake", "camera shake", "handheld", "ease", "ramp", "movie pack", "wobble", "earthquake"], "How long Camera Shake takes to build and settle", false),
        new("video", "Crash Zoom", "", ["crash zoom", "crash", "zoom", "push in", "snap zoom", "hold", "creators pack", "punch"], "How fast the Crash Zoom pushes in, holds and eases back", false),
        new("video", "Cinematic", "", ["cinematic", "aspect mask", "aspect change", "black bars", "letterbox", "slate", "movie pack", "film look", "light leaks", "hero shot", "speed ramp", "freeze frame"], "Timing for the Movie Pack's cinematic looks and effects", false),
        new("video", "Light Leaks", "", ["light leak", "light leaks", "leak ramp", "leak hold", "leak fade", "flare", "film burn"], "How a light-leak burst builds, holds and fades", false),
        new("video", "Product Hero Shot", "", ["hero", "hero shot", "product", "push", "vignette", "glow", "hero hold", "hero release"], "How the product hero shot pushes in, holds and releases", false),
        new("video", "Speed Ramp", "", ["speed ramp", "slow motion", "slow-mo", "ramp clip", "ramp slows", "ramp recovers", "smooth from", "shutter floor", "frame rate"], "How much of the last seconds slow down, and how they ease in and out", false),
        new("video", "Freeze Frame", "", ["freeze", "freeze frame", "freeze hold", "name card", "name card slide", "still", "pause picture"], "How long Freeze Frame holds, and how its name card slides in", false),
        new("video", "Clapper Slate", "", ["slate", "clapper", "clap", "clap flash", "beep", "slate beep", "beep volume", "beep length", "slate hold", "tail slate"], "The clapper slate at the start of a recording, and its beep", false),
        new("video", "Camera Effects", "", ["effects", "matte", "matte refresh", "background", "blur", "text behind", "person", "creators pack", "punch in", "impact", "freeze", "shake", "flash"], "Timing for background and person effects, punch-ins and impact hits", false),
        new("video", "Punch In on Loud Moments", "", ["punch in", "loud", "loud moments", "zoom", "cooldown", "loud enough at", "punch in zoom", "punch in speed", "punch in hold", "punch in return", "audio reactive"], "Zoom in automatically when the room gets loud", false),
        new("video", "Impact Effects", "", ["impact", "hit", "freeze length", "shake length", "shake strength", "shake speed", "flash length", "flash", "freeze", "shake"], "How long and how hard the freeze, shake and flash hits are", false),

        new("recording", "Project Timecode", "", ["timecode", "frame rate", "29.97", "30", "24", "25", "start hour", "sidecar", "marker", "editor", "sync", "drift"], "The timecode rate and start hour stamped on recording markers", false),
        new("recording", "Recording Codec", "", ["codec", "hevc", "h264", "h.264", "prores", "encoder", "compression", "file size"], "The video codec used for the program recording", false),
        new("recording", "HDR Program Recording", "", ["hdr", "hlg", "10-bit", "10 bit", "hevc", "high dynamic range", "movie pack"], "Write the program file as 10-bit HEVC in HLG", false),
        new("recording", "Recording File Format", "", ["file format", "container", "mov", "mp4", "quicktime", "extension"], "The file type recordings are written as", false),
        new("recording", "Record a Vertical File", "", ["vertical", "portrait", "9:16", "reels", "shorts", "tiktok", "second file"], "Also write a vertical version of the program recording", false),

        new("streaming", "Stream Size", "", ["stream size", "resolution", "1080", "720", "480", "4k", "frame size", "bitrate", "bandwidth"], "The resolution the live stream is sent at", false),
        new("streaming", "Adaptive Bitrate", "", ["adapt", "adaptive", "adapt to the connection", "bitrate", "never fall below", "frame backlog", "frames waiting", "dropped frames", "stutter", "lag", "slow internet", "buffering", "upload speed", "speed test"], "Let the stream lower its own bitrate when the connection cannot keep up", false),
        new("streaming", "Start and Stop", "", ["confirm ingest", "ingest", "stop fade", "fade to black", "stop broadcast", "start broadcast", "go live", "end stream", "verify"], "How long the platform must take video before the stream counts, and the stop fade", false),
        new("streaming", "Live Chat Summary", "", ["chat", "live chat", "summarize", "youtube chat", "read chat", "questions", "quota", "comments"], "Summarize the YouTube chat while you are on air", false),

        new("autoSwitcher", "Cinematic Motion with the AutoSwitcher", "", ["cinematic motion", "saved motions", "ptz", "motion", "cuts to a camera", "movie pack", "off air", "start framing"], "Run each PTZ camera's saved motions when the AutoSwitcher cuts to it", false),
        new("autoSwitcher", "Zone Shortcut Settle", "", ["zone shortcut", "settle", "settled", "motion threshold", "confirmation window", "give up after", "sample rate", "cut away", "slow on-air move", "arm", "ptz recall"], "How a zone shortcut waits for the camera to stop moving before it cuts", false),
        new("autoSwitcher", "Engine Rate", "", ["engine rate", "hz", "evaluate", "handoffs", "snappier", "cpu", "tick", "rate"], "How often the AutoSwitcher engine evaluates handoffs", false),
        new("autoSwitcher", "Performance Mode", "", ["performance mode", "halve", "cpu", "older mac", "many cameras", "enhanced face detection rate", "face landmarks", "face detection", "slow", "lag"], "Halve engine and detector rates, or raise the face-detection rate", false),
        new("autoSwitcher", "Handoff Cooldown", "", ["handoff", "cooldown", "back and forth", "switching", "ignore changes", "empty delay", "face turn away", "handoff dwell", "freshness", "auto-drop", "slow tick"], "Seconds to ignore further changes after an automatic camera change", false),
        new("autoSwitcher", "Dark Feed Threshold", "", ["dark", "dark feed", "black", "brightness", "black frame", "dim", "worship lighting", "filtered"], "How dark a picture must be before the camera is filtered out", false),
        new("autoSwitcher", "Adapt to Camera Reliability", "", ["reliability", "adaptive fallback", "fastest fallback", "reliability window", "steady", "unreliable", "drop-outs", "flaps", "fallback"], "Give steady cameras a short fallback wait and flaky ones the full wait", false),
        new("autoSwitcher", "Action Schedule", "", ["action schedule", "schedule", "scheduled", "timeline", "window", "scroll", "warn before", "countdown", "cancel", "preset settle", "reach scan"], "How much of the Action Schedule shows, how far it scrolls and its warning", false),

        new("companionDevices", "Master Mode Previews", "", ["master mode", "previews", "thumbnails", "refresh", "refresh previews", "phone", "scene thumbnails"], "How often thumbnails on Master Mode phones update", false),
        new("companionDevices", "Companion Heartbeat", "", ["heartbeat", "heartbeat every", "freeze", "hang", "silent", "lost", "frame silence", "key proof", "audio level", "debug", "health check"], "How often a companion camera reports that it is still alive", false),
        new("companionDevices", "Silent before marking lost", "", ["silent", "marked lost", "lost", "disconnect", "drops", "reconnect", "slow camera", "timeout"], "Give slow cameras longer before they are marked lost", false),
        new("companionDevices", "Companion Instructions", "", ["instructions", "how to", "setup", "steps", "guide", "pair a phone"], "The steps for pairing a phone or tablet", false),
        new("companionDevices", "Blocked Requests", "", ["blocked", "unblock", "rejected", "denied", "block list"], "Phones that were blocked, and how to unblock them", false),

        new("sports", "Marking Automatically", "", ["mark", "marking", "automatic", "auto mark", "goal", "score", "replay", "sports"], "Mark replay start and end points without pressing a button", false),
        new("sports", "Slow Motion from Phones", "", ["slow motion", "slow-mo", "phone", "phones", "companion", "240", "high frame rate", "replay"], "Use a phone's high frame rate for slow-motion replays", false),
        new("sports", "Replay Seconds", "", ["replay seconds", "before", "after", "mark window", "sport", "seconds", "length"], "How many seconds a replay takes before and after the mark, per sport", false),
        new("sports", "Buffered Cameras", "", ["buffer", "buffered", "cameras", "status", "memory", "ram", "replay", "disk"], "Which cameras are being held for replay right now", false),
        new("sports", "Halftime and Commercial Break Timing", "", ["halftime", "commercial", "break", "timing", "steps", "timeout card", "final card", "seconds"], "How long the halftime and commercial-break cards run", false),
        new("sports", "Start Shot", "", ["start shot", "opening shot", "first camera", "kickoff", "tip-off", "sport", "camera"], "The camera shown when a game starts, per sport", false),
        new("sports", "Game Clock Timing", "", ["clock", "game clock", "timing", "period", "length", "countdown", "overtime"], "The game clock's timing and period lengths", false),

        new("modules", "Feature Packs", "", ["pack", "packs", "movie pack", "creators pack", "ministry", "churches", "sports pack", "purchase", "buy", "subscribe", "unlock", "modules", "add-on", "addon", "extra"], "Add tool sets on top of your subscription", false),
        new("modules", "Restore Purchases and Refresh", "", ["restore", "restore purchases", "refresh", "purchased", "reinstall", "new mac", "missing pack"], "Get back packs you already bought", false),

        new("subscription", "Subscription Plan", "", ["plan", "renews", "renewal", "expiration", "expire", "subscription", "license", "licence", "trial"], "Your current plan and when it renews", false),
        new("subscription", "Manage Subscription", "", ["manage", "cancel", "billing", "change plan", "restore purchases", "restore", "payment", "app store", "apple account"], "Open the subscription page, or restore a purchase", false),
    ];

    // Individual rows, under the section heading they sit beneath. Most carry no words of
    // their own and match on their label alone.
    private static readonly SettingsSearchEntry[] RowEntries =
    [
        // General
        new("general", "Allow other computers on this network", "", [], "", true),
        new("general", "Allow a hardware control panel", "", [], "", true),

        new("general", "Save Diagnostic Log…", "Performance In The Field", [], "", true),

        new("general", "Window Layout", "Layout", [], "", true),
        new("general", "Default Transition", "Transitions", [], "", true),
        new("general", "Dip Color", "Transitions", [], "", true),
        new("general", "Quality Chip", "Camera Tile", [], "", true),
        new("general", "Speed Dial on Camera Previews", "Camera Tile", [], "", true),
        new("general", "Reset Learned Order", "Camera Tile", [], "", true),
        new("general", "Show Tooltips on Hover", "Behavior", [], "", true),
        new("general", "Show Notifications When Something Needs You", "Behavior", [], "", true),
        new("general", "Pause When App Is Inactive", "Behavior", [], "", true),
        new("general", "Click Camera to Override", "Behavior", [], "", true),

        // Scripture Auto-Display
        new("scriptureAutoDisplay", "Scripture Auto-Display", "Scripture Auto-Display", [], "", true),
        new("scriptureAutoDisplay", "Any scripture being read", "Listen For", [], "", true),
        new("scriptureAutoDisplay", "Call-outs", "Listen For", [], "", true),
        new("scriptureAutoDisplay", "Send heard scripture to SnapPresenter and WordOnTop", "Share", [], "", true),
        new("scriptureAutoDisplay", "Show it", "Display", [], "", true),
        new("scriptureAutoDisplay", "Sticky Call-Outs", "Matching", [], "", true),
        new("scriptureAutoDisplay", "Show quickly after a spoken reference", "Matching", [], "", true),
        new("scriptureAutoDisplay", "Only when the words match a unique verse", "Matching", [], "", true),
        new("scriptureAutoDisplay", "Show heard words on the preview", "Troubleshooting", [], "", true),
        new("scriptureAutoDisplay", "Restart speech recognition when it stops hearing words", "", [], "", true),

        // Video
        new("video", "Auto-Sort Cameras by Group", "Camera List", [], "", true),

        new("video", "Gap between commands", "PTZ Control", [], "The shortest gap between two moves sent to the same PTZ camera. Faster repeats are dropped; a stop is always sent.", true),
        new("video", "Safety stop", "PTZ Control", [], "A held move that goes this long without a fresh command stops, so a camera never runs away if a button release is lost. Held controls re-send at a third of this.", true),
        new("video", "Arrow-key nudge", "PTZ Control", [], "How long one arrow-key press moves the camera in its detail view.", true),
        new("video", "Unmeasured camera rate", "PTZ Control", [], "Commands a second for a Camera Action on a camera whose safe rate has not been measured. A measured camera uses its own rate.", true),
        new("video", "Cinematic Motion check", "PTZ Control", [], "How often Cinematic Motion checks whether to start its next leg. Takes effect the next time it starts.", true),
        new("video", "Slowest-speed test", "PTZ Control", [], "How long Calibrate Camera… holds each speed while it looks for the slowest pan, tilt and zoom that move the camera. Each speed ends as soon as the picture moves.", true),
        new("video", "Camera reply wait", "PTZ Control", [], "How long to wait for a camera to report its color before Lock white balance holds it. A camera that does not answer in time is left as it is.", true),
        new("video", "Camera web request wait", "PTZ Control", [], "How long the camera brand panels wait for a camera's web or network control to answer before giving up.", true),
        new("video", "Camera status refresh", "PTZ Control", [], "How often the camera brand panels reread a camera's settings while they are on screen.", true),
        new("video", "Portrait Mode (9:16)", "Broadcast Orientation", [], "", true),
        new("video", "Letterbox Style", "Portrait Video Display", [], "", true),

        new("video", "Auto-Tracking follows", "Frame Intelligence", [], "", true),
        new("video", "Watch Program Output", "Frame Intelligence", [], "", true),
        new("video", "Watch Screen Sources (AI-083)", "Frame Intelligence", [], "", true),

        new("video", "Pan and tilt speed", "Virtual PTZ", [], "How far the window travels in a second with the pad held at full speed, measured in widths of the current shot — so a pan feels the same zoomed in or out.", true),
        new("video", "Zoom speed", "Virtual PTZ", [], "How quickly the window zooms with the zoom button held.", true),
        new("video", "Smallest window", "Virtual PTZ", [], "", true),
        new("video", "Preset glide", "Virtual PTZ", [], "How long recalling a preset takes to glide to its framing. 0 cuts straight there.", true),
        new("video", "Camera Action ease", "Virtual PTZ", [], "How long a Camera Action's push, pull, pan or tilt on a window takes to reach full speed, and to come to rest. 0 starts and stops abruptly. Never more than half the action's duration.", true),
        new("video", "Sharpen small cameras (MetalFX)", "Upscaling", [], "", true),
        new("video", "Shake ease", "Camera Shake", [], "How long Camera Shake takes to build when switched on, and to settle when switched off. 0 starts and stops at once. Switch it on per camera from the camera's Movement tab. Movie Pack.", true),
        new("video", "Crash zoom in", "Crash Zoom", [], "How long the Crash Zoom push-in takes. Very short is the point; 0 jumps straight in. Creators Pack.", true),
        new("video", "Crash zoom hold", "Crash Zoom", [], "How long Crash Zoom stays zoomed in. 0 holds until you fire it again. Creators Pack.", true),
        new("video", "Crash zoom out", "Crash Zoom", [], "How long Crash Zoom takes to ease back to the whole picture. 0 snaps back. Creators Pack.", true),
        new("video", "Aspect change", "Cinematic", [], "How long the black bars take to open or close when the Aspect Mask ratio changes or is switched on or off. 0 changes at once. Set the look per camera in the Cinematic pane. Movie Pack.", true),
        new("video", "Leak ramp", "Cinematic", [], "How long a Light Leaks burst takes to build from nothing to full strength. 0 is instant. Movie Pack.", true),
        new("video", "Leak hold", "Cinematic", [], "How long a Light Leaks burst stays at full strength before it fades. Movie Pack.", true),
        new("video", "Leak fade", "Cinematic", [], "How long a Light Leaks burst takes to fade away. 0 ends it at once. Movie Pack.", true),
        new("video", "Hero push", "Cinematic", [], "How long the Product Hero Shot push-in, vignette and glow take to build. Movie Pack.", true),
        new("video", "Hero hold", "Cinematic", [], "How long the Product Hero Shot holds at full push before it releases. Movie Pack.", true),
        new("video", "Hero release", "Cinematic", [], "How long the Product Hero Shot takes to ease back out. 0 snaps back. Movie Pack.", true),
        new("video", "Shutter floor", "Cinematic", [], "The slowest Shutter Angle may hold a camera's picture when the angle is under 180 degrees. Higher keeps motion smoother; lower strobes harder. A slow camera is never held further. Movie Pack.", true),
        new("video", "Ramp clip", "Cinematic", [], "How many of the last seconds Speed Ramp cuts from the camera. Limited to what the replay buffer has kept. Movie Pack.", true),
        new("video", "Ramp slow speed", "Cinematic", [], "How fast the slow part of a Speed Ramp plays, as a share of real time: 25% is a quarter speed. Movie Pack.", true),
        new("video", "Ramp slows at", "Cinematic", [], "How far into the clip the Speed Ramp starts to slow down. Before that it plays in real time. Movie Pack.", true),
        new("video", "Ramp slows over", "Cinematic", [], "How long the Speed Ramp takes to ease from real time into slow motion. Movie Pack.", true),
        new("video", "Ramp recovers over", "Cinematic", [], "How long the end of the clip takes to ease from slow motion back to real time. Movie Pack.", true),
        new("video", "Smooth from", "Cinematic", [], "A camera measured below this frame rate gets a warning on the Speed Ramp card, because its slow motion will look steppy. Movie Pack.", true),
        new("video", "Freeze hold", "Cinematic", [], "How long Freeze Frame holds before it lets go. 0 holds until you press it again. Movie Pack.", true),
        new("video", "Name card slide", "Cinematic", [], "How long the Freeze Frame name card takes to slide in. 0 puts it up at once. Movie Pack.", true),
        new("video", "Slate hold", "Cinematic", [], "How long the clapper slate shows at the start of a recording before the clap. Movie Pack.", true),
        new("video", "Tail slate hold", "Cinematic", [], "How long the upside-down tail slate shows before Stop Recording takes effect. Movie Pack.", true),
        new("video", "Clap flash", "Cinematic", [], "How long the white clap flash lasts at the end of a slate. Movie Pack.", true),
        new("video", "Beep volume", "Cinematic", [], "How loud the slate's clap beep is. It stays silent while streaming or sending NDI, so it never goes out live; the white clap flash still marks sync. Movie Pack.", true),
        new("video", "Beep length", "Cinematic", [], "How long the slate's clap beep sounds. Movie Pack.", true),
        new("video", "Slate beep", "Cinematic", [], "", true),
        new("video", "Matte refresh", "Camera Effects", ["matte", "mask", "segmentation", "background", "responsiveness", "person", "cutout"], "How often each camera finds the person for background effects and text behind them. Shorter follows movement more tightly and uses more of the Mac. Set the effects per camera in the camera's Effects tab.", true),
        new("video", "Punch In zoom", "Camera Effects", ["punch in", "zoom", "face", "crop"], "How far Punch In zooms toward the face.", true),
        new("video", "Punch In speed", "Camera Effects", ["punch in", "ease", "snap"], "How long the snap in takes. 0 cuts straight in.", true),
        new("video", "Punch In hold", "Camera Effects", ["punch in", "hold"], "How long it stays in before easing back. Press ⌃⌥P again to come back early.", true),
        new("video", "Punch In return", "Camera Effects", ["punch in", "ease back"], "How long the ease back to the whole picture takes. 0 cuts straight back.", true),
        new("video", "Punch In on loud moments", "", [], "", true),
        new("video", "Loud enough at", "Camera Effects", [], "Punches in on the live camera when the program's momentary loudness rises past this. Normal speech is around −23; a shout or a big laugh is above −14.", true),
        new("video", "Loud moment cooldown", "Camera Effects", [], "The least time between two automatic punch-ins.", true),
        new("video", "Freeze length", "", [], "How long ⌃⌥Z holds the program on one frame. Press again to let go early.", true),
        new("video", "Shake length", "Camera Effects", [], "How long the ⌃⌥K camera hit takes to settle.", true),
        new("video", "Shake strength", "Camera Effects", [], "How hard the hit is. The picture zooms in a touch so no edge ever shows.", true),
        new("video", "Shake speed", "Camera Effects", [], "How fast the hit jitters.", true),
        new("video", "Flash length", "Camera Effects", [], "How long the ⌃⌥F white flash takes to fade.", true),
        new("defaultScreen", "Loop video", "Program Highlights", [], "", true),
        new("defaultScreen", "Mute audio", "Program Highlights", [], "", true),
        new("defaultScreen", "Require Group C/D to be recording", "Program Highlights", [], "", true),

        // Recording
        new("recording", "Recording Directory", "Output Location", [], "", true),
        new("recording", "HDR program recording (HLG)", "Program Recording Quality", [], "", true),
        new("recording", "Also record a vertical file", "Program Recording Quality", [], "", true),
        new("recording", "Frame Rate", "Project Timecode", [], "", true),
        new("recording", "Download later", "Multi-Feed Recording", [], "", true),
        new("recording", "Wait to receive companion camera downloads until not recording", "Multi-Feed Recording", [], "", true),
        new("recording", "Save audio as a separate file", "Separate Audio File", [], "", true),
        new("recording", "Format", "Separate Audio File", [], "", true),
        new("recording", "Audio Source", "Separate Audio File", [], "", true),
        new("recording", "Reset", "Stills Location", [], "", true),

        // Streaming
        new("streaming", "Let the Stream Adapt to the Connection", "Stream Quality", [], "", true),
        new("streaming", "Confirm ingest after", "Start and Stop", [], "How long the platform must keep taking our video before the stream counts as received. Applies from the next broadcast.", true),
        new("streaming", "Keep reconnecting for", "Start and Stop", [], "When a destination's connection drops mid-broadcast, PelvaLia redials it with the same stream key for this long so the same live event resumes; other destinations keep streaming. Off leaves it down. Applies from the next broadcast.", true),
        new("streaming", "Stop fade", "Start and Stop", [], "How long Stop Broadcast with Fade takes to fade program to black before the stream ends. 0 ends at once.", true),
        new("streaming", "Line up cameras and sound", "Picture and Sound", [], "", true),
        new("streaming", "Hold back at most", "Picture and Sound", [], "A camera later than this is shown as late as it is rather than holding the whole stream back further.", true),
        new("streaming", "Sound fine-tune", "Picture and Sound", [], "If lips still look early or late on the stream, move the sound later (+) or earlier (−). Covers the part of a camera's delay PelvaLia can't measure, such as an NDI camera's own encoding.", true),
        new("streaming", "Summarize live chat", "Live Chat", [], "", true),
        new("streaming", "Read chat every", "Live Chat", [], "Each read uses YouTube API quota, which also schedules and starts broadcasts. Never faster than YouTube asks.", true),
        new("streaming", "Add Your First Destination", "Program Highlights", [], "", true),
        new("streaming", "Paste token from SnapSplash", "Streaming Announcements", [], "", true),
        new("streaming", "Kingdom Connect member notifications", "Streaming Announcements", [], "", true),
        new("streaming", "Email church members and subscribers", "Streaming Announcements", [], "", true),
        new("streaming", "Text opted-in church members and subscribers", "Streaming Announcements", [], "", true),
        new("streaming", "Switch account", "Program Highlights", [], "", true),
        new("streaming", "Disconnect", "Program Highlights", [], "", true),
        new("streaming", "Broadcast visibility", "Program Highlights", [], "", true),
        new("streaming", "Switch Google account", "Program Highlights", [], "", true),
        new("streaming", "Reset", "Program Highlights", [], "", true),

        // AutoSwitcher
        new("autoSwitcher", "Follow whoever is talking", "Talker Follow", [], "", true),
        new("autoSwitcher", "Mode", "", [], "", true),
        new("autoSwitcher", "Require Group C/D to be recording", "", [], "", true),
        new("autoSwitcher", "Block PTZ while camera is live on Program Output", "PTZ Restriction", [], "", true),
        new("autoSwitcher", "Allow exception when camera is in Override", "PTZ Restriction", [], "", true),
        new("autoSwitcher", "Run saved Cinematic Motions when the AutoSwitcher cuts to a camera", "Cinematic Motion", [], "", true),
        new("autoSwitcher", "Use person detection (Vision)", "Stage Zone Detection", [], "", true),
        new("autoSwitcher", "Watch the Stage, Not the Clock (AI-043)", "Stage Zone Detection", [], "", true),
        new("autoSwitcher", "Containment shape", "Stage Zone Detection", [], "", true),
        new("autoSwitcher", "Engine rate", "Stage Zone Detection", [], "", true),
        new("autoSwitcher", "Performance mode", "Stage Zone Detection", [], "", true),
        new("autoSwitcher", "Enhanced face detection rate", "Stage Zone Detection", [], "", true),

        new("autoSwitcher", "Adapt to Camera Reliability", "Fallback to Default Screen", [], "", true),

        // Companion devices
        new("companionDevices", "Allow unencrypted companions (older app versions)", "Companion Camera Server", [], "", true),
        new("companionDevices", "Cut away instantly when a mounted camera moves", "Mounted Camera Movement", [], "", true),

        new("companionDevices", "Maximum frame rate", "Program Preview Streaming", [], "", true),
        new("companionDevices", "Maximum resolution", "Program Preview Streaming", [], "", true),
        new("companionDevices", "Unblock", "Blocked Requests", [], "", true),

        // Connection quality
        new("connectionQuality", "Show Signal Strength", "Right now", [], "", true),

        new("connectionQuality", "Camera settings", "Cameras", [], "", true),

        // RTSP
        new("streaming", "Enable RTSP Output", "", [], "", true),
        new("streaming", "Require password", "", [], "", true),

        new("general", "This Copy", "Updates", [], "", true),
        new("general", "Update address", "Updates", [], "", true),
        new("general", "Download", "Updates", [], "", true),
        new("general", "Skip This Version", "Updates", [], "", true),

        // Subscription
        new("subscription", "Manage Subscription", "", [], "", true),
        new("subscription", "Restore Purchases", "", [], "", true),

        // Sports
        new("sports", "Keep every camera's recent seconds ready to replay", "Instant Replay", [], "", true),
        new("sports", "Buffer length", "Instant Replay", ["replay", "memory", "seconds"], "How far back every camera is held. Longer costs more memory per camera.", true),
        new("sports", "Slow-motion speed", "Instant Replay", ["replay", "slow mo", "slow motion"], "How fast a slow-motion replay plays, as a share of real time.", true),
        new("sports", "Crowd sound", "Instant Replay", [], "How loud the replay's crowd sound plays under live commentary. Mark crowd microphones with the Crowd role in the Audio Mixer.", true),
        new("sports", "Multi-angle cameras", "Instant Replay", [], "How many cameras a replay plays with the Angles pill on, one after another — the live camera first.", true),
        new("sports", "Keyframe interval", "Instant Replay", [], "A replay can only begin on a keyframe, so this is how close to the moment it starts. Shorter costs a little more memory. Changing it restarts the buffer.", true),
        new("sports", "Scrub dial", "Instant Replay", [], "How far one full turn of the scrub dial moves a replay.", true),
        new("sports", "Mark Start when the scoring machine starts an action or the game clock starts", "Marking Automatically", [], "", true),
        new("sports", "Mark End when a fencing touch lamp lights", "Marking Automatically", [], "", true),
        new("sports", "Mark End when the game clock stops", "Marking Automatically", [], "", true),
        new("sports", "Clip length", "Slow Motion from Phones", [], "How long a phone records when asked for a slow-motion clip (right-click the phone's tile › Sports).", true),
        new("sports", "Frame rate", "Slow Motion from Phones", [], "", true),
        new("sports", "Wait for the clip", "Slow Motion from Phones", [], "How long after recording ends to wait for the clip before saying it did not come. A slow network needs longer.", true),
        new("sports", "Sport", "Replay Seconds", [], "", true),
        new("sports", "Show", "Replay Indicator", [], "", true),
        new("sports", "Text", "Replay Indicator", [], "", true),
        new("sports", "REPLAY", "Replay Indicator", [], "", true),
        new("sports", "Badge color", "Replay Indicator", [], "", true),
        new("sports", "Position", "Replay Indicator", [], "", true),
        new("sports", "Size", "Replay Indicator", [], "Width of the indicator as a share of the picture.", true),
        new("sports", "Timeout card", "Game Cards", [], "How long the timeout card stays on program. 0 keeps it up until Resume. FINAL stays until Resume, and so does Halftime unless it runs as steps.", true),
        new("sports", "Card fade", "Game Cards", [], "How long a game card takes to fade in and out.", true),
        new("sports", "Timeout card position", "Game Cards", [], "", true),
        new("sports", "Sponsor Manager…", "Game Cards", [], "", true),
        new("sports", "Preview before Take", "Preview", [], "", true),
        new("sports", "Run halftime as steps", "Halftime", [], "", true),
        new("sports", "Halftime card", "Halftime", [], "How long the HALFTIME card stays up before the next step. 0 waits for Skip.", true),
        new("sports", "Return countdown", "Halftime", [], "The card counts down to play, then play resumes. 0 waits for Skip.", true),
        new("sports", "Break length", "Commercial Break Timing", [], "What the break timeline counts down to. Commercials that run longer push the return back.", true),
        new("sports", "Back to live when the countdown ends", "Commercial Break Timing", [], "", true),
        new("sports", "Refresh", "Buffered Cameras", [], "", true),
        new("sports", "Show Replays Folder", "Buffered Cameras", [], "", true),
        new("sports", "Follow the game when choosing cameras", "Camera Automation", [], "", true),
        new("sports", "Fencing: hold the shot through each action", "Camera Automation", [], "", true),
        new("sports", "Longest hold", "Camera Automation", [], "From Fence! no cut is made until a lamp lights or the clock stops — or this long has passed.", true),
        new("sports", "OBSBOT cameras track only while play is live", "Camera Automation", [], "", true),
        new("sports", "Also cut to it when the scoring machine starts an action or the game clock starts", "", [], "", true),
        new("sports", "Lower the crowd while an announcer talks", "Crowd Ducking", [], "", true),
        new("sports", "Duck depth", "Crowd Ducking", [], "How far the crowd drops while an announcer talks.", true),
        new("sports", "Talking above", "Crowd Ducking", [], "An announcer microphone louder than this counts as talking.", true),
        new("sports", "Down in", "Crowd Ducking", [], "How fast the crowd goes down when an announcer starts.", true),
        new("sports", "Hold", "Crowd Ducking", [], "How long the crowd stays down after the announcer stops.", true),
        new("sports", "Back up in", "Crowd Ducking", [], "How fast the crowd comes back up after the hold.", true),
        new("sports", "Title", "Sound Pads", [], "", true),
        new("sports", "Add Sound…", "Sound Pads", [], "", true),
        new("sports", "Pads respond within", "Sound Pads", [], "How soon a pad stops on a second tap, and joins one already playing. Longer rides out a busy computer without gaps.", true),
        new("sports", "Hear pads on this computer when its speakers are muted", "Sound Pads", [], "", true),
        new("sports", "Send a clean feed over NDI", "Clean Feed", [], "", true),
        new("sports", "NDI name", "Clean Feed", [], "", true),
        new("sports", "PelvaLia Clean", "Clean Feed", [], "", true),
        new("sports", "Record a clean feed beside the program recording", "Clean Feed", [], "", true),
        new("sports", "Name", "Views", [], "", true),
        new("sports", "Piste", "Views", [], "", true),
        new("sports", "Camera", "Views", [], "", true),
        new("sports", "Add View", "Views", [], "", true),
        new("sports", "Zoom to a tile", "The Grid", [], "How long program takes to zoom in to a view, and back out to all of them.", true),
        new("sports", "Wait for every camera", "The Grid", [], "On Show, the current shot stays on program until every view's camera has a live picture, so the grid goes up whole. This is the longest it waits for one that doesn't.", true),
        new("sports", "Small scorebug on each tile", "The Grid", [], "", true),
        new("sports", "Audio follows the picked view", "The Grid", [], "", true),
        new("sports", "Frame time the grid may use", "The Grid", [], "While the grid is up, each program frame is timed. Views that would push it past this share of the frame's time are left off rather than drop frames.", true),
        new("sports", "Remote guests' voices go into the program", "Remote Commentators", [], "", true),
        new("sports", "Send remote commentators a return feed", "Remote Commentators", [], "", true),
        new("sports", "Booth headphones", "Booth", [], "", true),
        new("sports", "Program in the booth", "Booth", [], "The finished program, on the booth's own output device.", true),
        new("sports", "Talkback microphone", "Talkback", [], "", true),
        new("sports", "Talkback level", "Talkback", [], "How loud the producer is in the booth.", true),
        new("sports", "Program drops by", "Talkback", [], "How far the program in the booth drops while the producer talks.", true),
        new("sports", "Talkback also reaches remote commentators", "Talkback", [], "", true),
        new("sports", "Rules", "Challenge Rules", [], "", true),
        new("sports", "Show the review clock on program", "On Program", [], "", true),
        new("sports", "Bug text", "On Program", [], "", true),
        new("sports", "Review clock", "On Program", [], "How long the officials have. The clock runs on this computer and the Review Stations, and on program when shown.", true),
        new("sports", "Ruling on program", "On Program", [], "How long the ruling — CALL STANDS, CALL OVERTURNED — replaces the bug.", true),
        new("sports", "Before the play", "The Play", [], "How far before Mark Action Start the review clips begin.", true),
        new("sports", "Without a mark", "The Play", [], "How far back the clips reach when the play was not marked.", true),
        new("sports", "Angles", "The Play", [], "The most cameras sent for review — the live camera first.", true),
        new("sports", "Picture size", "Review Stations", [], "", true),
        new("sports", "Largest angle", "Review Stations", [], "The most one angle may weigh. A long play gets a lower bit rate, then a smaller picture, to stay inside it.", true),
        new("sports", "Keyframe interval", "Review Stations", [], "Shorter lets the tablet land on any frame faster while scrubbing, and costs more bytes.", true),
        new("sports", "Piece size", "Review Stations", [], "Clips travel in pieces of this size. Smaller keeps the link quicker to answer on a weak network.", true),
        new("sports", "View reports", "Review Stations", [], "How often a Review Station reports what it shows, and a Replay station sends its drawing while it is on air. Shorter follows more closely.", true),
        new("sports", "Not responding after", "Review Stations", [], "A Review Station silent this long is marked as not responding in the Sports pane.", true),
        new("sports", "A won challenge is kept", "", [], "", true),
        new("sports", "Ruling", "", [], "", true),
        new("sports", "Add Ruling", "", [], "", true),
        new("sports", "Style", "Scorebug", [], "", true),
        new("sports", "Scorebug Builder…", "Scorebug", [], "", true),
        new("sports", "Corner", "Scorebug", [], "", true),
        new("sports", "Width", "Scorebug", [], "", true),
        new("sports", "Sport", "Scorebug", [], "", true),
        new("sports", "Team Library…", "Teams", [], "", true),
        new("sports", "Short name", "", [], "", true),
        new("sports", "Read the scoring machine over the network", "Fencing Scoring Machine (Network)", [], "", true),
        new("sports", "Machine address", "Fencing Scoring Machine (Network)", [], "", true),
        new("sports", "Machine IP address", "Fencing Scoring Machine (Network)", [], "", true),
        new("sports", "Piste", "Fencing Scoring Machine (Network)", [], "", true),
        new("sports", "1", "Fencing Scoring Machine (Network)", [], "", true),
        new("sports", "Port", "Fencing Scoring Machine (Network)", [], "", true),
        new("sports", "50100", "Fencing Scoring Machine (Network)", [], "", true),
        new("sports", "Serial port", "Fencing Scoring Machine (Repeater Port)", [], "", true),
        new("sports", "Speed", "Fencing Scoring Machine (Repeater Port)", [], "", true),
        new("sports", "38400", "Fencing Scoring Machine (Repeater Port)", [], "", true),
        new("sports", "Start Capture", "Fencing Scoring Machine (Repeater Port)", [], "", true),
        new("sports", "Stop Capture", "Fencing Scoring Machine (Repeater Port)", [], "", true),
        new("sports", "Read the venue's scoreboard from a camera", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Venue", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Add Venue", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Edit Boxes…", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Calibrate Lamps Off", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Name", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Camera", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Read every", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Check the board's position every", "Scoreboard Camera Reader", [], "", true),
        new("sports", "Moved more than", "Scoreboard Camera Reader", [], "", true),

        // Streaming
        new("streaming", "SRT latency (ms)", "SRT & WHIP", [], "", true),
        new("streaming", "Send tally", "Tally (TSL UMD)", [], "", true),
        new("streaming", "Port", "Tally (TSL UMD)", [], "", true),
        new("streaming", "Version", "Tally (TSL UMD)", [], "", true),
        new("streaming", "Transport", "Tally (TSL UMD)", [], "", true),
        new("streaming", "Screen", "Tally (TSL UMD)", [], "", true),
        new("streaming", "Index offset", "Tally (TSL UMD)", [], "", true),
        new("streaming", "Receive FreeD", "Camera Tracking (FreeD)", [], "", true),
        new("streaming", "Listen on port", "Camera Tracking (FreeD)", [], "", true),

        new("subscription", "Feature tips during the free trial", "Program Highlights", [], "", true),

        // SnapPresenter
        new("snapPresenter", "Enable SnapPresenter Bridge", "Connection", [], "", true),
        new("snapPresenter", "SnapPresenter", "Connection", [], "", true),
        new("snapPresenter", "Host name or IP address", "Connection", [], "", true),
        new("snapPresenter", "Switch Scene on Song Change", "Automation", [], "", true),
        new("snapPresenter", "Show Lower Third on Song Change", "Automation", [], "", true),
        new("snapPresenter", "Recall PTZ Preset on Slide Change", "Automation", [], "", true),
        new("snapPresenter", "Camera Cues", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "PTZ Cues", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Scene Cues", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Show Lyrics on Program", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Lyric Cues", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Follow SnapPresenter Audio", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Audio Profile Cues", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Advanced Audio Cues", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Person Cues Adjust Audio", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Pause Cues", "Cues from SnapPresenter", [], "", true),
        new("snapPresenter", "Restore Built-in Templates", "Lyric Templates", [], "", true),
        new("snapPresenter", "New role", "Camera Roles", [], "", true),
        new("snapPresenter", "Add Role", "Camera Roles", [], "", true),
        new("snapPresenter", "Camera", "PTZ Camera for Presets", [], "", true),
        new("snapPresenter", "Receive from WordOnTap and SnapPresenter", "Receive Scripture from SnapSuite", [], "", true),
        new("snapPresenter", "Display immediately on receive (off = wait for recitation)", "Receive Scripture from SnapSuite", [], "", true),
        new("snapPresenter", "Automatically remove after reading stops", "Receive Scripture from SnapSuite", [], "", true),
        new("snapPresenter", "Also clear it in SnapPresenter", "Receive Scripture from SnapSuite", [], "", true),
        new("snapPresenter", "Text", "", [], "", true),
        new("snapPresenter", "Background", "", [], "", true),
        new("snapPresenter", "Emphasis", "", [], "", true),
        new("snapPresenter", "Alignment", "", [], "", true),
        new("snapPresenter", "All capitals", "", [], "", true),

        new("general", "Flash Taskbar Icon When Something Needs You", "Notifications", ["taskbar", "flash", "attention", "alert"], "", true),
        new("general", "Letters Arrive", "Lower Third Text", ["lower third", "letters", "typewriter", "name", "reveal"], "", true),
        new("general", "Crossfade Duration", "Transitions", ["crossfade", "duration", "cut", "fade"], "", true),
        new("general", "Remember For", "Remembered Cameras", ["remembered", "forget", "stale"], "", true),

        // Control API
        new("general", "Port", "Control API", ["port", "control", "api", "mcp"], "", true),

        // Media
        new("general", "Video Override Fade Out", "Media", ["media", "fade", "video override"], "", true),

        // Interface
        new("general", "Confirmations", "Interface", ["confirmation", "saved", "toast", "seconds"], "", true),
    ];
}
