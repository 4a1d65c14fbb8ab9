using PelvaLia.Core.Models;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>Activates a scene for the scenes rack, the builder and camera moves.</summary>
public interface ISceneActivation
{
    /// <summary>Why the scene cannot go live now, or null when it can.</summary>
    string? FailureReason(StudioScene scene);

    /// <summary>Makes the scene live; <paramref name="force"/> skips the pre-flight refusal.</summary>
    bool TryActivate(Guid sceneId, bool force = false);
}
