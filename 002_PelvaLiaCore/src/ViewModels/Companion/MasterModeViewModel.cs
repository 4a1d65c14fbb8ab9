using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Companion;
using PelvaLia.Core.Companion.Link;
using PelvaLia.Core.Companion.Master;
using PelvaLia.Core.Companion.Modes;

namespace PelvaLia.Core.ViewModels.Companion;

/// <summary>One pending Master Mode or MultiView request, as the list shows it.</summary>
/// <remarks>
/// Pure data. <see cref="IsMultiView"/> tells the two kinds apart, and the title and
/// information line follow the request.
/// </remarks>
public sealed record MasterRequestRow(
    Guid RequestId,
    Guid DeviceId,
    string Title,
    string CameraLabel,
    string TimeText,
    string Info,
    bool IsMultiView);

/// <summary>
/// One mode beside its display name and detail, and whether it is checked. Pure data.
/// </summary>
public sealed record ModeCheckRow(CompanionMode Mode, string Name, string Detail, bool IsChecked);

/// <summary>
/// One pending registration or mode request: the screen that decides whether a phone may pair
/// and which modes it is granted.
/// </summary>
/// <remarks>
/// The rows list what the phone requested, what it already holds and what else is available.
/// A phone that asks for nothing offered is stated (<see cref="ShowsNothingRequested"/>).
///
/// <para>Every row can be checked or unchecked; <see cref="Allowing"/> is what the user left
/// checked. Unchecking a mode the phone already holds revokes it on approval
/// (see <see cref="MasterModeViewModel.Allow"/>).</para>
/// </remarks>
public sealed partial class ApprovalCard : ObservableObject
{
    private readonly Func<CompanionMode, bool> _isChecked;

    /// <summary>
    /// Which of <see cref="Requested"/>, <see cref="AlreadyAllowed"/> and
    /// <see cref="AlsoAvailable"/> are checked. Read through <see cref="Allowing"/>.
    /// </summary>
    public Dictionary<CompanionMode, bool> Checked { get; } = new();

    /// <summary>
    /// Whether a camera granted Camera access joins the rotation pool now.
    /// </summary>
    [ObservableProperty]
    private bool _addToPool = true;

    public ApprovalCard(
        Guid id,
        Guid deviceId,
        bool isRegistration,
        string title,
        string subtitle,
        DateTimeOffset at,
        IReadOnlyList<ModeCheckRow> requested,
        IReadOnlyList<ModeCheckRow> alreadyAllowed,
        IReadOnlyList<ModeCheckRow> alsoAvailable,
        bool asksForControl)
    {
        Id = id;
        DeviceId = deviceId;
        IsRegistration = isRegistration;
        Title = title;
        Subtitle = subtitle;
        RequestedAt = at;
        Requested = requested;
        AlreadyAllowed = alreadyAllowed;
        AlsoAvailable = alsoAvailable;
        AsksForControl = asksForControl;

        // The three lists write into one dictionary, so a mode listed twice keeps the state from
        // the later list. AlsoAvailable overrides AlreadyAllowed, which overrides Requested.
        foreach (ModeCheckRow row in requested.Concat(alreadyAllowed).Concat(alsoAvailable))
            Checked[row.Mode] = row.IsChecked;

        _isChecked = m => Checked.GetValueOrDefault(m);
    }

    /// <summary>The registration (t_a) or mode-request (t_c) this card answers.</summary>
    public Guid Id { get; }

    /// <summary>The device the request came from.</summary>
    public Guid DeviceId { get; }

    /// <summary>True for a pending registration (pair / re-pair), false for a mode request.</summary>
    public bool IsRegistration { get; }

    public string Title { get; }

    /// <summary>Who is asking, as the phone presents itself.</summary>
    public string Subtitle { get; }
    public DateTimeOffset RequestedAt { get; }

    /// <summary>Whether the request asks for control.</summary>
    public bool AsksForControl { get; }

