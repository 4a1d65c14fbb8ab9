/*
 * Checks that the control panel key is stored in the secret store under its service and account,
 * and read back by a new ControlSessions.
 */
using PelvaLia.Core.Control;

namespace PelvaLia.Core.Tests.Control;

/// <summary>The control panel key lives in the secret store and survives a restart; a regenerated key retires the old one.</summary>
public class PanelKeyRuleTests
{
    /// <summary>
    /// After two regenerations the store holds the second key. A ControlSessions built fresh over
    /// the same secrets grants that key and refuses both the first key and null.
    /// </summary>
    [Fact]
    public async Task The_panel_key_is_reloaded_from_the_secret_store_and_a_new_key_retires_the_old()
    {
        await using var app = await AppFixture.StartedAsync();
        var old = app.Host.ControlSessions!.RegeneratePanelKey();
        var key = app.Host.ControlSessions.RegeneratePanelKey();
        Assert.Equal(key, app.Secrets.Get(ControlSessions.PanelKeyService + "/" + ControlSessions.PanelKeyAccount));

        var reloaded = new ControlSessions(new ControlServerOptions(), new ControlSessionMonitor(),
            new PelvaLia.Core.Companion.Link.AppSettingsControlSettings(() => app.Studio.Settings, () => true, _ => { }),
            new PelvaLia.Core.State.SecretStoreControlKeys(app.Secrets));
        Assert.NotNull(reloaded.PanelGrant(key));
        Assert.Null(reloaded.PanelGrant(old));
        Assert.Null(reloaded.PanelGrant(null));
    }
}
