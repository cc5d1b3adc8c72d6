/*
 * Runs teleports and the full recursive inventory fetch for the session. Each teleport method
 * checks for a login session and bad input first, returning an already finished failed result
 * without starting any work. Otherwise it runs the client call on a worker task and wraps the
 * outcome in a QuickWorldActionResult. Offers and requests share SendTeleportLureAsync, which
 * finds the agent's lure methods by name through reflection. The recursive fetch reads folders
 * breadth-first from the inventory root. _inventoryIndexRunning and _inventoryIndexTask, set under
 * _inventoryIndexLock, let overlapping callers share one run.
 */
using System.Reflection;
using OpenMetaverse;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
    /// <summary>
    /// The last balance the grid reported, in the form the balance display uses.
    /// </summary>
    public string GetBalanceText()
    {
        // With no balance held the text shows dashes; a balance of 250 gives "L$ 250".
        return _lastKnownBalance is int balance ? $"L$ {balance}" : "L$ --";
    }

    public Task<QuickWorldActionResult> TeleportToSlurlAsync(string url)
    {
        if (!HasLoginSession)
            return Task.FromResult(new QuickWorldActionResult(false, "[teleport] Login first, then Quick SL can teleport."));

        // A null url is parsed as empty text. When the parser gives no error text, the reason
        // falls back to the missing region.
        if (!TryParseSlurl(url ?? string.Empty, out string region, out float x, out float y, out float z, out string? parseError))
        {
            string reason = string.IsNullOrWhiteSpace(parseError) ? "the link names no region" : parseError;
            return Task.FromResult(new QuickWorldActionResult(false, $"[teleport] Cannot teleport to '{url}': {reason}."));
        }

        // The coordinates are shown rounded to whole meters, so an x of 128.6 prints as 129.
        return Task.Run(() => TryInvokeTeleportLocation(region, x, y, z, out string? error)
            ? new QuickWorldActionResult(true, $"[teleport] Teleport to {region} ({x:0}, {y:0}, {z:0}) requested.")
            : new QuickWorldActionResult(false, $"[teleport] Teleport to {region} failed: {error}"));
    }

    public Task<QuickWorldActionResult> SendTeleportOfferAsync(string avatarId, string message)
    {
        return SendTeleportLureAsync(avatarId, message, "SendTeleportLure", "Teleport offer");
    }

    public Task<QuickWorldActionResult> RequestTeleportFromFriendAsync(string avatarId, string displayName)
    {
        // When AvatarName is null, the client's own agent name is used in the message.
        string message = $"{AvatarName ?? _client.Self.Name} asks {displayName} for a teleport.";
        return SendTeleportLureAsync(avatarId, message, "SendTeleportLureRequest", "Teleport request to " + displayName);
    }

    public Task<QuickWorldActionResult> TeleportHomeAsync()
    {
        if (!HasLoginSession)
            return Task.FromResult(new QuickWorldActionResult(false, "[teleport] Login first, then Quick SL can teleport home."));

        // The agent's GoHome or TeleportHome method is reached by name through
        // TryInvokeNamedZeroArg; on failure, error carries its reason into the message.
        return Task.Run(() => TryInvokeNamedZeroArg(_client.Self, new[] { "GoHome", "TeleportHome" }, out string? error)
            ? new QuickWorldActionResult(true, "[teleport] Home teleport requested.")
            : new QuickWorldActionResult(false, "[teleport] Home teleport failed: " + error));
    }

    /// <summary>
    /// Offers and requests go through the agent's lure method of that name; the first overload
    /// that BuildTeleportLureArgs can fill and that does not throw wins.
    /// </summary>
    private Task<QuickWorldActionResult> SendTeleportLureAsync(string avatarId, string message, string methodName, string label)
    {
        if (!HasLoginSession)
            return Task.FromResult(new QuickWorldActionResult(false, $"[teleport] Login first, then Quick SL can send a {label.ToLowerInvariant()}."));

        // A zero UUID parses but names no avatar, so it is turned away like an unparseable id.
        if (!UUID.TryParse(avatarId, out UUID target) || target == UUID.Zero)
            return Task.FromResult(new QuickWorldActionResult(false, "[teleport] Select an avatar with a valid UUID first."));

        return Task.Run(() =>
        {
            Exception? lastFailure = null;
            // Names match case-insensitively, so every overload of methodName is a candidate,
            // tried in the order reflection returns them.
            var methods = _client.Self.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name.Equals(methodName, StringComparison.OrdinalIgnoreCase));
            foreach (MethodInfo method in methods)
            {
                object?[]? args = BuildTeleportLureArgs(method, target, message);
                // A null array means this overload's parameters cannot be filled, so it is skipped
                // without counting as a failure.
                if (args == null)
                    continue;

                try
                {
                    method.Invoke(_client.Self, args);
                    return new QuickWorldActionResult(true, $"[teleport] {label} sent.");
                }
                catch (TargetInvocationException tie)
                {
                    // Reflection wraps what the invoked method throws, and the inner exception
                    // holds the real message. Only the last failure is reported.
                    lastFailure = tie.InnerException ?? tie;
                }
                catch (Exception ex)
                {
                    lastFailure = ex;
                }
            }

            // When no overload could be filled, lastFailure stays null and the message says no
            // usable overload was found.
            return new QuickWorldActionResult(false, $"[teleport] {label} failed: {lastFailure?.Message ?? "no usable " + methodName + " overload found"}");
        });
    }

    /// <summary>
    /// The full legacy fetch, for diagnostics: every folder from the inventory root down, one folder
    /// level at a time. Only one run goes at once; a second call gets the running one.
    /// </summary>
    public Task<IReadOnlyList<QuickInventoryItemInfo>> FetchInventoryRecursiveAsync(CancellationToken cancellationToken = default)
    {
        // Unlike the teleport methods, this throws instead of returning a failed result.
        if (!IsLoggedIn)
            throw new InvalidOperationException("Not logged in.");

        lock (_inventoryIndexLock)
        {
            // A run still in progress is handed back as is, so this caller's token is not linked
            // to it.
            if (_inventoryIndexRunning && _inventoryIndexTask is Task<IReadOnlyList<QuickInventoryItemInfo>> running)
            {
                StatusChanged?.Invoke("Full inventory fetch already running; waiting for it.");
                return running;
            }

            // The token source left by an earlier run is disposed. The new one is linked so the
            // caller's token can cancel this run.
            _inventoryIndexCts?.Dispose();
            _inventoryIndexCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            CancellationToken token = _inventoryIndexCts.Token;
            _inventoryIndexRunning = true;
            // The task is stored before the lock is released, so a concurrent call sees the flag
            // and the task together.
            var task = Task.Run(() => RunInventoryRecursiveFetchAsync(token));
            _inventoryIndexTask = task;
            return task;
        }
    }

    private async Task<IReadOnlyList<QuickInventoryItemInfo>> RunInventoryRecursiveFetchAsync(CancellationToken cancellationToken)
    {
        var found = new Dictionary<string, QuickInventoryItemInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            UUID root = _client.Inventory.Store.RootFolder?.UUID ?? UUID.Zero;
            if (root == UUID.Zero)
            {
                StatusChanged?.Invoke("Full inventory fetch: no inventory root is known.");
                return Array.Empty<QuickInventoryItemInfo>();
            }

            // Subfolders are queued behind the folders already waiting. visited skips any folder
            // reached twice, which also stops a loop in the folder tree.
            var pending = new Queue<string>(new[] { root.ToString() });
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pending.Count > 0 && !cancellationToken.IsCancellationRequested)
            {
                string folderId = pending.Dequeue();
                if (!visited.Add(folderId))
                    continue;

                // FetchFolderContentsAsync also adds each level to the search index.
                foreach (var entry in await FetchFolderContentsAsync(folderId, cancellationToken).ConfigureAwait(false))
                {
                    // An entry met again under the same id replaces the earlier copy.
                    found[entry.Id] = entry;
                    if (entry.IsFolder)
                        pending.Enqueue(entry.Id);
                }

                StatusChanged?.Invoke($"Full inventory fetch: {visited.Count:n0} folder(s) read, {found.Count:n0} entries so far.");
                SaveInventoryMetadataCacheThrottled();
            }

            // Cancellation is only checked between folders, and the entries found so far are still
            // returned.
            StatusChanged?.Invoke($"Full inventory fetch {(cancellationToken.IsCancellationRequested ? "cancelled" : "finished")}: {found.Count:n0} entries in {visited.Count:n0} folder(s).");
            return found.Values.ToList();
        }
        finally
        {
            // This is cleared in finally so that a failed run still lets the next call start a new
            // one.
            _inventoryIndexRunning = false;
        }
    }
}