    public IReadOnlyList<ModeCheckRow> Requested { get; }
    public IReadOnlyList<ModeCheckRow> AlreadyAllowed { get; }
    public IReadOnlyList<ModeCheckRow> AlsoAvailable { get; }

    public string NothingRequestedText =>
        L10n.Get("It did not ask for a mode PelvaLia offers. Check any it may have.");

    public string PoolCaption =>
        L10n.Get("New camera will be eligible for rotation immediately");

    /// <summary>Whether the rotation checkbox is offered at all — only while Camera access is checked.</summary>
    public bool PoolVisible => Checked.GetValueOrDefault(CompanionMode.Camera);

    /// <summary>True when the phone requested nothing this runtime offers.</summary>
    public bool ShowsNothingRequested => Requested.Count == 0;

    /// <summary>Records a checkbox change; raises only what actually depends on it.</summary>
    public void SetChecked(CompanionMode mode, bool on)
    {
        // Checked is a plain dictionary and raises nothing itself, so the view learns of a change
        // only through the notifications below.
        Checked[mode] = on;
        // PoolVisible reads the Camera entry, so it is raised on every change, whichever mode was
        // toggled.
        OnPropertyChanged(nameof(PoolVisible));
        OnPropertyChanged(nameof(CanAllow));
    }

    /// <summary>
    /// Approving requires at least one checked mode, or one already held.
    /// </summary>
    public bool CanAllow => Checked.Values.Any(v => v) || AlreadyAllowed.Count > 0;

    /// <summary>The modes the user left checked — for a registration, the complete grant.</summary>
    public IReadOnlySet<CompanionMode> Allowing =>
        Checked.Where(p => p.Value).Select(p => p.Key).ToHashSet();
}

/// <summary>
/// The user's grant decisions for companion phones: pairing and mode approvals, Master Mode
/// and MultiView requests, control hand-over and per-device privileges.
/// </summary>
public sealed class MasterModeViewModel
{
    private readonly CompanionCameraManager _manager;
    private readonly MasterModeController _master;
    private readonly ICompanionModuleGate _gate;
    private readonly Action<Guid> _addToPool;
    private readonly TimeProvider _time;

    /// <summary>
    /// <paramref name="addToPool"/> adds a camera to the rotation pool — the studio wires its
    /// pool here; the default does nothing.
    /// </summary>
    public MasterModeViewModel(
        CompanionCameraManager manager,
        MasterModeController master,
        ICompanionModuleGate gate,
        Action<Guid>? addToPool = null,
        TimeProvider? time = null)
    {
        _manager = manager;
        _master = master;
        _gate = gate;
        // The no-op default lets Allow call the pool action unconditionally.
        _addToPool = addToPool ?? (_ => { });
        _time = time ?? TimeProvider.System;
    }

    /// <summary>True when the approvals popover has anything to show.</summary>
    public bool HasApprovalWork => _manager.PendingRegistrations.Count > 0 || _manager.Modes.PendingModeRequests.Count > 0;

    /// <summary>Pending requests across both kinds — the badge count.</summary>
    public int ApprovalCount => _manager.PendingRegistrations.Count + _manager.Modes.PendingModeRequests.Count;

    /// <summary>The toolbar badge title, pluralised.</summary>
    public string ApprovalTitle => ApprovalCount == 1
        ? L10n.Get("1 Companion App Request")
        : L10n.Get("%lld Companion App Requests", new object[] { ApprovalCount });

    /// <summary>Closing the popover keeps the requests; nothing is decided until Allow or Deny.</summary>
    public static string ApprovalCloseTooltip =>
        L10n.Get("Close — keep pending requests for later");

    /// <summary>Who is asking, as the phone presents itself, or a generic name when it gave none.</summary>
    private static string Name(string? n) => string.IsNullOrWhiteSpace(n) ? L10n.Get("A phone") : n!;

