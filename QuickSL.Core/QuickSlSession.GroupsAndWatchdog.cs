using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using OpenMetaverse;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
    private static readonly TimeSpan SessionWatchdogInterval = TimeSpan.FromSeconds(5);
    private readonly Dictionary<string, QuickGroupInfo> _currentGroupsById = new(StringComparer.OrdinalIgnoreCase);
    private bool _currentGroupsHooked;

    private static bool LooksLikeUuid(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) && Guid.TryParse(value.Trim(), out _);
    }

    /// <summary>
    /// Collapses runs of whitespace and drops NUL characters. Blank input stays blank, so the
    /// callers' own fallbacks still run.
    /// </summary>
    private static string CleanDisplayName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;

        return Regex.Replace(name.Replace("\0", string.Empty), @"\s+", " ").Trim();
    }

    /// <summary>
    /// A name worth showing is not blank and is not just a UUID standing in for a name.
    /// </summary>
    private static bool IsGoodDisplayName(string? name)
    {
        return !string.IsNullOrWhiteSpace(name) && !LooksLikeUuid(name);
    }

    /// <summary>
    /// Reads the value that follows a key among the map's own children. Nested maps and arrays are
    /// not values here, and a missing key gives null.
    /// </summary>
    private static string? GetDirectLlsdMapValue(XElement map, string key)
    {
        var children = map.Elements().ToList();
        for (int i = 0; i < children.Count - 1; i++)
        {
            if (children[i].Name.LocalName != "key" || !children[i].Value.Trim().Equals(key, StringComparison.Ordinal))
                continue;

            var value = children[i + 1];
            return value.Name.LocalName is "map" or "array" ? null : value.Value.Trim();
        }

        return null;
    }

    /// <summary>
    /// Yields the non-null public collections a source holds, strings excepted. With names, only
    /// members whose name contains one of them are read.
    /// </summary>
    private static IEnumerable<object> GetEnumerableMembers(object source, string[]? names)
    {
        var type = source.GetType();
        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.GetIndexParameters().Length != 0 || property.PropertyType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(property.PropertyType))
                continue;
            if (names != null && !names.Any(n => property.Name.Contains(n, StringComparison.OrdinalIgnoreCase)))
                continue;

            object? value = null;
            try { value = property.GetValue(source); }
            catch { }

            if (value != null)
                yield return value;
        }

        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (field.FieldType == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(field.FieldType))
                continue;
            if (names != null && !names.Any(n => field.Name.Contains(n, StringComparison.OrdinalIgnoreCase)))
                continue;

            object? value = null;
            try { value = field.GetValue(source); }
            catch { }

            if (value != null)
                yield return value;
        }
    }

    /// <summary>
    /// The groups the grid reported after the last RequestCurrentGroups, by name.
    /// </summary>
    public IReadOnlyList<QuickGroupInfo> GetGroups()
    {
        lock (_currentGroupsById)
        {
            return _currentGroupsById.Values
                .Where(x => IsGoodDisplayName(x.Name))
                .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    private void RequestCurrentGroups()
    {
        try
        {
            if (!_currentGroupsHooked)
            {
                _client.Groups.CurrentGroups += OnCurrentGroups;
                _currentGroupsHooked = true;
            }

            _client.Groups.RequestCurrentGroups();
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Group list request failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Each reply replaces the whole list, so groups left since the last reply disappear.
    /// </summary>
    private void OnCurrentGroups(object? sender, CurrentGroupsEventArgs e)
    {
        lock (_currentGroupsById)
        {
            _currentGroupsById.Clear();
            foreach (var group in e.Groups.Values)
                _currentGroupsById[group.ID.ToString()] = new QuickGroupInfo(group.ID.ToString(), CleanDisplayName(group.Name));
        }

        StatusChanged?.Invoke($"Current groups received: {e.Groups.Count}.");
    }

    /// <summary>
    /// Polls the session's health until stopped. Any watchdog left from an earlier login is stopped
    /// first, and the failure count starts again.
    /// </summary>
    private void StartSessionWatchdog()
    {
        StopSessionWatchdog();
        var cts = new CancellationTokenSource();
        lock (_sessionHealthLock)
        {
            _failedSessionHealthChecks = 0;
            _sessionWatchdogCts = cts;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                while (!cts.Token.IsCancellationRequested)
                {
                    await Task.Delay(SessionWatchdogInterval, cts.Token).ConfigureAwait(false);
                    CheckSessionHealth("session watchdog", false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void StopSessionWatchdog()
    {
        CancellationTokenSource? cts;
        lock (_sessionHealthLock)
        {
            cts = _sessionWatchdogCts;
            _sessionWatchdogCts = null;
        }

        cts?.Cancel();
    }

    /// <summary>
    /// A logged-in session whose network or agent session is gone is reported once as
    /// "[session] Disconnected: …"; later failed checks stay quiet until a healthy check resets the
    /// count. A follow-up check also reports a session that is still up.
    /// </summary>
    private void CheckSessionHealth(string reason, bool followUp)
    {
        if (!_loginSucceeded)
            return;

        var healthy = IsNetworkConnected && HasAgentSessionIdentity();
        int failures;
        lock (_sessionHealthLock)
        {
            _failedSessionHealthChecks = healthy ? 0 : _failedSessionHealthChecks + 1;
            failures = _failedSessionHealthChecks;
        }

        if (failures == 1)
            StatusChanged?.Invoke($"[session] Disconnected: {ConnectionSummary} (noticed by {reason}).");
        else if (healthy && followUp)
            StatusChanged?.Invoke($"[session] Still connected after {reason}.");
    }

    /// <summary>
    /// Walks members whose names mention friends, up to depth 2. The first list to name a friend
    /// wins, so the live friend list is not overwritten by the login buddy list.
    /// </summary>
    private void HarvestFriends(object? source, Dictionary<string, QuickFriendInfo> results, int depth)
    {
        if (source == null || depth > 2 || source is string)
            return;

        if (source is IDictionary dict)
        {
            foreach (DictionaryEntry entry in dict)
                HarvestFriendObject(entry.Value ?? entry.Key, results);
            return;
        }

        if (source is IEnumerable enumerable)
        {
            foreach (var entry in enumerable)
                HarvestFriendObject(entry, results);
            return;
        }

        foreach (var child in GetEnumerableMembers(source, new[] { "Friend", "Buddy" }))
            HarvestFriends(child, results, depth + 1);
    }

    private static void HarvestFriendObject(object? entry, Dictionary<string, QuickFriendInfo> results)
    {
        if (entry == null || entry is string)
            return;

        var id = GetStringMember(entry, "UUID", "ID", "Id", "AgentID", "AgentId", "BuddyID", "BuddyId");
        if (!LooksLikeUuid(id) || results.ContainsKey(id!))
            return;

        var name = CleanDisplayName(GetStringMember(entry, "Name", "DisplayName", "FullName", "FriendName"));
        results[id!] = new QuickFriendInfo(id!, string.IsNullOrWhiteSpace(name) ? id! : name, HasTruthyMember(entry, "IsOnline", "Online"));
    }

    private bool IsSelfAgentId(string? id)
    {
        var self = _client.Self.AgentID;
        return LooksLikeUuid(id) && self != UUID.Zero && id!.Trim().Equals(self.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikeAvatarObject(object entry, string typeName)
    {
        return typeName.Contains("Avatar", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An entry shaped like a world object has a simulator local id and a position.
    /// </summary>
    private static bool HasWorldObjectShape(object entry)
    {
        return GetMemberValue(entry, "LocalID") != null && GetMemberValue(entry, "Position") != null;
    }

    /// <summary>
    /// Asks the simulator for the object's name and description, which arrive through the object
    /// properties event. Objects that already carry a name and entries with no local id are not
    /// asked about.
    /// </summary>
    private bool TryRequestObjectDetails(object entry, string? uuid, string? localId)
    {
        try
        {
            var sim = _client.Network?.CurrentSim;
            if (sim == null || !uint.TryParse(localId, out var local) || local == 0 || !string.IsNullOrWhiteSpace(GetObjectDisplayName(entry)))
                return false;

            _client.Objects.SelectObject(sim, local);
            return true;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"[actions] Details request failed for {uuid ?? localId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Meters between the entry's position and the agent's; 0 when either is unknown.
    /// </summary>
    private double TryGetDistanceFromSelf(object entry)
    {
        try
        {
            if (!IsNetworkConnected || GetMemberValue(entry, "Position") is not Vector3 position)
                return 0;

            return Vector3.Distance(position, _client.Self.SimPosition);
        }
        catch
        {
            return 0;
        }
    }

    private static string GetObjectTechnicalType(object entry, string typeName)
    {
        var declared = GetStringMember(entry, "PrimType", "ObjectType", "Type", "PCode");
        if (!string.IsNullOrWhiteSpace(declared))
            return declared;

        return typeName.Contains("Prim", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Mesh", StringComparison.OrdinalIgnoreCase)
            || typeName.Contains("Sculpt", StringComparison.OrdinalIgnoreCase)
            ? typeName
            : string.Empty;
    }

    /// <summary>
    /// True when any named member holds something other than null, blank text, "0", "false" or its
    /// type's default value (false, zero, UUID.Zero, a zero vector).
    /// </summary>
    private static bool HasTruthyMember(object entry, params string[] names)
    {
        foreach (var name in names)
        {
            var value = GetMemberValue(entry, name);
            if (value == null)
                continue;
            if (value is string text && (string.IsNullOrWhiteSpace(text) || text.Trim() == "0" || text.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)))
                continue;
            if (value.GetType().IsValueType && value.Equals(Activator.CreateInstance(value.GetType())))
                continue;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Later entries replace earlier ones with the same id, so the freshest fetch wins.
    /// </summary>
    private void AddToInventorySearchIndex(IEnumerable<QuickInventoryItemInfo> items)
    {
        lock (_inventoryIndexLock)
        {
            foreach (var item in items)
            {
                if (item != null && !string.IsNullOrWhiteSpace(item.Id))
                    _inventorySearchIndex[item.Id] = item;
            }
        }
    }

    /// <summary>
    /// Lists an object's public properties and fields with their values, then its public methods.
    /// Values of members named like a hash, password or token are hidden.
    /// </summary>
    private static void DumpObjectShape(List<string> lines, string label, object? value)
    {
        lines.Add("");
        lines.Add($"=== {label} ===");
        if (value == null)
        {
            lines.Add("<null>");
            return;
        }

        var type = value.GetType();
        lines.Add("Type: " + (type.FullName ?? type.Name));
        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0).OrderBy(p => p.Name))
        {
            string text;
            try { text = DescribeShapeValue(property.Name, property.GetValue(value)); }
            catch (Exception ex) { text = "<error: " + UnwrapReflectionMessage(ex) + ">"; }
            lines.Add($"  {property.Name}: {property.PropertyType.Name} = {text}");
        }

        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.Name))
        {
            string text;
            try { text = DescribeShapeValue(field.Name, field.GetValue(value)); }
            catch (Exception ex) { text = "<error: " + UnwrapReflectionMessage(ex) + ">"; }
            lines.Add($"  {field.Name}: {field.FieldType.Name} = {text}");
        }

        foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).Where(m => !m.IsSpecialName).OrderBy(m => m.Name))
            lines.Add("  method " + DescribeMethod(method));
    }

    private static string DescribeShapeValue(string memberName, object? value)
    {
        if (value == null)
            return "<null>";
        if (new[] { "Hash", "Password", "Token" }.Any(x => memberName.Contains(x, StringComparison.OrdinalIgnoreCase)))
            return "<hidden>";
        if (value is ICollection collection)
            return $"count={collection.Count}";
        return TrimForLog(value.ToString() ?? string.Empty, 160);
    }
}
