/*
 * Checks what a logged-in session sees and does in its region: nearby avatars, action objects with
 * distances, sit, stand and touch. It also covers logout and the watchdog that reports a session
 * dropped by a second login. Actions return results whose Success and Message the tests inspect.
 * Side effects are read from the Probe's Status queue, polled with WaitForAsync where they arrive
 * later.
 */
using Xunit;

namespace QuickSL.Core.Tests;

public class WorldTests : GridTest
{
    /// <summary>
    /// Key of the bench in Ann's region, used to pick it out of the nearby-object list.
    /// </summary>
    private const string Bench = "0b0b0b0b-0000-4000-8000-000000000011";

    [Fact]
    public async Task GetNearbyAvatars_ListsOtherClientsInTheRegionOnly()
    {
        var ann = await Probe.LoginAsync("Ann");
        await Probe.LoginAsync("Bob");
        await Probe.LoginAsync("Dan");

        // Ann's own avatar is left out, and Dan, expected in another region, is not listed.
        Assert.Equal(new[] { (Probe.Bob, "Bob Tester") }, ann.Session.GetNearbyAvatars().Select(a => (a.Id, a.Name)));
    }

    [Fact]
    public async Task GetNearbyActionObjects_ListsTheRegionsObjectsNearestFirst()
    {
        var ann = await Probe.LoginAsync("Ann");

        var objects = ann.Session.GetNearbyActionObjects();

        Assert.Equal(new[] { "Harbor Bench", "Harbor Door" }, objects.Select(o => o.Name));
        // Distances are compared to three decimal places: 3 m to the bench, then 20 m to the door.
        Assert.Equal(3, objects[0].DistanceMeters, 3);
        Assert.Equal(20, objects[1].DistanceMeters, 3);
    }

    [Fact]
    public async Task SitOnWorldObject_SendsAgentSitOnTheResponseDebouncesAndFailsOffRegion()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bench = ann.Session.GetNearbyActionObjects().Single(o => o.Id == Bench);

        var sit = await ann.Session.SitOnWorldObjectAsync(bench);
        // A second sit on the same object straight after the first is refused as a duplicate.
        var again = await ann.Session.SitOnWorldObjectAsync(bench);

        Assert.True(sit.Success, sit.Message);
        Assert.False(again.Success);
        Assert.Contains("Duplicate sit request ignored", again.Message);
        await Probe.WaitForAsync(() => ann.Status.Contains("[sit] R96: AgentSit sent immediately after AvatarSitResponse for Harbor Bench."));

        // The pause lets the duplicate guard lapse, so the next refusal comes from the region
        // check instead.
        await Task.Delay(2600);
        // A random key matches no object in Test Harbor, so the sit fails even though the info
        // claims it can sit.
        var elsewhere = await ann.Session.SitOnWorldObjectAsync(new QuickWorldObjectInfo(Guid.NewGuid().ToString(), "Far Stool", "Sit", 0, true, true));
        Assert.False(elsewhere.Success);
        Assert.Contains("is not in Test Harbor", elsewhere.Message);
    }

    [Fact]
    public async Task StandAvatar_SendsTheStandRequest()
    {
        var ann = await Probe.LoginAsync("Ann");

        var stand = await ann.Session.StandAvatarAsync();

        Assert.True(stand.Success, stand.Message);
        Assert.Contains("[stand] Stand request sent.", ann.Status);
    }

    [Fact]
    public async Task TouchWorldObject_StaysADiagnostic()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bench = ann.Session.GetNearbyActionObjects().Single(o => o.Id == Bench);

        // `with` copies the bench info, changing only LocalId to "11", which the message echoes.
        // Touch only reports and sends nothing, so it counts as a failure.
        var touch = await ann.Session.TouchWorldObjectAsync(bench with { LocalId = "11" });

        Assert.False(touch.Success);
        Assert.Contains("Test touch only for Harbor Bench: UUID/key 0b0b0b0b…, LocalID 11. No packet sent", touch.Message);
    }

    [Fact]
    public async Task Logout_EndsTheSession()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");

        ann.Session.Logout();

        Assert.False(ann.Session.HasLoginSession);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ann.Session.SendLocalChatAsync("anyone?"));
        Assert.Equal("Not logged in.", refused.Message);
        // Bob's friend list shows Ann offline once she logs out.
        Assert.False(bob.Session.GetFriends().Single(f => f.Id == Probe.Ann).IsOnline);
    }

    [Fact]
    public async Task SessionWatchdog_ReportsOnceWhenASecondLoginDropsTheSession()
    {
        var first = await Probe.LoginAsync("Ann");
        // A second login as Ann drops the first session.
        var second = await Probe.LoginAsync("Ann");

        await Probe.WaitForAsync(() => first.Status.Any(s => s.StartsWith("[session] Disconnected: ")), 15);
        // Six more seconds pass so that any repeated disconnect report would have arrived before
        // counting.
        await Task.Delay(6000);

        Assert.Single(first.Status, s => s.StartsWith("[session] Disconnected: "));
        Assert.DoesNotContain(second.Status, s => s.StartsWith("[session] Disconnected: "));
    }
}
