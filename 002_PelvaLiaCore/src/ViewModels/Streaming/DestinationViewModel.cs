using PelvaLia.Core.Models;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.State;
using PelvaLia.Core.Streaming;

namespace PelvaLia.Core.ViewModels.Streaming;

/// <summary>
/// Owns the saved destination list and writes every change straight back to preferences, so a
/// crash loses nothing.
/// </summary>
public sealed class DestinationBook
{
    private readonly Studio _studio;
    private List<StreamingDestination>? _items;

    public DestinationBook(Studio studio) => _studio = studio;

    /// <summary>Raised when the set of destinations changes (add, remove, or initial load).</summary>
    public event Action? Changed;

    /// <summary>
    /// Loaded on first read. Callers get the live list, and direct edits to it are written only by
    /// the next Save.
    /// </summary>
    public List<StreamingDestination> Items => _items ??= _studio.LoadDestinations();

    public void Reload()
    {
        // Dropping the cache makes the next read of Items load from the studio again. A list
        // reference taken before this is no longer the book's list.
        _items = null;
        Changed?.Invoke();
    }

    public void Save()
    {
        // Reconciling runs before the write, so the saved list already follows the primary rules.
        // Changed fires only after the write has been made.
        DestinationRules.ReconcilePrimary(Items);
        _studio.SaveDestinations(Items);
        Changed?.Invoke();
    }

    public StreamingDestination Add(StreamingPlatform platform, string? name)
    {
        // A blank or whitespace name is replaced with a generated one, and any other name is
        // trimmed. Key and URL start empty, so a new destination is not yet usable.
        var destination = new StreamingDestination(
            string.IsNullOrWhiteSpace(name) ? DestinationRules.NewName(platform) : name!.Trim(),
            platform, "", "");
        Items.Add(destination);
        Save();
        return destination;
    }

    public void Delete(Guid id)
    {
        var target = Items.FirstOrDefault(d => d.Id == id);
        // An unknown id is a no-op: nothing is saved and Changed is not raised. SetEnabled does
        // the same.
        if (target is null)
        {
            return;
        }
        Items.Remove(target);
        // The entry leaves the studio's Destinations as well as Items, so the deletion holds even
        // where the two are different lists.
        _studio.Destinations.Remove(target);
        Save();
    }

    public void SetEnabled(Guid id, bool on)
    {
        var target = Items.FirstOrDefault(d => d.Id == id);
        if (target is null)
        {
            return;
        }
        target.IsEnabled = on;
        Save();
    }

    public bool SetPrimary(Guid id)
    {
        // When the rules refuse the id, nothing is saved and Changed is not raised.
        if (!DestinationRules.SetPrimary(Items, id))
        {
            return false;
        }
        Save();
        return true;
    }

    /// <summary>The first enabled destination, in saved order.</summary>
    public StreamingDestination? Primary => Items.FirstOrDefault(d => d.IsEnabled);
    public int EnabledCount => Items.Count(d => d.IsEnabled);
}

/// <summary>
/// One saved streaming destination, and everything the editor and the destination card need about
/// it. <see cref="IsMore"/>/<see cref="IsFull"/> gate the extra controls by control level;
/// <see cref="Level"/> is read live so raising it mid-edit shows them at once.
/// </summary>
public sealed class DestinationViewModel
{
    /// <summary>Shown in place of a hidden stream key.</summary>
    public const string Mask = "••••••••";

    private readonly DestinationBook _book;
    private readonly Func<ControlLevel> _level;

