/*
 * Loads one level of a Second Life inventory folder for display and search along two paths: the
 * LibreMetaverse inventory calls with a local store fallback, and HTTP requests to the
 * InventoryAPIv3 capability, whose LLSD/XML replies are parsed into the same
 * QuickInventoryItemInfo records. Each path keys its results by id in a case-insensitive
 * dictionary, so a later record for an id replaces an earlier one. The folder fetch and the AIS
 * bootstrap feed the session search index. That index can be saved to a JSON file under the user's
 * application data folder and read back, keeping only AIS-tagged records when the capability is
 * reachable. The AIS address is looked up through the seed capability and reused from a cached
 * string once found.
 */
using OpenMetaverse;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace QuickSL.Core
{
    public sealed partial class QuickSlSession
    {
        /// <summary>
        /// Fetch only one folder level. QSL deliberately does NOT run a deep recursive inventory crawl:
        /// huge folders can contain thousands of items and hammer the region/inventory service.
        /// </summary>
        public async Task<IReadOnlyList<QuickInventoryItemInfo>> FetchFolderContentsAsync(string folderId, CancellationToken cancellationToken = default)
        {
            // Keyed by id ignoring case, so the same entry reported twice collapses to one. Every
            // exit path returns these values, including the early and failure exits.
            var results = new Dictionary<string, QuickInventoryItemInfo>(StringComparer.OrdinalIgnoreCase);
            // A folder id that is not UUID-shaped returns an empty list before any server call is
            // made.
            if (!LooksLikeUuid(folderId))
                return results.Values.ToList();

            var folderUuid = new UUID(folderId);
            try
            {
                // Two budgets apply: this linked token caps the whole owner loop at 24 seconds,
                // and each call below also has its own 12-second WaitAsync. At most two calls can
                // use their full 12 seconds before the overall budget runs out.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(24));

                // Materialized because the candidate source is a lazy iterator, and the count is
                // needed for the status line before the loop.
                var ownerCandidates = GetInventoryOwnerCandidates(folderUuid).ToList();
                StatusChanged?.Invoke($"Requesting folder contents: folder={folderId}, ownerCandidates={ownerCandidates.Count}");
                List<InventoryBase> contents = null;
                Exception lastError = null;
                // For each owner, RequestFolderContents is tried first, then FolderContentsAsync.
                // The first non-empty list ends the loop. An empty or null answer is not an error,
                // so it simply falls through to the next call.
                foreach (var owner in ownerCandidates)
                {
                    // Once the overall budget has expired, the remaining owners are skipped.
                    // contents may still be null here, in which case the store fallback below
                    // runs.
                    if (timeout.IsCancellationRequested)
                        break;

                    try
                    {
                        StatusChanged?.Invoke($"Trying RequestFolderContents owner={owner}...");
                        contents = await _client.Inventory
                            .RequestFolderContents(folderUuid, owner, true, true, InventorySortOrder.ByName, timeout.Token)
                            .WaitAsync(TimeSpan.FromSeconds(12), timeout.Token)
                            .ConfigureAwait(false);
                        LogInventoryContentTypes("RequestFolderContents", contents);
                        if (contents != null && contents.Count > 0)
                            break;
                    }
                    catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException)
                    {
                        // This catch also takes OperationCanceledException from the caller's own
                        // token, so caller cancellation is logged rather than thrown. The loop
                        // then stops at the check at its top.
                        lastError = ex;
                        StatusChanged?.Invoke($"RequestFolderContents timed out for owner={owner}; trying next path.");
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        StatusChanged?.Invoke($"RequestFolderContents failed for owner={owner}: {ex.Message}");
                    }

                    // Runs even when the first call returned an empty list without error, since
                    // only a non-empty result breaks out.
                    try
                    {
                        StatusChanged?.Invoke($"Trying FolderContentsAsync owner={owner}...");
                        contents = await _client.Inventory
                            .FolderContentsAsync(folderUuid, owner, true, true, InventorySortOrder.ByName, timeout.Token, false)
                            .WaitAsync(TimeSpan.FromSeconds(12), timeout.Token)
                            .ConfigureAwait(false);
                        LogInventoryContentTypes("FolderContentsAsync", contents);
                        if (contents != null && contents.Count > 0)
                            break;
                    }
                    catch (Exception ex) when (ex is TimeoutException || ex is OperationCanceledException)
                    {
                        lastError = ex;
                        StatusChanged?.Invoke($"FolderContents timed out for owner={owner}; trying next owner/cache.");
                    }
                    catch (Exception ex)
                    {
                        lastError = ex;
                        StatusChanged?.Invoke($"FolderContents failed for owner={owner}: {ex.Message}");
                    }
                }

                // LibreMetaverse can also populate the local inventory store even when the callback path
                // returns an empty enumerable. Using it directly avoids the annoying dead state where
                // logs show XML items but the UI receives zero results.
                if (contents == null || contents.Count == 0)
                {
                    try
                    {
                        // Read after the network calls, so the store reflects whatever they
                        // managed to populate before failing or timing out.
                        var store = _client.Inventory?.Store;
                        if (store != null)
                        {
                            contents = store.GetContents(folderUuid);
                            LogInventoryContentTypes("Store.GetContents", contents);
                        }
                        else
                            StatusChanged?.Invoke("Store.GetContents skipped: inventory store is null.");
                    }
                    catch (Exception storeEx)
                    {
                        StatusChanged?.Invoke("Store.GetContents failed: " + storeEx.Message);
                    }
                }

                // Folders and items are converted directly. Any other non-null InventoryBase goes
                // to HarvestInventory with a fresh reference-equality visited set and depth 0.
                if (contents != null)
                {
                    foreach (var entry in contents)
                    {
                        if (entry is InventoryFolder folder)
                            AddInventoryFolder(results, folder);
                        else if (entry is InventoryItem item)
                            AddInventoryItem(results, item);
                        else if (entry != null)
                            HarvestInventory(entry, results, new HashSet<object>(ReferenceEqualityComparer.Instance), 0);
                    }
                }

                // Counted before the display-name filter below, so itemCount includes entries that
                // will not be returned.
                var folderCount = results.Values.Count(x => x.IsFolder);
                var itemCount = results.Count - folderCount;

                // Folders come first because true sorts above false in descending order, then
                // names follow ignoring case. For example, folder "b", item "A" and folder "a"
                // come out as "a", "b", "A".
                var materialized = results.Values
                    .Where(x => IsGoodDisplayName(x.Name))
                    .OrderByDescending(x => x.IsFolder)
                    .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                AddToInventorySearchIndex(materialized);

                // Warns only when no items were harvested and some attempt failed. A folder
                // holding only subfolders can therefore still report the last timeout.
                if (itemCount == 0 && lastError != null)
                    StatusChanged?.Invoke("Last inventory fetch warning: " + lastError.GetType().Name + ": " + lastError.Message);

                // SL inventory commonly contains scripts, landmarks, snapshots, and other object types.
                // Return everything we managed to harvest. The UI filters this down again; the cache layer
                // should not hide inventory the user can clearly see in the SL Inventory window.
                return materialized;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Folder contents fetch failed: " + ex.Message);
                // Returns whatever was collected before the exception, without the name filter or
                // the sort applied above.
                return results.Values.ToList();
            }
        }

        /// <summary>
        /// Yields owner ids in the order the fetch loop tries them: the folder's own owner, the
        /// root folder's owner, then the agent id from several sources, and finally UUID.Zero. The
        /// array is built only when enumeration begins, and duplicates are dropped by comparing
        /// their string forms.
        /// </summary>
        private IEnumerable<UUID> GetInventoryOwnerCandidates(UUID folderUuid)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var inventory = _client.Inventory?.Store;
            var inventoryFolder = inventory == null ? null : inventory[folderUuid];

            var values = new object[]
            {
                GetInventoryObjectUuidMember(inventoryFolder, "OwnerID", "OwnerId", "OwnerUUID", "AgentID", "AgentId"),
                GetInventoryObjectUuidMember(inventory?.RootFolder, "OwnerID", "OwnerId", "OwnerUUID", "AgentID", "AgentId"),
                TryGetAgentUuid(),
                GetMemberValue(_client.Self, "AgentID"),
                GetMemberValue(_client.Self, "AgentId"),
                GetMemberValue(_client.Network.LoginResponseData, "AgentID"),
                GetMemberValue(_client.Network.LoginResponseData, "AgentId"),
                UUID.Zero
            };

            foreach (var value in values)
            {
                // Every value is passed through UuidFromObject, so nulls and unreadable values collapse
                // together and the seen set dedupes them.
                var uuid = UuidFromObject(value);
                var key = uuid.ToString();
                if (!seen.Add(key))
                    continue;

                yield return uuid;
            }
        }

        /// <summary>
        /// Reads a member by reflection, trying each name in turn and, for each name, a public
        /// instance property before a public field. The first readable member wins even when its
        /// value is null, so later names are not tried after a null result. A throwing getter is
        /// ignored and the field of the same name is tried next. Indexed properties are skipped.
        /// </summary>
        private static object GetInventoryObjectUuidMember(object source, params string[] names)
        {
            if (source == null)
                return null;

            var type = source.GetType();
            foreach (var name in names)
            {
                var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    try { return property.GetValue(source); } catch { }
                }

                var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (field != null)
                {
                    try { return field.GetValue(source); } catch { }
                }
            }

            return null;
        }


        /// <summary>
        /// Logs a one-line summary of a fetch result, giving the total, the folder count and the
        /// item count. Up to five other runtime type names are listed with their counts. Null
        /// entries count toward the total but fall into no bucket.
        /// </summary>
        private void LogInventoryContentTypes(string source, List<InventoryBase> contents)
        {
            if (contents == null)
            {
                StatusChanged?.Invoke(source + " returned <null>.");
                return;
            }

            int folders = contents.Count(x => x is InventoryFolder);
            int items = contents.Count(x => x is InventoryItem);
            var otherTypes = contents
                .Where(x => x != null && !(x is InventoryFolder) && !(x is InventoryItem))
                .GroupBy(x => x.GetType().Name)
                .Select(g => $"{g.Key}={g.Count()}")
                .Take(5)
                .ToList();

            string otherText = string.Join(", ", otherTypes);
            StatusChanged?.Invoke($"{source} returned total={contents.Count:n0}, folders={folders:n0}, items={items:n0}{(string.IsNullOrWhiteSpace(otherText) ? "" : ", other=" + otherText)}.");
        }

        /// <summary>
        /// Accepts the agent value either as a UUID or as text that looks like one. Anything else,
        /// including an exception, yields UUID.Zero.
        /// </summary>
        private UUID GetAgentUuidOrZero()
        {
            try
            {
                var value = TryGetAgentUuid();
                if (value is UUID uuid)
                    return uuid;
                var text = value?.ToString();
                if (!string.IsNullOrWhiteSpace(text) && LooksLikeUuid(text))
                    return new UUID(text);
            }
            catch { }
            return UUID.Zero;
        }

        /// <summary>
        /// Entries with no id or a blank name are dropped. A zero parent becomes an empty string,
        /// and the type is the PreferredType enum name. Asset, description and extra stay empty for
        /// folders.
        /// </summary>
        private static void AddInventoryFolder(Dictionary<string, QuickInventoryItemInfo> results, InventoryFolder folder)
        {
            if (folder == null || folder.UUID == UUID.Zero || string.IsNullOrWhiteSpace(folder.Name))
                return;
            var type = folder.PreferredType.ToString();
            results[folder.UUID.ToString()] = new QuickInventoryItemInfo(
                folder.UUID.ToString(),
                folder.ParentUUID == UUID.Zero ? "" : folder.ParentUUID.ToString(),
                folder.Name,
                string.IsNullOrWhiteSpace(type) ? "Folder" : type,
                true,
                "",
                "",
                "");
        }

        /// <summary>
        /// The type comes from InventoryType, then from AssetType if that is blank, then from the
        /// runtime class name. Description and asset id are read by member name and default to
        /// empty strings.
        /// </summary>
        private static void AddInventoryItem(Dictionary<string, QuickInventoryItemInfo> results, InventoryItem item)
        {
            if (item == null || item.UUID == UUID.Zero || string.IsNullOrWhiteSpace(item.Name))
                return;
            var type = item.InventoryType.ToString();
            if (string.IsNullOrWhiteSpace(type))
                type = item.AssetType.ToString();
            var description = GetStringMember(item, "Description") ?? string.Empty;
            var asset = GetStringMember(item, "AssetUUID", "AssetID", "AssetId") ?? string.Empty;
            results[item.UUID.ToString()] = new QuickInventoryItemInfo(
                item.UUID.ToString(),
                item.ParentUUID == UUID.Zero ? "" : item.ParentUUID.ToString(),
                item.Name,
                string.IsNullOrWhiteSpace(type) ? item.GetType().Name : type,
                false,
                asset,
                description,
                BuildInventoryItemExtra(item));
        }

        /// <summary>
        /// Builds newline-separated "Name: value" rows for the listed members that have non-blank
        /// text, in the listed order. For example, an item with only SalePrice 10 and Flags 0 gives
        /// "SalePrice: 10\nFlags: 0".
        /// </summary>
        private static string BuildInventoryItemExtra(object item)
        {
            var rows = new List<string>();
            foreach (var name in new[] { "AssetType", "InventoryType", "CreatorID", "OwnerID", "GroupID", "Permissions", "SalePrice", "Flags", "CreationDate" })
            {
                var value = GetStringMember(item, name);
                if (!string.IsNullOrWhiteSpace(value))
                    rows.Add(name + ": " + value);
            }
            return string.Join("\n", rows);
        }


        /// <summary>
        /// A missing file yields an empty array. Any read or JSON failure is logged and also yields
        /// an empty array, so startup does not depend on the cache.
        /// </summary>
        public IReadOnlyList<QuickInventoryItemInfo> LoadInventoryMetadataCache()
        {
            try
            {
                var path = GetInventoryCachePath();
                if (!File.Exists(path))
                    return Array.Empty<QuickInventoryItemInfo>();

                var json = File.ReadAllText(path);
                var loaded = JsonSerializer.Deserialize<List<QuickInventoryItemInfo>>(json, InventoryCacheJsonOptions) ?? new List<QuickInventoryItemInfo>();
                // HasAisInventoryApiV3 may trigger the seed capability lookup on first use. When
                // it succeeds, non-AIS records are dropped; for example, 100 loaded records with
                // 60 AIS ones leave 60, and the log reports 40 ignored.
                var usable = HasAisInventoryApiV3
                    ? loaded.Where(IsAisInventoryRecord).ToList()
                    : loaded;

                AddToInventorySearchIndex(usable);
                StatusChanged?.Invoke($"Loaded inventory metadata cache: {usable.Count:n0} usable entries{(usable.Count == loaded.Count ? string.Empty : $" ({loaded.Count - usable.Count:n0} old fallback entries ignored)")}. Search has something to chew on before LL finishes making coffee.");
                return usable;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Inventory cache load failed: " + ex.Message);
                return Array.Empty<QuickInventoryItemInfo>();
            }
        }

        /// <summary>
        /// Writes the search index to the cache file. Entries are deduplicated by id ignoring case,
        /// keeping the first per id, and ordered like the folder fetch. An empty snapshot returns
        /// early, so an existing file is never overwritten with nothing.
        /// </summary>
        public void SaveInventoryMetadataCacheNow()
        {
            try
            {
                List<QuickInventoryItemInfo> snapshot;
                lock (_inventoryIndexLock)
                {
                    // The snapshot is taken under the index lock, while serialization and file IO
                    // happen after the lock is released, so the index is not held during the
                    // write.
                    snapshot = _inventorySearchIndex.Values
                        .Where(x => !string.IsNullOrWhiteSpace(x.Id) && IsGoodDisplayName(x.Name))
                        .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .OrderByDescending(x => x.IsFolder)
                        .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }

                if (snapshot.Count == 0)
                    return;

                var path = GetInventoryCachePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(snapshot, InventoryCacheJsonOptions));
                // Updated only after a successful write, so a failed save leaves the throttle open
                // for an immediate retry.
                _lastInventoryCacheSaveUtc = DateTime.UtcNow;
                StatusChanged?.Invoke($"Saved inventory metadata cache: {snapshot.Count:n0} entries.");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Inventory cache save failed: " + ex.Message);
            }
        }

        private void SaveInventoryMetadataCacheThrottled()
        {
            // Saves at most once per 15 seconds. Calls inside that window are dropped rather than
            // queued.
            if (DateTime.UtcNow - _lastInventoryCacheSaveUtc < TimeSpan.FromSeconds(15))
                return;

            SaveInventoryMetadataCacheNow();
        }

        private static string GetInventoryCachePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickSL", "inventory-metadata-cache.json");
        }

        /// <summary>
        /// Not cached itself. After one successful lookup it rests on the cached address text, but
        /// each access repeats the full lookup while the capability stays unknown.
        /// </summary>
        public bool HasAisInventoryApiV3 => TryGetInventoryApiV3Uri() != null;


        /// <summary>
        /// Recognizes the markers written by the AIS parser: a Type starting with "AIS " or an
        /// Extra containing "AISBucket:".
        /// </summary>
        private static bool IsAisInventoryRecord(QuickInventoryItemInfo item)
        {
            if (item == null)
                return false;

            return (!string.IsNullOrWhiteSpace(item.Type) && item.Type.StartsWith("AIS ", StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrWhiteSpace(item.Extra) && item.Extra.Contains("AISBucket:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses the bucket name "Folders", so item rows in this reply get the type "AIS Folders". A
        /// blank id or an unreachable capability returns an empty array.
        /// </summary>
        public async Task<IReadOnlyList<QuickInventoryItemInfo>> FetchAisFolderChildrenAsync(string folderId, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(folderId))
                return Array.Empty<QuickInventoryItemInfo>();

            var aisUri = TryGetInventoryApiV3Uri();
            if (aisUri == null)
                return Array.Empty<QuickInventoryItemInfo>();

            return await FetchAisPathAsync(aisUri, "category/" + folderId + "/children", "Folders", TimeSpan.FromSeconds(60), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs two sequential requests: root categories with 35 seconds, then root items with 20
        /// seconds. Each failure yields an empty list, so either request can succeed alone. The
        /// combined list is a plain List, so an id present in both replies appears twice.
        /// </summary>
        public async Task<IReadOnlyList<QuickInventoryItemInfo>> FetchAisInventoryBootstrapAsync(CancellationToken cancellationToken = default)
        {
            var aisUri = TryGetInventoryApiV3Uri();
            if (aisUri == null)
                return Array.Empty<QuickInventoryItemInfo>();

            var results = new List<QuickInventoryItemInfo>();

            results.AddRange(await FetchAisPathAsync(aisUri, "category/root/categories", "Folders", TimeSpan.FromSeconds(35), cancellationToken).ConfigureAwait(false));
            results.AddRange(await FetchAisPathAsync(aisUri, "category/root/items", "Other", TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false));

            AddToInventorySearchIndex(results);
            return results;
        }

        /// <summary>
        /// The cached address text is tried first. Otherwise the current simulator and its
        /// capabilities are found by reflection under two member names each, and the seed
        /// capability is located among the network, simulator, capabilities and login data. The
        /// seed is then asked for the InventoryAPIv3 entry. Only a successful result is cached, and
        /// any exception yields null.
        /// </summary>
        private Uri TryGetInventoryApiV3Uri()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_inventoryApiV3UriText) && Uri.TryCreate(_inventoryApiV3UriText, UriKind.Absolute, out var cachedUri))
                    return cachedUri;

                var network = _client.Network;
                var sim = GetMemberValue(network, "CurrentSim") ?? GetMemberValue(network, "CurrentSimulator");
                var caps = GetMemberValue(sim, "Caps") ?? GetMemberValue(sim, "Capabilities");
                var seedObject = FindSeedCapabilityUri(new[] { network, sim, caps, network.LoginResponseData });
                if (seedObject == null)
                    return null;

                var capabilities = RequestSeedCapabilities(new List<string>(), seedObject);
                if (capabilities.TryGetValue("InventoryAPIv3", out var aisUriText) && Uri.TryCreate(aisUriText, UriKind.Absolute, out var aisUri))
                {
                    _inventoryApiV3UriText = aisUri.ToString();
                    return aisUri;
                }

            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns parsed records for one AIS path, or an empty array on a non-success status, a
        /// blank body or any exception, including cancellation. Callers therefore never see a throw
        /// from here.
        /// </summary>
        private async Task<IReadOnlyList<QuickInventoryItemInfo>> FetchAisPathAsync(Uri aisBaseUri, string path, string bucketName, TimeSpan timeout, CancellationToken cancellationToken)
        {
            try
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                linked.CancelAfter(timeout);

                // The client timeout is 5 seconds longer than the linked token's, so the per-call
                // timeout normally fires first.
                using var http = new HttpClient { Timeout = timeout + TimeSpan.FromSeconds(5) };
                http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/llsd+xml, application/xml, text/xml, */*");

                // Joined with exactly one slash: a base ending in "/cap/" and the path
                // "/category/root/items" give ".../cap/category/root/items".
                var url = new Uri(aisBaseUri.ToString().TrimEnd('/') + "/" + path.TrimStart('/'));

                using var response = await http.GetAsync(url, linked.Token).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync(linked.Token).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
                    return Array.Empty<QuickInventoryItemInfo>();

                return ParseAisInventoryResponse(body, bucketName);
            }
            catch
            {
                return Array.Empty<QuickInventoryItemInfo>();
            }
        }

        /// <summary>
        /// Reads every map element in the reply at any depth, so item and category maps nested
        /// inside wrapper maps are found. Maps without an id are ignored, and results are keyed by
        /// id, so a repeated id keeps its last occurrence.
        /// </summary>
        private static IReadOnlyList<QuickInventoryItemInfo> ParseAisInventoryResponse(string body, string bucketName)
        {
            // The response is LLSD/XML, so read the maps directly.
            var results = new Dictionary<string, QuickInventoryItemInfo>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var document = XDocument.Parse(body);
                foreach (var map in document.Descendants("map"))
                {
                    // Item rows require item_id; category rows carry category_id without item_id.
                    var itemId = GetDirectLlsdMapValue(map, "item_id");
                    // A missing name gets a placeholder, which then still has to pass
                    // IsGoodDisplayName. The description prefers "desc" over "description".
                    if (!string.IsNullOrWhiteSpace(itemId))
                    {
                        var name = GetDirectLlsdMapValue(map, "name") ?? "(unnamed item)";
                        if (!IsGoodDisplayName(name)) continue;

                        var parentId = GetDirectLlsdMapValue(map, "parent_id") ?? string.Empty;
                        var asset = GetDirectLlsdMapValue(map, "asset_id") ?? string.Empty;
                        var description = GetDirectLlsdMapValue(map, "desc") ?? GetDirectLlsdMapValue(map, "description") ?? string.Empty;
                        var extra = BuildAisExtra(map, bucketName);
                        var type = "AIS " + bucketName;
                        results[itemId] = new QuickInventoryItemInfo(itemId, parentId, name, type, false, asset, description, extra);
                        continue;
                    }

                    var categoryId = GetDirectLlsdMapValue(map, "category_id");
                    // Category rows always carry the bucket "Folders" in their extra text,
                    // whatever bucket name the caller passed.
                    if (!string.IsNullOrWhiteSpace(categoryId) && string.IsNullOrWhiteSpace(itemId))
                    {
                        var name = GetDirectLlsdMapValue(map, "name") ?? "(unnamed folder)";
                        if (!IsGoodDisplayName(name)) continue;

                        var parentId = GetDirectLlsdMapValue(map, "parent_id") ?? string.Empty;
                        var defaultType = GetDirectLlsdMapValue(map, "type_default") ?? string.Empty;
                        var version = GetDirectLlsdMapValue(map, "version") ?? string.Empty;
                        var extra = "AISBucket: Folders\nAIS type_default: " + defaultType + "\nAIS version: " + version;
                        results[categoryId] = new QuickInventoryItemInfo(categoryId, parentId, name, "AIS Folder", true, string.Empty, string.Empty, extra);
                    }
                }
            }
            catch
            {
                // Malformed XML discards any rows already parsed and returns an empty array.
                return Array.Empty<QuickInventoryItemInfo>();
            }

            return results.Values.ToList();
        }

        /// <summary>
        /// LLSD maps alternate key and value elements. This walks those pairs, skipping nested map
        /// or array values and blank keys or values. ReceivedDate is added once, copied from the
        /// first key containing "created", "date" or "received". For example, bucket "Folders" and
        /// the pairs name=Hat, created_at=12345 give "AISBucket: Folders", "name: Hat",
        /// "created_at: 12345", "ReceivedDate: 12345".
        /// </summary>
        private static string BuildAisExtra(XElement map, string bucketName)
        {
            var rows = new List<string>
            {
                "AISBucket: " + NormalizeAisBucketName(bucketName)
            };

            var children = map.Elements().ToList();
            // Stops one element short so that i + 1 is always valid. A trailing key with no value
            // element is ignored.
            for (int i = 0; i < children.Count - 1; i++)
            {
                if (children[i].Name.LocalName != "key")
                    continue;

                var key = (children[i].Value ?? string.Empty).Trim();
                var value = children[i + 1];
                if (value.Name.LocalName == "map" || value.Name.LocalName == "array")
                    continue;

                var valueText = (value.Value ?? string.Empty).Trim();
                if (key.Length == 0 || valueText.Length == 0)
                    continue;

                rows.Add(key + ": " + valueText);

                if ((key.Contains("created", StringComparison.OrdinalIgnoreCase) || key.Contains("date", StringComparison.OrdinalIgnoreCase) || key.Contains("received", StringComparison.OrdinalIgnoreCase))
                    && !rows.Any(x => x.StartsWith("ReceivedDate:", StringComparison.OrdinalIgnoreCase)))
                {
                    rows.Add("ReceivedDate: " + valueText);
                }
            }

            return string.Join("\n", rows);
        }

        private static string NormalizeAisBucketName(string bucketName)
        {
            // Matches after trimming and lowercasing, mapping singular, plural and short
            // asset-type spellings to one display name; for example " Lsltext " gives "Scripts".
            // Unmatched names are returned unchanged and untrimmed, so "Other" stays "Other".
            switch (bucketName.Trim().ToLowerInvariant())
            {
                case "notecard":
                case "notecards":
                    return "Notecards";
                case "lsltext":
                case "scripts":
                    return "Scripts";
                case "objects":
                case "object":
                    return "Objects";
                case "textures":
                case "texture":
                    return "Textures";
                case "snapshot":
                case "snapshots":
                    return "Photo Album";
                case "landmark":
                case "landmarks":
                    return "Landmarks";
                case "gestures":
                case "gesture":
                    return "Gestures";
                case "sounds":
                case "sound":
                    return "Sounds";
                case "trash":
                    return "Trash";
                case "clothing":
                    return "Clothing";
                case "bodypart":
                case "body parts":
                    return "Body Parts";
                case "callingcard":
                case "calling cards":
                    return "Calling Cards";
                case "animation":
                case "animatn":
                case "animations":
                    return "Animations";
                case "folders":
                    return "Folders";
                default:
                    return bucketName;
            }
        }
    }
}
