using System;

namespace PelvaLia.Core.AutoSwitcher;

/// <summary>
/// One turn of the dialogue the director sees: who spoke, what was said, and when.
/// </summary>
public sealed record DirectorTurn(Guid Id, DirectorSpeaker Speaker, string Text, double At);
