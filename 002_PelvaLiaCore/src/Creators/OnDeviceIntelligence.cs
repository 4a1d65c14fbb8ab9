using PelvaLia.Core.Platform;

namespace PelvaLia.Core.Creators
{
/// <summary>
/// A request to summarize. Carries both the prompt and the deterministic text so
/// any backend — and the offline fallback — works from the same input.
/// </summary>
public sealed record SummaryRequest(
    IntelligenceFeature Feature,
    string Prompt,
    string DeterministicText);

/// <summary>
/// The hook a model backend implements. <c>PelvaLia.Core</c> depends
/// on no model and no framework — a platform that has one registers it.
/// </summary>
public interface ISummarizer
{
    /// <summary>
    /// Whether a model is loaded and ready to use right now. False keeps the caller
    /// on the deterministic path without ever awaiting a model.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// The model's response to <see cref="SummaryRequest.Prompt"/>, or <c>null</c>
    /// when the model fails or returns nothing usable. The caller falls back to
    /// <see cref="SummaryRequest.DeterministicText"/>.
    /// </summary>
    Task<string?> SummarizeAsync(SummaryRequest request, CancellationToken ct = default);
}

/// <summary>
/// The default <see cref="ISummarizer"/>: no model, no weights.
/// <see cref="IsAvailable"/> is permanently <c>false</c>, so every request falls
/// back to its deterministic text.
/// </summary>
public sealed class NullSummarizer : ISummarizer
{
    /// <summary>The shared no-op summarizer — stateless, safe to reuse.</summary>
    public static readonly NullSummarizer Instance = new();

    /// <summary>No model is ever wired here, so the tier is never available.</summary>
    public bool IsAvailable => false;

    /// <summary>Returns <c>null</c> without awaiting anything.</summary>
    public Task<string?> SummarizeAsync(SummaryRequest request, CancellationToken ct = default)
        => Task.FromResult<string?>(null);
}

/// <summary>
/// The front door every on-device writer goes through, independent of any model backend.
/// </summary>
/// <param name="preferences">The kill switch is a per-user preference, not app code.</param>
/// <param name="summarizer">The model backend a platform registered, if any.</param>
public sealed class StudioIntelligence(IPreferences preferences, ISummarizer? summarizer = null)
{
    /// <summary>
    /// The preference key of the kill switch. When set, no model is ever awaited
    /// and the deterministic text is used.
    /// </summary>
    public const string DisabledKey = "PelvaLiaforChurches.intelligenceDisabled";

    /// <summary>The active backend — replaceable, so a platform can inject its own.</summary>
    public ISummarizer Summarizer { get; set; } = summarizer ?? NullSummarizer.Instance;

    /// <summary>Whether a model may be awaited at all. Defaults to on.</summary>
    public bool IsEnabled
    {
        // A missing key reads as false, so the tier stays on until the user sets the kill switch.
        get => !preferences.GetBool(DisabledKey, false);
    }

    /// <summary>
    /// The narration for <paramref name="request"/> — the model's, or the
    /// deterministic text when the tier is off, has no model, the model returns
    /// nothing, or the model throws. Cancellation propagates.
    /// </summary>
    public async Task<string> ExplainAsync(SummaryRequest request, CancellationToken ct = default)
    {
        // Checked on every call, so flipping the preference affects the next request. No model is
        // awaited when either check fails.
        if (!IsEnabled || !Summarizer.IsAvailable)
        {
            return request.DeterministicText;
        }

        try
        {
            // The continuation may resume off the caller's context. Nothing here needs that
            // context, because the result is only returned.
            string? raw = await Summarizer.SummarizeAsync(request, ct).ConfigureAwait(false);
            // Null, empty and whitespace-only replies all count as nothing usable.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return request.DeterministicText;
            }

            return raw;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the catch-all below cannot turn a cancellation into fallback text. The
            // caller sees the cancel.
            throw;
        }
        catch
        {
            // Any other failure is swallowed. The deterministic text is always a usable answer.
            return request.DeterministicText;
        }
    }
}
}