    private const string YouTubeInstructions =
        "Easiest: click 'Connect with YouTube Live', sign in with the church's Google account, and PelvaLia creates, binds, and goes live on a private broadcast automatically.\n\n" +
        "Manual stream key (no sign-in):\n" +
        "First-time setup (one time, ~24h wait):\n" +
        "1. Sign in to youtube.com with the church's account.\n" +
        "2. Click the camera-plus icon (top-right) → Go Live.\n" +
        "3. If prompted, click Enable. YouTube needs 24 hours to approve the channel for live streaming. Plan ahead.\n\n" +
        "Getting the stream key (every time after that):\n" +
        "4. Click the camera-plus icon → Go Live to open Live Control Room.\n" +
        "5. Left sidebar → Stream tab.\n" +
        "6. Fill in title, category, and \"Made for kids\" — usually No.\n" +
        "7. Click Create Stream.\n" +
        "8. Scroll to the Stream Settings panel at the bottom.\n" +
        "9. Click Copy next to Stream key (looks like xxxx-xxxx-xxxx-xxxx-xxxx).\n" +
        "10. Paste it below.\n\n" +
        "The same key works every week until you click Reset stream key in YouTube. The Stream URL is the same for every channel and is already configured.";

    public DestinationViewModel(DestinationBook book, StreamingDestination destination, Func<ControlLevel>? level = null)
    {
        _book = book;
        Destination = destination;
        // With no level provider, every More and Full control is shown.
        _level = level ?? (() => ControlLevel.Full);
    }

    public StreamingDestination Destination { get; }

    /// <summary>Raised on asynchronous state changes that must repaint the card (busy, error, connected).</summary>
    public event Action? Changed;

    /// <summary>Sign-in in progress; the action that started it stays disabled until it settles.</summary>
    public bool IsBusy { get; private set; }
    /// <summary>Last failure, or null.</summary>
    public string? Error { get; private set; }

    private ControlLevel Level => _level();
    public bool IsMore => Level >= ControlLevel.More;
    public bool IsFull => Level >= ControlLevel.Full;

    /// <summary>
    /// The operator-facing name. Facebook and YouTube use their product names; every other
    /// platform keeps its raw name.
    /// </summary>
    public static string SettingsName(StreamingPlatform p) => p switch
    {
        StreamingPlatform.Facebook => "Facebook",
        StreamingPlatform.YouTube => "YouTube",
        _ => StreamingPlatforms.Raw(p),
    };
    /// <summary>
    /// DisplayName falls back to the raw platform name rather than this one, so an unnamed Facebook
    /// destination shows the raw name.
    /// </summary>
    public string PlatformName => SettingsName(Destination.Platform);

    /// <summary>The name the operator gave the destination, falling back to the platform.</summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(Destination.Name) ? StreamingPlatforms.Raw(Destination.Platform)
            : Destination.Name;

    /// <summary>The platform's brand colour as a drawing colour, for the row's indicator mark.</summary>
    public static string PlatformColorHex(StreamingPlatform p) => p switch
    {
        StreamingPlatform.Facebook => "#1877F2",
        StreamingPlatform.YouTube => "#FF0000",
        StreamingPlatform.Twitch => "#9146FF",
        StreamingPlatform.Vimeo => "#1AB7EA",
        StreamingPlatform.Subsplash => "#FF9500",
        StreamingPlatform.BoxCast => "#34C759",
        StreamingPlatform.Resi => "#5856D6",
        _ => "#8E8E93",
    };

    // Segoe Fluent Icons glyphs, one per platform.
    public static string PlatformGlyph(StreamingPlatform p) => p switch
    {
        StreamingPlatform.Facebook => "\uE8F2",
        StreamingPlatform.YouTube => "\uE714",
        StreamingPlatform.Twitch => "\uE7F4",
        StreamingPlatform.Vimeo => "\uE714",
        StreamingPlatform.Subsplash => "\uEA8A",
        StreamingPlatform.BoxCast => "\uE93E",
        StreamingPlatform.Resi => "\uE80F",
        _ => "\uE968",
    };

    public bool IsEnabled => Destination.IsEnabled;

    /// <summary>The first enabled destination is the primary.</summary>
    public bool IsPrimary
    {
        get
        {
            // This is the same rule as DestinationBook.Primary. With no enabled destination,
            // primary is null and no card counts as primary.
            var primary = _book.Items.FirstOrDefault(d => d.IsEnabled)?.Id;
            return primary.HasValue && primary == Destination.Id;
        }
    }

