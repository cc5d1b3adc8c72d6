/*
 * Sends chat, instant messages and payments through the logged-in client, and builds a plain-text
 * diagnostics report about it. Payment and one messaging path pick an agent method at runtime by
 * matching name and parameter types through reflection, since the exact member shape is not fixed
 * at compile time. The report fills one list of lines that is passed through every helper. It
 * dumps object shapes, then runs a capability probe: it searches the client graph by reflection
 * for a seed capability URI, POSTs an LLSD request to it, and parses the returned cap URLs. If
 * InventoryAPIv3 comes back, it issues GETs against its endpoints, then appends friend, group and
 * inventory previews.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;

using System.Threading.Tasks;
using System.Xml.Linq;
using OpenMetaverse;

namespace QuickSL.Core
{
    public sealed partial class QuickSlSession
    {
        /// <summary>
        /// Returns false at once for any input that does not parse as a Guid, because both invoke
        /// branches require hasGuid. Otherwise it invokes the first InstantMessage overload, in
        /// GetMethods order, whose parameters are exactly (UUID, string) or (string, UUID, string).
        /// An exception from one Invoke is swallowed and the next candidate is tried.
        /// </summary>
        private bool TrySendDirectByReflection(string avatarIdOrName, string message)
        {
            var agent = _client.Self;
            var methods = agent.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.Name.Equals("InstantMessage", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // UUID.Zero is never sent: it stays unchanged only when hasGuid is false, and that
            // blocks every invoke branch.
            UUID parsedId = UUID.Zero;
            bool hasGuid = Guid.TryParse(avatarIdOrName, out Guid guid);
            if (hasGuid)
            {
                // The Guid is round-tripped through its hyphenated string, so inputs in other
                // Guid.TryParse formats, such as braced ones, still produce the same UUID.
                parsedId = new UUID(guid.ToString());
            }

            foreach (var method in methods)
            {
                var parameters = method.GetParameters();
                try
                {
                    // Known public LibreMetaverse variants:
                    // InstantMessage(UUID target, string message)
                    // InstantMessage(string fromName, UUID target, string message)
                    if (parameters.Length == 2 && parameters[0].ParameterType == typeof(UUID) && parameters[1].ParameterType == typeof(string) && hasGuid)
                    {
                        method.Invoke(agent, new object[] { parsedId, message });
                        return true;
                    }

                    if (parameters.Length == 3 && parameters[0].ParameterType == typeof(string) && parameters[1].ParameterType == typeof(UUID) && parameters[2].ParameterType == typeof(string) && hasGuid)
                    {
                        // The sender name falls back from AvatarName to the agent's Name and then
                        // to the fixed "Quick SL".
                        string fromName = AvatarName ?? _client.Self.Name ?? "Quick SL";
                        method.Invoke(agent, new object[] { fromName, parsedId, message });
                        return true;
                    }
                }
                catch
                {
                    // Try the next overload / method shape.
                }
            }

            return false;
        }



        /// <summary>
        /// Argument and login checks run synchronously, so bad input throws from the call itself
        /// rather than faulting the returned task. An amount of 0 or less is rejected. Only the
        /// lookup and invoke run on the thread pool.
        /// </summary>
        public Task PayAvatarAsync(string recipientId, int amount, string description = null)
        {
            if (!IsLoggedIn) throw new InvalidOperationException("Not logged in.");
            if (string.IsNullOrWhiteSpace(recipientId)) throw new ArgumentException("Recipient ID is required.", nameof(recipientId));
            if (amount <= 0) throw new ArgumentException("Amount must be greater than zero.", nameof(amount));

            return Task.Run(() =>
            {
                var target = new UUID(recipientId);
                // Whitespace-only or null descriptions become the default text, and others are
                // trimmed: "  rent " becomes "rent". Only the three-parameter shape sends it.
                var reason = string.IsNullOrWhiteSpace(description) ? "Quick SL payment" : description.Trim();
                var agentType = _client.Self.GetType();

                var candidateMethodNames = new[]
                {
                    "GiveAvatarMoney",
                    "GiveMoney",
                    "PayAvatar",
                    "PayMoney"
                };

                // Names match case-insensitively against the four candidates. If several methods
                // match, the first with a supported shape in enumeration order is used.
                var methods = agentType
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(method => candidateMethodNames.Any(name => method.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                foreach (var method in methods)
                {
                    var parameters = method.GetParameters();
                    try
                    {
                        // Known LibreMetaverse shapes, depending on version/class:
                        // GiveAvatarMoney(UUID target, int amount)
                        // GiveAvatarMoney(UUID target, int amount, string description)
                        if (parameters.Length == 2 &&
                            parameters[0].ParameterType == typeof(UUID) &&
                            parameters[1].ParameterType == typeof(int))
                        {
                            // The two-parameter shape carries no description, so the status text
                            // for this branch leaves out the reason.
                            method.Invoke(_client.Self, new object[] { target, amount });
                            StatusChanged?.Invoke($"Payment attempt sent: L$ {amount} to {recipientId}");
                            // The task completes once Invoke returns without throwing. Nothing
                            // here waits for confirmation of the transfer before asking for a
                            // fresh balance.
                            RequestBalanceUpdate();
                            return;
                        }

                        if (parameters.Length == 3 &&
                            parameters[0].ParameterType == typeof(UUID) &&
                            parameters[1].ParameterType == typeof(int) &&
                            parameters[2].ParameterType == typeof(string))
                        {
                            method.Invoke(_client.Self, new object[] { target, amount, reason });
                            StatusChanged?.Invoke($"Payment attempt sent: L$ {amount} to {recipientId}: {reason}");
                            RequestBalanceUpdate();
                            return;
                        }
                    }
                    catch (TargetInvocationException ex)
                    {
                        // A failing invoke ends the search here, unlike the instant-message scan.
                        // The target's own exception message becomes the new message, and the
                        // wrapper is kept as the inner exception.
                        throw new InvalidOperationException(ex.InnerException?.Message ?? ex.Message, ex);
                    }
                }

                // This is reached only when no candidate had a supported shape. The error lists
                // the distinct, sorted names of public methods containing "Money" or "Pay", so the
                // message shows what the agent type does offer.
                var availableMoneyMethods = string.Join(", ", _client.Self.GetType()
                    .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(x => x.Name.Contains("Money", StringComparison.OrdinalIgnoreCase) ||
                                x.Name.Contains("Pay", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Name)
                    .Distinct()
                    .OrderBy(x => x));

                throw new NotSupportedException(
                    "No supported avatar payment method found on AgentManager. " +
                    "Money/Pay methods found: " + availableMoneyMethods);
            });
        }

        /// <summary>
        /// Everything runs synchronously despite the Task return type. An exception from UUID
        /// parsing or InstantMessage is thrown straight to the caller, and a completed task is
        /// returned only on success.
        /// </summary>
        public Task SendInstantMessageByIdAsync(string recipientId, string message)
        {
            if (!IsLoggedIn) throw new InvalidOperationException("Not logged in.");
            if (string.IsNullOrWhiteSpace(recipientId)) throw new ArgumentException("Recipient ID is required.", nameof(recipientId));
            if (string.IsNullOrWhiteSpace(message)) throw new ArgumentException("Message is required.", nameof(message));

            var targetId = new UUID(recipientId);

            // Known-good LibreMetaverse path for users you already know only by UUID.
            _client.Self.InstantMessage(targetId, message);
            // The status text repeats the full message body.
            StatusChanged?.Invoke("Sent direct IM attempt to " + recipientId + ": " + message);
            return Task.CompletedTask;
        }

        public Task SendInstantMessageAsync(string recipientName, string message)
            => SendDirectMessageAsync(recipientName, message);



        /// <summary>
        /// Validation errors throw before the try block. A failure inside the send is reported only
        /// as StatusChanged text, and then a NotSupportedException without the original as its
        /// inner exception is thrown.
        /// </summary>
        public Task SendLocalChatAsync(string message)
        {
            if (!IsLoggedIn) throw new InvalidOperationException("Not logged in.");
            if (string.IsNullOrWhiteSpace(message)) throw new ArgumentException("Message is required.", nameof(message));

            // Known compatible LibreMetaverse Chat shape: Chat(string message, int channel, ChatType type, bool typing).
            try
            {
                // Channel 0 with ChatType.Normal is the local chat send. The final true fills the
                // typing flag of that shape.
                _client.Self.Chat(message, 0, OpenMetaverse.ChatType.Normal, true);
                StatusChanged?.Invoke("Sent local chat: " + message);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Direct local chat call failed: " + ex.Message);
            }

            throw new NotSupportedException("No compatible local chat send path found.");
        }

        /// <summary>
        /// Each preview section has its own try/catch, so one failing harvest still lets later
        /// sections and the final join run. The AIS probe blocks on HTTP: 12 seconds for the seed
        /// POST plus 14 seconds for each of the 10 endpoint GETs, up to about 152 seconds.
        /// </summary>
        public string GetClientDiagnostics()
        {
            var lines = new List<string>();
            lines.Add("=== Quick SL LibreMetaverse Diagnostics ===");
            lines.Add("GridClient type: " + _client.GetType().FullName);
            lines.Add("");

            DumpObjectShape(lines, "GridClient", _client);
            DumpObjectShape(lines, "Client.Friends", GetClientMember("Friends"));
            DumpObjectShape(lines, "Client.Groups", GetClientMember("Groups"));
            DumpObjectShape(lines, "Client.Inventory", GetClientMember("Inventory"));
            // Each nested inventory path reads the Inventory member again rather than reusing one
            // value.
            DumpObjectShape(lines, "Client.Inventory.Store", GetMemberValue(GetClientMember("Inventory"), "Store"));
            DumpObjectShape(lines, "Client.Inventory.RootFolder", GetMemberValue(GetClientMember("Inventory"), "RootFolder"));
            DumpObjectShape(lines, "Client.Inventory.LibraryRootFolder", GetMemberValue(GetClientMember("Inventory"), "LibraryRootFolder"));
            DumpObjectShape(lines, "Client.Self", _client.Self);
            DumpObjectShape(lines, "LoginResponseData", _client.Network.LoginResponseData);
            DumpAisCapabilityProbe(lines);

            lines.Add("");
            lines.Add("=== Friend harvest preview ===");
            try
            {
                var friends = GetFriends();
                // The count line reports the full total, while Take(25) below caps how many
                // friends are listed.
                lines.Add($"GetFriends() count: {friends.Count}");
                foreach (var friend in friends.Take(25))
                    lines.Add($"  FRIEND: online={friend.IsOnline} id={friend.Id} name={friend.Name}");
            }
            catch (Exception ex)
            {
                lines.Add("GetFriends() failed: " + ex.Message);
            }

            lines.Add("");
            lines.Add("=== Group harvest preview ===");
            try
            {
                var groups = GetGroups();
                lines.Add($"GetGroups() count: {groups.Count}");
                foreach (var group in groups.Take(25))
                    lines.Add($"  GROUP: id={group.Id} name={group.Name}");
            }
            catch (Exception ex)
            {
                lines.Add("GetGroups() failed: " + ex.Message);
            }

            lines.Add("");
            lines.Add("=== Inventory harvest preview ===");
            try
            {
                var inventory = GetInventorySnapshot();
                var folderCount = inventory.Count(x => x.IsFolder);
                // Whatever is not a folder counts as an item: 100 entries with 30 folders report
                // nonFolders=70. Only the first 60 entries are listed.
                var itemCount = inventory.Count - folderCount;
                lines.Add($"GetInventorySnapshot() count: total={inventory.Count}, folders={folderCount}, nonFolders={itemCount}");
                foreach (var item in inventory.Take(60))
                    lines.Add($"  INV: folder={item.IsFolder} type={item.Type} id={item.Id} parent={item.ParentId} name={item.Name}");
            }
            catch (Exception ex)
            {
                lines.Add("GetInventorySnapshot() failed: " + ex.Message);
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Writes its section into the shared lines list, and catches every exception so the rest
        /// of the diagnostics report still runs. When no seed URI is found it writes one
        /// explanatory line and returns before any HTTP request.
        /// </summary>
        private void DumpAisCapabilityProbe(List<string> lines)
        {
            lines.Add("");
            lines.Add("=== AIS / Inventory Capability Probe ===");
            lines.Add("Goal: verify LL's official InventoryAPIv3 endpoints so Quick SL can load real AIS buckets instead of guessing from cache names.");

            try
            {
                var network = _client.Network;
                // Each lookup tries two member names, so a null first result falls through to the
                // alternative name.
                var currentSimulator = GetMemberValue(network, "CurrentSim") ?? GetMemberValue(network, "CurrentSimulator");
                var caps = GetMemberValue(currentSimulator, "Caps") ?? GetMemberValue(currentSimulator, "Capabilities");

                // Candidates are searched in this order: network, simulator, caps, then login
                // response. The first URI containing "/cap/" wins.
                var seedUri = FindSeedCapabilityUri(network, currentSimulator, caps, network.LoginResponseData);
                lines.Add("--- Seed capability probe ---");
                if (seedUri == null)
                {
                    lines.Add("  No seed capability URI found. Login may not be complete or LibreMetaverse is hiding it behind another shrub.");
                    return;
                }

                lines.Add($"  Seed URI found: {seedUri}");
                var resolved = RequestSeedCapabilities(lines, seedUri);
                // AIS probing needs the InventoryAPIv3 value to be an absolute URI. Otherwise only
                // the skip notice is written.
                if (resolved.TryGetValue("InventoryAPIv3", out string invApiV3) && Uri.TryCreate(invApiV3, UriKind.Absolute, out Uri aisBaseUri))
                {
                    lines.Add("--- InventoryAPIv3 endpoint probe ---");
                    ProbeAisV3Endpoints(lines, aisBaseUri);
                }
                else
                {
                    lines.Add("--- InventoryAPIv3 endpoint probe ---");
                    lines.Add("  InventoryAPIv3 was not returned, so AIS endpoint probing was skipped.");
                }
            }
            catch (Exception ex)
            {
                lines.Add("AIS capability probe failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// POSTs the requested names as an LLSD array and blocks for the reply. It returns a
        /// case-insensitive map of capability name to absolute URL. A non-success status, an
        /// unparseable body or a transport error yields an empty map after a logged reason, so the
        /// caller only needs TryGetValue.
        /// </summary>
        private static Dictionary<string, string> RequestSeedCapabilities(List<string> lines, Uri seedUri)
        {
            var requested = new[]
            {
                "InventoryAPIv3",
                "AgentInventory",
                "FetchInventory2",
                "FetchInventoryDescendents2",
                "FetchLib2",
                "FetchLibDescendents2",
                "FetchInventoryDescendents",
                "WebFetchInventoryDescendents",
                "NewFileAgentInventory",
                "UpdateAgentInventory",
                "UpdateTaskInventory",
                "CopyInventoryFromNotecard",
                "CopyInventoryCategory",
                "GetTexture",
                "ViewerAsset"
            };

            try
            {
                string requestXml = BuildSeedCapabilityRequestXml(requested);
                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromSeconds(12);
                using var content = new StringContent(requestXml, Encoding.UTF8, "application/llsd+xml");
                // GetAwaiter().GetResult() blocks the calling thread and rethrows the real
                // exception rather than an AggregateException. A 12-second timeout therefore shows
                // up in the catch as its own exception type name, such as TaskCanceledException.
                using var httpResponse = http.PostAsync(seedUri, content).GetAwaiter().GetResult();
                string body = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                lines.Add($"  Seed POST HTTP {(int)httpResponse.StatusCode} {httpResponse.ReasonPhrase}");
                // The byte count comes from re-encoding the decoded string as UTF-8, not from a
                // Content-Length header.
                lines.Add($"  Response bytes: {Encoding.UTF8.GetByteCount(body):n0}");
                if (!httpResponse.IsSuccessStatusCode)
                {
                    lines.Add("  Seed POST failed. Body preview: " + TrimForLog(body, 800));
                    return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }

                // Malformed XML throws here and lands in the outer catch. A count of 0 covers both
                // a missing map and a map whose values are not absolute URLs.
                var caps = ParseLlsdMapForCapabilities(body);
                if (caps.Count == 0)
                {
                    lines.Add("  No requested inventory capability names were returned by the seed cap.");
                    lines.Add("  Body preview: " + TrimForLog(body, 1200));
                    return caps;
                }

                lines.Add("  Returned caps:");
                foreach (var kvp in caps.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                    lines.Add($"    {kvp.Key}: {kvp.Value}");

                return caps;
            }
            catch (Exception ex)
            {
                lines.Add("  Seed capability request failed: " + ex.GetType().Name + ": " + ex.Message);
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Sends one blocking GET per relative path under the AIS base. Each request has its own
        /// try/catch, so a timeout or failure on one endpoint is logged and the rest still run.
        /// </summary>
        private static void ProbeAisV3Endpoints(List<string> lines, Uri aisBaseUri)
        {
            var endpoints = new[]
            {
                "category/root",
                "category/root/categories",
                "category/root/items",
                "category/root/children",
                "category/notecard/items",
                "category/object/items",
                "category/texture/items",
                "category/lsltext/items",
                "category/landmark/items",
                "category/trash/items"
            };

            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(14);
            // TryAddWithoutValidation adds the multi-type Accept string as-is, without header
            // parsing.
            http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/llsd+xml, application/xml, text/xml, */*");

            // A trailing slash is trimmed so that joining with "/" + endpoint never yields a
            // double slash.
            string baseText = aisBaseUri.ToString().TrimEnd('/');
            foreach (var endpoint in endpoints)
            {
                try
                {
                    Uri probeUri = new Uri(baseText + "/" + endpoint);
                    using var response = http.GetAsync(probeUri).GetAwaiter().GetResult();
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    int bytes = Encoding.UTF8.GetByteCount(body);
                    var summary = SummarizeAisResponse(body);
                    // The summary is either empty or a parenthesised list that starts with a
                    // space, so it can be appended directly.
                    lines.Add($"  GET /{endpoint} -> HTTP {(int)response.StatusCode} {response.ReasonPhrase}, bytes={bytes:n0}{summary}");
                    // Successful bodies are previewed up to 650 characters. Error bodies are
                    // previewed up to 500, and only when non-empty.
                    if (response.IsSuccessStatusCode)
                        lines.Add("    Body preview: " + TrimForLog(body, 650));
                    else if (bytes > 0)
                        lines.Add("    Error preview: " + TrimForLog(body, 500));
                }
                catch (Exception ex)
                {
                    lines.Add($"  GET /{endpoint} -> failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Counts every unnamespaced map and array element and lists up to 12 distinct non-empty
        /// key texts, compared case-insensitively, in first-seen order. Keys "name", "Name" and
        /// "folder_id" in two maps give " (maps=2; keys=name,folder_id)". Non-XML bodies make Parse
        /// throw and return an empty string.
        /// </summary>
        private static string SummarizeAisResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return string.Empty;
            try
            {
                var doc = XDocument.Parse(body);
                int maps = doc.Descendants(XName.Get("map")).Count();
                int arrays = doc.Descendants(XName.Get("array")).Count();
                var keyNames = doc.Descendants(XName.Get("key"))
                    .Select(x => (x.Value ?? string.Empty).Trim())
                    .Where(x => x.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(12)
                    .ToList();

                var parts = new List<string>();
                if (maps > 0) parts.Add($"maps={maps:n0}");
                if (arrays > 0) parts.Add($"arrays={arrays:n0}");
                if (keyNames.Count > 0) parts.Add("keys=" + string.Join(",", keyNames));
                return parts.Count == 0 ? string.Empty : " (" + string.Join("; ", parts) + ")";
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds the seed request body as an LLSD XML array of strings. Duplicates are dropped
        /// case-insensitively, keeping the first spelling, so ["A","a","B"] yields two string
        /// elements, A and B. SecurityElement.Escape keeps XML-special characters in a name from
        /// breaking the document.
        /// </summary>
        private static string BuildSeedCapabilityRequestXml(IEnumerable<string> capNames)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append("<llsd><array>");
            foreach (var name in capNames.Distinct(StringComparer.OrdinalIgnoreCase))
                sb.Append("<string>").Append(SecurityElement.Escape(name)).Append("</string>");
            sb.Append("</array></llsd>");
            return sb.ToString();
        }

        /// <summary>
        /// Reads only the first map element in document order, which is the outermost one. Each
        /// direct child named key, in any letter case, is paired with its next sibling, whose full
        /// text, including descendants, is the value. The loop stops one short of the end, so a
        /// trailing key has no value. Later duplicate keys overwrite earlier ones, and pairs whose
        /// value is not an absolute URI are dropped. Parse errors are left to the caller.
        /// </summary>
        private static Dictionary<string, string> ParseLlsdMapForCapabilities(string xml)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var doc = XDocument.Parse(xml);
            var map = doc.Descendants(XName.Get("map")).FirstOrDefault();
            if (map == null) return result;

            var elements = map.Elements().ToList();
            for (int i = 0; i < elements.Count - 1; i++)
            {
                if (!string.Equals(elements[i].Name.LocalName, "key", StringComparison.OrdinalIgnoreCase))
                    continue;
                string key = (elements[i].Value ?? string.Empty).Trim();
                string value = (elements[i + 1].Value ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) continue;
                if (Uri.TryCreate(value, UriKind.Absolute, out _))
                    result[key] = value;
            }

            return result;
        }

        /// <summary>
        /// Each candidate gets its own visited set, so an object seen while searching one candidate
        /// can still be explored under the next.
        /// </summary>
        private static Uri FindSeedCapabilityUri(params object[] candidates)
        {
            foreach (var candidate in candidates)
            {
                var found = FindSeedCapabilityUriInObject(candidate, new HashSet<int>(), 0);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// A depth-limited reflection search: depths 0 to 4 are explored, anything deeper returns
        /// null. A Uri is accepted if its text contains "/cap/" in any case. A string must also
        /// parse as an absolute URI.
        /// </summary>
        private static Uri FindSeedCapabilityUriInObject(object value, HashSet<int> seen, int depth)
        {
            if (value == null || depth > 4) return null;

            if (value is Uri uri)
            {
                if (uri.ToString().Contains("/cap/", StringComparison.OrdinalIgnoreCase)) return uri;
                return null;
            }

            if (value is string textValue)
            {
                if (Uri.TryCreate(textValue, UriKind.Absolute, out Uri parsed) && textValue.Contains("/cap/", StringComparison.OrdinalIgnoreCase))
                    return parsed;
                return null;
            }

            Type type = value.GetType();
            if (!type.IsValueType)
            {
                // RuntimeHelpers.GetHashCode gives the identity-based hash and ignores overridden
                // GetHashCode. Reference objects already visited end the branch, which stops
                // cycles. Value types are not tracked.
                int hash = RuntimeHelpers.GetHashCode(value);
                if (!seen.Add(hash)) return null;
            }

            // Only dictionary entries whose key text contains "Seed" or "Cap" are followed. The
            // object's properties and fields are still scanned afterwards.
            if (value is System.Collections.IDictionary dictionary)
            {
                foreach (System.Collections.DictionaryEntry entry in dictionary)
                {
                    string keyName = entry.Key?.ToString() ?? string.Empty;
                    if (keyName.Contains("Seed", StringComparison.OrdinalIgnoreCase) ||
                        keyName.Contains("Cap", StringComparison.OrdinalIgnoreCase))
                    {
                        var found = FindSeedCapabilityUriInObject(entry.Value, seen, depth + 1);
                        if (found != null) return found;
                    }
                }
            }

            // Properties with "Seed" in the name are tried first, then the rest alphabetically. A
            // property is followed only if its name contains Seed or Cap, or its type is Uri or
            // string. A throwing getter, including an indexer read without an index, just skips
            // that property.
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .OrderByDescending(p => p.Name.Contains("Seed", StringComparison.OrdinalIgnoreCase))
                .ThenBy(p => p.Name))
            {
                if (!property.Name.Contains("Seed", StringComparison.OrdinalIgnoreCase) &&
                    !property.Name.Contains("Cap", StringComparison.OrdinalIgnoreCase) &&
                    property.PropertyType != typeof(Uri) &&
                    property.PropertyType != typeof(string))
                {
                    continue;
                }

                object childValue;
                try { childValue = property.GetValue(value); } catch { continue; }
                var found = FindSeedCapabilityUriInObject(childValue, seen, depth + 1);
                if (found != null) return found;
            }

            // Public fields go through the same filter and ordering as properties, and only after
            // every property branch has failed.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public)
                .OrderByDescending(f => f.Name.Contains("Seed", StringComparison.OrdinalIgnoreCase))
                .ThenBy(f => f.Name))
            {
                if (!field.Name.Contains("Seed", StringComparison.OrdinalIgnoreCase) &&
                    !field.Name.Contains("Cap", StringComparison.OrdinalIgnoreCase) &&
                    field.FieldType != typeof(Uri) &&
                    field.FieldType != typeof(string))
                {
                    continue;
                }

                object childValue;
                try { childValue = field.GetValue(value); } catch { continue; }
                var found = FindSeedCapabilityUriInObject(childValue, seen, depth + 1);
                if (found != null) return found;
            }

            return null;
        }

        /// <summary>
        /// Carriage returns and newlines become spaces so a preview stays on one report line, and
        /// the text is trimmed before measuring. A 900-character body with maxLength 800 becomes
        /// 800 characters plus "...", 803 in all. Null or empty input gives an empty string.
        /// </summary>
        private static string TrimForLog(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length <= maxLength) return value;
            return value.Substring(0, maxLength) + "...";
        }
    }
}
