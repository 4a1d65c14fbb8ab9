/*
 * Builds the context-term list for a recognizer from two typed strings and two built-in lists.
 * CustomTerms joins the global and overlay text with a newline so the last global term can't run
 * into the first overlay term, then splits, trims and drops blanks; the trim also removes a
 * carriage return left by CR-LF line breaks, and two empty inputs give an empty list. Terms puts
 * those custom terms ahead of the built-ins before deduplicating and capping, so the user's terms
 * survive the cap and, because Distinct keeps the first occurrence, a user spelling such as
 * "genesis" replaces the built-in "Genesis". A maximumTerms of zero or less yields an empty list.
 */
namespace PelvaLia.Core.Captions;

/// <summary>
/// The proper names handed to a recognizer as context: the app-wide list plus the
/// overlay's own, split on commas and line breaks, trimmed, deduplicated, and capped.
/// </summary>
public static class CaptionVocabulary
{
    /// <summary>How many terms are handed to the recognizer unless the caller asks otherwise.</summary>
    public const int DefaultMaximumTerms = 100;

    /// <summary>The terms as they were typed, trimmed, with empty entries dropped.</summary>
    public static List<string> CustomTerms(string globalVocabulary, string overlayVocabulary) =>
        $"{globalVocabulary}\n{overlayVocabulary}".Split(',', '\n')
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .ToList();

    /// <summary>
    /// The caller's own terms first, then the built-in names, without case-insensitive
    /// duplicates and capped at <paramref name="maximumTerms"/>.
    /// </summary>
    public static List<string> Terms(string globalVocabulary, string overlayVocabulary,
        int maximumTerms = DefaultMaximumTerms) =>
        CustomTerms(globalVocabulary, overlayVocabulary)
            .Concat(DefaultScripture)
            .Concat(DefaultPeopleAndPlaces)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(maximumTerms)
            .ToList();

    /// <summary>
    /// Holds 99 distinct entries, listing both spelled-out and numeral forms of numbered books,
    /// such as "First Samuel" and "1 Samuel". Because Terms reads this list before
    /// DefaultPeopleAndPlaces, the default cap of 100 is nearly used up here: with no custom terms
    /// the result is these 99 plus "Aaron", and with one custom term not already in this list it is
    /// that term plus these 99, with no people or places at all. Under the default cap the second
    /// list adds at most one term, so only a larger maximumTerms lets more of it through.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultScripture = new[]
    {
        "Genesis", "Exodus", "Leviticus", "Numbers", "Deuteronomy", "Joshua", "Judges", "Ruth",
        "First Samuel", "Second Samuel", "1 Samuel", "2 Samuel", "First Kings", "Second Kings",
        "1 Kings", "2 Kings", "First Chronicles", "Second Chronicles", "1 Chronicles", "2 Chronicles",
        "Ezra", "Nehemiah", "Esther", "Job", "Psalms", "Psalm", "Proverbs", "Ecclesiastes",
        "Song of Solomon", "Song of Songs", "Isaiah", "Jeremiah", "Lamentations", "Ezekiel",
        "Daniel", "Hosea", "Joel", "Amos", "Obadiah", "Jonah", "Micah", "Nahum", "Habakkuk",
        "Zephaniah", "Haggai", "Zechariah", "Malachi", "Matthew", "Mark", "Luke", "John",
        "Acts", "Romans", "First Corinthians", "Second Corinthians", "1 Corinthians",
        "2 Corinthians", "Galatians", "Ephesians", "Philippians", "Colossians",
        "First Thessalonians", "Second Thessalonians", "1 Thessalonians", "2 Thessalonians",
        "First Timothy", "Second Timothy", "1 Timothy", "2 Timothy", "Titus", "Philemon",
        "Hebrews", "James", "First Peter", "Second Peter", "1 Peter", "2 Peter", "First John",
        "Second John", "Third John", "1 John", "2 John", "3 John", "Jude", "Revelation",
        "Jesus", "Christ", "Messiah", "Yahweh", "Abraham", "Isaac", "Jacob", "Moses", "David",
        "Solomon", "Elijah", "Elisha", "Peter", "Paul"
    };

