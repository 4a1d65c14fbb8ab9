using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.App.Panels.Overlays;
using PelvaLia.App.Panels.Recording;
using PelvaLia.App.Panels.Sports;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Settings;
using PelvaLia.Core.ViewModels.Creators;
using PelvaLia.Core.ViewModels.Shell;
using PelvaLia.Core.ViewModels.SettingsViews;
using PelvaLia.Core.ViewModels.Sports;

namespace PelvaLia.App.Panels.Creators;

/// <summary>The Creators shelf in the Control Panel: one card per creator tool, locked cards show a notice, and the
/// live cards refresh on the pane clock.</summary>
public sealed class CreatorsPane : UserControl
{
    private readonly ShellViewModel _shell;
    private readonly CreatorsPaneViewModel _vm;
    private readonly PackPane _pane = new();
    /// <summary>
    /// Holds the Refresh action of every live card built by the last Rebuild; it is cleared before
    /// each build so the clock never refreshes cards that have left the pane.
    /// </summary>
    private readonly List<Action> _live = new();
    /// <summary>
    /// The signature that the current cards were built for, compared in Tick and Rebuild to decide
    /// whether the whole shelf must be built again.
    /// </summary>
    private string _builtFor = "";

    /// <summary>
    /// Builds the view model from the studio, a getter for the effective control level and a
    /// resolver over the shell's unlocked modules, builds the shelf once, then wires the level,
    /// entitlement and clock triggers that rebuild or refresh it.
    /// </summary>
    public CreatorsPane(ShellViewModel shell)
    {
        _shell = shell;
        _vm = new CreatorsPaneViewModel(
            shell.Studio,
            () => shell.Level.Effective,
            PackCatalog.Resolver(shell.ModuleUnlocked));
        Content = _pane;
        Rebuild();
        // The dispatcher queue is read once here so that the level handler posts through this
        // control's queue each time it fires.
        var queue = DispatcherQueue;
        // A level change forces a rebuild, so the cards are built again even when the signature
        // comes out unchanged.
        Action onLevel = () => RecordingUi.Post(queue, () => Rebuild(force: true));
        _shell.Level.Changed += onLevel;
        _shell.PropertyChanged += OnShell;
        // Both shell handlers are detached on unload so the shell stops calling into a pane that
        // is no longer shown.
        Unloaded += (_, _) =>
        {
            _shell.Level.Changed -= onLevel;
            _shell.PropertyChanged -= OnShell;
        };
        // The clock gets this control, a getter for the refresh interval read from the replay
        // settings, and Tick as its callback.
        new PaneClock(this, () => _shell.Studio.SportsReplaySettings.PaneRefreshSeconds, Tick);
    }

    private void OnShell(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // An entitlement change posts a rebuild without force, so the cards are only built again
        // if a card's lock state or another part of the signature really changed.
        if (e.PropertyName == nameof(ShellViewModel.EntitlementsVersion))
            RecordingUi.Post(DispatcherQueue, () => Rebuild());
    }

    /// <summary>
    /// Joins each card's Id with its Locked flag, then appends the level and the camera count; for
    /// an unlocked takes card and a locked breaks card this gives
    /// "creators.takesFalse|creators.breaksTrue" followed by the level text and, say, "2" for two
    /// cameras.
    /// </summary>
    private string Signature() =>
        string.Join("|", _vm.Cards.Select(c => c.Id + c.Locked)) + _shell.Level.Effective + _vm.Effects.Cameras.Count;

    /// <summary>
    /// On each clock tick a changed signature means the set of cards changed, so the shelf is
    /// rebuilt and returns at once, because the new cards are fresh; otherwise each live card
    /// refreshes itself in place.
    /// </summary>
    private void Tick()
    {
        if (Signature() != _builtFor)
        {
            Rebuild();
            return;
        }
        foreach (var refresh in _live) refresh();
    }

