/*
 * Holds one fixed list of built-in scene templates and answers queries against it. Themes, Themed
 * and Templates each filter All on fields of the entry's TemplateGroup and return a new list on
 * every call, in the same order the entries appear in All. ById finds a single entry by its id
 * string. All is a static readonly field, created once when the class is first touched and then
 * shared by every caller. The query members read All only when they are called, so their position
 * above the field in the class does not change what they see.
 */
namespace PelvaLia.Core.Scenes.Templates;

/// <summary>
/// The built-in templates: the Themes-tab entries (Holidays, Birthdays, Cities, Day,
/// Evening/Night, Fun and Travel — 50 in all), followed by the Ministry, Creators and
/// Sports starter templates, each audience with its authored set and its unique set.
/// Each entry declares its palette, layout, decor, emoji accents, title text and typeface.
/// </summary>
public static class TemplateCatalog
{
    /// <summary>All Themes-tab entries, across every section.</summary>
    public static IReadOnlyList<SceneTemplate> Themes => All.Where(t => t.Group.IsTheme).ToList();

    /// <summary>The Themes entries for one picker section.</summary>
    public static IReadOnlyList<SceneTemplate> Themed(SceneThemeCategory category) =>
        All.Where(t => t.Group.Category == category).ToList();

    /// <summary>Service-audience starter templates: the unique (or the authored) set for an audience.</summary>
    public static IReadOnlyList<SceneTemplate> Templates(SceneTemplateAudience audience, bool unique) =>
        All.Where(t => t.Group.Audience == audience && t.Group.Unique == unique).ToList();

