using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Normalization;

/// <summary>Shared display names the suite links show for targets they make up themselves.</summary>
public static class Strings
{
    /// <summary>The name of the loopback SnapPresenter target: the copy running on this computer.</summary>
    public static string SnapPresenterLocalName => L10n.Get("SnapPresenter on This Computer");
}
