using System.Globalization;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;

namespace PelvaLia.Core.Companion.Director;

/// <summary>
/// The Teleprompter visual's read model: the title, position and the
/// neighbourhood of sentences around the current one.
/// </summary>
public sealed record PrompterWindow
{
    public string Title { get; init; } = "";
    public int SentenceIndex { get; init; }
    public int SentenceCount { get; init; }
    public string Previous { get; init; } = "";
    public string Current { get; init; } = "";
    public string Next { get; init; } = "";
    public string AfterNext { get; init; } = "";
    /// <summary>
    /// Defaults to "idle" so the Idle window sends that value rather than an empty one.
    /// </summary>
    public string Advance { get; init; } = "idle";
    public bool IsRunning { get; init; }
    public double Progress { get; init; }
    public double GlideSeconds { get; init; }

    /// <summary>Wire values, by key, for the companionPrompterState payload.</summary>
    public Dictionary<string, string> WirePayload() => new()
    {
        ["title"] = Title,
        ["sentenceIndex"] = SentenceIndex.ToString(CultureInfo.InvariantCulture),
        ["sentenceCount"] = SentenceCount.ToString(CultureInfo.InvariantCulture),
        ["previous"] = Previous,
        ["current"] = Current,
        ["next"] = Next,
        ["afterNext"] = AfterNext,
        ["advance"] = Advance,
        ["isRunning"] = CompanionSend.Bool(IsRunning),
        ["progress"] = Progress.ToString("F4", CultureInfo.InvariantCulture),
        ["glideSeconds"] = GlideSeconds.ToString("F3", CultureInfo.InvariantCulture),
    };

    /// <summary>Idle window — what a locked or empty prompter serves.</summary>
    public static PrompterWindow Idle { get; } = new();
}

/// <summary>Builds a <see cref="PrompterWindow"/> from a prompter source.</summary>
public static class PrompterWindowBuilder
{
    /// <summary>
    /// The neighbourhood (previous, current, next, afterNext) around
    /// the current sentence; out-of-range positions are "".
    /// </summary>
    public static PrompterWindow Build(IPrompterSource source)
    {
        var sentences = source.Sentences;
        // With no sentences the shared Idle instance is returned, so the source's title, advance
        // and running state are not sent.
        if (sentences.Count == 0) return PrompterWindow.Idle;

        // The index is not clamped; one outside the list leaves Current empty.
        int index = source.CurrentSentence;

        // At index 0 of three sentences: Previous is "", Current is the first, Next the second,
        // AfterNext the third.
        string Neighbour(int i) => i >= 0 && i < sentences.Count ? sentences[i] : "";

        return new PrompterWindow
        {
            Title = source.ScriptTitle ?? "",
            SentenceIndex = index,
            SentenceCount = sentences.Count,
            Previous = Neighbour(index - 1),
            Current = Neighbour(index),
            Next = Neighbour(index + 1),
            AfterNext = Neighbour(index + 2),
            Advance = source.Advance,
            IsRunning = source.IsRunning,
            Progress = source.ReadingFractionInCurrentSentence,
            GlideSeconds = source.GlideSeconds,
        };
    }
}