    private void Rebuild(bool force = false)
    {
        var signature = Signature();
        // Without force, a matching signature means the built cards still fit, so nothing is torn
        // down.
        if (!force && signature == _builtFor) return;
        // The signature is stored before building, so a Tick arriving later compares against this
        // build.
        _builtFor = signature;
        _live.Clear();
        _pane.Clear();

        var banner = SportsUi.Banner(_vm.BannerEyebrow, _vm.BannerHeadline, _vm.BannerAccent,
            tintBrush: "BrandPurpleBrush");
        var cameras = _vm.Effects.Cameras;
        // The camera picker joins the banner only when effects are unlocked, at least one camera
        // exists and a source id is set; the selected entry is the camera whose first item matches
        // that id, or none. Picking a camera stores its id and refreshes every live card at once
        // rather than waiting for the next tick.
        UIElement strip = _vm.Effects.Unlocked && cameras.Count > 0 &&
            _vm.Effects.SourceId is { } source
            ? Kit.VStack(6, banner, Kit.Row(L10n.Get("Camera"),
                Kit.Combo(cameras, cameras.FirstOrDefault(c => c.Item1 == source), c => c.Item2,
                    c => { _vm.Effects.SourceId = c.Item1; foreach (var refresh in _live) refresh(); }, width: 160), 70))
            : banner;
        _pane.Strip = strip;

        var preferences = _shell.Studio.Preferences;
        foreach (var card in _vm.Cards)
        {
            // A locked card shows only its notice; an unlocked card with a known id gets its live
            // card registered for refresh, and any other id falls back to the camera actions
            // entry, which is not refreshed.
            UIElement? body = card.Locked ? Locked(card.LockedText) : card.Id switch
            {
                "creators.teleprompter" => Live(new PrompterCard(_vm)),
                "creators.takes" => Live(new TakesSlateCard(_vm.SlateTakes)),
                "creators.breaks" => Live(new BreaksCard(_vm.Breaks)),
                "creators.hits" => Live(new HitsCard(_vm.Effects)),
                "creators.placement" => Live(new PlacementCard(_vm.Placement)),
                "creators.talkerFollow" => Live(new TalkerFollowCard(_vm.Talker)),
                "creators.autoDirect" => Live(new AutoDirectCard(_vm.AutoDirect,
                    () => _shell.Level.Effective >= ControlLevel.Full)),
                "creators.programHighlights" => Live(new HighlightsCard(_shell.Studio.Highlights)),
                "creators.effects" => Live(new CameraEffectsCard(_vm.Effects,
                    () => _shell.Level.Effective >= ControlLevel.Full)),
                "creators.textBehind" => Live(new TextBehindCard(_vm.Effects)),
                "creators.voiceEffects" => Live(new VoiceEffectsCard(_vm.Effects)),
                _ => ActionsEntry(),
            };
            // Three card ids have their own glyph; every other card shares the default one.
            var glyph = card.Id switch
            {
                "creators.teleprompter" => "\uE8D2",
                "creators.takes" => "\uE714",
                "creators.breaks" => "\uE769",
                _ => "\uE7C9",
            };
            // Each known card gets a getter that the frame can call for its status text. The cast
            // on the default arm gives the switch a type that admits both the lambdas and null, so
            // unknown ids get no status.
            var status = card.Id switch
            {
                "creators.teleprompter" => () => _vm.Teleprompter.Status,
                "creators.takes" => () => _vm.SlateTakes.TakeSummary,
                "creators.breaks" => () => _vm.Breaks.Summary,
                "creators.hits" => () => _vm.Effects.HitsSummary,
                "creators.placement" => () => _vm.PlacementSummary,
                "creators.talkerFollow" => () => _vm.Talker.Summary,
                "creators.autoDirect" => () => _vm.AutoDirect.Summary,
                "creators.programHighlights" => () => _shell.Studio.Highlights.IsEnabled
                    ? L10n.Get("On") : L10n.Get("Off"),
                "creators.effects" => () => _vm.Effects.EffectsSummary,
                "creators.textBehind" => () => _vm.Effects.TextBehindSummary,
                "creators.voiceEffects" => () => _vm.Effects.VoiceSummary,
                _ => (Func<string>?)null,
            };
            // Every switch arm above yields an element, so body is never null here; locked cards
            // are given no status getter.
            _pane.AddCard(new CardFrame(preferences, card.Id, card.Title, card.Subtitle, glyph, body!,
                card.Locked ? null : status, tint: "BrandPurpleBrush"));
        }
    }

