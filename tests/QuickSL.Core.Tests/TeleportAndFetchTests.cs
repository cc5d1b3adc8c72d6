/*
 * Covers balance text, SLURL and home teleports, teleport offers and requests, and the recursive
 * inventory fetch. Movement is verified through another session: whether Dan appears in Ann's
 * nearby-avatar list shows which region he is in. Failures come back as results whose Message text
 * the tests match, except where an exception is expected.
 */
using System.Globalization;
using Xunit;

namespace QuickSL.Core.Tests;

public class TeleportAndFetchTests : GridTest
{
    [Fact]
    public async Task GetBalanceText_ShowsTheLastReportedBalance()
    {
        // A session that never logged in has no reported balance and shows L$ --.
        Assert.Equal("L$ --", new Probe().Session.GetBalanceText());

        var dan = await Probe.LoginAsync("Dan");

        Assert.Equal("L$ 50", dan.Session.GetBalanceText());
    }

    [Fact]
    public async Task TeleportToSlurl_MovesToAKnownRegionAndRefusesOtherLinks()
    {
        var ann = await Probe.LoginAsync("Ann");
        var dan = await Probe.LoginAsync("Dan");

        // Three links are tried: a web URL in no recognized SLURL form, a teleport link to a
        // region the world lacks, and one to Test Harbor with %20 read as a space.
        var notTeleport = await dan.Session.TeleportToSlurlAsync("https://example.com/Test%20Harbor/1/2/3");
        var unknown = await dan.Session.TeleportToSlurlAsync("secondlife:///app/teleport/Nowhere/10/10/10");
        var moved = await dan.Session.TeleportToSlurlAsync("secondlife:///app/teleport/Test%20Harbor/130/128/22");

        Assert.Contains("not a recognized SLURL format", notTeleport.Message);
        Assert.Contains("no region named 'Nowhere'", unknown.Message);
        Assert.True(moved.Success, moved.Message);
        Assert.Contains(ann.Session.GetNearbyAvatars(), a => a.Id == Probe.Dan);

        // A machine whose culture writes decimals with a comma still reads the link's dots.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        var fractional = await dan.Session.TeleportToSlurlAsync("secondlife:///app/teleport/Test%20Harbor/130.25/127.75/22.5");
        // 130.25, 127.75 and 22.5 are read with dots despite the comma culture. The message
        // reports them as whole meters, 130, 128 and 23.
        Assert.Contains("(130, 128, 23)", fractional.Message);
    }

    [Fact]
    public async Task TeleportHome_ReturnsToTheHomeRegion()
    {
        var ann = await Probe.LoginAsync("Ann");
        var dan = await Probe.LoginAsync("Dan");
        // Dan first moves to Ann's region, so the home teleport has somewhere to return from.
        await dan.Session.TeleportToSlurlAsync("secondlife:///app/teleport/Test%20Harbor/130/128/22");

        var home = await dan.Session.TeleportHomeAsync();

        Assert.True(home.Success, home.Message);
        Assert.DoesNotContain(ann.Session.GetNearbyAvatars(), a => a.Id == Probe.Dan);
        // After returning, Hill Chair is the only action object near Dan, which places him back in
        // his home region.
        Assert.Equal(new[] { "Hill Chair" }, dan.Session.GetNearbyActionObjects().Select(o => o.Name));
        // A session that never logged in gets a failed result rather than an exception.
        Assert.False((await new Probe().Session.TeleportHomeAsync()).Success);
    }

    [Fact]
    public async Task Lures_ReachTheFriendAsImsAndFailForSomeoneOffline()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");

        var offer = await ann.Session.SendTeleportOfferAsync(Probe.Bob, "Join me at the harbor");
        var request = await bob.Session.RequestTeleportFromFriendAsync(Probe.Ann, "Ann Tester");
        // Dan is not logged in during this test, so the offer to him fails.
        var offline = await ann.Session.SendTeleportOfferAsync(Probe.Dan, "Anyone home?");

        Assert.True(offer.Success, offer.Message);
        Assert.True(request.Success, request.Message);
        // Offers and requests both arrive as IMs: Bob sees Ann's own text, and Ann sees a
        // generated line naming both avatars.
        await Probe.WaitForAsync(() => !ann.Ims.IsEmpty && !bob.Ims.IsEmpty);
        Assert.Contains(("Ann Tester", "Join me at the harbor"), bob.Ims.Select(m => (m.Name, m.Message)));
        Assert.Contains(("Bob Tester", "Bob Tester asks Ann Tester for a teleport."), ann.Ims.Select(m => (m.Name, m.Message)));
        Assert.False(offline.Success);
        Assert.Contains("is not online", offline.Message);
    }

    [Fact]
    public async Task FetchInventoryRecursive_WalksEveryFolderFromTheRoot()
    {
        // Fetching before login throws rather than returning an empty list.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new Probe().Session.FetchInventoryRecursiveAsync());
        var ann = await Probe.LoginAsync("Ann");

        var all = await ann.Session.FetchInventoryRecursiveAsync();

        // Names are ordered before the comparison, so the walk order does not matter.
        Assert.Equal(new[] { "Ann Notes", "Home Landmark", "Notecards", "Objects", "Picnic Basket" }, all.Select(e => e.Name).Order());
        Assert.Contains(ann.Status, s => s.StartsWith("Full inventory fetch finished: 5 entries in 3 folder(s)."));
    }
}
