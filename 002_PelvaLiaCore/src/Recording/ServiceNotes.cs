namespace PelvaLia.Core.Recording;

/// <summary>
/// Everything a volunteer reads off a service's own transcript afterwards, written out as one plain
/// text file: the name it will be filed under (<see cref="RecordingNameSuggestion"/>), its chapters
/// (<see cref="RecordingChapters"/>), and the topics and social posts it
/// reads out as (<see cref="StreamDescriptionDraft"/>).
/// </summary>
public static class ServiceNotes
{
    /// <summary>Returns <c>null</c> when there is nothing to write — an empty service.</summary>
    public static string? Build(IReadOnlyList<TranscriptRow> rows, DateTime localDate, ISet<string> existingNames, string? runSheet = null)
    {
        // An empty service returns null before any analysis runs.
        if (rows.Count == 0) return null;
        var sections = new List<string>();
        var suggestions = RecordingNameSuggestion.Candidates(rows, localDate, existingNames, 8, null);
        // Only the first, most preferred candidate is written.
        if (suggestions.Count > 0) sections.Add("SUGGESTED NAME\n" + suggestions[0]);
        var chapters = RecordingChapters.Chapters(rows, 4d, 8);
        // A single chapter is left out, because it needs more than one to be worth pasting.
        if (chapters.Count > 1) sections.Add("CHAPTERS — paste into the description box on YouTube, Vimeo or a podcast host\n" + RecordingChapters.DescriptionBlock(chapters));
        var topics = StreamDescriptionDraft.Tags(rows);
        if (topics.Count > 0) sections.Add("TOPICS — the words this service used most distinctively\n" + string.Join(", ", topics));
        // The run sheet is written verbatim as given.
        if (!string.IsNullOrEmpty(runSheet)) sections.Add("RUN SHEET — start, length, what it was\n" + runSheet);
        var captions = StreamDescriptionDraft.SocialCaptions(rows);
        if (captions.Count > 0)
        {
            var body = string.Join("\n\n", captions.Select(c => "— " + PlatformName(c.Platform) + " —\n" + c.Text));
            sections.Add("SOCIAL POSTS — ready to paste, already inside each platform's limit\n" + body);
        }
        // Can still be null with rows present if every section came out empty. Otherwise it ends
        // in one newline.
        return sections.Count == 0 ? null : string.Join("\n\n", sections) + "\n";
    }

    /// <summary>
    /// Any platform without its own arm is labelled "Facebook", so a new enum value needs an arm
    /// here.
    /// </summary>
    private static string PlatformName(SocialPlatform p) => p switch
    {
        SocialPlatform.X => "X",
        SocialPlatform.Instagram => "Instagram",
        _ => "Facebook",
    };
}
