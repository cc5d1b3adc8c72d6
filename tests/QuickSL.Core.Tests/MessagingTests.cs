/*
 * Exercises the session's messaging, money and avatar search against the shared test world. Each
 * test logs in Probe sessions and acts through one of them. It then polls the receivers' event
 * queues with Probe.WaitForAsync, because delivery arrives later through events. Received lines
 * are compared as (key, name, message) tuples. The key prefix (friend:, local:, group:,
 * group-session:, recent:) names the conversation. GridTest logs every Probe session out after
 * each test, so presence does not carry over.
 */
using OpenMetaverse;
using Xunit;

namespace QuickSL.Core.Tests;

public class MessagingTests : GridTest
{
    [Fact]
    public async Task GetFriends_ListsOnlineFriendsFirst()
    {
        var ann = await Probe.LoginAsync("Ann");
        await Probe.LoginAsync("Bob");

        var friends = ann.Session.GetFriends();

        // Bob is logged in and Cara is not, so the expected order puts the online friend before
        // the offline one.
        Assert.Equal(new[] { ("Bob Tester", true), ("Cara Tester", false) }, friends.Select(f => (f.Name, f.IsOnline)));
    }

    [Fact]
    public async Task GetGroups_ListsTheAccountsGroupsAndJoinsTheirChats()
    {
        var ann = await Probe.LoginAsync("Ann");

        Assert.Equal(new[] { "Test Gardeners", "Test Sailors" }, ann.Session.GetGroups().Select(g => g.Name));
        ann.Session.RequestJoinKnownGroupChats();
        // The status line counts the groups the request covered, two for Ann.
        Assert.Contains("Requested joins for 2 known groups.", ann.Status);
    }

    [Fact]
    public async Task DirectMessages_ReachTheFriendUnderTheSendersKey()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");

        await ann.Session.SendDirectMessageAsync(Probe.Bob, "hello bob");
        await ann.Session.SendInstantMessageByIdAsync(Probe.Bob, "still there?");
        // Both methods send to Bob's key, and both lines land in the one conversation keyed
        // friend:<Ann's key>.
        await Probe.WaitForAsync(() => bob.Ims.Count == 2);