    /// <summary>The app's name, with the phone's commercial model name when it is known.</summary>
    private string Subtitle(string? model)
    {
        // A model without a known commercial name, including null, falls back to the plain app
        // name.
        string? commercial = DeviceModelNames.DisplayName(model);
        return commercial is null
            ? L10n.Get("PelvaLia Companion App")
            : L10n.Get("PelvaLia Companion App on %@", commercial);
    }

    /// <summary>
    /// The single display string for a well-known mode. Every menu and row goes through this, so
    /// a sidebar entry and its consent text can never disagree.
    /// </summary>
    private ModeCheckRow Row(CompanionMode m, bool on) => new(
        m,
        L10n.Get(CompanionModes.DisplayName(m)),
        L10n.Get(CompanionModes.Detail(m)),
        on);

    /// <summary>
    /// One card per pending request, registrations first: what it asks for (checked), what the
    /// phone already holds (checked) and what else the studio offers (unchecked).
    /// </summary>
    public IReadOnlyList<ApprovalCard> Cards
    {
        get
        {
            var offered = CompanionModes.Offered(_gate);
            var cards = new List<ApprovalCard>();
            foreach (var p in _manager.PendingRegistrations)
            {
                var asked = CompanionModes.Ordered(p.RequestedModes.Where(offered.Contains));
                cards.Add(new ApprovalCard(p.Id, p.DeviceId, true, Name(p.DeviceName), Subtitle(p.DeviceModel),
                    p.RequestTime, asked.Select(m => Row(m, true)).ToList(), [],
                    offered.Where(m => !asked.Contains(m)).Select(m => Row(m, false)).ToList(),
                    asked.Contains(CompanionMode.MasterMode)));
            }
            foreach (var r in _manager.Modes.PendingModeRequests)
            {
                var held = _manager.Modes.GrantedModes(r.DeviceId);
                var asked = CompanionModes.Ordered(r.Modes.Where(m => offered.Contains(m) && !held.Contains(m)));
                var camera = _manager.Camera(r.DeviceId);
                cards.Add(new ApprovalCard(r.Id, r.DeviceId, false, Name(camera?.DeviceName), Subtitle(camera?.DeviceModel),
                    r.RequestedAt, asked.Select(m => Row(m, true)).ToList(),
                    CompanionModes.Ordered(held).Select(m => Row(m, true)).ToList(),
                    offered.Where(m => !held.Contains(m) && !asked.Contains(m)).Select(m => Row(m, false)).ToList(),
                    r.AsksForControl));
            }
            return cards;
        }
    }

    // ---- the t_c window's answer ---------------------------------------------------------

    /// <summary>
    /// Applies the answer. A registration is accepted with the checked modes; a mode request is
    /// answered with them, and any held mode the user unchecked is revoked. Nothing happens
    /// unless <see cref="ApprovalCard.CanAllow"/>.
    /// </summary>
    public void Allow(ApprovalCard card)
    {
        // CanAllow is also true when nothing is checked but the phone already holds modes. For
        // example, a phone that holds Camera and MasterMode and has both unchecked passes this
        // guard. Allowing is then empty, and both held modes are revoked below.
        if (!card.CanAllow) return;

        // Allowing builds a new set on every read. It is read once here so every check below works
        // from the same set.
        IReadOnlySet<CompanionMode> allowing = card.Allowing;

        if (card.IsRegistration)
        {
            // A new device starts with no modes; the checkboxes are its entire grant.
            CompanionCameraState? hello = _manager.AcceptRegistration(card.Id, allowing.ToHashSet(), "C");
            // Pooling is Camera access, so the checkbox is only honoured where Camera is granted.
            if (hello is not null && allowing.Contains(CompanionMode.Camera) && card.AddToPool)
                _addToPool(hello.StableSourceId);
            // A registration stops here, so it never reaches the revocation below. It is pooled by
            // StableSourceId, while a mode request is pooled by DeviceId.
            return;
        }

        // Only a held mode the user deliberately unchecked is withdrawn.
        var toRevoke = card.AlreadyAllowed.Where(r => !allowing.Contains(r.Mode)).Select(r => r.Mode).ToList();

        // The answer carries only the checked modes. Held modes the user unchecked are withdrawn
        // in a separate call, which is made only when there is at least one.
        _manager.Modes.AnswerModeRequest(card.Id, allowing);
        if (toRevoke.Count > 0)
            _manager.Modes.RevokeModes(toRevoke, card.DeviceId);
        // This also runs when Camera was already held and stays checked, because AddToPool starts
        // out true. addToPool can therefore be called again for a device it has already seen.
        if (allowing.Contains(CompanionMode.Camera) && card.AddToPool)
            _addToPool(card.DeviceId);
    }

