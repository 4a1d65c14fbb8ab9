namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>How often the coach shows a new tip.</summary>
public enum TipFrequency
{
    RightAway,
    OnceADay,
    OnceAWeek,
}
