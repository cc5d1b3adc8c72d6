// Replacement for the OpenMetaverse client library: the inventory types, the client's inventory
// store and the inventory manager that QuickSL.Core calls. Folder contents come from the agent's
// own inventory in the stand-in world (StandIn/StandInGrid.cs).
using System.Collections;
using OpenMetaverse.StandIn;

namespace OpenMetaverse;

public abstract class InventoryBase
{
    public UUID UUID { get; internal set; }
    public UUID ParentUUID { get; internal set; }
    public string Name { get; internal set; } = string.Empty;
    public UUID OwnerID { get; internal set; }
}

public sealed class InventoryFolder : InventoryBase
{
    public FolderType PreferredType { get; internal set; }
}

public sealed class InventoryItem : InventoryBase
{
    public InventoryType InventoryType { get; internal set; }
    public AssetType AssetType { get; internal set; }
    public UUID AssetUUID { get; internal set; }
    public string Description { get; internal set; } = string.Empty;
}

/// <summary>What the client holds of its inventory: the skeleton from login, then every fetched folder's contents.</summary>
public sealed class Inventory : IEnumerable<InventoryBase>
{
    private readonly Dictionary<UUID, InventoryBase> _entries = new();

    public InventoryFolder? RootFolder { get; internal set; }

    public InventoryBase? this[UUID uuid]
    {
        get
        {
            lock (_entries)
                return _entries.TryGetValue(uuid, out InventoryBase? entry) ? entry : null;
        }
    }

    public List<InventoryBase> GetContents(UUID folder)
    {
        lock (_entries)
            return _entries.Values.Where(e => e.ParentUUID == folder).ToList();
    }

    internal void Reset(InventoryFolder? root, IEnumerable<InventoryBase> entries)
    {
        lock (_entries)
        {
            _entries.Clear();
            RootFolder = root;
        }
        Add(entries);
    }

    internal void Add(IEnumerable<InventoryBase> entries)
    {
        lock (_entries)
            foreach (InventoryBase entry in entries)
                _entries[entry.UUID] = entry;
    }

    public IEnumerator<InventoryBase> GetEnumerator()
    {
        lock (_entries)
            return _entries.Values.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class InventoryManager
{
    private readonly GridClient _client;

    internal InventoryManager(GridClient client) => _client = client;

    public Inventory Store { get; } = new();

    public Task<List<InventoryBase>> RequestFolderContents(UUID folder, UUID owner, bool fetchFolders, bool fetchItems,
        InventorySortOrder order, CancellationToken token = default) =>
        FolderContentsAsync(folder, owner, fetchFolders, fetchItems, order, token);

    /// <summary>The stand-in world has no inventory links, so followLinks changes nothing.</summary>
    public Task<List<InventoryBase>> FolderContentsAsync(UUID folder, UUID owner, bool fetchFolders, bool fetchItems,
        InventorySortOrder order, CancellationToken token = default, bool followLinks = false)
    {
        token.ThrowIfCancellationRequested();
        // The returned task is already complete, unlike OpenMetaverse, which fetches the folder
        // from the grid before its task completes.
        List<InventoryBase> contents = StandInGrid.FolderContents(_client, folder, owner, fetchFolders, fetchItems);
        Store.Add(contents);
        return Task.FromResult(contents.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList());
    }
}
