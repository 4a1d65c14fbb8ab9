namespace PelvaLia.Core.Overlays;

/// <summary>The names of the overlays a ministry pack action writes its text into.</summary>
public static class OverlayPlaceholders
{
    public const string GivingTemplateName = "Giving";
    public const string AnnouncementsTemplateName = "Announcements";
    public const string PrayerRequestTemplateName = "Prayer Request";
}

/// <summary>The giving instruction last sent from a ministry pack action.</summary>
public sealed class GivingSlot
{
    public string Instruction { get; set; } = "";
}

/// <summary>The announcements last sent from a ministry pack action, one per line.</summary>
public sealed class AnnouncementsSlot
{
    public string Items { get; set; } = "";
}

/// <summary>The prayer request last sent from a ministry pack action.</summary>
public sealed class PrayerRequestSlot
{
    public string Text { get; set; } = "";
}