    /// <summary>Adds a card to the live refresh list and returns it for the caller to return.</summary>
    private T Live<T>(T card) where T : SignatureCard
    {
        // Storing card.Refresh is what lets Tick and the camera picker update this card without a
        // full rebuild.
        _live.Add(card.Refresh);
        return card;
    }

    /// <summary>
    /// Locked cards show this notice, in the secondary ink brush, with the card's own locked text.
    /// </summary>
    private static UIElement Locked(string text) =>
        RecordingUi.Notice("\uE72E", text, "InkSecondaryBrush");

    private UIElement ActionsEntry()
    {
        // The target is read at build time; the button is disabled when it is null, and the click
        // checks it again before presenting the tray surface.
        var target = _vm.CameraActionsTarget;
        var stack = Kit.VStack(8);
        // The caption appears only when the view model supplies an empty-state note.
        if (_vm.CameraActionsEmpty is { } note) stack.Children.Add(Kit.Caption(note));
        stack.Children.Add(SportsUi.Pill(_vm.CameraActionsButton,
            () => { if (target is { } id) _shell.Tray.Present(TraySurface.CameraActions(id)); },
            enabled: target is not null));
        return stack;
    }
}

/// <summary>The teleprompter card: open the window, take or release the hold, restart, and the follow controls.</summary>
internal sealed class PrompterCard : SignatureCard
{
    /// <summary>
    /// The pane view model is kept rather than the teleprompter itself, so Vm reads the pane's
    /// current Teleprompter on each access.
    /// </summary>
    private readonly CreatorsPaneViewModel _pane;

    public PrompterCard(CreatorsPaneViewModel pane) => _pane = pane;

    private TeleprompterViewModel Vm => _pane.Teleprompter;

    /// <summary>
    /// The hash covers status, hold, follow mode, script title and whether more controls are shown.
    /// </summary>
    protected override int Signature() => HashCode.Combine(
        Vm.Status, Vm.IsHeld, Vm.FollowSpeech, Vm.ScriptTitle, _pane.ShowsMore);

    protected override UIElement Build()
    {
        var panel = Kit.VStack(8);
        // With a script title the label reads "title · status"; without one it shows the status
        // alone.
        panel.Children.Add(Kit.Label(Vm.ScriptTitle is { } title ? $"{title} · {Vm.Status}" : Vm.Status,
            opacity: 0.7));
        // The empty hint appears only when no script is loaded.
        if (!Vm.HasScript)
            panel.Children.Add(Kit.Caption(_pane.EmptyHint));

        // Open is enabled only when the hub has an OpenWindow action, and the null-conditional
        // call does nothing if it is gone by click time. Hold and Restart act on the script, need
        // one loaded, and rebuild so the lit state follows at once.
        panel.Children.Add(SportsUi.Flow(
            SportsUi.Pill(L10n.Get("Open"), () => TeleprompterHub.OpenWindow?.Invoke(),
                lit: true, tip: _pane.OpenHelp,
                enabled: TeleprompterHub.OpenWindow is not null),
            SportsUi.Pill(Vm.HoldButton, () => { Vm.ToggleHold(); Rebuild(); },
                lit: Vm.IsHeld, tip: Vm.HoldHelp, enabled: Vm.HasScript),
            SportsUi.Pill(L10n.Get("Restart"), () => { Vm.Restart(); Rebuild(); },
                tip: L10n.Get("Go back to the first sentence"), enabled: Vm.HasScript)));

        // Switching follow mode rebuilds the card so the toggle and the pills reflect the new
        // mode.
        panel.Children.Add(Kit.Toggle(L10n.Get("Follow Speech"), Vm.FollowSpeech,
            on => { Vm.FollowSpeech = on; Rebuild(); },
            tip: L10n.Get("Scroll as the speaker reads, instead of at a steady pace")));
        // The two timing sliders appear only when the pane shows more controls; both step by one
        // second, handback from 0 to 30 and off-script from 1 to 60, and a value of 12 is labelled
        // "12 s". Moving them does not rebuild.
        if (_pane.ShowsMore)
        {
            panel.Children.Add(Kit.SliderRow(L10n.Get("Hand back to speech after"), 0, 30, 1,
                Vm.HandbackSeconds, v => Vm.HandbackSeconds = v, v => $"{(int)v} s"));
            panel.Children.Add(Kit.SliderRow(L10n.Get("Off script after"), 1, 60, 1,
                Vm.OffScriptSeconds, v => Vm.OffScriptSeconds = v, v => $"{(int)v} s"));
        }

        return panel;
    }
}