    /// <summary>Starting the broadcast is allowed while a destination is ready or a session is live.</summary>
    public bool CanBroadcast(bool anyLive) => Destination.IsConnected && Destination.RtmpUrl.Length > 0 || anyLive;

    /// <summary>Connection status, shown as words.</summary>
    public string DisplayStatus
    {
        get
        {
            if (!Destination.IsConnected)
            {
                return L10n.Get("Not configured");
            }
            return string.IsNullOrEmpty(Destination.AccountName)
                ? L10n.Get("Connected")
                : L10n.Get("Connected as %@", Destination.AccountName!);
        }
    }

    public string PrimaryHelp => L10n.Get(
        IsPrimary ? "Primary streaming destination"
            : "Make primary streaming destination");
    public bool CanMakePrimary => Destination.IsEnabled && !IsPrimary;

    public void MakePrimary() => _book.SetPrimary(Destination.Id);
    public void SetEnabled(bool on) => _book.SetEnabled(Destination.Id, on);
    public void Delete() => _book.Delete(Destination.Id);
    public static string DeleteTitle => L10n.Get("Delete Streaming Destination?");
    public static string DeleteMessage => L10n.Get("This action cannot be undone.");

    /// <summary>
    /// What the card shows: live, reconnecting, a fault while live or starting, off, needs setup,
    /// or ready, in that order.
    /// </summary>
    public (DestinationStatus Level, string Text) CardStatus(
        bool isLive, bool isStarting, IBroadcastLiveInfo? info, ISet<Guid> liveIds)
    {
        Guid id = Destination.Id;
        // Live needs both the live flag and this id in liveIds. An id still in liveIds while not
        // live falls through to the checks below.
        if (isLive && liveIds.Contains(id))
        {
            return (DestinationStatus.Live, L10n.Get("Live"));
        }
        if (info != null && info.ReconnectingIds.Contains(id))
        {
            return (DestinationStatus.Reconnecting, L10n.Get("Reconnecting…"));
        }
        // Faults show only while live or starting. At other times a stored error falls through to
        // the Off, Needs setup or Ready checks. Reconnecting above is checked even when not live,
        // and both it and a fault outrank Off, so a disabled destination can still show them.
        if ((isLive || isStarting) && info != null && info.Errors.TryGetValue(id, out var fault))
        {
            return (DestinationStatus.Error, fault);
        }
        if (!Destination.IsEnabled)
        {
            return (DestinationStatus.Off, L10n.Get("Off"));
        }
        if (!Destination.IsConnected)
        {
            return (DestinationStatus.NeedsSetup, L10n.Get("Needs setup"));
        }
        return (DestinationStatus.Ready, L10n.Get("Ready"));
    }

    /// <summary>The last connection test outcome for this destination, unless it has been forgotten.</summary>
    public ConnectionTestOutcome? LastTest =>
        !StreamingHub.IsForgotten(Destination.Id) && StreamingHub.Service?.LastTestOutcomes
            .TryGetValue(Destination.Id, out var outcome) == true ? outcome : null;

    public string ReadinessDescription(bool isLive, bool verified)
    {
        if (!Destination.IsEnabled)
        {
            return L10n.Get("Disabled — this destination will not receive the broadcast.");
        }
        // A live, verified broadcast outranks any stored test result, passed or failed.
        if (isLive && verified)
        {
            return L10n.Get("Live and verified by %@.", PlatformName);
        }
        if (LastTest is { Success: false } failed)
        {
            return L10n.Get("Connection test failed: %@", failed.Message);
        }
        if (LastTest is { Success: true })
        {
            return L10n.Get("Connection test passed; ready to broadcast.");
        }
        return Destination.IsConnected
            ? L10n.Get("Authentication and required destination settings are ready.")
            : L10n.Get("Setup is incomplete; open this destination for details.");
    }

