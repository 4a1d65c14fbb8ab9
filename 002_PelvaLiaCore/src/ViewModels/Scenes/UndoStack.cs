using System.Collections.Generic;

namespace PelvaLia.Core.ViewModels.Scenes;

/// <summary>
/// A snapshot undo/redo stack.
/// </summary>
public sealed class UndoStack<T> where T : class
{
    /// <summary>
    /// Both stacks are unbounded; every snapshot is kept until Clear.
    /// </summary>
    private readonly Stack<T> _undo = new();
    private readonly Stack<T> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Record the state before a user edit; the redo stack is dropped.</summary>
    public void Push(T before)
    {
        _undo.Push(before);
        // A fresh edit branches history, so older redo states can no longer be reached.
        _redo.Clear();
    }

    /// <summary>Returns the last snapshot, handing it back for the caller to
    /// show — null when there's nothing to undo.</summary>
    public T Undo(T current)
    {
        // Returns early so current is not pushed onto redo when there is nothing to undo.
        if (_undo.Count == 0) return null;
        // The state being left goes to redo so that Redo can restore it.
        _redo.Push(current);
        return _undo.Pop();
    }

    /// <summary>Mirror of <see cref="Undo"/>; null when there's nothing to redo.</summary>
    public T Redo(T current)
    {
        if (_redo.Count == 0) return null;
        _undo.Push(current);
        return _redo.Pop();
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }
}
