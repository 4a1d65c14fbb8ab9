/*
 * Maps each interface style and day flag to a fixed ThemePalette, and publishes an ordered list of
 * selectable styles. The palettes live in a private dictionary keyed by a (style, day) tuple,
 * filled once when the type is first used and never changed by the code here. Resolve is the only
 * public way into that dictionary, and it falls back to the Original palette for the same day flag
 * when a pair is absent. Looks and MenuId do not touch the dictionary: Looks pairs each style with
 * two strings, and MenuId turns a string into a dotted identifier.
 */
namespace PelvaLia.Core.Settings;

/// <summary>
/// Every style in the table has both a day entry and a night entry, 28 entries for 14 styles. The
/// two entries of each pair share the three numbers before the optional slots, the two strings and
/// the six flags, and differ only in the leading twenty values and in the optional slots. A new
/// style needs both entries, because a missing half resolves to Original rather than to the style's
/// other entry.
/// </summary>
public static class ThemePalettes
{
    /// <summary>
    /// Each value is a target-typed new call with 38 positional arguments: 23 leading values, then
    /// seven optional slots holding null, a number or, in the last two slots only, a uint array,
    /// then two strings and six bools. Their meaning comes from ThemePalette's constructor, so any
    /// change to its parameter list must be made in all 28 entries in the same order. The 1.5 in
    /// the PebbleLeather rows shows that the 21st position accepts a non-integer. Index
    /// initializers assign through the setter, so a repeated key silently replaces the earlier
    /// entry instead of throwing.
    /// </summary>
    private static readonly Dictionary<(UIStyle, bool), ThemePalette> All = new()
    {
        // Original
        [Key(UIStyle.Original, false)] = new(
            0xFF0E121B, 0x40000000, 0x0FFFFFFF, 0x17FFFFFF, 0x1AFFFFFF, 0x59000000, 0xFFFFFFFF,
            0xB2FFFFFF, 0x80FFFFFF, 0xFF000000, null, 0xFFFFFFFF, null, null, 0xFFFFFFFF,
            0xFFFF453A, 0xFF30D158, 0xFFFF9F0A, 0x1FFFFFFF, 0x2EFFFFFF, 1, 8, 6,
            null, null, null, null, null, null, null,
            "none", "system", false, false, false, false, false, false),
        [Key(UIStyle.Original, true)] = new(
            0xFFE8EBF0, 0xFFF2F4F7, 0x0A000000, 0x0F000000, 0x12000000, 0xFFFFFFFF, 0xFF141820,
            0xB2141820, 0x80141820, 0xFFFFFFFF, null, 0xFFFFFFFF, null, null, 0xFFFFFFFF,
            0xFFFF3B30, 0xFF1E9646, 0xFFC86E00, 0x1F000000, 0x26000000, 1, 8, 6,
            null, null, null, null, null, null, null,
            "none", "system", false, false, false, false, false, false),

        // Apple
        [Key(UIStyle.Apple, false)] = new(
            0xFF000000, 0xFF000000, 0xFF161617, 0xFF1D1D1F, 0xFF2A2A2D, 0xFF2A2A2D, 0xFFF5F5F7,
            0xFF86868B, 0xFF6E6E73, 0xFF000000, 0xFF0071E3, 0xFFFFFFFF, 0xFF2997FF, 0xFF2997FF, 0xFFFFFFFF,
            0xFFFF453A, 0xFF30D158, 0xFFFF9F0A, 0x1AFFFFFF, 0x0FFFFFFF, 1, 16, 980,
            null, null, null, null, null, null, null,
            "none", "system", false, false, false, false, false, false),
        [Key(UIStyle.Apple, true)] = new(
            0xFFF5F5F7, 0xFFF5F5F7, 0xFFFFFFFF, 0xFFFBFBFD, 0xFFE8E8ED, 0xFFFFFFFF, 0xFF1D1D1F,
            0xFF6E6E73, 0xFF86868B, 0xFFFFFFFF, 0xFF0071E3, 0xFFFFFFFF, 0xFF0066CC, 0xFF0071E3, 0xFFFFFFFF,
            0xFFFF3B30, 0xFF28A745, 0xFFD67800, 0x1A000000, 0x0F000000, 1, 16, 980,
            null, null, null, null, null, null, null,
            "none", "system", false, false, false, false, false, false),

        // Lomography
        [Key(UIStyle.Lomography, true)] = new(
            0xFFF3EFE6, 0xFFF3EFE6, 0xFFFFFDF8, 0xFFF3EFE6, 0xFFFFFDF8, 0xFFFFFFFF, 0xFF141414,
            0xFF6B665C, 0xFF8C867A, 0xFFF3EFE6, 0xFFE3241B, 0xFFFFFFFF, 0xFFE3241B, 0xFFFFD400, 0xFF141414,
            0xFFE3241B, 0xFF1E823C, 0xFFDC7800, 0xFF141414, 0xFF141414, 2, 0, 0,
            null, null, null, null, null, null, null,
            "none", "lomography", true, false, true, true, false, false),
        [Key(UIStyle.Lomography, false)] = new(
            0xFF151412, 0xFF151412, 0xFF1F1D1A, 0xFF2A2723, 0xFF1F1D1A, 0xFF0E0D0C, 0xFFF3EFE6,
            0xFFB0A898, 0xFF827C70, 0xFF000000, 0xFFE3241B, 0xFFFFFFFF, 0xFFFF5C50, 0xFFFFD400, 0xFF141414,
            0xFFFF453A, 0xFF50C86E, 0xFFFFAA28, 0xD9F3EFE6, 0xFFF3EFE6, 2, 0, 0,
            null, null, null, null, null, null, null,
            "none", "lomography", true, false, true, true, false, false),

        // BottomLine
        [Key(UIStyle.BottomLine, true)] = new(
            0xFFECECEC, 0xFFECECEC, 0xFFFFFFFF, 0xFFF4F4F4, 0xFFE6E6E6, 0xFFFFFFFF, 0xFF121212,
            0xFF555555, 0xFF696969, 0xFFFFFFFF, 0xFFD50A0A, 0xFFFFFFFF, 0xFFD50A0A, 0xFF121212, 0xFFFFFFFF,
            0xFFD50A0A, 0xFF1E8C46, 0xFFD27800, 0xFFDDDDDD, 0x00000000, 0, 2, 2,
            null, null, 0xFF121212, 0xFFFFFFFF, 0xFFD50A0A, null, null,
            "broadcastBar", "broadcast", true, false, false, false, false, false),
        [Key(UIStyle.BottomLine, false)] = new(
            0xFF0E0E0E, 0xFF0E0E0E, 0xFF1A1A1A, 0xFF222222, 0xFF2E2E2E, 0xFF0A0A0A, 0xFFF2F2F2,
            0xFFAAAAAA, 0xFF868686, 0xFF0A0A0A, 0xFFE0201A, 0xFFFFFFFF, 0xFFFF4A40, 0xFFF2F2F2, 0xFF121212,
            0xFFFF3B30, 0xFF46C878, 0xFFFFAA28, 0xFF2E2E2E, 0x00000000, 0, 2, 2,
            null, null, 0xFF202020, 0xFFFFFFFF, 0xFFE0201A, null, null,
            "broadcastBar", "broadcast", true, false, false, false, false, false),

        // PowerLevel
        [Key(UIStyle.PowerLevel, false)] = new(
            0xFF0A1440, 0xFF0A1440, 0xFF122268, 0xFF1A2E8C, 0xFF1A2E8C, 0xFF081034, 0xFFFFFFFF,
            0xFFBCD0FF, 0xFF8296D2, 0xFF081034, 0xFFFFB03A, 0xFF1A2A7A, 0xFF45E0FF, 0xFFFFD21A, 0xFF1A2A7A,
            0xFFD4140F, 0xFF45E0FF, 0xFFFFB03A, 0x99F68B1F, 0xFFF68B1F, 2, 10, 8,
            0x59FF961E, 0xFFFFD21A, null, null, null,
            new uint[] { 0xFFFFB03A, 0xFFF2661B },
            new uint[] { 0xFFFFE25A, 0xFFFFA21A, 0xFFF2661B },
            "aura", "powerLevel", true, false, false, false, false, false),
        [Key(UIStyle.PowerLevel, true)] = new(
            0xFFDCEEFF, 0xFFDCEEFF, 0xFFFFFFFF, 0xFFF2F8FF, 0xFFF1E7D8, 0xFFFFFFFF, 0xFF141E5A,
            0xFF46558C, 0xFF5A6799, 0xFFFFFFFF, 0xFFFFB03A, 0xFF1A2A7A, 0xFF0078C8, 0xFFFFB01A, 0xFF1A2A7A,
            0xFFD4140F, 0xFF0A9650, 0xFFE67800, 0x80F68B1F, 0xFFF68B1F, 2, 10, 8,
            0x40FF961E, 0xFFE8590C, null, null, null,
            new uint[] { 0xFFFFB03A, 0xFFF2661B },
            new uint[] { 0xFFFFE25A, 0xFFFFA21A, 0xFFF2661B },
            "aura", "powerLevel", true, false, false, false, false, false),

        // GoldCard
        [Key(UIStyle.GoldCard, false)] = new(
            0xFF1C1810, 0xFF1C1810, 0xFF241F16, 0xFF2C261C, 0xFF362F23, 0xFF16130D, 0xFFEFE3CC,
            0xFFA99E88, 0xFF928876, 0xFF16130D, 0xFFEFE3CC, 0xFF1C1810, 0xFFE8C470, 0xFFE8C470, 0xFF1C1810,
            0xFFFF5A46, 0xFF78C878, 0xFFF0AA3C, 0x1AEFE3CC, 0x38E8C470, 1, 18, 980,
            null, null, null, null, null, null,
            new uint[] { 0xFFF8DD8C, 0xFFD9A948, 0xFFF4D27A, 0xFFB98A33, 0xFFECC768 },
            "goldGlow", "inter", false, false, false, false, false, false),
        [Key(UIStyle.GoldCard, true)] = new(
            0xFFF6F0E2, 0xFFF6F0E2, 0xFFFFFDF7, 0xFFFBF6EA, 0xFFEDE4D0, 0xFFFFFFFF, 0xFF1C1810,
            0xFF6C6251, 0xFF716959, 0xFFF6F0E2, 0xFF1C1810, 0xFFEFE3CC, 0xFF926C24, 0xFFE8C470, 0xFF1C1810,
            0xFFD6322A, 0xFF288C46, 0xFFBE7814, 0x1A1C1810, 0x59C8A050, 1, 18, 980,
            null, null, null, null, null, null,
            new uint[] { 0xFFF8DD8C, 0xFFD9A948, 0xFFF4D27A, 0xFFB98A33, 0xFFECC768 },
            "goldGlow", "inter", false, false, false, false, false, false),

        // GoldCardLime
        [Key(UIStyle.GoldCardLime, false)] = new(
            0xFF1C1810, 0xFF1C1810, 0xFF241F16, 0xFF2C261C, 0xFF362F23, 0xFF16130D, 0xFFEFE3CC,
            0xFFA99E88, 0xFF928876, 0xFF16130D, 0xFFCCFF00, 0xFF141008, 0xFFCCFF00, 0xFFE8C470, 0xFF1C1810,
            0xFFFF5A46, 0xFFCCFF00, 0xFFF0AA3C, 0x1AEFE3CC, 0x38E8C470, 1, 18, 980,
            null, null, null, null, null, null,
            new uint[] { 0xFFF8DD8C, 0xFFD9A948, 0xFFF4D27A, 0xFFB98A33, 0xFFECC768 },
            "goldGlow", "inter", false, false, false, false, false, false),
        [Key(UIStyle.GoldCardLime, true)] = new(
            0xFFF6F0E2, 0xFFF6F0E2, 0xFFFFFDF7, 0xFFFBF6EA, 0xFFEDE4D0, 0xFFFFFFFF, 0xFF1C1810,
            0xFF6C6251, 0xFF716959, 0xFFF6F0E2, 0xFFCCFF00, 0xFF141008, 0xFF5A7800, 0xFFE8C470, 0xFF1C1810,
            0xFFD6322A, 0xFF4E8A00, 0xFFBE7814, 0x1A1C1810, 0x59C8A050, 1, 18, 980,
            null, null, null, null, null, null,
            new uint[] { 0xFFF8DD8C, 0xFFD9A948, 0xFFF4D27A, 0xFFB98A33, 0xFFECC768 },
            "goldGlow", "inter", false, false, false, false, false, false),

        // JerseyMesh
        [Key(UIStyle.JerseyMesh, true)] = new(
            0xFFE4E4E4, 0xFFE4E4E4, 0xFFFFFFFF, 0xFFF5F5F5, 0xFFE7E7E7, 0xFFFFFFFF, 0xFF111111,
            0xFF5B5B5D, 0xFF636364, 0xFFFFFFFF, 0xFF111111, 0xFFFFFFFF, 0xFF111111, 0xFF111111, 0xFFFFFFFF,
            0xFFD43F21, 0xFF007C3C, 0xFFD27800, 0xFFE5E5E5, 0x1A111111, 1, 10, 980,
            null, null, null, null, null, null, null,
            "mesh", "athletic", false, false, false, false, true, false),
        [Key(UIStyle.JerseyMesh, false)] = new(
            0xFF1A1A1A, 0xFF1A1A1A, 0xFF232323, 0xFF2C2C2C, 0xFF343434, 0xFF111111, 0xFFF5F5F5,
            0xFF9E9EA0, 0xFF8B8B8C, 0xFF111111, 0xFFF5F5F5, 0xFF111111, 0xFFF5F5F5, 0xFFCEFF00, 0xFF111111,
            0xFFFF5A3C, 0xFF3CC878, 0xFFFFAA28, 0x14FFFFFF, 0x14FFFFFF, 1, 10, 980,
            null, null, null, null, null, null, null,
            "mesh", "athletic", false, false, false, false, true, false),

        // PebbleLeather
        [Key(UIStyle.PebbleLeather, false)] = new(
            0xFF141414, 0xFF141414, 0xFF201F1E, 0xFF282725, 0xFF32312F, 0xFF0E0E0E, 0xFFF2EEE6,
            0xFFAAA59B, 0xFF8D8981, 0xFF0E0E0E, 0xFFF2EEE6, 0xFF111111, 0xFFEBE1CD, 0xFFEBE1CD, 0xFF111111,
            0xFFE6503C, 0xFF50C878, 0xFFFFAA28, 0x1AFFFFFF, 0x8CEBE1CD, 1.5, 12, 980,
            null, null, null, null, null, null, null,
            "pebble", "athletic", false, false, false, false, false, true),
        [Key(UIStyle.PebbleLeather, true)] = new(
            0xFFC9A079, 0xFFC9A079, 0xFFFFFCF6, 0xFFF8F2E8, 0xFFECE4D8, 0xFFFFFFFF, 0xFF1A140E,
            0xFF3C3228, 0xFF42392F, 0xFFF8F2E8, 0xFF1A140E, 0xFFFFFFFF, 0xFF8C461E, 0xFF8C461E, 0xFFFFFFFF,
            0xFFD23C28, 0xFF2E8C46, 0xFFC87814, 0x1A1A140E, 0xCCFAF0DC, 1.5, 12, 980,
            null, null, null, null, null, null, null,
            "pebble", "athletic", false, false, false, false, false, true),

        // KraftChili
        [Key(UIStyle.KraftChili, true)] = new(
            0xFFEFE6D6, 0xFFEFE6D6, 0xFFFCF8F0, 0xFFF6EFE2, 0xFFEAE1D8, 0xFFFFFFFF, 0xFF451400,
            0xFF6E462D, 0xFF845E46, 0xFFEFE6D6, 0xFFA81612, 0xFFFFFFFF, 0xFFA81612, 0xFF451400, 0xFFEFE6D6,
            0xFFA81612, 0xFF3C7828, 0xFFC86E00, 0xFF451400, 0xFF451400, 2, 3, 3,
            null, null, null, null, null, null, null,
            "kraft", "kraft", true, false, false, false, false, false),
        [Key(UIStyle.KraftChili, false)] = new(
            0xFF241208, 0xFF241208, 0xFF341C0E, 0xFF402414, 0xFF432C1E, 0xFF1C0E06, 0xFFEFE6D6,
            0xFFC8B49B, 0xFF9B8874, 0xFF1C0E06, 0xFFC8281E, 0xFFFFFFFF, 0xFFF06E50, 0xFFEFE6D6, 0xFF451400,
            0xFFE63C28, 0xFF78B45A, 0xFFF0AA3C, 0x99EFE6D6, 0xB2EFE6D6, 2, 3, 3,
            null, null, null, null, null, null, null,
            "kraft", "kraft", true, false, false, false, false, false),

        // Network
        [Key(UIStyle.Network, true)] = new(
            0xFFECECEC, 0xFFECECEC, 0xFFFFFFFF, 0xFFF2F2F2, 0xFFE8E8E8, 0xFFFFFFFF, 0xFF111111,
            0xFF616161, 0xFF686868, 0xFFFFFFFF, 0xFF111111, 0xFFFFFFFF, 0xFF111111, 0xFF111111, 0xFFFFFFFF,
            0xFFDC1E28, 0xFF1E8C46, 0xFFD27800, 0x1A000000, 0x0F000000, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFF3A3A3A, 0xFF000000 }, null,
            "gloss", "network", false, true, false, false, true, false),
        [Key(UIStyle.Network, false)] = new(
            0xFF0B0B0B, 0xFF0B0B0B, 0xFF1C1C1C, 0xFF262626, 0xFF2E2E2E, 0xFF000000, 0xFFF5F5F5,
            0xFFAAAAAA, 0xFF868686, 0xFF000000, 0xFFF5F5F5, 0xFF111111, 0xFFF5F5F5, 0xFFFFCC00, 0xFF111111,
            0xFFFF4646, 0xFF46D278, 0xFFFFAA28, 0x1AFFFFFF, 0x14FFFFFF, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFFFFFFFF, 0xFFD2D2D2 }, null,
            "gloss", "network", false, true, false, false, true, false),

        // NetworkMidnight
        [Key(UIStyle.NetworkMidnight, false)] = new(
            0xFF081028, 0xFF081028, 0xFF101C40, 0xFF162652, 0xFF1C2E60, 0xFF060C1E, 0xFFECF2FF,
            0xFFA0B0D6, 0xFF7887B1, 0xFF060C1E, 0xFF5A96FF, 0xFFFFFFFF, 0xFF78AAFF, 0xFFFFCC00, 0xFF0A163C,
            0xFFFF5050, 0xFF50D28C, 0xFFFFAA28, 0x1FECF2FF, 0x1AECF2FF, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFF8CB4FF, 0xFF5A96FF }, null,
            "gloss", "network", false, true, false, false, true, false),
        [Key(UIStyle.NetworkMidnight, true)] = new(
            0xFFE4EAF6, 0xFFE4EAF6, 0xFFFFFFFF, 0xFFF0F4FC, 0xFFDCE4F4, 0xFFFFFFFF, 0xFF0A163C,
            0xFF465682, 0xFF59678B, 0xFFFFFFFF, 0xFF10286E, 0xFFFFFFFF, 0xFF1E50C8, 0xFF10286E, 0xFFFFFFFF,
            0xFFDC2832, 0xFF1E8C50, 0xFFC87800, 0x1A0A163C, 0x140A163C, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFF2E4A9E, 0xFF10286E }, null,
            "gloss", "network", false, true, false, false, true, false),

        // NetworkEmerald
        [Key(UIStyle.NetworkEmerald, false)] = new(
            0xFF041A12, 0xFF041A12, 0xFF0A2A1E, 0xFF0E3626, 0xFF12402E, 0xFF02100A, 0xFFE8FAF0,
            0xFF96C8AF, 0xFF67987F, 0xFF02100A, 0xFF28C882, 0xFF041A12, 0xFF5ADCA0, 0xFFFFCC00, 0xFF041A12,
            0xFFFF5A50, 0xFF5ADCA0, 0xFFFFAA28, 0x1FE8FAF0, 0x1AE8FAF0, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFF6EE6AE, 0xFF28C882 }, null,
            "gloss", "network", false, true, false, false, true, false),
        [Key(UIStyle.NetworkEmerald, true)] = new(
            0xFFE2F2EA, 0xFFE2F2EA, 0xFFFFFFFF, 0xFFF0FAF4, 0xFFD6ECE0, 0xFFFFFFFF, 0xFF06281A,
            0xFF3C6450, 0xFF517061, 0xFFFFFFFF, 0xFF085A3A, 0xFFFFFFFF, 0xFF0A784B, 0xFF085A3A, 0xFFFFFFFF,
            0xFFD2323C, 0xFF0A784B, 0xFFC87800, 0x1A06281A, 0x1406281A, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFF1E8A60, 0xFF085A3A }, null,
            "gloss", "network", false, true, false, false, true, false),

        // NetworkAmethyst
        [Key(UIStyle.NetworkAmethyst, false)] = new(
            0xFF160A28, 0xFF160A28, 0xFF241240, 0xFF2E1850, 0xFF381E60, 0xFF0E061A, 0xFFF4ECFF,
            0xFFBEAAE1, 0xFF907DB5, 0xFF0E061A, 0xFFAA6EFF, 0xFFFFFFFF, 0xFFBE96FF, 0xFFFFCC00, 0xFF160A28,
            0xFFFF5A6E, 0xFF50D28C, 0xFFFFAA28, 0x1FF4ECFF, 0x1AF4ECFF, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFFC8A0FF, 0xFFAA6EFF }, null,
            "gloss", "network", false, true, false, false, true, false),
        [Key(UIStyle.NetworkAmethyst, true)] = new(
            0xFFEEE8F8, 0xFFEEE8F8, 0xFFFFFFFF, 0xFFF6F2FC, 0xFFE4DCF4, 0xFFFFFFFF, 0xFF220E40,
            0xFF5A467D, 0xFF70608E, 0xFFFFFFFF, 0xFF501E96, 0xFFFFFFFF, 0xFF6E32C8, 0xFF501E96, 0xFFFFFFFF,
            0xFFD2283C, 0xFF1E8C50, 0xFFC87800, 0x1A220E40, 0x14220E40, 1, 22, 980,
            null, null, null, null, null,
            new uint[] { 0xFF7A46C8, 0xFF501E96 }, null,
            "gloss", "network", false, true, false, false, true, false),
    };

    /// <summary>
    /// Fourteen (style, string, string) tuples in a fixed order, one for each style keyed in the
    /// dictionary, so every listed style resolves to its own palette for either day flag. The order
    /// differs from the dictionary's, with BottomLine and PowerLevel last here. The tuple elements
    /// are unnamed, so callers use Item1 to Item3 or deconstruction. The third string repeats
    /// across styles, for example in four "Network" entries. The second string differs in every
    /// entry and still differs after MenuId strips spaces and rewrites ampersands, so the
    /// identifiers built from it do not collide.
    /// </summary>
    public static readonly IReadOnlyList<(UIStyle, string, string)> Looks =
    [
        (UIStyle.Original, "Original", "Classic"),
        (UIStyle.Apple, "Glass", "Classic"),
        (UIStyle.Lomography, "Magazine", "Classic"),
        (UIStyle.GoldCard, "Gold Card", "Lounge"),
        (UIStyle.GoldCardLime, "Gold Card Lime", "Lounge"),
        (UIStyle.JerseyMesh, "Jersey Mesh", "Locker Room"),
        (UIStyle.PebbleLeather, "Pebble Leather", "Locker Room"),
        (UIStyle.KraftChili, "Kraft & Chili", "Kitchen"),
        (UIStyle.Network, "Network", "Network"),
        (UIStyle.NetworkMidnight, "Network Midnight", "Network"),
        (UIStyle.NetworkEmerald, "Network Emerald", "Network"),
        (UIStyle.NetworkAmethyst, "Network Amethyst", "Network"),
        (UIStyle.BottomLine, "Bottom Line", "Broadcast"),
        (UIStyle.PowerLevel, "Power Level", "Arcade"),
    ];

    /// <summary>
    /// Returns its arguments as the same (style, day) tuple that Resolve builds inline, so keys
    /// written through Key in the initializer compare equal to lookup keys; tuple equality compares
    /// both elements.
    /// </summary>
    private static (UIStyle, bool) Key(UIStyle style, bool day) => (style, day);

    /// <summary>
    /// Prefixes "view.theme." to the name after removing every space and replacing every "&amp;"
    /// with "And". Both replacements are ordinal and case-sensitive, and all other characters pass
    /// through unchanged. For example, "Kraft &amp; Chili" becomes "Kraft&amp;Chili" and then
    /// "KraftAndChili", giving "view.theme.KraftAndChili"; "Gold Card Lime" gives
    /// "view.theme.GoldCardLime". Names that differ only in spacing map to the same identifier, and
    /// a null name throws NullReferenceException at the first Replace.
    /// </summary>
    public static string MenuId(string name) =>
        "view.theme." + name.Replace(" ", "").Replace("&", "And");

    /// <summary>
    /// Looks up the palette for a style and day flag, and when that exact pair is missing returns
    /// the Original palette for the same flag, so the day or night choice survives the fallback.
    /// Both Original entries are in the table, so the fallback indexer cannot throw and the result
    /// is always an entry stored in the dictionary. Every style in Looks has both entries, so the
    /// fallback is reached only for a UIStyle value with no table entry. Nothing is constructed
    /// here: repeated calls with the same key return the same stored value.
    /// </summary>
    public static ThemePalette Resolve(UIStyle style, bool day)
    {
        // On a miss, TryGetValue sets palette to its default, so the fallback reads the dictionary
        // again instead of using it. Example: with day true and a style absent from the keys,
        // TryGetValue returns false and the result is the entry keyed (Original, true); with day
        // false it is (Original, false).
        if (!All.TryGetValue((style, day), out var palette))
            return All[(UIStyle.Original, day)];
        // Reached only after a successful lookup, so this is the exact entry for the requested
        // pair.
        return palette;
    }
}
