/*
 * Checks how a chosen locale falls back through related locales, how a catalog picks a plural
 * form, and how printf-style specifiers are filled in.
 */
using PelvaLia.Core.Localization;

namespace PelvaLia.Core.Tests.Localization;

/// <summary>How a chosen language falls back, and how a string is picked and filled in.</summary>
public class LocalizationRuleTests
{
    [Fact]
    public void A_locale_falls_back_through_its_regional_family()
    {
        // zh-TW falls back through zh-Hant and then zh-Hans before zh. es_MX with an underscore is
        // read like es-MX. iw-IL maps onto he.
        Assert.Equal(new[] { "zh-TW", "zh-Hant", "zh-Hans", "zh" }, L10n.Chain("zh-TW"));
        Assert.Equal(new[] { "es-MX", "es-419", "es" }, L10n.Chain("es_MX"));
        Assert.Equal(new[] { "iw-IL", "he" }, L10n.Chain("iw-IL"));
        // Find takes the exact code, so the lower-case "en-us" finds nothing.
        Assert.Null(AppLanguages.Find("en-us"));
        Assert.True(AppLanguages.IsRightToLeft("he-IL"));
    }

    [Fact]
    public void A_translation_is_picked_by_plural_rule_and_falls_back_to_the_key()
    {
        var catalog = StringCatalog.Parse("""
            {"sourceLanguage":"en","strings":{"%lld cameras":{"localizations":{"ru":{"variations":{"plural":{
              "one":{"stringUnit":{"state":"translated","value":"%lld камера"}},
              "few":{"stringUnit":{"state":"translated","value":"%lld камеры"}},
              "many":{"stringUnit":{"state":"translated","value":"%lld камер"}}}}}}}}}
            """);
        var ru = L10n.Chain("ru").ToList();
        // The Russian plural rule picks "one" for 21, "few" for 3 and "many" for 5. A key with no
        // entry in the catalog is returned as the key itself, with its argument filled in.
        Assert.Equal("21 камера", L10n.Resolve(catalog, ru, "%lld cameras", new object[] { 21 }));
        Assert.Equal("3 камеры", L10n.Resolve(catalog, ru, "%lld cameras", new object[] { 3 }));
        Assert.Equal("5 камер", L10n.Resolve(catalog, ru, "%lld cameras", new object[] { 5 }));
        Assert.Equal("Hello Ada", L10n.Resolve(catalog, ru, "Hello %@", new object[] { "Ada" }));
    }

    [Fact]
    public void Printf_specifiers_are_filled_in_order_and_percent_escapes()
    {
        // %@ and %lld take the arguments in order, and %% prints one percent sign.
        Assert.Equal("Cam 2 at 50%", PrintfFormatter.Format("%@ %lld at %lld%%", "Cam", 2L, 50));
    }
}