    /// <summary>
    /// Returns null straight away for a null id, without scanning. Otherwise it walks All from the
    /// start and returns the first entry whose Id equals the argument. String == is an ordinal,
    /// case-sensitive comparison, so "theme.mlk" returns the MLK Day entry but "Theme.MLK" returns
    /// null. Any id not present also returns null. If two entries ever shared an id, only the
    /// earlier one could be found, so each new entry needs an id not already used.
    /// </summary>
    public static SceneTemplate? ById(string? id) =>
        id is null ? null : All.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Each entry passes its arguments in this order: id, display name, TemplateGroup, layout,
    /// palette, decor and emoji array. The palette takes an array of three colours and then three
    /// more colour strings. Theme entries pass title and subtitle by position and set Frame from
    /// the same font through TemplateFrameStyle.ForFont. Audience entries pass an empty or short
    /// emoji array and name TitleOverride, SubtitleOverride, Narration and Font, and some of them
    /// omit Font. Which query returns an entry depends only on the TemplateGroup argument, not on
    /// the id prefix. A new entry lands in the query results at the position it is placed here.
    /// </summary>
    public static readonly IReadOnlyList<SceneTemplate> All = new SceneTemplate[]
    {
        //── Themes ─────────────────────────────────────────────────────────

        // New Year's Day — celebratory: sparkle, gold on navy
        new SceneTemplate(
            "theme.newyear", "New Year's", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0B0B2B", "#2A1B5C", "#000000" }, "#F5C542", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle,
            new[] { "🎆", "🥂", "✨", "🎉" },
            "Happy New Year!", "Cheers to a brand-new year",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // MLK Day — civil rights: rays ("I Have a Dream"), peaceful serif
        new SceneTemplate(
            "theme.mlk", "MLK Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#1C2541", "#3A506B", "#5BC0BE" }, "#F4D35E", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays,
            new[] { "🕊️", "✊" },
            "I Have a Dream", "Honoring Dr. Martin Luther King Jr.",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Valentine's — romance: hearts, blush pink, script frame
        new SceneTemplate(
            "theme.valentines", "Valentine's Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#FF5D8F", "#FF97B7", "#FFD6E0" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Hearts,
            new[] { "❤️", "💕", "🌹", "💌" },
            "Happy Valentine's Day", "With love",
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        // Presidents' Day — dignified serif: red/white/blue stripes
        new SceneTemplate(
            "theme.presidents", "Presidents' Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0A3161", "#1B4F8A", "#B31942" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stripes,
            new[] { "⭐", "🇺", "🇸", "🏛️" },
            "Presidents' Day", "Celebrating American leadership",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // St. Patrick's — confetti and shamrocks, heavy sans
        new SceneTemplate(
            "theme.stpatricks", "St. Patrick's Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0B6E4F", "#21A179", "#9BE564" }, "#F6D743", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🍀", "☘️", "🌈", "🪙" },
            "Happy St. Patrick's Day", "Feeling lucky",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Easter — butter-cream pastels, serif, arch layout
        new SceneTemplate(
            "theme.easter", "Easter", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.ArchCenter,
            new TemplatePalette(new[] { "#FFF4E0", "#FDE2F3", "#CDEAC0" }, "#C9A227", "#5B4636", "#000000B3"),
            TemplateDecor.Rays,
            new[] { "🌷", "🐣", "🌸", "🦋" },
            "He Is Risen", null,
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Mother's Day — blush/lavender, script frame, bokeh
        new SceneTemplate(
            "theme.mothersday", "Mother's Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#F8C8DC", "#FBE7EF", "#E8D3F7" }, "#D6336C", "#6B2D4A", "#000000B3"),
            TemplateDecor.Bokeh,
            new[] { "💐", "🌸", "💗" },
            "Happy Mother's Day", "Thank you, Mom",
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        // Memorial Day — slate + red/white/blue, serif, with a gentle stars drift
        new SceneTemplate(
            "theme.memorial", "Memorial Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0F1C2E", "#1F3A5F", "#2D2D2D" }, "#B31942", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stars,
            new[] { "🇺", "🇸", "🎖️", "🌺" },
            "Memorial Day", "We remember and honor",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Father's Day — navy/steel, heavy, grid
        new SceneTemplate(
            "theme.fathersday", "Father's Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#1D3557", "#457B9D", "#A8DADC" }, "#F1FAEE", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid,
            new[] { "👔", "🛠️", "⚾", "🎣" },
            "Happy Father's Day", "Thanks, Dad",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Independence Day — bold flag colors, heavy, firework sparkle
        new SceneTemplate(
            "theme.july4", "Independence Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0A3161", "#14213D", "#B31942" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle,
            new[] { "🎆", "🇺", "🇸", "⭐", "🎇" },
            "Happy Fourth of July", "Land of the free",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Labor Day — teal/amber, heavy, stripes
        new SceneTemplate(
            "theme.laborday", "Labor Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#264653", "#2A9D8F", "#E9C46A" }, "#F4A261", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stripes,
            new[] { "🛠️", "👷", "🇺", "🇸" },
            "Happy Labor Day", "Honoring every worker",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Halloween — purple/orange, heavy, stars
        new SceneTemplate(
            "theme.halloween", "Halloween", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#1A0B2E", "#3C1361", "#FF7518" }, "#FF7518", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stars,
            new[] { "🎃", "👻", "🦇", "🕸️" },
            "Happy Halloween", "Trick or treat",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Veterans Day — navy/slate, gold serif, circle with stripes
        new SceneTemplate(
            "theme.veterans", "Veterans Day", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#22313F", "#34495E", "#0A3161" }, "#C9A227", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stripes,
            new[] { "🎖️", "🇺", "🇸", "⭐" },
            "Thank You, Veterans", "Honoring all who served",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Thanksgiving — burnt orange, confetti, serif
        new SceneTemplate(
            "theme.thanksgiving", "Thanksgiving", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#7F2F0E", "#C1502E", "#E9A23B" }, "#FFF3D6", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🦃", "🍂", "🥧", "🌽" },
            "Happy Thanksgiving", "Give thanks",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Christmas — festive: script over snow on a pine gradient, crimson/gold accents
        new SceneTemplate(
            "theme.christmas", "Christmas", TemplateGroup.Theme(SceneThemeCategory.Holidays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0B3D2E", "#145A32", "#8B0000" }, "#F5C542", "#FFFFFF", "#000000B3"),
            TemplateDecor.Snow,
            new[] { "🎄", "🎁", "⭐", "❄️" },
            "Merry Christmas", "Joy to the world",
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        //── Birthdays ──────────────────────────────────────────────────────

        // Classic balloons party
        new SceneTemplate(
            "theme.bday.balloons", "Balloon Bash", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#4CC9F0", "#4361EE", "#7209B7" }, "#FFD60A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🎈", "🎉", "🎊" },
            "Happy Birthday!", "Let's celebrate",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Sweet cake and candles
        new SceneTemplate(
            "theme.bday.cake", "Cake & Candles", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#FFE5EC", "#FFC2D1", "#FFB3C6" }, "#FB6F92", "#7A1F3D", "#000000B3"),
            TemplateDecor.Sparkle,
            new[] { "🎂", "🕯️", "🧁" },
            "Make a Wish!", "Happy Birthday",
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        // Fun kids party
        new SceneTemplate(
            "theme.bday.kids", "Kids Party", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#FFBE0B", "#FB5607", "#3A86FF" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🦖", "🎈", "🧸", "🍭" },
            "Birthday Party!", "It's party time",
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        // Elegant pink/gold sweet sixteen
        new SceneTemplate(
            "theme.bday.sixteen", "Sweet Sixteen", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#FF85A1", "#FBB1BD", "#C77DFF" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle,
            new[] { "💖", "✨", "👑", "🎀" },
            "Sweet Sixteen", "Happy Birthday",
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        // Bold twenty-first
        new SceneTemplate(
            "theme.bday.21", "Twenty-One", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#000000", "#1B1B3A", "#3D0066" }, "#F72585", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh,
            new[] { "🥳", "🎉", "🪩" },
            "Finally 21!", "Happy Birthday",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Classy milestone (30/40/50...)
        new SceneTemplate(
            "theme.bday.milestone", "Golden Milestone", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#1A1A1A", "#3B2F0B", "#000000" }, "#D4AF37", "#F3E5AB", "#000000B3"),
            TemplateDecor.Sparkle,
            new[] { "🥂", "✨", "🎉" },
            "Cheers to the Milestone", "Happy Birthday",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Princess celebration
        new SceneTemplate(
            "theme.bday.princess", "Princess Party", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.ArchCenter,
            new TemplatePalette(new[] { "#F7AEF8", "#B388EB", "#8093F1" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle,
            new[] { "👑", "🏰", "🦄", "✨" },
            "Happy Birthday, Princess", null,
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        // Action-packed superhero party
        new SceneTemplate(
            "theme.bday.superhero", "Superhero Party", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#E63946", "#1D3557", "#457B9D" }, "#FFD60A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Halftone,
            new[] { "💥", "⚡", "🦸" },
            "Super Birthday!", "Powers activated",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Elegant black & gold
        new SceneTemplate(
            "theme.bday.blackgold", "Black & Gold", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0D0D0D", "#1F1F1F", "#000000" }, "#D4AF37", "#F3E5AB", "#000000B3"),
            TemplateDecor.Stripes,
            new[] { "✨" },
            "Happy Birthday", "An elegant evening",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Pastel rainbow
        new SceneTemplate(
            "theme.bday.rainbow", "Rainbow Sprinkles", TemplateGroup.Theme(SceneThemeCategory.Birthdays), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#FFADAD", "#FDFFB6", "#A0C4FF" }, "#FF006E", "#3A0CA3", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🌈", "🍦", "🧁", "🍬" },
            "Happy Birthday!", "Sprinkle on the fun",
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        //── Cities ─────────────────────────────────────────────────────────

        new SceneTemplate(
            "theme.city.nyc", "New York", TemplateGroup.Theme(SceneThemeCategory.Cities), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0F2027", "#203A43", "#2C5364" }, "#F9C74F", "#FFFFFF", "#000000B3"),
            TemplateDecor.Skyline,
            new[] { "🗽", "🚕" },
            "Live from New York", "The city that never sleeps",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        new SceneTemplate(
            "theme.city.paris", "Paris", TemplateGroup.Theme(SceneThemeCategory.Cities), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#F6D6D6", "#F9F3E5", "#C3E0E5" }, "#B5838D", "#3D2C3E", "#000000B3"),
            TemplateDecor.Bokeh,
            new[] { "🗼", "🥐", "🌹" },
            "Bonjour from Paris", "The city of light",
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        new SceneTemplate(
            "theme.city.tokyo", "Tokyo Neon", TemplateGroup.Theme(SceneThemeCategory.Cities), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#10002B", "#3C096C", "#FF006E" }, "#00F5D4", "#FFFFFF", "#000000B3"),
            TemplateDecor.Skyline,
            new[] { "🗼", "🏮", "🍣" },
            "Tokyo Nights", "Neon and city lights",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        new SceneTemplate(
            "theme.city.london", "London", TemplateGroup.Theme(SceneThemeCategory.Cities), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#22223B", "#4A4E69", "#9A8C98" }, "#C8102E", "#FFFFFF", "#000000B3"),
            TemplateDecor.Skyline,
            new[] { "💂", "🚌", "☕" },
            "Cheers from London", "Tea time on the Thames",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        new SceneTemplate(
            "theme.city.chicago", "Chicago", TemplateGroup.Theme(SceneThemeCategory.Cities), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#023E8A", "#0077B6", "#90E0EF" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.Skyline,
            new[] { "🌭", "🏙️" },
            "Live from Chicago", "The Windy City",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        new SceneTemplate(
            "theme.city.sanfrancisco", "San Francisco", TemplateGroup.Theme(SceneThemeCategory.Cities), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#FF7B54", "#FFB26B", "#939B62" }, "#C0362C", "#FFFFFF", "#000000B3"),
            TemplateDecor.Waves,
            new[] { "🌉", "🚋", "🌁" },
            "Hello from San Francisco", "By the bay",
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        //── Day & Evening/Night ─────────────────────────────────────────────

        // Day
        new SceneTemplate(
            "theme.day.sunrise", "Sunrise", TemplateGroup.Theme(SceneThemeCategory.Day), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#FF9A8B", "#FF6A88", "#FFD86F" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays,
            new[] { "🌅", "☀️" },
            "Good Morning", "Rise and shine",
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        new SceneTemplate(
            "theme.day.bluesky", "Blue Sky", TemplateGroup.Theme(SceneThemeCategory.Day), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#74B9FF", "#A3D8FF", "#E3F2FD" }, "#0984E3", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh,
            new[] { "☁️", "🕊️" },
            "What a Beautiful Day", null,
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        new SceneTemplate(
            "theme.day.meadow", "Sunny Meadow", TemplateGroup.Theme(SceneThemeCategory.Day), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#B7E4C7", "#74C69D", "#FFE66D" }, "#2D6A4F", "#1B4332", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🌼", "🌻", "🐝", "🦋" },
            "Hello, Sunshine", "Fresh air and open fields",
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        new SceneTemplate(
            "theme.day.beach", "Beach Day", TemplateGroup.Theme(SceneThemeCategory.Day), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#48CAE4", "#90E0EF", "#FFE8A3" }, "#FF6B6B", "#FFFFFF", "#000000B3"),
            TemplateDecor.Waves,
            new[] { "🏖️", "🌴", "🐚", "🕶️" },
            "Beach Day", "Sun, sand and waves",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        new SceneTemplate(
            "theme.day.autumn", "Autumn Afternoon", TemplateGroup.Theme(SceneThemeCategory.Day), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#E76F51", "#F4A261", "#E9C46A" }, "#6A3E1F", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🍁", "🍂", "🍎" },
            "Hello, Autumn", "Crisp air and golden leaves",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Evening / Night
        new SceneTemplate(
            "theme.night.starry", "Starry Night", TemplateGroup.Theme(SceneThemeCategory.Night), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#03045E", "#0B132B", "#1C2541" }, "#FFD166", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stars,
            new[] { "🌙", "⭐" },
            "Under the Stars", null,
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        new SceneTemplate(
            "theme.night.citylights", "City Lights", TemplateGroup.Theme(SceneThemeCategory.Night), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0D1B2A", "#1B263B", "#415A77" }, "#FFB703", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh,
            new[] { "🌃" },
            "Late Night Live", "After dark",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        new SceneTemplate(
            "theme.night.moonlit", "Moonlit", TemplateGroup.Theme(SceneThemeCategory.Night), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#E0E1DD", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stars,
            new[] { "🌕", "✨" },
            "Good Evening", "By the light of the moon",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        new SceneTemplate(
            "theme.night.aurora", "Aurora", TemplateGroup.Theme(SceneThemeCategory.Night), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#011627", "#0B6E4F", "#5E2BFF" }, "#80FFDB", "#FFFFFF", "#000000B3"),
            TemplateDecor.Waves,
            new[] { "✨", "🌌" },
            "Northern Lights", null,
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        new SceneTemplate(
            "theme.night.campfire", "Campfire", TemplateGroup.Theme(SceneThemeCategory.Night), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#1B1B1B", "#3D1E0F", "#7F2F0E" }, "#FF9F1C", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle,
            new[] { "🔥", "🏕️", "🌲" },
            "Campfire Stories", "Pull up a chair",
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        // Fun — lively party styles, a game-night spread, and retro, bubblegum and space flavors
        new SceneTemplate(
            "theme.fun.confetti", "Confetti Party", TemplateGroup.Theme(SceneThemeCategory.Fun), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#7400B8", "#5390D9", "#56CFE1" }, "#FFD60A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🎉", "🎊", "🥳" },
            "Let's Party!", null,
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Four frames, four games — the multi-shot layout as a game tray
        new SceneTemplate(
            "theme.fun.gamenight", "Game Night", TemplateGroup.Theme(SceneThemeCategory.Fun), TemplateLayout.Grid4,
            new TemplatePalette(new[] { "#14213D", "#1F2B4D", "#000000" }, "#FCA311", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid,
            new[] { "🎲", "🃏", "🎮", "♟️" },
            "Game Night", null,
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Neon synthwave on a grid
        new SceneTemplate(
            "theme.fun.retro80s", "Retro '80s", TemplateGroup.Theme(SceneThemeCategory.Fun), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#2B0F54", "#AB1F65", "#FF4F5A" }, "#00F5FF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid,
            new[] { "🕹️", "📼", "😎" },
            "Totally Rad", "Back to the '80s",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Pastel candy-shop styling for the youngest players
        new SceneTemplate(
            "theme.fun.bubblegum", "Bubblegum", TemplateGroup.Theme(SceneThemeCategory.Fun), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#FFC8DD", "#FFAFCC", "#BDE0FE" }, "#FF4D9D", "#5A189A", "#000000B3"),
            TemplateDecor.Bokeh,
            new[] { "🍬", "🍭", "🫧" },
            "Pop!", "Sweet and bubbly",
            Font: TemplateFont.Rounded,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Rounded)),

        // Starfield with a mono typeface
        new SceneTemplate(
            "theme.fun.space", "Space Adventure", TemplateGroup.Theme(SceneThemeCategory.Fun), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#000000", "#0B0C2A", "#2E1A47" }, "#7DF9FF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stars,
            new[] { "🚀", "🪐", "👽", "🌠" },
            "Mission Control", "To infinity and beyond",
            Font: TemplateFont.Mono,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Mono)),

        //── Travel ─────────────────────────────────────────────────────────

        // Parchment tones in a polaroid row
        new SceneTemplate(
            "theme.travel.passport", "Passport Stamps", TemplateGroup.Theme(SceneThemeCategory.Travel), TemplateLayout.PolaroidRow,
            new TemplatePalette(new[] { "#F2E8CF", "#E9DCC0", "#D9C6A5" }, "#386641", "#3D2B1F", "#000000B3"),
            TemplateDecor.Confetti,
            new[] { "🛂", "✈️", "🌍", "🧳" },
            "Around the World", "Where to next?",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        // Sunset stripes for the open road
        new SceneTemplate(
            "theme.travel.roadtrip", "Road Trip", TemplateGroup.Theme(SceneThemeCategory.Travel), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#F4A261", "#E76F51", "#264653" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stripes,
            new[] { "🚗", "🗺️", "⛽", "🌵" },
            "Road Trip!", "Are we there yet?",
            Font: TemplateFont.Heavy,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Heavy)),

        // Turquoise waves and island colors
        new SceneTemplate(
            "theme.travel.tropical", "Tropical Getaway", TemplateGroup.Theme(SceneThemeCategory.Travel), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#00B4D8", "#06D6A0", "#FFD166" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Waves,
            new[] { "🌴", "🍹", "🌺", "🐠" },
            "Island Time", "Wish you were here",
            Font: TemplateFont.Script,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Script)),

        // Pine-green summit with rays
        new SceneTemplate(
            "theme.travel.mountain", "Mountain Escape", TemplateGroup.Theme(SceneThemeCategory.Travel), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#1B4332", "#40916C", "#D8F3DC" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays,
            new[] { "🏔️", "🌲", "🥾" },
            "Mountain Escape", "Fresh air, big views",
            Font: TemplateFont.Serif,
            Frame: TemplateFrameStyle.ForFont(TemplateFont.Serif)),

        //── Ministry templates ─────────────────────────────────────────────
        new SceneTemplate(
            "ministry.sermon", "Sermon", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.Fullscreen,
            new TemplatePalette(new[] { "#1E1B4B", "#312E81", "#111827" }, "#F59E0B", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "Sermon",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.sermonscripture", "Sermon + Scripture", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.CamLeftPanel,
            new TemplatePalette(new[] { "#1E1B4B", "#312E81", "#111827" }, "#F59E0B", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays, Array.Empty<string>(),
            TitleOverride: "Today's Scripture",
            SubtitleOverride: "Follow along",
            Narration: "",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.worship", "Worship Lyrics", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.FullLowerBand,
            new TemplatePalette(new[] { "#1E1B4B", "#312E81", "#111827" }, "#F59E0B", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "Worship",
            SubtitleOverride: "Sing along",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.countdown", "Service Countdown", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.HeroTitle,
            new TemplatePalette(new[] { "#0F172A", "#1E3A8A", "#312E81" }, "#FBBF24", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, Array.Empty<string>(),
            TitleOverride: "Service Begins Soon",
            SubtitleOverride: "Welcome — we're glad you're here",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.welcome", "Welcome & Announcements", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.PanelLeftCam,
            new TemplatePalette(new[] { "#0F766E", "#115E59", "#134E4A" }, "#FDE68A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, Array.Empty<string>(),
            TitleOverride: "Welcome",
            SubtitleOverride: "This week at church",
            Narration: "",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.prayer", "Prayer", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#1E293B", "#334155", "#0F172A" }, "#C4B5FD", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, Array.Empty<string>(),
            TitleOverride: "Let Us Pray",
            SubtitleOverride: "Share your prayer request in the chat",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.giving", "Giving", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.CamLeftPanel,
            new TemplatePalette(new[] { "#14532D", "#166534", "#052E16" }, "#FACC15", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays, Array.Empty<string>(),
            TitleOverride: "Give",
            SubtitleOverride: "Thank you for your generosity",
            Narration: "",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.slides", "Pastor + Slides", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.ScreenCamColumn,
            new TemplatePalette(new[] { "#1E1B4B", "#312E81", "#111827" }, "#F59E0B", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "Message Notes",
            SubtitleOverride: "Pastor",
            Narration: "",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.testimony", "Testimony", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#3F2B1D", "#6B4226", "#2B1B10" }, "#F4C430", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, Array.Empty<string>(),
            TitleOverride: "Testimony",
            SubtitleOverride: "Stories of faith",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.benediction", "Benediction", TemplateGroup.Template(SceneTemplateAudience.Ministry, false), TemplateLayout.HeroTitle,
            new TemplatePalette(new[] { "#312E81", "#4C1D95", "#1E1B4B" }, "#FDE68A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays, Array.Empty<string>(),
            TitleOverride: "Thank You for Worshiping With Us",
            SubtitleOverride: "Go in peace",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.stainedglass", "Stained Glass", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.ArchCenter,
            new TemplatePalette(new[] { "#7F1D1D", "#1E3A8A", "#065F46" }, "#FBBF24", "#FFFFFF", "#000000B3"),
            TemplateDecor.Diagonal, Array.Empty<string>(),
            TitleOverride: "Welcome to the House of the Lord",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.scroll", "Scripture Scroll", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.CamLeftPanel,
            new TemplatePalette(new[] { "#F5E6C8", "#E8D5A8", "#CBB284" }, "#7C4A1E", "#4A2C12", "#FFF8E7E6"),
            TemplateDecor.None, new[] { "📜" },
            TitleOverride: "The Word",
            SubtitleOverride: "Read along with us",
            Narration: "",
            Font: TemplateFont.Script),

        new SceneTemplate(
            "ministry.candlelight", "Candlelight Vigil", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#000000", "#1C1208", "#3D2405" }, "#FFB347", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, new[] { "🕯️" },
            TitleOverride: "Candlelight Service",
            SubtitleOverride: "The light shines in the darkness",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.baptism", "Baptism Celebration", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0077B6", "#00B4D8", "#CAF0F8" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Waves, new[] { "🕊️", "💧" },
            TitleOverride: "Baptism Sunday",
            SubtitleOverride: "New life in Christ",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.choir", "Choir Mosaic", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.Grid6,
            new TemplatePalette(new[] { "#4C1D95", "#6D28D9", "#1E1B4B" }, "#FDE68A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle, new[] { "🎶" },
            TitleOverride: "Make a Joyful Noise",
            SubtitleOverride: "Choir",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.kids", "Kids Church", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#FFBE0B", "#FF006E", "#3A86FF" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti, new[] { "⭐", "🎨", "🦁", "🌈" },
            TitleOverride: "Kids Church!",
            SubtitleOverride: "Jesus loves me",
            Font: TemplateFont.Rounded),

        new SceneTemplate(
            "ministry.youth", "Youth Night", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.Versus,
            new TemplatePalette(new[] { "#0B0033", "#370617", "#7B2CBF" }, "#00F5D4", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid, new[] { "🔥" },
            TitleOverride: "Youth Night",
            SubtitleOverride: "Faith. Friends. Fire.",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "ministry.communion", "Communion", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#3B0D11", "#6A040F", "#1A0505" }, "#E9C46A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays, new[] { "🍞", "🍷" },
            TitleOverride: "Do This in Remembrance of Me",
            SubtitleOverride: "Communion",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "ministry.missions", "Missions Update", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.PanelLeftCam,
            new TemplatePalette(new[] { "#023047", "#126782", "#219EBC" }, "#FFB703", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid, new[] { "🌍", "✈️" },
            TitleOverride: "Missions",
            SubtitleOverride: "Go into all the world",
            Narration: "",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "ministry.altar", "Altar Call", TemplateGroup.Template(SceneTemplateAudience.Ministry, true), TemplateLayout.PortraitCenter,
            new TemplatePalette(new[] { "#000000", "#1A1A2E", "#16213E" }, "#E2C275", "#FFFFFF", "#000000B3"),
            TemplateDecor.Rays, Array.Empty<string>(),
            TitleOverride: "Come As You Are",
            SubtitleOverride: "Someone is here to pray with you",
            Font: TemplateFont.Serif),

        //── Creator templates ──────────────────────────────────────────────
        new SceneTemplate(
            "creators.startingsoon", "Starting Soon", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.HeroTitle,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, Array.Empty<string>(),
            TitleOverride: "Starting Soon",
            SubtitleOverride: "Grab a snack — we're almost live"),

        new SceneTemplate(
            "creators.chatting", "Just Chatting", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.Chatting,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid, Array.Empty<string>(),
            TitleOverride: "Just Chatting",
            SubtitleOverride: "Say hi in the chat",
            Narration: "Chat"),

        new SceneTemplate(
            "creators.gameplay", "Gameplay + Facecam", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.ScreenFacecam,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "LIVE"),

        new SceneTemplate(
            "creators.podcast", "Podcast Two-Shot", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#111111", "#1F1F1F", "#2B2B2B" }, "#F97316", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, new[] { "🎙️" },
            TitleOverride: "The Podcast",
            SubtitleOverride: "Episode"),

        new SceneTemplate(
            "creators.interview", "Interview Split", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.Versus,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#3A506B" }, "#5BC0BE", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "In Conversation",
            SubtitleOverride: "Guest interview",
            Font: TemplateFont.Rounded),

        new SceneTemplate(
            "creators.brb", "Be Right Back", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.HeroTitle,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, new[] { "☕" },
            TitleOverride: "Be Right Back",
            SubtitleOverride: "Don't go anywhere"),

        new SceneTemplate(
            "creators.ending", "Thanks for Watching", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.HeroTitle,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle, new[] { "👋" },
            TitleOverride: "Thanks for Watching!",
            SubtitleOverride: "Like, subscribe and see you next time"),

        new SceneTemplate(
            "creators.tutorial", "Screen Share Tutorial", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.ScreenCamColumn,
            new TemplatePalette(new[] { "#0F172A", "#1E293B", "#0F172A" }, "#38BDF8", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid, Array.Empty<string>(),
            TitleOverride: "Tutorial",
            SubtitleOverride: "Notes",
            Narration: "",
            Font: TemplateFont.Mono),

        new SceneTemplate(
            "creators.panel", "Three-Person Panel", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.ThreeUp,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "The Panel",
            SubtitleOverride: "Live discussion"),

        new SceneTemplate(
            "creators.product", "Product Showcase", TemplateGroup.Template(SceneTemplateAudience.Creators, false), TemplateLayout.MainPip,
            new TemplatePalette(new[] { "#FFFFFF", "#F1F5F9", "#E2E8F0" }, "#0EA5E9", "#0F172A", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "Product Spotlight",
            Font: TemplateFont.Rounded),

        new SceneTemplate(
            "creators.vhs", "Retro VHS", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#1A1A1A", "#2D132C", "#000000" }, "#FF2E63", "#FFFFFF", "#000000B3"),
            TemplateDecor.Scanlines, new[] { "📼" },
            TitleOverride: "▶ PLAY",
            SubtitleOverride: "SP · REC 00:00:00",
            Font: TemplateFont.Mono),

        new SceneTemplate(
            "creators.polaroid", "Polaroid Wall", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.PolaroidRow,
            new TemplatePalette(new[] { "#E9E3D5", "#D8CFC0", "#CFC4B2" }, "#FFFFFF", "#3D3229", "#000000B3"),
            TemplateDecor.None, new[] { "📌" },
            TitleOverride: "Snapshots",
            SubtitleOverride: "Memories in the making",
            Font: TemplateFont.Script),

        new SceneTemplate(
            "creators.arcade", "Neon Arcade", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.ScreenFacecam,
            new TemplatePalette(new[] { "#0D0221", "#261447", "#0D0221" }, "#2DE2E6", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid, new[] { "👾", "🕹️" },
            TitleOverride: "PLAYER 1",
            Font: TemplateFont.Mono),

        new SceneTemplate(
            "creators.cafe", "Cozy Café", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.Chatting,
            new TemplatePalette(new[] { "#6F4E37", "#A67B5B", "#3E2723" }, "#F5DEB3", "#FFF8E7", "#000000B3"),
            TemplateDecor.Bokeh, new[] { "☕", "🥐", "📚" },
            TitleOverride: "Coffee Chat",
            SubtitleOverride: "Pull up a chair",
            Narration: "Chat",
            Font: TemplateFont.Script),

        new SceneTemplate(
            "creators.comic", "Comic Book", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.ReactionStack,
            new TemplatePalette(new[] { "#FFD60A", "#FFC300", "#FF8800" }, "#000000", "#000000", "#FFFFFFE6"),
            TemplateDecor.Halftone, new[] { "💥" },
            TitleOverride: "POW! Episode One",
            SubtitleOverride: "To be continued…",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "creators.newsroom", "Newsroom", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.FullLowerBand,
            new TemplatePalette(new[] { "#7F1D1D", "#B91C1C", "#1E3A8A" }, "#DC2626", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "BREAKING NEWS",
            SubtitleOverride: "Live coverage",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "creators.cooking", "Cooking Show", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.ReactionStack,
            new TemplatePalette(new[] { "#FFF1E6", "#FDE2E4", "#E2ECE9" }, "#E76F51", "#3D2C2E", "#000000B3"),
            TemplateDecor.Stripes, new[] { "🍳", "🥕", "🍅" },
            TitleOverride: "What's Cooking?",
            SubtitleOverride: "Today's recipe",
            Font: TemplateFont.Script),

        new SceneTemplate(
            "creators.unboxing", "Unboxing Stage", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.Booth,
            new TemplatePalette(new[] { "#22223B", "#4A4E69", "#C9ADA7" }, "#F2E9E4", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti, new[] { "📦", "🎁" },
            TitleOverride: "Unboxing!",
            SubtitleOverride: "Let's see what's inside",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "creators.reaction", "Reaction Stack", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.ReactionStack,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.Grid, new[] { "😂", "😮" },
            TitleOverride: "Reacting Live",
            SubtitleOverride: "Watch along",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "creators.vertical", "Center Stage Vertical", TemplateGroup.Template(SceneTemplateAudience.Creators, true), TemplateLayout.PortraitCenter,
            new TemplatePalette(new[] { "#0F0C29", "#302B63", "#24243E" }, "#7C3AED", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, Array.Empty<string>(),
            TitleOverride: "LIVE NOW",
            SubtitleOverride: "Follow for more",
            Font: TemplateFont.Heavy),

        //── Sports templates ───────────────────────────────────────────────
        new SceneTemplate(
            "sports.pregame", "Pregame Show", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.Beams, Array.Empty<string>(),
            TitleOverride: "Pregame Show",
            SubtitleOverride: "Coverage starts now"),

        new SceneTemplate(
            "sports.gamecam", "Game Camera", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.Fullscreen,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "LIVE"),

        new SceneTemplate(
            "sports.halftime", "Halftime Report", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.CamLeftPanel,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stripes, Array.Empty<string>(),
            TitleOverride: "Halftime",
            SubtitleOverride: "First-half stats",
            Narration: ""),

        new SceneTemplate(
            "sports.replay", "Instant Replay", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stripes, Array.Empty<string>(),
            TitleOverride: "REPLAY",
            SubtitleOverride: "Another look"),

        new SceneTemplate(
            "sports.sideline", "Sideline + Bench", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.MainPip,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "Sideline"),

        new SceneTemplate(
            "sports.postgame", "Postgame Interview", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.FullLowerBand,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "Postgame",
            SubtitleOverride: "Player interview",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.lineups", "Starting Lineups", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.PanelLeftCam,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.Stripes, Array.Empty<string>(),
            TitleOverride: "Starting Lineups",
            SubtitleOverride: "Tonight's starters",
            Narration: "",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.booth", "Commentary Booth", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.Booth,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, new[] { "🎙️" },
            TitleOverride: "In the Booth",
            SubtitleOverride: "Play-by-play and color",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.final", "Final Score", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.HeroTitle,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.Beams, Array.Empty<string>(),
            TitleOverride: "FINAL",
            SubtitleOverride: "Thanks for watching",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.quad", "Quad View", TemplateGroup.Template(SceneTemplateAudience.Sports, false), TemplateLayout.Grid4,
            new TemplatePalette(new[] { "#0B132B", "#1C2541", "#000000" }, "#E63946", "#FFFFFF", "#000000B3"),
            TemplateDecor.None, Array.Empty<string>(),
            TitleOverride: "Around the Field",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.stadiumlights", "Stadium Lights", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#000814", "#001D3D", "#003566" }, "#FFC300", "#FFFFFF", "#000000B3"),
            TemplateDecor.Beams, Array.Empty<string>(),
            TitleOverride: "Friday Night Lights",
            SubtitleOverride: "Game night",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.jumbotron", "Jumbotron", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.Jumbotron,
            new TemplatePalette(new[] { "#111111", "#1E1E1E", "#0A0A0A" }, "#FFB703", "#FFFFFF", "#000000B3"),
            TemplateDecor.Bokeh, Array.Empty<string>(),
            TitleOverride: "MAKE SOME NOISE!",
            SubtitleOverride: "On the big screen",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.chalkboard", "Chalkboard Playbook", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.CamLeftPanel,
            new TemplatePalette(new[] { "#1F3A2B", "#2D4F3C", "#18301F" }, "#F1FAEE", "#F1FAEE", "#FFFFFF1F"),
            TemplateDecor.Grid, new[] { "❌", "⭕" },
            TitleOverride: "The Game Plan",
            SubtitleOverride: "Breaking down the play",
            Narration: "",
            Font: TemplateFont.Mono),

        new SceneTemplate(
            "sports.halloffame", "Hall of Fame", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.CircleCenter,
            new TemplatePalette(new[] { "#1A1A1A", "#3B2F0B", "#0D0D0D" }, "#D4AF37", "#F3E5AB", "#000000B3"),
            TemplateDecor.Rays, new[] { "🏅" },
            TitleOverride: "Player Spotlight",
            SubtitleOverride: "Hall of Fame",
            Font: TemplateFont.Serif),

        new SceneTemplate(
            "sports.rivalry", "Rivalry Split", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.Versus,
            new TemplatePalette(new[] { "#B91C1C", "#1F1F1F", "#1D4ED8" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.Diagonal, Array.Empty<string>(),
            TitleOverride: "Rivalry Night",
            SubtitleOverride: "Home vs. Away",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.hardwood", "Hardwood Court", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#C8834A", "#D9A066", "#B5713A" }, "#1D3557", "#FFFFFF", "#000000B3"),
            TemplateDecor.Wood, new[] { "🏀" },
            TitleOverride: "Game Day",
            SubtitleOverride: "On the hardwood",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.turf", "Turf Field", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.SideBySide,
            new TemplatePalette(new[] { "#2D6A4F", "#40916C", "#1B4332" }, "#FFFFFF", "#FFFFFF", "#000000B3"),
            TemplateDecor.YardLines, new[] { "🏈" },
            TitleOverride: "Kickoff",
            SubtitleOverride: "Live from the field",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.seniornight", "Senior Night", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.PolaroidRow,
            new TemplatePalette(new[] { "#14213D", "#1F2F57", "#000000" }, "#FCA311", "#FFFFFF", "#000000B3"),
            TemplateDecor.Sparkle, new[] { "🎓", "⭐" },
            TitleOverride: "Senior Night",
            SubtitleOverride: "Honoring our seniors",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.tipoff", "Countdown to Tip-Off", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.HeroTitle,
            new TemplatePalette(new[] { "#E85D04", "#DC2F02", "#370617" }, "#FFBA08", "#FFFFFF", "#000000B3"),
            TemplateDecor.Beams, new[] { "🏀" },
            TitleOverride: "Tip-Off Soon",
            SubtitleOverride: "Warmups are underway",
            Font: TemplateFont.Heavy),

        new SceneTemplate(
            "sports.trophy", "Trophy Moment", TemplateGroup.Template(SceneTemplateAudience.Sports, true), TemplateLayout.FramedCenter,
            new TemplatePalette(new[] { "#0B090A", "#3D2B0B", "#161A1D" }, "#FFD60A", "#FFFFFF", "#000000B3"),
            TemplateDecor.Confetti, new[] { "🏆", "🎉", "🥇" },
            TitleOverride: "CHAMPIONS!",
            SubtitleOverride: "What a season",
            Font: TemplateFont.Heavy),
    };
}