    /// <summary>The line beside the runtime state toggle.</summary>
    public string OnOffHelp(bool isLive, bool verified)
    {
        if (!Destination.IsEnabled)
        {
            return L10n.Get(
                "Off — click to turn on; this destination will not receive the broadcast.");
        }
        // The disabled wording of ReadinessDescription never appears here, because the disabled
        // case returns above.
        return L10n.Get("On — click to turn off. %@", ReadinessDescription(isLive, verified));
    }

    // The steps of the setup guide: connect, then test. Done states read the saved settings, so an edit refreshes them.
    public bool Step1Done => Destination.IsConnected;
    /// <summary>
    /// Step 2 also needs step 1, so a passing test alone does not count while the destination is
    /// not connected. Below More, FirstOpenStep gives null once step 1 is done, even if the
    /// destination is untested.
    /// </summary>
    public bool Step2Done => Step1Done && LastTest is { Success: true };

    /// <summary>The first unfinished step, or null when there is none to open.</summary>
    public int? FirstOpenStep => !Step1Done ? 1
        : Step2Done || !IsMore ? null
        : 2;

    /// <summary>Facebook and YouTube OAuth have a step 3, from control level More up.</summary>
    public bool HasStep3 => IsMore && (Destination.Platform == StreamingPlatform.Facebook
        || Destination.Platform == StreamingPlatform.YouTube && Destination.UsesYouTubeOAuth);

    /// <summary>What step 1 connected: the authorized account, the Page, or a masked stream key.</summary>
    public string Step1Summary
    {
        get
        {
            StreamingDestination d = Destination;
            if (!d.IsConnected)
            {
                return L10n.Get("Not connected yet");
            }
            if (d.Platform == StreamingPlatform.YouTube && d.UsesYouTubeOAuth)
            {
                return string.IsNullOrEmpty(d.AccountName) ? L10n.Get("Google account authorized")
                    : L10n.Get("Google · %@", d.AccountName!);
            }
            if (d.Platform == StreamingPlatform.Facebook && d.IsOAuthConnected)
            {
                return string.IsNullOrEmpty(d.AccountName) ? L10n.Get("Facebook connected")
                    : L10n.Get("Page · %@", d.AccountName!);
            }
            if (d.StreamKey.Length > 0 && !d.IsOAuthConnected)
            {
                return L10n.Get("Stream key · %@", MaskedKey);
            }
            // ?? replaces only null, so an empty AccountName comes back as an empty summary.
            // Checks above run in this order: OAuth YouTube, OAuth Facebook, then a manual key.
            return d.AccountName ?? L10n.Get("Connected");
        }
    }

    public string Step2Summary => Step1Done
        ? (LastTest is { } test ? test.Message : L10n.Get("Not tested yet"))
        : L10n.Get("Finish step 1 first");

    /// <summary>
    /// Any visibility other than Public reads Private, and VisibilityLine follows the same rule.
    /// </summary>
    public string Step3Summary => (Destination.Visibility == BroadcastVisibility.Public
        ? L10n.Get("Public")
        : L10n.Get("Private"));

    /// <summary>OAuth YouTube tests the broadcast's readiness; everything else tests the server.</summary>
    public string TestButtonLabel =>
        L10n.Get(Destination.Platform == StreamingPlatform.YouTube && Destination.UsesYouTubeOAuth
            ? "Test broadcast readiness"
            : "Test server connection");

    public string TestNote => L10n.Get(
        "This checks that the RTMP server and path are reachable. Platforms validate the stream key only once PelvaLia starts publishing.");
    /// <summary>
    /// Hidden for OAuth YouTube and for Facebook whatever the method, since those do not take the
    /// plain server test the note describes.
    /// </summary>
    public bool TestNoteVisible => (Destination.Platform != StreamingPlatform.YouTube
        || !Destination.UsesYouTubeOAuth)
        && Destination.Platform is not StreamingPlatform.Facebook;

    /// <summary>Stream key: the server's stream key. Write-through lets a crash cost nothing.</summary>
    public string StreamKey
    {
        get => Destination.StreamKey;
        set
        {
            // Every set writes the whole destination list and raises the book's Changed, even when
            // the value did not change. RtmpUrl, Name, Visibility and Programme work the same way.
            Destination.StreamKey = value;
            _book.Save();
        }
    }

