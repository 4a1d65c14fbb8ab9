namespace PelvaLia.Core.Scripture;

/// <summary>
/// Pure predicates for the fade-clear policy, so the policy can be tested
/// without instantiating a host.
/// </summary>
public static class ScriptureDismissPolicy
{
    /// <summary>
    /// Returns true iff the host should clear the Presenter callout after a verse is hidden:
    /// either the hide was operator-initiated, or the operator's "close the Presenter
    /// callout after verses are removed" setting opts the natural display timeout into
    /// the same behavior.
    /// </summary>
    public static bool ShouldClearPresenter(bool isOperatorInitiated, bool autoRemoveClearsPresenter) =>
        isOperatorInitiated || autoRemoveClearsPresenter;
}
