using Xunit;

namespace QuickSL.Core.Tests;

public class InventoryTests : GridTest
{
    private const string AnnRoot = "aaaaf00f-0000-4000-8000-000000000001";
    private const string AnnNotecards = "aaaaf00f-0000-4000-8000-000000000002";
    private const string BobRoot = "bbbbf00f-0000-4000-8000-000000000001";

    [Fact]
    public async Task FetchFolderContents_ReturnsOneLevelFoldersFirst()
    {
        var ann = await Probe.LoginAsync("Ann");

        var contents = await ann.Session.FetchFolderContentsAsync(AnnRoot);

        Assert.Equal(new[] { ("Notecards", true), ("Objects", true), ("Home Landmark", false) }, contents.Select(c => (c.Name, c.IsFolder)));
    }

    [Fact]
    public async Task InventorySnapshot_HoldsTheSkeletonAndTheRefreshFetchesItsFolders()
    {
        var ann = await Probe.LoginAsync("Ann");
        // Straight after login the snapshot holds only the skeleton from the login answer, which
        // has folders and no items.
        Assert.Equal(new[] { "My Inventory", "Notecards", "Objects" }, ann.Session.GetInventorySnapshot().Select(e => e.Name).Order());

        ann.Session.RequestInventoryRefresh();

        // The three cached folders are the three skeleton folders checked above, so after the
        // refresh Ann Notes, an item inside Notecards, appears in the snapshot.
        Assert.Contains("Inventory refresh used RequestFolderContents for 3 cached folder(s).", ann.Status);
        Assert.Contains(ann.Session.GetInventorySnapshot(), e => e.Name == "Ann Notes" && !e.IsFolder);
    }

    [Fact]
    public async Task AisInventory_ComesThroughTheCapabilityServer()
    {
        var ann = await Probe.LoginAsync("Ann");

        Assert.True(ann.Session.HasAisInventoryApiV3);
        var top = await ann.Session.FetchAisInventoryBootstrapAsync();
        var notes = await ann.Session.FetchAisFolderChildrenAsync(AnnNotecards);

        Assert.Equal(new[] { ("Home Landmark", "AIS Other"), ("Notecards", "AIS Folder"), ("Objects", "AIS Folder") }, top.Select(e => (e.Name, e.Type)).Order());
        Assert.Equal(("Ann Notes", "AIS Folders", "Notes of Ann"), notes.Select(e => (e.Name, e.Type, e.Description)).Single());
    }

    [Fact]
    public async Task InventoryMetadataCache_RoundTripsThroughItsFile()
    {
        var ann = await Probe.LoginAsync("Ann");
        await ann.Session.FetchFolderContentsAsync(AnnRoot);

        ann.Session.SaveInventoryMetadataCacheNow();
        // A second Probe's session, which has not logged in, reads the file that Ann's session
        // saved, so the cached entries come from the file and not from a live session.
        var cached = new Probe().Session.LoadInventoryMetadataCache();

        Assert.Equal(new[] { "Home Landmark", "Notecards", "Objects" }, cached.Select(c => c.Name).Order());
    }

    [Fact]
    public async Task ClientDiagnostics_ReportFriendsGroupsInventoryAndTheCapabilityProbe()
    {
        var ann = await Probe.LoginAsync("Ann");
        // Bob is logged in so that Ann's friend line for him reports online=True.
        await Probe.LoginAsync("Bob");

        var report = ann.Session.GetClientDiagnostics();

        Assert.Contains($"FRIEND: online=True id={Probe.Bob} name=Bob Tester", report);
        Assert.Contains($"GROUP: id={Probe.Sailors} name=Test Sailors", report);
        Assert.Contains($"INV: folder=True type=InventoryFolder id=aaaaf00f-0000-4000-8000-000000000002 parent={AnnRoot} name=Notecards", report);
        Assert.Contains("InventoryAPIv3: http://localhost:", report);
        Assert.Contains("GET /category/root -> HTTP 200", report);
    }

    [Fact]
    public async Task FetchFolderContents_ReturnsNothingForAMalformedKeyOrAnotherOwnersFolder()
    {
        var ann = await Probe.LoginAsync("Ann");

        Assert.Empty(await ann.Session.FetchFolderContentsAsync("not-a-folder-key"));
        // BobRoot belongs to Bob, so FolderContents answers with nothing: the owner is not Ann,
        // and the folder is not in her inventory.
        Assert.Empty(await ann.Session.FetchFolderContentsAsync(BobRoot));
    }
}