    /// <summary>RTMP server URL: the edge to push to.</summary>
    public string RtmpUrl
    {
        get => Destination.RtmpUrl;
        set
        {
            Destination.RtmpUrl = value;
            _book.Save();
        }
    }

    /// <summary>The name the operator gave this destination.</summary>
    public string Name
    {
        get => Destination.Name;
        set
        {
            Destination.Name = value;
            _book.Save();
        }
    }

    /// <summary>Keys longer than eight characters keep their first and last four characters.</summary>
    public static string MaskKey(string key) => key.Length <= 8
            ? Mask
        : key[..4] + Mask + key[^4..];
    /// <summary>
    /// Example: "abcd1234wxyz" (12 characters) becomes "abcd••••••••wxyz". A key of 8 or fewer
    /// characters, including an empty one, shows only Mask, so its length is hidden too.
    /// </summary>
    public string MaskedKey => MaskKey(Destination.StreamKey);

    /// <summary>An address and a key are not the same thing; the editor flags an address in the key box.</summary>
    public bool KeyLooksLikeAddress => Destination.StreamKeyIsAServerAddress;
    public string KeyAddressWarning => L10n.Get(
        "This is the server address, not the stream key. Paste the stream key here, and keep the server address in Server Destination.");

    /// <summary>False once the operator has typed a custom edge over the default.</summary>
    public bool UrlIsDefault => Destination.RtmpUrl == StreamingPlatforms.DefaultRtmpUrl(Destination.Platform);

    /// <summary>
    /// UrlIsDefault compares exact strings, so an address that differs only in case or a trailing
    /// slash counts as custom until reset here.
    /// </summary>
    public void ResetUrl()
    {
        Destination.RtmpUrl = StreamingPlatforms.DefaultRtmpUrl(Destination.Platform);
        _book.Save();
    }

    /// <summary>Shown for manual YouTube while the key or the server is still empty.</summary>
    public string PasteBothWarning => L10n.Get("Paste both the Stream Key and Server Destination.");
    /// <summary>
    /// Only manual YouTube shows this, and one empty field is enough to show it.
    /// </summary>
    public bool ShowPasteBoth => Destination.Platform == StreamingPlatform.YouTube
        && !Destination.UsesYouTubeOAuth
        && (Destination.StreamKey.Length == 0 || Destination.RtmpUrl.Length == 0);

    /// <summary>Whether the YouTube tab is on Sign in (OAuth) rather than Manual.</summary>
    public bool YouTubeOAuthSelected => Destination.UsesYouTubeOAuth;