        Assert.Equal(new[] { ("friend:" + Probe.Ann, "Ann Tester", "hello bob"), ("friend:" + Probe.Ann, "Ann Tester", "still there?") }, bob.Ims);
    }

    [Fact]
    public async Task LocalChat_ReachesEveryoneInTheRegionOnly()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");
        var dan = await Probe.LoginAsync("Dan");

        await ann.Session.SendLocalChatAsync("hi all");
        // Ann's own queue is awaited too: the test expects local chat to echo back to the speaker.
        await Probe.WaitForAsync(() => !ann.Local.IsEmpty && !bob.Local.IsEmpty);

        Assert.Contains(("local:local", "Ann Tester", "hi all"), ann.Local);
        Assert.Contains(("local:local", "Ann Tester", "hi all"), bob.Local);
        // Dan is checked right after the wait without polling. He is expected outside Ann's
        // region, so nothing should arrive for him.
        Assert.Empty(dan.Local);
    }

    [Fact]
    public async Task GroupChat_ReachesJoinedMembersAndEchoesToTheSender()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");
        // Only Bob requests group chat joins. Ann never does, yet the expected echo shows she
        // still receives her own line.
        bob.Session.RequestJoinKnownGroupChats();

        await ann.Session.SendGroupMessageAsync(Probe.Sailors, "ahoy");
        await Probe.WaitForAsync(() => !ann.Ims.IsEmpty && !bob.Ims.IsEmpty);

        // Group lines carry the group name as the conversation name and put the sender's name
        // before the text.
        var expected = ("group:" + Probe.Sailors, "Test Sailors", "Ann Tester: ahoy");
        Assert.Contains(expected, bob.Ims);
        Assert.Contains(expected, ann.Ims);
    }

    [Fact]
    public async Task SessionMessage_RepliesInsideTheConversationAnIncomingImOpened()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");
        bob.Session.RequestJoinKnownGroupChats();
        await ann.Session.SendGroupMessageAsync(Probe.Sailors, "who sails on Saturday?");
        await Probe.WaitForAsync(() => !bob.Ims.IsEmpty);
        // The single incoming line is keyed group:<id>. Slicing off the prefix gives the id that
        // SendSessionMessageAsync takes.
        string key = bob.Ims.Single().Key;

        await bob.Session.SendSessionMessageAsync(key["group:".Length..], "aye");
        await Probe.WaitForAsync(() => ann.Ims.Any(m => m.Message.Contains("aye")));

        Assert.Contains((key, "Test Sailors", "Bob Tester: aye"), ann.Ims);
    }

    [Fact]
    public async Task PartyChat_InviteesGetTheLinesAndTheirRepliesReachThePartyStream()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");
        var cara = await Probe.LoginAsync("Cara");

        // The result carries both a full SessionId and a ShortSessionId. The sender uses the short
        // one, and invitees see the full one in their keys.
        var party = await ann.Session.StartPartyChatAsync(new[] { Probe.Bob, Probe.Cara }, new[] { "Bob Tester", "Cara Tester" });
        Assert.True(party.Success, party.Message);
        await ann.Session.SendSessionMessageAsync(party.ShortSessionId, "party time");
        await Probe.WaitForAsync(() => !bob.Ims.IsEmpty && !cara.Ims.IsEmpty);

        var bobLine = Assert.Single(bob.Ims);
        Assert.Equal("group-session:" + party.SessionId, bobLine.Key);
        Assert.Equal(bobLine.Key, Assert.Single(cara.Ims).Key);
        Assert.Equal("Ann Tester: party time", bobLine.Message);

        // Cara replies with the full id taken from her key. Ann then sees the reply under
        // recent:<short id>, so both id forms reach the same conversation.
        await cara.Session.SendSessionMessageAsync(bobLine.Key["group-session:".Length..], "count me in");
        await Probe.WaitForAsync(() => ann.Ims.Any(m => m.Message.Contains("count me in")));

        Assert.Contains(("recent:" + party.ShortSessionId, "Cara Tester: count me in"), ann.Ims.Select(m => (m.Key, m.Message)));
    }

    [Fact]
    public async Task GroupNotice_ReachesTheMembersUnderTheGroup()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");

        var result = await ann.Session.SendGroupNoticeAsync(Probe.Sailors, "Regatta", "Saturday at noon");

        Assert.True(result.Success, result.Message);
        await Probe.WaitForAsync(() => !bob.Ims.IsEmpty);
        var notice = Assert.Single(bob.Ims);
        Assert.Equal(("group:" + Probe.Sailors, "Test Sailors"), (notice.Key, notice.Name));
        // The notice arrives as one IM line: a [group notice] tag, then the group and sender
        // names, then subject and body joined by a newline.
        Assert.Equal("[group notice] Group Notice from Test Sailors, sent by Ann Tester: Regatta\nSaturday at noon", notice.Message);
    }

    [Fact]
    public async Task InventoryOffer_IsRaisedOnlyAsAnInventoryLineInTheSendersConversation()
    {
        var ann = await Probe.LoginAsync("Ann");
        // Bob connects through a raw GridClient rather than a QuickSlSession so he can send an
        // InventoryOffered IM directly. He logs himself out, since only Probe sessions are logged
        // out after the test.
        var bob = new GridClient();
        Assert.True(bob.Network.Login(bob.Network.DefaultLoginParams("Bob", "Tester", "bob-pw", "tests", "1")));

        bob.Self.InstantMessage("Bob Tester", new UUID(Probe.Ann), "Picnic Basket", UUID.Random(), InstantMessageDialog.InventoryOffered,
            InstantMessageOnline.Online, Vector3.Zero, UUID.Zero, new byte[] { 6, 1, 2, 3 });
        bob.Network.Logout();
        await Probe.WaitForAsync(() => !ann.InventoryLines.IsEmpty);

        var line = Assert.Single(ann.InventoryLines);
        Assert.Equal(("friend:" + Probe.Bob, "Bob Tester"), (line.Key, line.Name));
        Assert.Contains("[inventory] Offer received: Picnic Basket", line.Line);
        // The offer must surface only as an inventory line in Bob's friend conversation, never as
        // an ordinary IM.
        Assert.Empty(ann.Ims);
    }

    [Fact]
    public async Task RequestBalanceUpdate_RaisesTheWorldsBalance()
    {
        var dan = await Probe.LoginAsync("Dan");
        // Login already raised a balance, so the queue is cleared. The assertion has no wait,
        // which expects BalanceChanged to fire before RequestBalanceUpdate returns.
        dan.Balances.Clear();

        dan.Session.RequestBalanceUpdate();

        Assert.Equal(new[] { 50 }, dan.Balances);
    }

    [Fact]
    public async Task PayAvatar_MovesMoneyOnlyWhenThePayerHasEnough()
    {
        var ann = await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");
        // Last() is the most recent balance each session has been told since login.
        int annBefore = ann.Balances.Last(), bobBefore = bob.Balances.Last();

        await ann.Session.PayAvatarAsync(Probe.Bob, 25, "lunch");

        Assert.Equal(annBefore - 25, ann.Balances.Last());
        Assert.Equal(bobBefore + 25, bob.Balances.Last());
        Assert.Equal(new[] { ("Ann Tester", 25) }, bob.Money);

        // Bob asks to pay 1000 more than his starting balance, still more than he holds after
        // Ann's 25. Both balances must stay put, and Ann must get no money event.
        await bob.Session.PayAvatarAsync(Probe.Ann, bobBefore + 1000, "too much");

        Assert.Equal(bobBefore + 25, bob.Balances.Last());
        Assert.Equal(annBefore - 25, ann.Balances.Last());
        Assert.Empty(ann.Money);
    }

    [Fact]
    public async Task SearchAvatars_MergesGridRowsWithLocalMatchesGridFirst()
    {
        await Probe.LoginAsync("Ann");
        var bob = await Probe.LoginAsync("Bob");

        // "da" is in Dan's name, in Ann's key (Ann stands next to Bob) and in Cara's key (a friend).
        var found = await bob.Session.SearchAvatarsAsync("da");

        // The expected order groups results by source: grid rows first, then nearby avatars, then
        // friends, each tagged with where it came from.
        Assert.Equal(new[] { ("Dan Tester", "Grid"), ("Ann Tester", "Local nearby"), ("Cara Tester", "Local friend") }, found.Select(f => (f.Name, f.Source)));
    }

    [Fact]
    public async Task Messaging_RefusesWhatItChecks()
    {
        var loggedOut = new Probe();
        // A session that never logged in throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => loggedOut.Session.SendDirectMessageAsync(Probe.Bob, "hi"));

        var ann = await Probe.LoginAsync("Ann");
        // Blank text or a blank recipient raises ArgumentException. A one-letter search returns an
        // empty list instead of throwing.
        await Assert.ThrowsAsync<ArgumentException>(() => ann.Session.SendLocalChatAsync(" "));
        await Assert.ThrowsAsync<ArgumentException>(() => ann.Session.SendDirectMessageAsync(" ", "hi"));
        Assert.Empty(await ann.Session.SearchAvatarsAsync("d"));
        // A 507-character body under the subject "Long" is refused through the result rather than
        // an exception, and the message names a 510-character limit.
        var notice = await ann.Session.SendGroupNoticeAsync(Probe.Sailors, "Long", new string('x', 507));
        Assert.False(notice.Success);
        Assert.Contains("510 characters", notice.Message);
    }
}