/// <summary>The slate card: slate details with show, clap and hide, the take log, and the recording slate
/// settings.</summary>
internal sealed class TakesSlateCard : SignatureCard
{
    private readonly SlateTakesViewModel _vm;
    /// <summary>
    /// The headline block is kept so typing can update its text without rebuilding the panel and
    /// the fields being typed in.
    /// </summary>
    private TextBlock? _headline;

    public TakesSlateCard(SlateTakesViewModel vm) => _vm = vm;

    /// <summary>
    /// The circled count is hashed separately because circling a take leaves the take count
    /// unchanged.
    /// </summary>
    protected override int Signature() => HashCode.Combine(
        _vm.Phase, _vm.IsRolling, _vm.Takes.Count, _vm.Takes.Count(t => t.Circled), _vm.HasRecording);

    /// <summary>
    /// Production, scene and roll call this after each keystroke; the note field does not, so it
    /// never touches the headline.
    /// </summary>
    private void Typed()
    {
        if (_headline is not null) _headline.Text = _vm.Headline;
    }

    protected override UIElement Build()
    {
        var panel = Kit.VStack(10);

        panel.Children.Add(Kit.Label(L10n.Get("Slate Details"), opacity: 0.7));
        var fields = Kit.VStack(6);
        fields.Children.Add(Kit.Row(L10n.Get("Production"),
            Kit.Field("", _vm.Production, t => { _vm.Production = t; Typed(); }, 160)));
        fields.Children.Add(Kit.Row(L10n.Get("Scene"),
            Kit.Field("", _vm.Scene, t => { _vm.Scene = t; Typed(); }, 80)));
        fields.Children.Add(Kit.Row(L10n.Get("Roll"),
            Kit.Field("", _vm.Roll, t => { _vm.Roll = t; Typed(); }, 80)));
        fields.Children.Add(Kit.Row(L10n.Get("Note"),
            Kit.Field("", _vm.Note, t => _vm.Note = t, 200)));
        fields.Children.Add(Kit.Caption(_vm.TakeFieldHelp));
        panel.Children.Add(fields);
        _headline = Kit.Mono(_vm.Headline, opacity: 0.9);
        panel.Children.Add(_headline);
        // Show, Clap and Hide rebuild after acting so the lit and enabled states follow the slate
        // phase; Show is lit while the slate is open.
        panel.Children.Add(SportsUi.Flow(
            SportsUi.Pill(_vm.ShowButton, () => { _vm.Show(); Rebuild(); }, lit: _vm.Phase == Core.Overlays.SlatePhase.Open),
            SportsUi.Pill(L10n.Get("Clap Slate"), () => { _vm.Clap(); Rebuild(); }, enabled: _vm.CanClap),
            SportsUi.Pill(L10n.Get("Hide Slate"), () => { _vm.Hide(); Rebuild(); }, enabled: _vm.CanHide)));

        panel.Children.Add(Kit.Divider());
        panel.Children.Add(Kit.Label(L10n.Get("Take Log"), opacity: 0.7));
        panel.Children.Add(Kit.Caption(_vm.TakeHelp));
        // The take and circle buttons need a recording; the report button writes without
        // rebuilding the card.
        panel.Children.Add(SportsUi.Flow(
            SportsUi.Pill(_vm.TakeButton, () => { _vm.ToggleTake(); Rebuild(); },
                lit: _vm.IsRolling, enabled: _vm.HasRecording,
                glyph: _vm.IsRolling ? "\uE71A" : "\uE7C8"),
            SportsUi.Pill(L10n.Get("Circle Take"), () => { _vm.CircleTake(); Rebuild(); },
                tip: L10n.Get("Circle the latest take (⌥⇧⌘C)"), enabled: _vm.HasRecording),
            SportsUi.Pill(L10n.Get("Supervisor Report"), () => _vm.WriteReport(), enabled: _vm.HasRecording)));
        // Each row shows a star for a circled take or two spaces, the number padded to three
        // characters, the start timecode, the end or a dash while still open, and the note; a
        // circled take 4 with no end gives "★ 4   start  —  note".
        foreach (var take in _vm.Takes)
            panel.Children.Add(Kit.Mono(
                $"{(take.Circled ? "★ " : "  ")}{take.Number,-3} {take.StartTimecode}  {take.EndTimecode ?? "—"}  {take.Note}",
                size: 10, opacity: 0.85));

        // These three toggles write straight to the view model and do not rebuild.
        panel.Children.Add(Kit.Divider());
        panel.Children.Add(Kit.Label(L10n.Get("Recording Slate"), opacity: 0.7));
        panel.Children.Add(Kit.Toggle(L10n.Get("Slate at Record Start"), _vm.SlateOnRecord,
            on => _vm.SlateOnRecord = on,
            tip: L10n.Get("Put a clapper slate at the start of the recording. The same setting as Cinematic > Slate.")));
        panel.Children.Add(Kit.Toggle(L10n.Get("Slate each Take Review take"), _vm.EachTake, on => _vm.EachTake = on));
        panel.Children.Add(Kit.Toggle(L10n.Get("Upside-down tail slate"), _vm.TailSlate, on => _vm.TailSlate = on));
        return panel;
    }
}