    /// <summary>Dismiss / Deny: a registration is rejected; a mode request is answered with nothing granted.</summary>
    public void Deny(ApprovalCard card)
    {
        // A denied mode request is answered with an empty set rather than rejected, so it goes
        // through the same answer path as a grant.
        if (card.IsRegistration)
            _manager.RejectRegistration(card.Id, "Registration rejected");
        else
            _manager.Modes.AnswerModeRequest(card.Id, Array.Empty<CompanionMode>());   // a denial, never a grant
    }

    // ---- network privilege requests ------------------------------------------------------

    /// <summary>True when there is a pending request awaiting the user's Allow/Deny.</summary>
    public bool HasMasterRequests => _master.PendingRequests.Count > 0;

    /// <summary>
    /// The popover title: what is actually waiting, said plainly. Master Mode keeps the wording
    /// it always had; a MultiView-only backlog is named for what it asks, and a mix of both is
    /// called permission requests.
    /// </summary>
    public string MasterTitle
    {
        get
        {
            // The list is read once so that the three counts describe the same snapshot.
            IReadOnlyList<PendingMasterModeRequest> all = _master.PendingRequests;
            // For example, 2 MultiView and 1 Master Mode request give "3 Permission Requests", and
            // 2 MultiView alone give "2 MultiView Requests". With nothing pending, the last branch
            // gives "0 Master Mode Requests", because the singular is used only for exactly 1.
            int multiView = all.Count(r => r.Kind == MasterModeRequestKind.MultiView);
            int take = all.Count - multiView;
            if (multiView > 0 && take > 0) return L10n.Get("%lld Permission Requests", all.Count);
            if (multiView > 0) return multiView == 1
                ? L10n.Get("1 MultiView Request")
                : L10n.Get("%lld MultiView Requests", multiView);
            return all.Count == 1
                ? L10n.Get("1 Master Mode Request")
                : L10n.Get("%lld Master Mode Requests", all.Count);
        }
    }

    /// <summary>The informational line under a MultiView request.</summary>
    public static string MultiViewInfo => L10n.Get(
        "This device wants to SEE the multiview: a thumbnail of every camera, scene and overlay. It cannot switch, record or broadcast anything — this grant carries no control at all, and more than one screen can hold it.");

    /// <summary>The informational line under a Master Mode request.</summary>
    public static string MasterModeInfo => L10n.Get(
        "This camera wants Master Mode privileges to control Studio functions: camera switching, recording, broadcasting, and autoswitch.");

