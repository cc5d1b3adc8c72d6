/*
 * Gathers the client's inventory into flat QuickInventoryItemInfo lists, asks the inventory
 * manager to refetch folder contents, builds item previews, joins known group chats and opens
 * multi-avatar conference sessions. The inventory code works entirely through reflection.
 * GetInventorySnapshot walks the inventory object graph with HarvestInventory, and
 * RequestInventoryRefresh passes the snapshot's folders to TryInvokeInventoryRefreshMethod, which
 * ranks public methods by name and builds arguments for them. The snapshot and root-folder helpers
 * each create their own results dictionary and visited set per call, so separate calls share no
 * harvesting state. StartPartyChatAsync checks its input on the caller's thread, then runs the
 * capability request on a worker task and records the session in _activeSessions under both its
 * full and short ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Packets;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
    /// <summary>
    /// Normalizes text for display. NUL characters are removed, then CRLF and lone CR both become
    /// LF. CRLF is replaced first so it turns into one LF rather than two. Null or empty input
    /// yields the "(empty)" placeholder, while whitespace-only input trims down to an empty string
    /// instead.
    /// </summary>
    private static string CleanPreviewText(string text)
    {
        if (string.IsNullOrEmpty(text)) return "(empty)";

        return text
            .Replace("\0", "")
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Trim();
    }

    /// <summary>
    /// Cuts text to maxChars and appends a note with the remaining count formatted with group
    /// separators. For example, 12,500 characters with maxChars 10,000 keeps the first 10,000 and
    /// reports 2,500 more. Text at or under the limit is returned unchanged, and null or empty
    /// input gives the placeholder.
    /// </summary>
    private static string ClipPreview(string text, int maxChars)
    {
        if (string.IsNullOrEmpty(text)) return "(empty)";

        if (text.Length > maxChars)
        {
            return text.Substring(0, maxChars) +
                "\n\n... clipped " +
                (text.Length - maxChars).ToString("n0") +
                " more character(s), because preview panes are not landfill.";
        }

        return text;
    }
    /// <summary>
    /// Treats a type string as an image when it contains texture, snapshot or image in any casing,
    /// so asset-type names qualify as well as inventory-type names. Blank input is never an image.
    /// </summary>
    private static bool IsImageInventoryType(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        return text.Contains("texture", StringComparison.OrdinalIgnoreCase)
            || text.Contains("snapshot", StringComparison.OrdinalIgnoreCase)
            || text.Contains("image", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Merges a live inventory object with the cached QuickInventoryItemInfo. Each field takes
    /// GetStringMember's value from source for the listed member names and uses the fallback's
    /// field when that returns null. Details gathers selected source members as "Name: value" lines
    /// plus each non-blank line of fallback.Extra. IsFolder is always taken from the fallback.
    /// </summary>
    private static QuickInventoryPreviewInfo BuildInventoryPreview(
        QuickInventoryItemInfo fallback,
        object? source,
        string message,
        byte[]? previewImageBytes = null,
        string previewImageFormat = "")
    {
        var name = GetStringMember(source, "Name", "ItemName", "DisplayName") ?? fallback.Name;
        var id = GetStringMember(source, "UUID", "ID", "ItemID", "ItemId") ?? fallback.Id;
        var parentId = GetStringMember(source, "ParentUUID", "ParentID", "ParentId", "ParentFolderID") ?? fallback.ParentId;
        var assetId = GetStringMember(source, "AssetUUID", "AssetID", "AssetId") ?? fallback.AssetId;
        var description = GetStringMember(source, "Description") ?? fallback.Description;
        // A blank but non-null type from source survives this line; the constructor call below
        // swaps it for fallback.Type.
        var type = GetStringMember(source, "InventoryType", "AssetType", "Type", "FolderType") ?? fallback.Type;

        var itemDetails = new List<string>();

        // Only these fixed member names are reported, and a member whose value is blank is skipped
        // rather than listed empty.
        foreach (var memberName in new[]
                 {
                    "Permissions", "SalePrice", "SaleType", "Flags",
                    "CreationDate", "CreatorID", "OwnerID", "GroupID"
                 })
        {
            var value = GetStringMember(source, memberName);
            if (!string.IsNullOrWhiteSpace(value))
                itemDetails.Add(memberName + ": " + value);
        }

        if (!string.IsNullOrWhiteSpace(fallback.Extra))
        {
            // Extra is split on both CR and LF, so CRLF, LF and CR line endings all yield one
            // entry per line. Whitespace-only lines are dropped after trimming.
            foreach (var line in fallback.Extra.Split(
                         new[] { '\r', '\n' },
                         StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.Length > 0)
                    itemDetails.Add(trimmed);
            }
        }

        return new QuickInventoryPreviewInfo(
            Id: id,
            Name: name,
            Type: string.IsNullOrWhiteSpace(type) ? fallback.Type : type,
            IsFolder: fallback.IsFolder,
            ParentId: parentId,
            AssetId: assetId,
            Description: description,
            Details: string.Join("\n", itemDetails.Distinct()),
            PreviewText: message,
            PreviewImageBytes: previewImageBytes,
            PreviewImageFormat: previewImageFormat);
    }
    /// <summary>
    /// Asks the grid for fresh inventory and reports progress only through StatusChanged. It
    /// returns before any response arrives, and exceptions are caught and reported rather than
    /// thrown.
    /// </summary>
    public void RequestInventoryRefresh()
    {
        try
        {
            var inventory = GetClientMember("Inventory");
            if (inventory == null)
            {
                StatusChanged?.Invoke("Inventory manager not available.");
                return;
            }

            // Folders come from the current snapshot. Only UUID-shaped ids are kept, the first
            // entry per id ignoring case is kept, folders with no ParentId go first, and the list
            // is capped at 300. OrderBy is a stable sort, so the name order from
            // GetKnownInventoryFolders is kept within each group.
            var folders = GetKnownInventoryFolders()
                .Where(x => LooksLikeUuid(x.Id))
                .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(x => string.IsNullOrWhiteSpace(x.ParentId) ? 0 : 1)
                .Take(300)
                .ToList();

            // Zero means no candidate method ran successfully: either none matched, or every
            // invocation threw or was skipped.
            var requested = TryInvokeInventoryRefreshMethod(inventory, folders);

            if (requested > 0)
            {
                StatusChanged?.Invoke(
                    $"Requested inventory folder contents for {requested} folder(s). Wait a few seconds, then hit Refresh/View again while the grid dribbles packets like it was raised by dial-up.");
            }
            else
            {
                StatusChanged?.Invoke(
                    "Inventory refresh method not found/compatible; showing current cached inventory only. Run Inspect Diagnostics and send the Client.Inventory section.");
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Inventory refresh failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Lists public instance methods on the inventory manager whose names suggest fetching, sorted
    /// by InventoryRefreshMethodScore and then by fewest parameters. Parameterless candidates are
    /// tried first, and the first one that doesn't throw ends the search and returns 1. Otherwise
    /// each method that IsLikelyFolderContentsRequest accepts is called once per folder with built
    /// arguments, and the first method that succeeds for at least one folder wins; its call count
    /// is returned.
    /// </summary>
    private int TryInvokeInventoryRefreshMethod(object inventory, IReadOnlyList<QuickInventoryItemInfo> folders)
    {
        var methods = inventory.GetType()
            .GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            .Where(m => !m.IsSpecialName)
            .Where(m =>
                m.Name.Contains("Folder", StringComparison.OrdinalIgnoreCase) ||
                m.Name.Contains("Inventory", StringComparison.OrdinalIgnoreCase) ||
                m.Name.Contains("Fetch", StringComparison.OrdinalIgnoreCase) ||
                m.Name.Contains("Request", StringComparison.OrdinalIgnoreCase) ||
                m.Name.Contains("Descend", StringComparison.OrdinalIgnoreCase) ||
                m.Name.Contains("Content", StringComparison.OrdinalIgnoreCase))
            .OrderBy(m => InventoryRefreshMethodScore(m.Name))
            .ThenBy(m => m.GetParameters().Length)
            .ToList();

        foreach (var method in methods.Where(m => m.GetParameters().Length == 0))
        {
            try
            {
                method.Invoke(inventory, Array.Empty<object>());
                StatusChanged?.Invoke("Requested inventory refresh via " + method.Name + "().");
                // Returning 1 counts a parameterless call as a single request, not as a folder
                // count.
                return 1;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Inventory method " + method.Name + "() failed: " + UnwrapReflectionMessage(ex));
            }
        }

        // With no cached folders, roots are harvested straight from the manager's root and store
        // members, so a first refresh still has targets.
        if (folders.Count == 0)
            folders = GetRootFolderCandidates(inventory).ToList();

        foreach (var method in methods.Where(IsLikelyFolderContentsRequest))
        {
            var count = 0;

            foreach (var folder in folders)
            {
                try
                {
                    var args = BuildInventoryMethodArguments(method, folder);
                    // A null array means a parameter could not be filled or the folder id is not
                    // UUID-shaped; that folder is skipped without being counted.
                    if (args == null)
                        continue;

                    method.Invoke(inventory, args);
                    count++;

                    // Stops after 300 invocations of one method. Folders from
                    // RequestInventoryRefresh are already capped at 300, but folders from
                    // GetRootFolderCandidates are not.
                    if (count >= 300)
                        break;
                }
                catch (Exception ex)
                {
                    StatusChanged?.Invoke($"Inventory method {method.Name} failed for {folder.Name}: {UnwrapReflectionMessage(ex)}");
                    // A throw abandons this method for the remaining folders. Folders already
                    // requested still count, so this method can still be returned as the winner
                    // below.
                    break;
                }
            }

            if (count > 0)
            {
                StatusChanged?.Invoke($"Inventory refresh used {method.Name} for {count} cached folder(s).");
                return count;
            }
        }

        return 0;
    }

    /// <summary>
    /// Lower scores are tried first. An exact RequestFolderContents name scores 0, any other
    /// FolderContents name 1, Descend 2, Skeleton 3, Inventory 4 and everything else 9. For
    /// example, FetchInventory scores 4, so it sorts after RequestFolderContents.
    /// </summary>
    private static int InventoryRefreshMethodScore(string name)
    {
        if (name.Equals("RequestFolderContents", StringComparison.OrdinalIgnoreCase)) return 0;
        if (name.Contains("FolderContents", StringComparison.OrdinalIgnoreCase)) return 1;
        if (name.Contains("Descend", StringComparison.OrdinalIgnoreCase)) return 2;
        if (name.Contains("Skeleton", StringComparison.OrdinalIgnoreCase)) return 3;
        if (name.Contains("Inventory", StringComparison.OrdinalIgnoreCase)) return 4;
        return 9;
    }

    /// <summary>
    /// Accepts methods with one to eight parameters whose name mentions Folder, Descend or
    /// Inventory. At least one parameter must be UUID-like, since that is the slot the folder id
    /// fills.
    /// </summary>
    private static bool IsLikelyFolderContentsRequest(System.Reflection.MethodInfo method)
    {
        var name = method.Name;
        var parameters = method.GetParameters();
        if (parameters.Length == 0 || parameters.Length > 8)
            return false;

        if (!name.Contains("Folder", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains("Descend", StringComparison.OrdinalIgnoreCase) &&
            !name.Contains("Inventory", StringComparison.OrdinalIgnoreCase))
            return false;

        return parameters.Any(p => TypeLooksLikeUuid(p.ParameterType));
    }

    /// <summary>
    /// Fills each parameter by its type. UUID-like parameters get the folder id, or the agent id
    /// when the parameter name contains owner or agent. Booleans get true, enums prefer a member
    /// whose name contains ByName, and integer types get 10000 when the name contains timeout and 0
    /// otherwise. Any other type uses its declared default. For example, a method taking (UUID
    /// folder, UUID owner, bool, bool, a sort enum) gets folder id, agent id, true, true and the
    /// ByName value.
    /// </summary>
    private object[]? BuildInventoryMethodArguments(System.Reflection.MethodInfo method, QuickInventoryItemInfo folder)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];

        var folderUuid = TryMakeUuid(folder.Id);
        var agentUuid = TryGetAgentUuid();

        // A non-UUID folder id rejects the method before any argument is filled.
        if (folderUuid == null)
            return null;

        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            var t = p.ParameterType;
            var n = (p.Name ?? "").ToLowerInvariant();

            if (TypeLooksLikeUuid(t))
            {
                // When no agent id is found, owner or agent parameters fall back to the folder id,
                // so the slot still gets a value.
                args[i] = UuidArgumentFor(t, n.Contains("owner") || n.Contains("agent") ? (agentUuid ?? folderUuid) : folderUuid);
                continue;
            }

            if (t == typeof(bool))
            {
                args[i] = true;
                continue;
            }

            if (t.IsEnum)
            {
                // Falls back to the first declared value when no name contains ByName. An enum
                // with no values throws here, and the caller's catch reports that.
                args[i] = GetEnumValue(t, "ByName") ?? Enum.GetValues(t).GetValue(0);
                continue;
            }

            if (t == typeof(int))
            {
                // The same timeout rule repeats for each integer width below, boxing the value as
                // the parameter's own type.
                args[i] = n.Contains("timeout") ? 10000 : 0;
                continue;
            }

            if (t == typeof(uint))
            {
                args[i] = n.Contains("timeout") ? (uint)10000 : (uint)0;
                continue;
            }

            if (t == typeof(long))
            {
                args[i] = n.Contains("timeout") ? 10000L : 0L;
                continue;
            }

            if (t == typeof(ulong))
            {
                args[i] = n.Contains("timeout") ? (ulong)10000 : (ulong)0;
                continue;
            }

            if (p.HasDefaultValue)
            {
                args[i] = p.DefaultValue;
                continue;
            }

            // A parameter of any other type with no default value means the method can't be called
            // this way, so the whole method is skipped.
            return null;
        }

        return args!;
    }

    /// <summary>
    /// Returns the first non-null GetMemberValue result from the listed locations, in order. Null
    /// means none yielded a value, and the caller then uses the folder id.
    /// </summary>
    private object? TryGetAgentUuid()
    {
        return GetMemberValue(_client.Self, "AgentID")
               ?? GetMemberValue(_client.Self, "AgentId")
               ?? GetMemberValue(_client, "AgentID")
               ?? GetMemberValue(_client.Network.LoginResponseData, "AgentID")
               ?? GetMemberValue(_client.Network.LoginResponseData, "AgentId");
    }

    /// <summary>
    /// Treats a type as UUID-like when its full name ends with .UUID, its simple name is UUID, or
    /// it is Guid, matching without regard to case.
    /// </summary>
    private static bool TypeLooksLikeUuid(Type type)
    {
        var name = type.FullName ?? type.Name;
        return name.Equals("OpenMetaverse.UUID", StringComparison.OrdinalIgnoreCase) ||
               name.EndsWith(".UUID", StringComparison.OrdinalIgnoreCase) ||
               type.Name.Equals("UUID", StringComparison.OrdinalIgnoreCase) ||
               type == typeof(Guid);
    }

    /// <summary>
    /// TypeLooksLikeUuid also accepts a plain Guid parameter, which a boxed UUID does not fit, so
    /// such a parameter gets the same id as a Guid.
    /// </summary>
    private static object? UuidArgumentFor(Type parameterType, object? id)
    {
        return parameterType == typeof(Guid) && id is not null and not Guid ? Guid.Parse(id.ToString()!) : id;
    }

    /// <summary>
    /// Builds an OpenMetaverse.UUID from a UUID-shaped string. If that constructor throws, it tries
    /// a Guid, and if both fail it returns null. Strings that LooksLikeUuid rejects return null at
    /// once.
    /// </summary>
    private static object? TryMakeUuid(string value)
    {
        if (!LooksLikeUuid(value))
            return null;

        try
        {
            return new OpenMetaverse.UUID(value);
        }
        catch
        {
            try
            {
                return Guid.Parse(value);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Returns the first enum member, in Enum.GetNames order, whose name equals or contains
    /// preferredName ignoring case. Returns null when none matches or reflection throws.
    /// </summary>
    private static object? GetEnumValue(Type enumType, string preferredName)
    {
        try
        {
            foreach (var name in Enum.GetNames(enumType))
            {
                if (name.Equals(preferredName, StringComparison.OrdinalIgnoreCase) ||
                    name.Contains(preferredName, StringComparison.OrdinalIgnoreCase))
                {
                    return Enum.Parse(enumType, name);
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Invoke wraps the target's exception in TargetInvocationException, so the inner message is
    /// the one that describes the actual failure.
    /// </summary>
    private static string UnwrapReflectionMessage(Exception ex)
    {
        if (ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null)
            return tie.InnerException.Message;

        return ex.Message;
    }

    /// <summary>
    /// Returns the folder entries of a fresh snapshot, root folders (blank ParentId) first and then
    /// sorted by name ignoring case.
    /// </summary>
    private IReadOnlyList<QuickInventoryItemInfo> GetKnownInventoryFolders()
    {
        return GetInventorySnapshot()
            .Where(x => x.IsFolder)
            .OrderBy(x => string.IsNullOrWhiteSpace(x.ParentId) ? 0 : 1)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Harvests only the manager's root and store members into a fresh dictionary and yields the
    /// folders with UUID-shaped ids. The method is lazy, so harvesting runs only when the caller
    /// enumerates; TryInvokeInventoryRefreshMethod forces that with ToList.
    /// </summary>
    private IEnumerable<QuickInventoryItemInfo> GetRootFolderCandidates(object inventory)
    {
        var raw = new Dictionary<string, QuickInventoryItemInfo>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);

        foreach (var memberName in new[] { "RootFolder", "Root", "InventoryRoot", "Store", "InventoryStore" })
        {
            HarvestInventory(GetMemberValue(inventory, memberName), raw, visited, 0);
        }

        foreach (var folder in raw.Values.Where(x => x.IsFolder && LooksLikeUuid(x.Id)))
            yield return folder;
    }
    /// <summary>
    /// Builds a flat, de-duplicated list of every named inventory entry reachable from the
    /// inventory manager and the login response. All harvests share one dictionary and one visited
    /// set, so an object reached from several roots is walked once, and the first entry stored for
    /// an id wins. An exception part way through keeps whatever was already harvested. Names
    /// failing IsGoodDisplayName are dropped, and folders sort before items, each group by name.
    /// </summary>
    public IReadOnlyList<QuickInventoryItemInfo> GetInventorySnapshot()
    {
        var raw = new Dictionary<string, QuickInventoryItemInfo>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);

        try
        {
            var inventory = GetClientMember("Inventory");

            // The manager is harvested at depth 0, where HarvestInventory's type-name filter
            // doesn't apply.
            HarvestInventory(inventory, raw, visited, 0);
            HarvestInventory(GetMemberValue(inventory, "Store"), raw, visited, 0);
            HarvestInventory(GetMemberValue(inventory, "InventoryStore"), raw, visited, 0);
            HarvestInventory(GetMemberValue(inventory, "RootFolder"), raw, visited, 0);
            HarvestInventory(GetMemberValue(inventory, "LibraryRootFolder"), raw, visited, 0);

            HarvestInventory(GetMemberValue(_client.Network.LoginResponseData, "InventoryRoot"), raw, visited, 0);
            HarvestInventory(GetMemberValue(_client.Network.LoginResponseData, "InventorySkeleton"), raw, visited, 0);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Inventory snapshot error: " + ex.Message);
        }

        return raw.Values
            .Where(x => IsGoodDisplayName(x.Name))
            .OrderByDescending(x => x.IsFolder)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Walks an object graph recursively, down to depth 8, and adds one QuickInventoryItemInfo per
    /// named object to results, keyed by id. Enumerables are iterated, and key/value pairs are
    /// followed through Value. Other objects are recorded, then searched through
    /// GetEnumerableMembers and through selected singular properties and fields. Reference types
    /// already in visited are skipped, which stops cycles.
    /// </summary>
    private static void HarvestInventory(object? source, Dictionary<string, QuickInventoryItemInfo> results, HashSet<object> visited, int depth)
    {
        if (source == null || depth > 8)
            return;

        // Strings are objects with member-ish names. They are not Minecraft logs. Stop nagging them.
        if (source is string)
            return;

        var type = source.GetType();
        var typeName = type.FullName ?? type.Name;

        // Do not keep wandering into random simulator crumbs.
        // Below the top level, only inventory-ish types are followed.
        var inventoryish = typeName.Contains("Inventory", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Folder", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Item", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Asset", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Node", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Store", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Dictionary", StringComparison.OrdinalIgnoreCase);

        // Depth 0 is exempt from this filter, so callers can pass any root object.
        if (!inventoryish && depth > 0)
            return;

        // Value types are never tracked, because each boxing is a new reference that the reference
        // comparer would never match; the depth limit bounds them instead.
        if (!type.IsValueType && !visited.Add(source))
            return;

        // Handle dictionaries/enumerables FIRST.
        // These are the big inventory maps. Do not bail just because the type ends with "Dictionary".
        if (source is IEnumerable enumerable)
        {
            // Dictionaries enumerate as key/value pairs, which reach the Key/Value branch below
            // one level deeper. An enumerable's own members are not inspected.
            foreach (var child in enumerable)
                HarvestInventory(child, results, visited, depth + 1);

            return;
        }

        // Key/value pairs: follow the value.
        var keyProp = type.GetProperty("Key");
        var valueProp = type.GetProperty("Value");

        // Any type exposing both Key and Value properties is treated as a pair, and only its Value
        // is followed.
        if (keyProp != null && valueProp != null)
        {
            HarvestInventory(valueProp.GetValue(source), results, visited, depth + 1);
            return;
        }

        var name = GetStringMember(source, "Name", "FolderName", "ItemName", "DisplayName", "PreferredName");
        var id = GetStringMember(source, "UUID", "ID", "ItemID", "ItemId", "FolderID", "FolderId", "AssetUUID", "AssetID", "AssetId");
        var parentId = GetStringMember(source, "ParentUUID", "ParentID", "ParentId", "ParentFolderID", "ParentFolderId", "ParentFolderUUID") ?? "";
        // When there is no type member, the runtime type's simple name stands in as the type.
        var inventoryTypeName = GetStringMember(source, "InventoryType", "AssetType", "Type", "FolderType") ?? type.Name;

        // An entry counts as a folder when either its runtime type name or its type string
        // mentions Folder.
        var isFolder =
            typeName.Contains("Folder", StringComparison.OrdinalIgnoreCase) ||
            inventoryTypeName.Contains("Folder", StringComparison.OrdinalIgnoreCase);

        // Unnamed objects are not recorded, but the walk still continues into their members below,
        // so unnamed containers still reach their children.
        if (!string.IsNullOrWhiteSpace(name))
        {
            // An entry with no id gets a lower-cased synthetic key. For example, Notes under
            // parent p1 with type X.Item becomes generated:notes:p1:x.item.
            id = string.IsNullOrWhiteSpace(id)
                ? $"generated:{name}:{parentId}:{typeName}".ToLowerInvariant()
                : id;

            // The first writer wins: a later object with the same id, compared ignoring case, does
            // not replace the stored entry.
            if (!results.ContainsKey(id))
            {
                results[id] = new QuickInventoryItemInfo(
                    Id: id,
                    ParentId: parentId,
                    Name: name,
                    Type: inventoryTypeName,
                    IsFolder: isFolder,
                    AssetId: "",
                    Description: "",
                    Extra: "");
            }
        }

        // Explicit nested collections only. No property fan-out in hot path.
        foreach (var child in GetEnumerableMembers(source, null))
            HarvestInventory(child, results, visited, depth + 1);

        // A few high-value singular references, public instance members only.
        foreach (var child in GetInterestingInventoryMembers(source))
            HarvestInventory(child, results, visited, depth + 1);
    }

    /// <summary>
    /// Yields the non-null values of public, non-indexed instance properties and fields whose names
    /// contain one of the listed words. Strings and enumerables are skipped.
    /// </summary>
    private static IEnumerable<object?> GetInterestingInventoryMembers(object source)
    {
        var type = source.GetType();
        var names = new[] { "Inventory", "Store", "Root", "Folder", "Item", "Node", "Content", "Children", "Descend", "Cache", "Dictionary", "Map" };

        foreach (var property in type.GetProperties(
                     System.Reflection.BindingFlags.Instance |
                     System.Reflection.BindingFlags.Public))
        {
            // Indexers need arguments, so calling GetValue without them would throw.
            if (property.GetIndexParameters().Length != 0)
                continue;

            if (property.PropertyType == typeof(string))
                continue;

            if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType))
                continue;

            if (!names.Any(n => property.Name.Contains(n, StringComparison.OrdinalIgnoreCase)))
                continue;

            object? value = null;
            // A getter that throws is treated as having no value.
            try { value = property.GetValue(source); }
            catch { }

            if (value != null)
                yield return value;
        }

        foreach (var field in type.GetFields(
                     System.Reflection.BindingFlags.Instance |
                     System.Reflection.BindingFlags.Public))
        {
            if (field.FieldType == typeof(string))
                continue;

            if (typeof(IEnumerable).IsAssignableFrom(field.FieldType))
                continue;

            if (!names.Any(n => field.Name.Contains(n, StringComparison.OrdinalIgnoreCase)))
                continue;

            object? value = null;
            try { value = field.GetValue(source); }
            catch { }

            if (value != null)
                yield return value;
        }
    }
    /// <summary>
    /// Asks to join the chat of each group GetGroups returns. A failure for one group is reported
    /// and doesn't stop the rest. The final count is the number of groups tried, not the number
    /// that succeeded.
    /// </summary>
    public void RequestJoinKnownGroupChats()
    {
        try
        {
            var groups = GetGroups();

            foreach (var group in groups)
            {
                try
                {
                    _client.Self.RequestJoinGroupChat(new OpenMetaverse.UUID(group.Id));
                    StatusChanged?.Invoke("Requested group chat join: " + group.Name);
                }
                catch (Exception ex)
                {
                    StatusChanged?.Invoke("Group join failed for " + group.Name + ": " + ex.Message);
                }
            }

            StatusChanged?.Invoke($"Requested joins for {groups.Count} known groups.");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("RequestJoinKnownGroupChats failed: " + ex.Message);
        }
    }
    /// <summary>
    /// Checks login and participant ids synchronously, so a logged-out session or fewer than two
    /// valid ids throws to the caller instead of faulting the task. The request then runs on a
    /// thread-pool task that resolves to a QuickPartyChatResult carrying success or a failure
    /// message.
    /// </summary>
    public Task<QuickPartyChatResult> StartPartyChatAsync(
        IReadOnlyList<string> participantIds,
        IReadOnlyList<string> participantNames)
    {
        if (!IsLoggedIn)
            throw new InvalidOperationException("Not logged in.");

        // Keeps only ids Guid.TryParse accepts, drops UUID.Zero and removes duplicates. For
        // example, one id given in both lower and upper case, plus an empty string and "bad",
        // leaves a single UUID, which then fails the two-id check.
        var avatarUuids = participantIds
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => Guid.TryParse(x, out var guid) ? new OpenMetaverse.UUID(guid.ToString()) : OpenMetaverse.UUID.Zero)
            .Where(x => x != OpenMetaverse.UUID.Zero)
            .Distinct()
            .ToList();

        if (avatarUuids.Count < 2)
            throw new ArgumentException("Party Chat needs at least two valid avatar UUIDs.", nameof(participantIds));

        // The display name uses only the first word of the own avatar name.
        var selfName = AvatarName ?? _client.Self.Name ?? "Tech";
        var firstName = selfName.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? selfName;
        var displayName = "Conference Chat with " + firstName;

        return Task.Run(() =>
        {
            try
            {
                // A random session id goes out with the request; if the capability returns a
                // non-zero id, it replaces this one below.
                var tempSessionUuid = OpenMetaverse.UUID.Random();
                var tempSessionId = tempSessionUuid.ToString();
                var tempSessionShort = ShortenId(tempSessionId);
                var partySessionTarget = avatarUuids
                    .FirstOrDefault()
                    .ToString();

                if (partySessionTarget == OpenMetaverse.UUID.Zero.ToString())
                    partySessionTarget = tempSessionId;

                StatusChanged?.Invoke(
                    $"[party] Starting Party Chat with {avatarUuids.Count} avatars using ChatSessionRequest capability, temp session {ShortenId(tempSessionId)}.");

                StatusChanged?.Invoke(
                    "[party-debug] ChatSessionRequest invitees: " +
                    string.Join(", ", avatarUuids.Select(x => x.ToString())));

                StatusChanged?.Invoke(
                    "[party-debug] Party session send target will be first invitee " +
                    partySessionTarget +
                    ", matching viewer other_participant_id behavior.");

                // The capability result gates everything that follows. On failure, no session is
                // stored and no timeout is scheduled.
                var capResult = TryStartPartyChatViaChatSessionRequestCap(
                    tempSessionUuid,
                    avatarUuids);

                if (!capResult.Success)
                {
                    var message = "[party] Party Chat ChatSessionRequest failed: " + capResult.Message;
                    StatusChanged?.Invoke(message);
                    return new QuickPartyChatResult(false, "", "", displayName, message);
                }

                if (capResult.ReturnedSessionId != OpenMetaverse.UUID.Zero)
                {
                    tempSessionUuid = capResult.ReturnedSessionId;
                    tempSessionId = tempSessionUuid.ToString();
                    tempSessionShort = ShortenId(tempSessionId);
                }

                // The first invitee is stored as LastSpeakerId, the same value the debug status
                // announced as the send target.
                var info = new ChatSessionInfo(
                    SessionId: tempSessionId,
                    ShortSessionId: tempSessionShort,
                    LastSpeakerName: displayName,
                    LastSpeakerId: partySessionTarget,
                    LastDialog: "PartyActive",
                    LastMessage: "chat-session-request");

                // The session is stored under both the short and the full id, so a lookup by
                // either finds the same info. A later session with an equal short id would
                // overwrite the short-key entry.
                _activeSessions[tempSessionShort] = info;
                _activeSessions[tempSessionId] = info;

                // The timeout is scheduled only after the session is registered, using the final
                // session id and a 30-second window.
                SchedulePartyChatSessionTimeout(
                    displayName,
                    avatarUuids.Count,
                    "ChatSessionRequest",
                    tempSessionId,
                    TimeSpan.FromSeconds(30));

                var status = $"[party] Conference Chat opened with {avatarUuids.Count} avatars.";
                return new QuickPartyChatResult(true, tempSessionId, tempSessionShort, displayName, status);
            }
            catch (Exception ex)
            {
                // Any exception inside the task, including one from the capability call, becomes a
                // failed result rather than a faulted task.
                var message = "[party] Party Chat failed: " + ex.Message;
                StatusChanged?.Invoke(message);
                return new QuickPartyChatResult(false, "", "", displayName, message);
            }
        });
    }
}