    /// <summary>Switching the connection method also forgets the last test.</summary>
    public void SetYouTubeMethod(bool oauth)
    {
        // A test made with one method says nothing about the other, so the outcome is forgotten
        // before the save. The Changed raised below belongs to this card; Save raises only the
        // book's.
        Destination.YouTubeUsesOAuth = oauth;
        StreamingHub.ForgetTest(Destination.Id);
        _book.Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// At More both cards show. Below More, only the card for the chosen YouTube method shows.
    /// </summary>
    public bool ShowOAuthCard => IsMore || YouTubeOAuthSelected;

    public bool ShowStreamKeyCard => IsMore || !YouTubeOAuthSelected;

    public BroadcastVisibility Visibility
    {
        get => Destination.Visibility;
        set
        {
            Destination.Visibility = value;
            _book.Save();
        }
    }

    public string VisibilityLine => Visibility == BroadcastVisibility.Public
        ? L10n.Get(
            "Public — viewers can watch after the platform confirms the broadcast is live.")
        : L10n.Get(
            "Private — only you can view it; PelvaLia will label a confirmed stream PRIVATE · VERIFIED.");

    public ProgrammeTarget Programme
    {
        get => Destination.Programme;
        set
        {
            Destination.Programme = value;
            _book.Save();
        }
    }

    public static string ProgrammeName(ProgrammeTarget t) => L10n.Get(
        t == ProgrammeTarget.Landscape ? "Landscape (16:9)" : "Portrait (9:16)");

    /// <summary>
    /// The verification line while live: title, body, and whether the platform has confirmed the
    /// broadcast. Null while not live, and below Full once verified.
    /// </summary>
    public ValueTuple<string, string, bool>? VerifiedLine(bool isLive, bool verifiedLive) => !isLive || !IsFull && verifiedLive
            ? null
        : verifiedLive
            ? (
                (Destination.Visibility == BroadcastVisibility.Private
                    ? L10n.Get("PRIVATE · VERIFIED — delivered to %@", PlatformName)
                    : L10n.Get("PUBLIC · VERIFIED — viewable on %@", PlatformName)),
                L10n.Get(
                    "Video ingest is flowing, but ingest alone does not prove public visibility."),
                true)
            : (
                L10n.Get("UNVERIFIED — %@ has not confirmed viewer availability",
                    PlatformName),
                L10n.Get(
                    "The destination has not yet confirmed sustained video ingest."),
                false);

    /// <summary>Signs this destination in through the browser, saving on success.</summary>
    /// <remarks>Raises <see cref="Changed"/> on success too, not only on failure.</remarks>
    public async Task SignInAsync(bool switchAccount, CancellationToken ct = default)
    {
        StreamingService? service = StreamingHub.Service;
        IBrowserLauncher? browser = StreamingHub.Browser;
        // A missing service or browser is reported through Error without entering the busy state.
        if (service is null || browser is null)
        {
            Error = L10n.Get("Sign-in is not available yet.");
            Changed?.Invoke();
            return;
        }

        IsBusy = true;
        Error = null;
        Changed?.Invoke();
        try
        {
            // Save runs only when sign-in returns normally. Cancellation is not caught: it reaches
            // the caller with Error still null, and finally clears IsBusy.
            await service.SignInAsync(Destination, browser, StreamingHub.Activations, switchAccount, ct);
            _book.Save();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>The Page selector belongs to Facebook only.</summary>
    public bool ShowsPageSwitcher => Destination.Platform == StreamingPlatform.Facebook;
    public string PageLabel => L10n.Get("Broadcast destination:");
    public string PageName => string.IsNullOrEmpty(Destination.AccountName)
        ? L10n.Get("Facebook Page")
        : Destination.AccountName!;
    public string SwitchPageLabel => L10n.Get("Switch Page");
    public string LoadPagesLabel => L10n.Get("Load managed Pages");

    /// <summary>The administered Pages cached for this destination.</summary>
    public IReadOnlyList<FacebookPage> Pages => StreamingHub.Service?.CachedFacebookPages(Destination.Id)
            ?? Array.Empty<FacebookPage>();

    /// <summary>Fetches the Pages this destination's account administers.</summary>
    public async Task LoadPagesAsync(CancellationToken ct = default)
    {
        StreamingService? service = StreamingHub.Service;
        if (service is null)
        {
            // With no service this returns silently and sets no Error, unlike SignInAsync. Loaded
            // Pages show only through Pages, which is empty when no service exists or nothing is
            // cached.
            return;
        }
        await Run(() => service.RefreshFacebookPagesAsync(Destination, ct), ct);
    }

    public async Task SelectPageAsync(string pageId, CancellationToken ct = default)
    {
        StreamingService? service = StreamingHub.Service;
        if (service is null)
        {
            return;
        }
        await Run(async () =>
        {
            // With no details hook, or one that returns null, the Page is selected with a
            // BroadcastDetails of two empty strings and null. Save sits inside the work, so it
            // runs only after the selection has succeeded.
            await service.SelectFacebookPageAsync(
                Destination, pageId, StreamingHub.CurrentDetails?.Invoke()
                    ?? new BroadcastDetails("", "", null), ct);
            _book.Save();
        }, ct);
    }

    /// <summary>
    /// Shared busy wrapper. It clears Error and marks the card busy, then records any failure
    /// except cancellation as Error. It always ends not busy with a repaint. Cancellation reaches
    /// the caller.
    /// </summary>
    private async Task Run(Func<Task> work, CancellationToken ct)
    {
        IsBusy = true;
        Error = null;
        Changed?.Invoke();
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Forgets cached Pages, credentials and the last test for this destination.</summary>
    public void Disconnect()
    {
        // Cached Pages, credentials and the test outcome are all cleared before one save and one
        // repaint.
        StreamingHub.Service?.ForgetFacebookPages(Destination.Id);
        Destination.ClearCredentials(CredentialScope.All);
        StreamingHub.ForgetTest(Destination.Id);
        _book.Save();
        Changed?.Invoke();
    }

    /// <summary>Tests the connection once step 1 is done, and remembers the outcome.</summary>
    public async Task TestAsync(CancellationToken ct = default)
    {
        StreamingService? service = StreamingHub.Service;
        if (service is null || !Step1Done)
        {
            return;
        }
        // Error is not cleared here, so a message from an earlier sign-in or Page call stays shown
        // during and after the test.
        IsBusy = true;
        Changed?.Invoke();
        try
        {
            // Nothing is caught here. A failure from the test reaches the caller, Error is left
            // unchanged, and Remember is skipped. The finally still clears IsBusy and repaints the
            // card.
            await service.TestConnectionAsync(Destination, ct);
            StreamingHub.Remember(Destination.Id);
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    // Instructions are per destination, so the operator never has to scroll past another
    // platform's pairing sequence.
    public string SetupInstructions => SetupInstructionsFor(Destination.Platform);

    /// <summary>Localized setup instructions for a platform.</summary>
    public static string SetupInstructionsFor(StreamingPlatform p) => L10n.Get(p switch
    {
        StreamingPlatform.Facebook =>
            "1. Click 'Connect with Facebook'\n" +
            "2. Authorize PelvaLia\n" +
            "3. Select a managed Page\n" +
            "4. PelvaLia prepares and verifies the Page broadcast automatically",
        StreamingPlatform.YouTube => YouTubeInstructions,
        StreamingPlatform.Twitch =>
            "1. Click 'Connect with Twitch'\n" +
            "2. Authorize PelvaLia\n" +
            "3. Stream key will be retrieved automatically",
        StreamingPlatform.Vimeo =>
            "1. Click 'Connect with Vimeo'\n" +
            "2. Authorize PelvaLia\n" +
            "3. Your stream settings will be configured automatically",
        StreamingPlatform.Subsplash =>
            "1. Log into Subsplash Dashboard\n" +
            "2. Go to Media > Live Stream\n" +
            "3. Copy your RTMP URL and Stream Key\n" +
            "4. Paste them here",
        StreamingPlatform.BoxCast =>
            "1. Log into BoxCast Dashboard\n" +
            "2. Create a new Broadcast\n" +
            "3. Select 'External Encoder'\n" +
            "4. Copy the RTMP URL and Stream Key",
        StreamingPlatform.Resi =>
            "1. Log into Resi Control\n" +
            "2. Go to Encoders > Add Encoder\n" +
            "3. Select 'RTMP Push'\n" +
            "4. Copy your RTMP URL and Stream Key",
        StreamingPlatform.Srt =>
            "Enter your SRT receiver's address.\n" +
            "Format: srt://host:port\n" +
            "Put the stream ID, if the receiver wants one, in Stream ID. Options such as " +
            "passphrase=… can follow the address after a ?.",
        StreamingPlatform.Whip =>
            "Enter your WHIP endpoint.\n" +
            "Format: https://server/whip/…\n" +
            "Put the token, if the service gives one, in Bearer Token. WHIP sends video in under a " +
            "second, for overflow rooms and remote viewing.",
        _ =>
            "Enter your RTMP server URL and stream key.\n" +
            "Format: rtmp://server.com/app/\n" +
            "Stream key is appended to the URL.",
    });
}
