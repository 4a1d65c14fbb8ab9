namespace PelvaLia.Core.Models;

/// <summary>What a scene's PTZ assignment does to its camera when the scene goes live.</summary>
public enum ScenePTZTrigger
{
    Preset,
    Zone,
    Cinematic,
    Movement,
}
