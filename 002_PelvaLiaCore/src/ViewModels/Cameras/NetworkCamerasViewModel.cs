/*
 * Finds ONVIF cameras on the network, reads a chosen camera's video profiles with the entered
 * login, and saves one profile as a network camera, also setting up PTZ when that profile pans. It
 * also adds and edits cameras typed in as RTSP addresses, lists saved cameras with their status,
 * and exposes three clamped timing settings. The ONVIF flow runs in order: RunDiscovery fills
 * Found, Choose sets Chosen, ReadProfiles fills Profiles and ProfileToken, and AddOnvif saves.
 * Every state change is announced through Raise, which posts the Changed event on the studio
 * dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaLia.Core.Cameras.Network;
using PelvaLia.Core.Localization;
using PelvaLia.Core.Ptz;
using PelvaLia.Core.Ptz.Brands;
using PelvaLia.Core.State;
using PelvaLia.Core.ViewModels.Ptz;

namespace PelvaLia.Core.ViewModels.Cameras;

/// <summary>The Network cameras window.</summary>
public sealed class NetworkCamerasViewModel
{
    readonly Studio _studio;
    /// <summary>
    /// Discovery and client creation can be passed in; when left null they default to
    /// OnvifDiscovery.DiscoverAsync and the factory below.
    /// </summary>
    readonly Func<double, CancellationToken, Task<IReadOnlyList<OnvifDiscoveredCamera>>> _discover;
    readonly Func<OnvifDiscoveredCamera, string, string, double, OnvifClient> _makeClient;

    public NetworkCamerasViewModel(
        Studio studio,
        Func<double, CancellationToken, Task<IReadOnlyList<OnvifDiscoveredCamera>>>? discover = null,
        Func<OnvifDiscoveredCamera, string, string, double, OnvifClient>? makeClient = null)
    {
        _studio = studio;
        _discover = discover ?? OnvifDiscovery.DiscoverAsync;
        // An empty user name sends no credentials at all, and the timeout is clamped to at least
        // one second, so a setting of 0.3 gives a 1 s request timeout.
        _makeClient = makeClient ?? ((cam, user, pass, timeout) => new OnvifClient(
            cam.Host,
            cam.Port,
            user.Length > 0 ? new CameraCredentials(user, pass) : null,
            TimeSpan.FromSeconds(Math.Max(1.0, timeout)),
            null));
    }

    /// <summary>
    /// Cleared when an operation starts and set to a localized error or notice when one ends badly.
    /// </summary>
    public string Message { get; private set; } = "";

    // MARK: - Discovery and one camera's profiles

    public IReadOnlyList<OnvifDiscoveredCamera> Found { get; private set; } = Array.Empty<OnvifDiscoveredCamera>();
    public bool Searching { get; private set; }
    public bool Searched { get; private set; }
    public OnvifDiscoveredCamera? Chosen { get; private set; }
    public bool OnvifBusy { get; private set; }

    public string OnvifUser { get; set; } = "";
    public string OnvifPassword { get; set; } = "";
    public IReadOnlyList<OnvifProfile> Profiles { get; private set; } = Array.Empty<OnvifProfile>();
    public string ProfileToken { get; set; } = "";
    public string OnvifName { get; set; } = "";

    /// <summary>Whether the empty-state "No cameras found" label shows.</summary>
    public bool ShowsNoneFound => Searched && Found.Count == 0 && !Searching;

    /// <summary>
    /// A name made only of spaces counts as empty, so trimming it must leave at least one
    /// character.
    /// </summary>
    public bool CanAddOnvif => !OnvifBusy && OnvifName.Trim().Length > 0;

    /// <summary>One line naming a video profile.</summary>
    public static string ProfileLabel(OnvifProfile p) => $"{p.Name} {p.Width}x{p.Height} {p.Encoding}";

    public async Task RunDiscovery()
    {
        Searching = true;
        Message = "";
        Raise();
        try
        {
            // The discovery window comes from settings; socket errors and
            // InvalidOperationException are treated as finding nothing rather than as failures.
            Found = await _discover(_studio.Settings.OnvifDiscoverySeconds, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or InvalidOperationException)
        {
            Found = Array.Empty<OnvifDiscoveredCamera>();
        }

        // Searched stays true after the first finished search, so ShowsNoneFound can only appear
        // once a search has actually run.
        Searched = true;
        Searching = false;
        Raise();
    }

    /// <summary>Step two: take a discovered camera, clearing whatever profiles were loaded from the
    /// previous one.</summary>
    public void Choose(OnvifDiscoveredCamera camera)
    {
        Chosen = camera;
        OnvifName = camera.Name;
        Profiles = Array.Empty<OnvifProfile>();
        Message = "";
        Raise();
    }

    /// <summary>Logs in to the chosen camera and lists its video profiles.</summary>
    public async Task ReadProfiles()
    {
        // Chosen is copied to a local before the await so that a Choose made during the request
        // can be detected afterwards.
        var camera = Chosen;
        if (camera == null)
        {
            return;
        }

        OnvifBusy = true;
        Message = "";
        Raise();

        // The client uses the credentials as they are at this moment and is disposed when the
        // method returns.
        using var client = _makeClient(
            camera,
            OnvifUser,
            OnvifPassword,
            _studio.Settings.NetworkCameraRequestTimeoutSeconds);
        try
        {
            var profiles = await client.Profiles().ConfigureAwait(false);
            // If another camera was chosen while the request ran, its results are dropped without
            // a message; the finally block still clears OnvifBusy.
            if (!ReferenceEquals(Chosen, camera))
            {
                return;
            }

            Profiles = profiles;
            // The parser's default profile is preselected, then the first profile, then an empty
            // token when the list is empty.
            ProfileToken = OnvifParser.DefaultProfile(profiles)?.Token
                           ?? profiles.FirstOrDefault()?.Token ?? "";
            if (profiles.Count == 0)
            {
                Message = L10n.Get("The camera reported no video profiles.");
            }
        }
        catch (OnvifAuthException)
        {
            // Each group of failures maps to its own localized message; other exception types
            // propagate to the caller.
            Message = L10n.Get("Wrong password");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Message = L10n.Get("Can't reach the camera.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Xml.XmlException)
        {
            Message = L10n.Get("The camera did not answer as expected.");
        }
        finally
        {
            OnvifBusy = false;
            Raise();
        }
    }

    /// <summary>Saves the profile as a Network camera and, when it pans, turns PTZ on.</summary>
    public async Task AddOnvif()
    {
        // Nothing happens unless a camera is chosen and ProfileToken matches one of the loaded
        // profiles.
        var camera = Chosen;
        if (camera == null
            || this.Profiles.FirstOrDefault(p => p.Token == ProfileToken) is not { } profile)
        {
            return;
        }

        OnvifBusy = true;
        Raise();
        // Login and name are copied before the await, so edits made while the request runs do not
        // change what gets saved.
        var user = OnvifUser;
        var password = OnvifPassword;
        var name = OnvifName.Trim();
        using var client = _makeClient(
            camera,
            user,
            password,
            _studio.Settings.NetworkCameraRequestTimeoutSeconds);
        try
        {
            // Credentials embedded in the returned stream URI are split off, and only the bare URL
            // is stored; the password goes to SaveNetworkCamera separately.
            var stream = NetworkCameraUrl.SplitCredentials(
                await client.StreamUri(profile.Token).ConfigureAwait(false));

            var entry = new SavedNetworkCamera
            {
                Name = name,
                RtspUrl = stream.Url,
                Username = user,
                OnvifHost = camera.Host,
                OnvifPort = camera.Port,
                OnvifProfileToken = profile.Token
            };

            // Saving runs on the studio dispatcher, and this task lets the method wait until that
            // posted work has run before it resets the form.
            var tcs = new TaskCompletionSource();
            _studio.Dispatcher.Post(() =>
            {
                var id = _studio.SaveNetworkCamera(entry, password);
                // Only profiles with PTZ get PTZ setup: an empty user is stored as null, an empty
                // password removes the stored secret under the camera's key, and autosave is
                // triggered after configuring.
                if (profile.HasPtz)
                {
                    PtzConfigFields.SetString(_studio, id, "cameraUsername",
                        user.Length == 0 ? null : user);
                    var key = PtzConfigFields.PasswordKey(id);
                    if (password.Length == 0)
                    {
                        _studio.Secrets.Remove(key);
                    }
                    else
                    {
                        _studio.Secrets.Set(key, password);
                    }

                    _studio.Ptz?.ConfigureOnvif(id, camera.Host, camera.Port, profile.Token);
                    _studio.TriggerAutosave();
                }

                tcs.TrySetResult();
            });

            await tcs.Task.ConfigureAwait(false);
            // After a successful save the chosen camera, its profiles and the password are
            // cleared, while OnvifUser is kept for the next camera.
            Chosen = null;
            Profiles = Array.Empty<OnvifProfile>();
            OnvifPassword = "";
        }
        catch (OnvifAuthException)
        {
            Message = L10n.Get("Wrong password");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
                                   or TaskCanceledException or System.Xml.XmlException)
        {
            Message = L10n.Get("Could not read the stream address from the camera.");
        }
        finally
        {
            OnvifBusy = false;
            Raise();
        }
    }

    // MARK: - Saved cameras

    public event Action? Changed;

    /// <summary>
    /// Posting to the dispatcher lets listeners run there even though the awaits above continue
    /// without returning to the original context.
    /// </summary>
    void Raise() => _studio.Dispatcher.Post(() => Changed?.Invoke());

    /// <summary>
    /// Read live from settings on every access, so it reflects saves and removals immediately.
    /// </summary>
    public IReadOnlyList<SavedNetworkCamera> Saved => _studio.Settings.NetworkCameras;

    /// <summary>The status line shown for a saved camera.</summary>
    public string StatusText(SavedNetworkCamera camera)
    {
        var id = camera.SourceId;
        // A live camera shows its size and the source's current frame rate cut down to a whole
        // number, with 0 when no source exists for the id.
        return _studio.NetworkCameraStatus(id) switch
        {
            NetworkCameraStatus.Connecting => L10n.Get("Connecting"),
            NetworkCameraStatus.Live live => L10n.Get("Live %lldx%lld %lld fps",
                live.Width, live.Height, (long)(_studio.Source(id)?.CurrentFps ?? 0)),
            NetworkCameraStatus.WrongPassword => L10n.Get("Wrong password"),
            NetworkCameraStatus.Unreachable => L10n.Get("Can't reach"),
            NetworkCameraStatus.UnsupportedCodec => L10n.Get("Unsupported codec"),
            _ => L10n.Get("Stopped")
        };
    }

    public void Rename(SavedNetworkCamera camera, string name)
    {
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            return;
        }

        // Blank names are ignored; the record is saved again as a copy carrying the new name,
        // together with its existing password.
        _studio.SaveNetworkCamera(camera with { Name = trimmed }, _studio.NetworkCameraPassword(camera));
        Raise();
    }

    /// <summary>
    /// Loading a saved camera into the manual fields and setting EditingId switches the form's
    /// titles to edit mode.
    /// </summary>
    public void Edit(SavedNetworkCamera camera)
    {
        EditingId = camera.Id;
        RtspAddress = camera.RtspUrl;
        ManualUser = camera.Username;
        ManualPassword = _studio.NetworkCameraPassword(camera);
        ManualName = camera.Name;
        Raise();
    }

    public void Remove(SavedNetworkCamera camera)
    {
        _studio.RemoveNetworkCamera(camera.Id);
        // Removing the camera that is being edited also empties the form, so a later save does not
        // act on a removed id.
        if (EditingId == camera.Id)
        {
            ClearManual();
        }

        Raise();
    }

    // MARK: - Entering an address

    /// <summary>Set while editing a saved camera, null while adding a new one.</summary>
    public string? EditingId { get; private set; }

    public string RtspAddress { get; set; } = "";
    public string ManualUser { get; set; } = "";
    public string ManualPassword { get; set; } = "";
    public string ManualName { get; set; } = "";

    public string ManualTitle => EditingId == null ? L10n.Get("Enter RTSP Address") : L10n.Get("Edit Camera");
    public string ManualSaveTitle => EditingId == null ? L10n.Get("Add Camera") : L10n.Get("Save");

    public bool ManualValid => NetworkCameraUrl.ManualValid(RtspAddress, ManualName);

    public void ClearManual()
    {
        EditingId = null;
        // Resets the form to add mode by clearing EditingId along with every text field.
        RtspAddress = ManualUser = ManualPassword = ManualName = "";
        Raise();
    }

    public void SaveManual()
    {
        if (!ManualValid)
        {
            return;
        }

        var split = NetworkCameraUrl.SplitCredentials(RtspAddress);
        var username = ManualUser.Length != 0 ? ManualUser : (split.User ?? "");
        var password = ManualPassword.Length != 0 ? ManualPassword : (split.Password ?? "");
        var name = ManualName.Trim();

        var entry = new SavedNetworkCamera
        {
            Name = name,
            RtspUrl = split.Url,
            Username = username
        };

        // When editing, the current record is copied with `with`, so its Id and ONVIF fields
        // survive; if it was removed meanwhile, a new entry is saved instead.
        var editing = EditingId;
        if (editing != null && Saved.FirstOrDefault(c => c.Id == editing) is { } current)
        {
            entry = current with { Name = name, RtspUrl = split.Url, Username = username };
        }

        _studio.SaveNetworkCamera(entry, password);
        ClearManual();
    }

    // MARK: - Settings

    public double ReconnectSeconds
    {
        get => _studio.Settings.NetworkCameraReconnectSeconds;
        set
        {
            // Each setter clamps its value (reconnect to at least 0.1 s, timeout and discovery to
            // at least 1 s) and then reports the settings change.
            _studio.Settings.NetworkCameraReconnectSeconds = Math.Max(0.1, value);
            _studio.SettingsChanged();
        }
    }

    public double RequestTimeoutSeconds
    {
        get => _studio.Settings.NetworkCameraRequestTimeoutSeconds;
        set
        {
            _studio.Settings.NetworkCameraRequestTimeoutSeconds = Math.Max(1.0, value);
            _studio.SettingsChanged();
        }
    }

    public double DiscoverySeconds
    {
        get => _studio.Settings.OnvifDiscoverySeconds;
        set
        {
            _studio.Settings.OnvifDiscoverySeconds = Math.Max(1.0, value);
            _studio.SettingsChanged();
        }
    }
}
