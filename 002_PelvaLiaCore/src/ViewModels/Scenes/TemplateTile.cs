using PelvaLia.Core.Scenes.Templates;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>One catalogue entry as the new-scene dialog lists it.</summary>
public sealed record TemplateTile(SceneTemplate Template, bool IsLocked, string Tooltip);