    /// <summary>
    /// Several entries repeat names from DefaultScripture, such as "Daniel", "Esther", "Peter" and
    /// "Paul", and "Judah" appears twice here, once among the people and once among the places;
    /// Distinct in Terms drops every such repeat, keeping whichever copy came first, so this list
    /// needs no deduplication of its own. The comparison is whole-string, ordinal and
    /// case-insensitive, so overlapping phrases such as "Mount Sinai" and "Sinai" or "Simon" and
    /// "Simon Peter" both stay as separate terms.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultPeopleAndPlaces = new[]
    {
        "Aaron", "Abel", "Abigail", "Abimelech", "Abner", "Absalom", "Achan", "Adam",
        "Adonijah", "Ahab", "Ahasuerus", "Ahaz", "Ahaziah", "Ahithophel", "Amalek", "Amaziah",
        "Andrew", "Anna", "Ananias", "Apollos", "Aquila", "Asaph", "Asa", "Asenath", "Athaliah",
        "Barabbas", "Barak", "Bartholomew", "Bathsheba", "Belshazzar", "Benjamin", "Boaz",
        "Cain", "Caleb", "Caiaphas", "Cephas", "Cornelius", "Cyrus", "Daniel", "Deborah",
        "Delilah", "Dorcas", "Eden", "Ehud", "Eli", "Eliab", "Eliakim", "Elihu", "Elizabeth",
        "Enoch", "Ephraim", "Esau", "Esther", "Eutychus", "Eve", "Ezekiel", "Ezra", "Felix",
        "Festus", "Gamaliel", "Gideon", "Goliath", "Hagar", "Hannah", "Hezekiah", "Hilkiah",
        "Hosea", "Isaiah", "Ishmael", "Issachar", "Jabez", "Jairus", "James", "Japheth",
        "Jechoniah", "Jehoshaphat", "Jehu", "Jephthah", "Jeroboam", "Jeremiah", "Jesse",
        "Jethro", "Jezebel", "Joab", "Joash", "Job", "Joel", "John the Baptist", "Jonathan",
        "Jonah", "Joseph", "Joseph of Arimathea", "Joshua", "Josiah", "Judah", "Judas",
        "Judas Iscariot", "Jude", "Keturah", "Laban", "Lazarus", "Leah", "Levi", "Lois", "Lot",
        "Luke", "Lydia", "Malachi", "Manasseh", "Martha", "Mary", "Mary Magdalene", "Matthew",
        "Matthias", "Melchizedek", "Meshach", "Miriam", "Mordecai", "Naaman", "Nabal", "Naboth",
        "Nadab", "Naomi", "Nathan", "Nathanael", "Nebuchadnezzar", "Nehemiah", "Nicodemus",
        "Noah", "Obadiah", "Onesimus", "Paul", "Peter", "Pharaoh", "Philip", "Phoebe", "Pilate",
        "Pontius Pilate", "Priscilla", "Rachel", "Rahab", "Rebekah", "Rehoboam", "Reuben",
        "Ruth", "Samson", "Samuel", "Sapphira", "Sarah", "Saul", "Sennacherib", "Seth",
        "Shadrach", "Shem", "Silas", "Simeon", "Simon", "Simon Peter", "Stephen", "Susanna",
        "Tabitha", "Thaddeus", "Theophilus", "Thomas", "Timothy", "Titus", "Uriah", "Uzziah",
        "Zacchaeus", "Zadok", "Zebedee", "Zebulun", "Zechariah", "Zedekiah", "Zephaniah",
        "Zerubbabel", "Zilpah", "Zipporah",
        "Ai", "Antioch", "Arabah", "Aram", "Ararat", "Ashdod", "Ashkelon", "Assyria", "Athens",
        "Babylon", "Bashan", "Beersheba", "Bethany", "Bethel", "Bethesda", "Bethlehem",
        "Bethphage", "Caesarea", "Caesarea Philippi", "Cana", "Canaan", "Capernaum", "Carmel",
        "Chaldea", "Colossae", "Corinth", "Crete", "Damascus", "Dan", "Dead Sea", "Decapolis",
        "Derbe", "Edom", "Egypt", "Emmaus", "Ephesus", "Ethiopia", "Galatia", "Galilee", "Gath",
        "Gaza", "Gethsemane", "Gibeah", "Gibeon", "Gilgal", "Golgotha", "Gomorrah", "Goshen",
        "Haran", "Hebron", "Hermon", "Iconium", "Israel", "Jabbok", "Jaffa", "Jebus", "Jericho",
        "Jerusalem", "Jezreel", "Jordan", "Joppa", "Judah", "Judea", "Kidron", "Laodicea",
        "Lystra", "Macedonia", "Mamre", "Mediterranean Sea", "Megiddo", "Midian", "Moab",
        "Mount Carmel", "Mount Hermon", "Mount Moriah", "Mount Nebo", "Mount of Olives",
        "Mount Sinai", "Mount Zion", "Nazareth", "Nineveh", "Patmos", "Pella", "Pergamum",
        "Persia", "Philippi", "Philistia", "Phoenicia", "Pisidia", "Pithom", "Rabbah", "Ramah",
        "Rameses", "Red Sea", "Rome", "Samaria", "Sardis", "Sea of Galilee", "Shechem", "Shiloh",
        "Sidon", "Sinai", "Smyrna", "Sodom", "Susa", "Sychar", "Syria", "Tarsus", "Tekoa",
        "Thessalonica", "Thyatira", "Tyre", "Ur", "Zarephath", "Ziklag", "Zion"
    };
}
