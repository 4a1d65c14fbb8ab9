namespace PelvaLia.Core.Suite;

/// <summary>What the studio does with each SnapPresenter action: a slide, a camera request,
/// dynamic media, the flow background, scripture, its visibility, blackout and the cue-group release.</summary>
public interface ISnapPresenterHandler
{
    void SlideChange(PresenterSlideChange change);
    void RequestCamera(string cameraId, bool on);
    void DynamicMedia(PresenterDynamicMedia media);
    void ScriptureVisibility(bool isVisible);
    void FlowBackground(PresenterFlowBackground background);
    void Scripture(PresenterScripture scripture);
    void Blackout(bool isBlackout);
    int ReleaseCueCameraGroup();
}
