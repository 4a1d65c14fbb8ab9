using PelvaLia.Core.Cameras;
using PelvaLia.Core.Models;

namespace PelvaLia.Core.State;

/// <summary>One row of the keyboard-shortcuts list: a shortcut target, its display name, and its keybind.</summary>
public sealed record ShortcutRow(ShortcutTarget Target, string Name, string Kind, ShortcutKey? Key);