    /// <summary>Every pending request — Master Mode and/or MultiView — for the list.</summary>
    public IReadOnlyList<MasterRequestRow> Requests =>
        _master.PendingRequests.Select(r =>
        {
            // Any kind other than MultiView is shown as a Master Mode request.
            bool multiView = r.Kind == MasterModeRequestKind.MultiView;
            // The time shown is the local short time in the current culture, without a date.
            return new MasterRequestRow(
                r.Id,
                r.DeviceId,
                multiView ? L10n.Get("MultiView Request") : L10n.Get("Master Mode Request"),
                r.CameraName,
                r.RequestedAt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture),
                multiView ? MultiViewInfo : MasterModeInfo,
                multiView);
        }).ToList();

    /// <summary>Grants the pending request with this id.</summary>
    public void Grant(Guid requestId) => _master.GrantRequest(requestId);

    /// <summary>Denies this request, of either kind.</summary>
    public void Deny(Guid requestId) => _master.RejectRequest(requestId, "Request denied");

    /// <summary>The current master holder, or <see langword="null"/>.</summary>
    public Guid? Holder => _master.MasterModeDeviceId;

    /// <summary>The holder's assigned name for the disclosure label, or empty.</summary>
    public string HolderName
    {
        get
        {
            // The name is empty both when nobody holds control and when the holder is not known to
            // the manager.
            if (Holder is not { } id) return "";
            return _manager.Camera(id)?.AssignedName ?? "";
        }
    }

    /// <summary>Whether this device currently holds Master Mode.</summary>
    public bool Holds(Guid deviceId) => _master.HoldsMasterMode(deviceId);

    /// <summary>
    /// Whether this phone is granted the Master Mode mode — which is what decides whether the
    /// section is worth showing.
    /// </summary>
    public bool ShowsMasterSection(Guid deviceId) =>
        _manager.Modes.IsModeGranted(CompanionMode.MasterMode, deviceId);

    /// <summary>
    /// The section's single row text: take back while held, otherwise give, marked as
    /// reconnecting while the phone is not connected and active.
    /// </summary>
    public string ControlMenuText(Guid deviceId)
    {
        // The holder is checked first, so control can still be taken back from a phone that has
        // dropped or is reconnecting.
        if (Holds(deviceId)) return L10n.Get("Take Back Control");
        var s = _manager.Camera(deviceId);
        // A phone the manager does not know (null) gets the reconnecting text, the same as a
        // disconnected one.
        return s is { IsConnected: true, Status: CompanionCameraStatus.Active }
            ? L10n.Get("Give Control")
            // A disabled menu item must not read as an action the user can take.
            : L10n.Get("Give Control (Reconnecting)");
    }

    /// <summary>Whether the row can be toggled: always while held, otherwise only for a connected, active phone.</summary>
    public bool ControlMenuEnabled(Guid deviceId)
    {
        // This mirrors ControlMenuText: a holder is always enabled, and otherwise the phone must
        // be both connected and Active.
        if (Holds(deviceId)) return true;
        var s = _manager.Camera(deviceId);
        return s is { IsConnected: true, Status: CompanionCameraStatus.Active };
    }

    /// <summary>Toggles the row: revoke if held, otherwise grant to a connected, active phone.</summary>
    public void ToggleControl(Guid deviceId)
    {
        // Revoke takes no device, since there is a single holder. Otherwise ControlMenuEnabled is
        // checked again, so a call for a phone that is not connected and active does nothing.
        if (Holds(deviceId)) _master.Revoke();
        else if (ControlMenuEnabled(deviceId)) _master.GrantTo(deviceId);
    }

    /// <summary>
    /// Devices holding MultiView. Any number of them may hold it at once.
    /// </summary>
    public IReadOnlySet<Guid> MultiViewDevices => _master.MultiViewDeviceIds;

    /// <summary>Revokes <b>one</b> device's MultiView.</summary>
    public void RevokeMultiView(Guid deviceId) => _master.RevokeMultiView(deviceId);

    // ---- the sidebar: every offered mode, nothing else ------------------------------------

    /// <summary>Every mode the Mode menu and Privileges window offer, with its display strings.</summary>
    public IReadOnlyList<ModeCheckRow> Privileges(Guid deviceId)
    {
        // Rows come only from the modes the gate offers, in that order. A granted mode the gate
        // does not offer gets no row here.
        HashSet<CompanionMode> granted = _manager.Modes.GrantedModes(deviceId);
        return CompanionModes.Offered(_gate).Select(m => Row(m, granted.Contains(m))).ToList();
    }

    /// <summary>Grants or revokes one mode for this device.</summary>
    public void SetPrivilege(Guid deviceId, CompanionMode mode, bool allowed)
    {
        // The change goes straight to the manager, since this screen has no Allow step.
        _manager.Modes.SetMode(mode, allowed, deviceId);
    }
}
