/*
 * Runs the guests panel against a local HTTP server and checks that a missing studio key or an
 * unreadable invite answer ends as a message on the panel, not a thrown exception.
 */
using PelvaLia.Core.ViewModels.Guests;

namespace PelvaLia.Core.Tests.Guests;

/// <summary>Guest server mistakes reach the panel as messages, never as exceptions.</summary>
public class GuestRuleTests
{
    [Fact]
    public async Task Without_a_studio_key_nothing_is_asked_and_the_panel_says_why()
    {
        await using var app = new AppFixture();
        // The local server answers every request with the given body and records the paths it was
        // asked for.
        using var broker = new LocalHttpServer(_ => "{}");
        app.Studio.Guests.BrokerBaseUrl = broker.Url;
        var guests = new GuestsPanelViewModel(app.Studio);

        await guests.ConnectAsync();
        Assert.False(guests.IsConnected);
        Assert.Contains("studio key", guests.Error);
        Assert.Null(await guests.InviteAsync());
        Assert.True(guests.MessageIsError);
        // No request reaches the server without a studio key.
        Assert.Empty(broker.Paths);
    }

    [Fact]
    public async Task An_invite_answer_without_a_link_is_reported()
    {
        await using var app = new AppFixture();
        using var broker = new LocalHttpServer(_ => "{\"ok\":true}");
        app.Studio.Guests.BrokerBaseUrl = broker.Url;
        app.Studio.Guests.StudioKey = "k";
        var guests = new GuestsPanelViewModel(app.Studio);

        // The answer is ok but carries no link, so InviteAsync gives null and the panel shows an
        // error message.
        Assert.Null(await guests.InviteAsync());
        Assert.True(guests.MessageIsError);
        Assert.Equal("The guest server returned an invite that could not be read.", guests.Message);
    }
}
