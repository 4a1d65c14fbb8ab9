using System.Globalization;

namespace PelvaLia.Core.Captions;

/// <summary>
/// A language the live-caption translator can translate into.
///
/// Translation is offered for the packs this build supports: Romance,
/// European, Asian, and Middle East and South Asia. A language belongs to
/// exactly one pack (see <see cref="Packs"/>).
/// </summary>
public sealed record CaptionTranslationLanguage(
    string Id, string Language, string? PackId, string? Script = null, string? Region = null)
{
    /// <summary>Family ids mirroring the provider's pack identifiers.</summary>
    public const string RomancePack = "translation-romance";
    /// <summary>
    /// These ids are what IsUsable passes to owns, so each must match the key the ownership check
    /// looks for. Renaming one changes which languages count as usable.
    /// </summary>
    public const string EuropeanPack = "translation-european";
    public const string AsianPack = "translation-asian";
    public const string MiddleEastSouthAsiaPack = "translation-middle-east-south-asia";

    /// <summary>The base language for caption translation; it belongs to no
    /// pack.</summary>
    public static readonly CaptionTranslationLanguage English =
        new("en", "en", null);

    /// <summary>Language packs grouped by family, in display order.</summary>
    public static readonly IReadOnlyList<(string Id, string Title, IReadOnlyList<CaptionTranslationLanguage> Languages)>
        Packs = new[]
        {
            (RomancePack, "Spanish, Portuguese, French and Italian", (IReadOnlyList<CaptionTranslationLanguage>)new[]
            {
                new CaptionTranslationLanguage("es", "es", RomancePack),
                new CaptionTranslationLanguage("pt", "pt", RomancePack, Region: "BR"),
                new CaptionTranslationLanguage("pt-PT", "pt", RomancePack, Region: "PT"),
                new CaptionTranslationLanguage("fr", "fr", RomancePack),
                new CaptionTranslationLanguage("it", "it", RomancePack)
            }),
            (EuropeanPack, "European Languages", (IReadOnlyList<CaptionTranslationLanguage>)new[]
            {
                new CaptionTranslationLanguage("de", "de", EuropeanPack),
                new CaptionTranslationLanguage("nl", "nl", EuropeanPack),
                new CaptionTranslationLanguage("sv", "sv", EuropeanPack),
                new CaptionTranslationLanguage("da", "da", EuropeanPack),
                new CaptionTranslationLanguage("nb", "nb", EuropeanPack),
                new CaptionTranslationLanguage("fi", "fi", EuropeanPack),
                new CaptionTranslationLanguage("pl", "pl", EuropeanPack),
                new CaptionTranslationLanguage("ru", "ru", EuropeanPack),
                new CaptionTranslationLanguage("uk", "uk", EuropeanPack)
            }),
            (AsianPack, "Asian Languages", (IReadOnlyList<CaptionTranslationLanguage>)new[]
            {
                new CaptionTranslationLanguage("zh-Hans", "zh", AsianPack, Script: "Hans"),
                new CaptionTranslationLanguage("zh-Hant", "zh", AsianPack, Script: "Hant"),
                new CaptionTranslationLanguage("ja", "ja", AsianPack),
                new CaptionTranslationLanguage("ko", "ko", AsianPack),
                new CaptionTranslationLanguage("th", "th", AsianPack),
                new CaptionTranslationLanguage("vi", "vi", AsianPack),
                new CaptionTranslationLanguage("id", "id", AsianPack),
                new CaptionTranslationLanguage("ms", "ms", AsianPack)
            }),
            (MiddleEastSouthAsiaPack, "Middle East and South Asia", (IReadOnlyList<CaptionTranslationLanguage>)new[]
            {
                new CaptionTranslationLanguage("ar", "ar", MiddleEastSouthAsiaPack),
                new CaptionTranslationLanguage("he", "he", MiddleEastSouthAsiaPack),
                new CaptionTranslationLanguage("tr", "tr", MiddleEastSouthAsiaPack),
                new CaptionTranslationLanguage("hi", "hi", MiddleEastSouthAsiaPack)
            })
        };

    /// <summary>Every language of every pack, in pack order.</summary>
    public static IEnumerable<CaptionTranslationLanguage> AllPackLanguages =>
        Packs.SelectMany(p => p.Languages);

    /// <summary>The language for a persisted id.</summary>
    public static CaptionTranslationLanguage? WithId(string id) =>
        id == English.Id ? English : AllPackLanguages.FirstOrDefault(l => l.Id == id);

    /// <summary>Whether a language can be used: one without a pack always can,
    /// otherwise <paramref name="owns"/> must report its pack as present.</summary>
    public static bool IsUsable(CaptionTranslationLanguage language, Func<string, bool> owns)
    {
        // Only a pack language reaches owns; English and any other language without a pack skip
        // the check.
        string? packId = language.PackId;
        return packId == null || owns(packId);
    }

    /// <summary>Whether this is a language that belongs to no pack.</summary>
    public bool IsListed => PackId == null;

    /// <summary>A localized display name where the runtime provides one,
    /// the id otherwise.</summary>
    public string DisplayName
    {
        // Id, not Language, is passed as the culture name, so pt and pt-PT are looked up
        // separately and can get different display names.
        get
        {
            try
            {
                // GetCultureInfo throws CultureNotFoundException for a name the runtime does not
                // know; any other exception propagates to the caller.
                return CultureInfo.GetCultureInfo(Id).DisplayName;
            }
            catch (CultureNotFoundException)
            {
                // The raw id is shown so the entry never appears with an empty name.
                return Id;
            }
        }
    }
}