/// <summary>The break card: go to or back from a break, the commercial controls, and the preview before take.</summary>
internal sealed class BreaksCard : SignatureCard
{
    private readonly SportsGameFlowViewModel _vm;

    public BreaksCard(SportsGameFlowViewModel vm) => _vm = vm;

    /// <summary>
    /// Preview presence is hashed along with its display name, so a preview appearing or clearing
    /// changes the hash even when the name is null.
    /// </summary>
    protected override int Signature() =>
        HashCode.Combine(_vm.InBreak, _vm.IsPlayingCommercial, _vm.ShowsLiveAfterThis, _vm.Preview?.DisplayName, _vm.CanToggleBreak,
            _vm.Preview != null, _vm.IsAttached);

    protected override UIElement Build()
    {
        // The break button is enabled only when a break can be toggled and the flow is attached,
        // and it is lit while in a break.
        var panel = Kit.VStack(8,
            Kit.Label(_vm.BreakCaption, opacity: 0.7),
            Kit.Caption(_vm.BreakDetail),
            SportsUi.Pill(_vm.BreakButton, () => { _vm.ToggleBreak(); Rebuild(); },
                lit: _vm.InBreak, enabled: _vm.CanToggleBreak && _vm.IsAttached));
        // Commercial actions appear only while a commercial is playing; the "live after this"
        // choice is shown only when the view model offers it.
        if (_vm.IsPlayingCommercial)
        {
            var commercialActions = SportsUi.Flow();
            if (_vm.ShowsLiveAfterThis)
                commercialActions.Children.Add(SportsUi.Pill(L10n.Get("Live After This Commercial"),
                    () => { _vm.LiveAfterThisCommercial(); Rebuild(); }));
            commercialActions.Children.Add(SportsUi.Pill(L10n.Get("Skip Commercial"),
                () => { _vm.SkipCommercial(); Rebuild(); }));
            panel.Children.Add(commercialActions);
        }

        // The preview tile is shown only while a preview is pending; a null preview name shows as
        // empty text.
        if (_vm.Preview != null)
            panel.Children.Add(SportsUi.Tile(Kit.VStack(6,
                Kit.Label(L10n.Get("Preview"), opacity: 0.7),
                Kit.Label(_vm.PreviewName ?? ""),
                SportsUi.Flow(
                    SportsUi.Pill(L10n.Get("Take Preview"), () => { _vm.TakePreview(); Rebuild(); }, lit: true),
                    SportsUi.Pill(L10n.Get("Cancel"), () => { _vm.CancelPreview(); Rebuild(); })))));
        // This toggle writes directly to the view model and does not rebuild.
        panel.Children.Add(Kit.Toggle(L10n.Get("Preview before Take"), _vm.PreviewBeforeTake,
            on => _vm.PreviewBeforeTake = on));
        return panel;
    }
}
