namespace PelvaLia.Core.ViewModels.SettingsViews;

/// <summary>The pages of the SnapPresenter suite window.</summary>
public enum SnapPresenterPage
{
    Bridge,
    Scripture,
    Cues,
    Cameras,
}
