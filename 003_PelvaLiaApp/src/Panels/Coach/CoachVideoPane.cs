/*
 * Shows a coach training clip, either for one chapter or, when the chapter is null, the general
 * first-service intro, with a header, a player or a fallback note, and a button that moves on to
 * the learn hub. The pane builds itself when it loads and builds again whenever the coach manifest
 * loads. It stops listening and releases the player when unloaded. Each build first frees the
 * previous player, so only one media player is held at a time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.Core.Coach;
using PelvaLia.Core.Localization;
using PelvaLia.Core.ViewModels.Shell;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace PelvaLia.App.Panels.Coach;

/// <summary>Embedded training clip — the tray's video face for an action-hub lesson's optional media.</summary>
public sealed class CoachVideoPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly string? _chapter;
    private MediaPlayerElement? _player;

    /// <summary>
    /// Returns the part after the prefix unless it is "overview": "coachVideo.intro" gives "intro";
    /// "coachVideo.overview", null or any other prefix gives null; "coachVideo." alone gives an
    /// empty string.
    /// </summary>
    public static string? ChapterFromSurfaceId(string id) =>
        id is not null && id.StartsWith("coachVideo.", StringComparison.Ordinal) && id["coachVideo.".Length..] is { } c && c != "overview" ? c : null;

    public CoachVideoPane(ShellViewModel shell, string? chapter)
    {
        _shell = shell;
        _chapter = chapter;
        // Build runs again when the manifest arrives, so a clip missing at first load can appear
        // later; each += here is paired with the -= on Unloaded.
        Loaded += (_, _) => { CoachHub.ManifestLoaded += Build; Build(); };
        Unloaded += (_, _) => { CoachHub.ManifestLoaded -= Build; Unload(); };
    }

    private void Build()
    {
        // Frees the old player before Content is replaced; otherwise its decoder stays held.
        Unload();
        var session = CoachHub.Session(_shell);
        var outer = new StackPanel();

        var header = new Grid { ColumnSpacing = 10, Padding = new(14, 12, 10, 12), BorderThickness = new(0, 0, 0, 1), BorderBrush = Kit.Hex("#808080", 40) };
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        header.Children.Add(Kit.Glyph("\uE714", 18, Kit.Ink("#0A84FF")));
        var title = Kit.Label(_chapter is { } c ? CoachCatalog.Title(c) : L10n.Get("Your First Service"), 15, true);
        Grid.SetColumn(title, 1); header.Children.Add(title);
        var close = Kit.IconButton("\uE711", L10n.Get("Close"), () => _shell.Tray.Dismiss(), 12);
        Grid.SetColumn(close, 2); header.Children.Add(close);
        outer.Children.Add(header);

        var body = new StackPanel { Spacing = 14, Padding = new(14) };
        // Falls back to the text note when there is no manifest, no clip for this chapter, or a
        // URL that is not absolute.
        if (CoachHub.Manifest?.Clip(_chapter) is { } clip && Uri.TryCreate(clip.Url, UriKind.Absolute, out var uri))
        {
            var player = new MediaPlayer { Source = MediaSource.CreateFromUri(uri), AutoPlay = true };
            // Clip bounds are in seconds, so a Start of 30 begins playback at 0:30.
            if (clip.Start is { } a) player.PlaybackSession.Position = TimeSpan.FromSeconds(a);
            if (clip.End is { } z)
            {
                var stop = TimeSpan.FromSeconds(z);
                player.PlaybackSession.PositionChanged += (s, _) =>
                {
                    // With an End of 90, playback pauses once the position reaches 1:30; the
                    // Playing check keeps an already paused player from being paused again on each
                    // later position update.
                    if (s.Position >= stop && s.PlaybackState == MediaPlaybackState.Playing) s.MediaPlayer.Pause();
                };
            }
            _player = new MediaPlayerElement { AreTransportControlsEnabled = true, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, MinHeight = 240 };
            _player.SetMediaPlayer(player);
            body.Children.Add(_player);
        }
        else
        {
            body.Children.Add(new TextBlock { Text = L10n.Get("The training video isn't available right now. %@ can walk you through the same steps on your own rig instead.", CoachSession.GuideName), TextWrapping = TextWrapping.WrapWholeWords, FontSize = 13 });
        }
        body.Children.Add(Kit.HStack(8, Kit.TextButton(_chapter is null ? L10n.Get("Show Me Around") : L10n.Get("Do This Now"), () =>
        {
            // Releases the player before the tray swaps surfaces; a chapter opens that lesson,
            // while no chapter restarts the tour.
            Unload();
            if (_chapter is { } ch) session.Open(ch); else session.Restart();
            _shell.Tray.Present(TraySurface.LearnHub());
        })));
        outer.Children.Add(body);
        Content = new ScrollViewer { Content = outer, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>Releases the media platform resources — a paused player still holds a decoder.</summary>
    private void Unload()
    {
        // Pauses, detaches the player from the element, and only then disposes it.
        if (_player?.MediaPlayer is { } player)
        {
            player.Pause();
            _player.SetMediaPlayer(null);
            player.Dispose();
        }
        _player = null;
    }
}
