/*
 * Sends sit and touch requests for in-world objects through the OpenMetaverse client, mostly by
 * finding library methods through reflection and filling their arguments from an object's UUID or
 * LocalID. The sit path is non-blocking. It checks a process-wide debounce, publishes a
 * per-session pending request under a lock and calls the library RequestSit once. It then starts
 * three unawaited tasks: a delayed AgentSit fallback, a watcher that clears the pending request on
 * a response or a timeout, and a release of the global startup flag. A synchronous chain for sit
 * and touch tries direct touch packets first, then UUID-first overloads, then a broad ranked scan
 * of the Self and Objects managers. Static s_ fields are shared by all sessions, and instance
 * fields belong to one session, each group guarded by its own lock.
 */
using System.Net.Http;
using System.Reflection;
using System.Linq.Expressions;
using System.Text.Json;
using OpenMetaverse;
using OpenMetaverse.Packets;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
    /// <summary>
    /// Non-blocking sit handshake.
    ///
    /// AgentManager.RequestSit() already queues the RequestSit packet, so this sends
    /// RequestSit once, schedules one AgentSit fallback and watches for AvatarSitResponse.
    /// No raw AgentSit packet is sent and no retry is made.
    /// </summary>
    private Task<QuickWorldActionResult> RunSitHandshakeAsync(QuickWorldObjectInfo obj)
    {
        // Null input gives a failed result rather than an exception; since the method is not
        // async, every exit wraps its result in an already completed task.
        if (obj is null)
            return Task.FromResult(new QuickWorldActionResult(false, "No object was selected."));

        // Only a value that passes LooksLikeUuid is kept, and it is trimmed; a LocalID-style
        // number leaves uuid empty, and the attempt ends at the check below.
        var uuid = LooksLikeUuid(obj.Id) ? obj.Id.Trim() : string.Empty;
        // The label falls back from the name to "Object " plus the first eight characters of the
        // UUID, so an id starting "1a2b3c4d-" gives "Object 1a2b3c4d…". Only without a UUID does
        // it become "selected object".
        var label = string.IsNullOrWhiteSpace(obj.Name)
            ? (string.IsNullOrWhiteSpace(uuid) ? "selected object" : "Object " + ShortenId(uuid))
            : obj.Name;
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return Task.FromResult(new QuickWorldActionResult(false,
                $"[sit] Cannot sit on {label}: no UUID/key is available. Quick SL will not use LocalID for Sit."));
        }

        // Login and connection are checked before any shared sit state is touched, so a rejection
        // here sets no debounce timestamp.
        if (!HasLoginSession)
            return Task.FromResult(new QuickWorldActionResult(false, "[sit] Login first, then Quick SL can try sitting."));

        if (!IsNetworkConnected)
        {
            return Task.FromResult(new QuickWorldActionResult(false,
                $"[sit] Network reports disconnected before sit attempt ({ConnectionSummary}). Relog before trying Sit again."));
        }

        // globalSequence stays 0 only on the paths that return from inside the lock below.
        var globalSequence = 0;
        // This gate is process-wide: a request is refused while another is starting, or within
        // 2500 ms of the last start. For example, a click 1200 ms after the previous start is
        // rejected with "1200ms ago", even if that attempt already finished.
        lock (s_sitActionGlobalLock)
        {
            var nowUtc = DateTime.UtcNow;
            if (s_sitActionGlobalInFlight)
            {
                StatusChanged?.Invoke($"[sit] R98/R96 hard debounce: duplicate sit request ignored for {label}; another sit attempt is already starting globally.");
                return Task.FromResult(new QuickWorldActionResult(false, $"[sit] Duplicate sit request ignored for {label}; a sit attempt is already starting."));
            }

            if ((nowUtc - s_lastGlobalSitActionStartedUtc).TotalMilliseconds < 2500)
            {
                StatusChanged?.Invoke($"[sit] R98/R96 hard debounce: duplicate sit request ignored for {label}; last sit attempt started {(nowUtc - s_lastGlobalSitActionStartedUtc).TotalMilliseconds:0}ms ago.");
                return Task.FromResult(new QuickWorldActionResult(false, $"[sit] Duplicate sit request ignored for {label}; wait a moment before trying again."));
            }

            // The flag, the timestamp and the new sequence are claimed inside the same lock as the
            // checks, so two concurrent clicks cannot both pass.
            s_sitActionGlobalInFlight = true;
            s_lastGlobalSitActionStartedUtc = nowUtc;
            globalSequence = ++s_sitActionGlobalSequence;
        }

        // Math.Max keeps the per-session sequence from moving backwards if a higher value is
        // already stored.
        lock (_sitActionLock)
        {
            _lastSitActionStartedUtc = DateTime.UtcNow;
            _sitActionSequence = Math.Max(_sitActionSequence, globalSequence);
        }

        // The response callback is registered before the pending request is published and before
        // RequestSit is sent, so a handler is in place when any reply arrives.
        RegisterSitResponseCallback();

        var startedAt = DateTime.UtcNow;
        var pending = new PendingSitRequest(label, globalSequence, startedAt)
        {
            AllowAgentSitOnResponse = true
        };
        // A session holds one pending sit; publishing replaces any earlier one. The background
        // tasks compare by reference, so tasks left over from a replaced request neither send its
        // fallback nor clear the newer request.
        lock (_sitResponseLock)
        {
            _pendingSitRequest = pending;
        }

        StatusChanged?.Invoke($"[sit] R98/R96 non-blocking #{globalSequence}: RequestSit starting for {label} (UUID/key {ShortenId(uuid)}, offset <0,0,0>). LocalID is not used. One configurable AgentSit fallback is scheduled; no retry; no raw AgentSitPacket.");

        // On failure the pending record and the global in-flight flag are cleared at once. The
        // start timestamp set above still blocks a new attempt until its 2500 ms window ends.
        if (!TryInvokeLibraryRequestSit(uuid, out var sitMessage))
        {
            ClearSitAttemptState(pending);
            return Task.FromResult(new QuickWorldActionResult(false, $"[sit] RequestSit failed for {label}: {sitMessage}"));
        }

        StatusChanged?.Invoke($"[sit] R98/R96 non-blocking #{globalSequence}: RequestSit sent at {startedAt:HH:mm:ss.fff}; returning immediately so simulator callbacks are not blocked by the sit method.");
        // These tasks are started without being awaited, so the caller gets its result
        // immediately; the fallback and watcher tasks catch and report their own exceptions.
        CompleteNonBlockingSitFallbackAsync(pending, TimeSpan.FromMilliseconds(SitFallbackDelayMs));
        ClearSitAttemptAfterAsync(pending, TimeSpan.FromSeconds(SitResponseWatchSeconds));
        // The in-flight flag is released after the same 2500 ms as the debounce window, unless the
        // watcher clears it earlier.
        ReleaseGlobalSitStartupLockAfterAsync(globalSequence, TimeSpan.FromMilliseconds(2500));

        return Task.FromResult(new QuickWorldActionResult(true, $"[sit] R98/R96 started non-blocking sit for {label}. RequestSit sent, one configurable AgentSit fallback scheduled, UUID/key only, no retry, no raw AgentSitPacket."));
    }

    /// <summary>
    /// Waits the configured delay, then claims this request's single fallback by testing and
    /// setting AgentSitSent under _sitResponseLock. If the request was cleared or replaced
    /// meanwhile, or the flag is already set, nothing is sent.
    /// </summary>
    private async Task CompleteNonBlockingSitFallbackAsync(PendingSitRequest pending, TimeSpan delay)
    {
        try
        {
            await Task.Delay(delay).ConfigureAwait(false);
            var shouldFallback = false;
            lock (_sitResponseLock)
            {
                if (ReferenceEquals(_pendingSitRequest, pending) && !pending.AgentSitSent)
                {
                    pending.AgentSitSent = true;
                    shouldFallback = true;
                }
            }

            // The flag stays set even when the send is skipped for a dropped connection, so the
            // fallback is never tried again for this request.
            if (!shouldFallback) return;
            if (!IsNetworkConnected)
            {
                StatusChanged?.Invoke($"[sit] R98/R96 #{pending.Sequence}: {SitFallbackDelayMs}ms AgentSit fallback skipped because Network.Connected=false ({ConnectionSummary}). Pending response watcher remains active.");
                return;
            }

            // The fallback goes through the library's Self sit call rather than a raw AgentSit
            // packet.
            if (TryInvokeSelfSitOnlyNoRaw(out var fallbackMessage))
            {
                StatusChanged?.Invoke($"[sit] R98/R96 #{pending.Sequence}: AgentSit fallback sent {SitFallbackDelayMs}ms after RequestSit for {pending.Label}. Sit response watcher remains active for {SitResponseWatchSeconds}s.");
            }
            else
            {
                StatusChanged?.Invoke($"[sit] R98/R96 #{pending.Sequence}: AgentSit fallback failed for {pending.Label}: {fallbackMessage}");
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"[sit] R98/R96 fallback task error for {pending.Label}: {ex.Message}");
        }
    }

    /// <summary>
    /// Waits for whichever comes first, the response task or the delay. For example, with a 20 s
    /// watch and no reply, it logs the timeout after 20 s. The finally block clears the attempt
    /// state on every path, including errors.
    /// </summary>
    private async Task ClearSitAttemptAfterAsync(PendingSitRequest pending, TimeSpan delay)
    {
        try
        {
            var completed = await Task.WhenAny(pending.ResponseSeen.Task, Task.Delay(delay)).ConfigureAwait(false);
            if (completed == pending.ResponseSeen.Task)
            {
                StatusChanged?.Invoke($"[sit] R98/R96 #{pending.Sequence}: sit response observed for {pending.Label}; clearing pending sit watcher.");
                return;
            }

            StatusChanged?.Invoke($"[sit] R98/R96 #{pending.Sequence}: no AvatarSitResponse after {delay.TotalSeconds:0}s for {pending.Label}. Clearing pending sit watcher; no retry was sent.");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"[sit] R98/R96 watcher task error for {pending.Label}: {ex.Message}");
        }
        finally
        {
            ClearSitAttemptState(pending);
        }
    }

    /// <summary>
    /// After the delay, the global in-flight flag is dropped only if no newer attempt has taken a
    /// sequence. For example, the release for #4 does nothing once #5 has started, so #5's flag
    /// stays set.
    /// </summary>
    private async Task ReleaseGlobalSitStartupLockAfterAsync(int sequence, TimeSpan delay)
    {
        // A failed delay is ignored so the release below still runs.
        try { await Task.Delay(delay).ConfigureAwait(false); } catch { }
        lock (s_sitActionGlobalLock)
        {
            if (s_sitActionGlobalSequence == sequence)
                s_sitActionGlobalInFlight = false;
        }
    }

    /// <summary>
    /// The pending record is cleared only if it is still this request, so a newer one survives. The
    /// global in-flight flag, however, is cleared regardless of which attempt owns it.
    /// </summary>
    private void ClearSitAttemptState(PendingSitRequest pending)
    {
        lock (_sitResponseLock)
        {
            if (ReferenceEquals(_pendingSitRequest, pending))
                _pendingSitRequest = null;
        }

        lock (s_sitActionGlobalLock)
        {
            s_sitActionGlobalInFlight = false;
        }
    }

    /// <summary>
    /// Waits up to 45 s for the response task and logs which finished first, then removes the
    /// pending record if it still matches. Unlike the watcher above, it leaves the global flag
    /// untouched.
    /// </summary>
    private async Task MonitorSitResponseAfterSitAsync(PendingSitRequest pending)
    {
        try
        {
            var completed = await Task.WhenAny(pending.ResponseSeen.Task, Task.Delay(TimeSpan.FromSeconds(45))).ConfigureAwait(false);
            if (completed == pending.ResponseSeen.Task)
                StatusChanged?.Invoke($"[sit] {pending.Label}: simulator sit response received; AgentSit sent.");
            else
                StatusChanged?.Invoke($"[sit] {pending.Label}: no simulator sit response after 45 seconds.");

            lock (_sitResponseLock)
            {
                if (ReferenceEquals(_pendingSitRequest, pending))
                    _pendingSitRequest = null;
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"[sit] Sit response monitor failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs two health checks after a world action: one 3 s later and one 12 s after that, 15 s in
    /// total. Only the second passes true to CheckSessionHealth.
    /// </summary>
    private async Task VerifyConnectionAfterWorldActionAsync(string actionName, string label)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            CheckSessionHealth($"{actionName} after {label}", false);
            await Task.Delay(TimeSpan.FromSeconds(12)).ConfigureAwait(false);
            CheckSessionHealth($"{actionName} follow-up after {label}", true);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"[{actionName}] Connection check failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns a failure that describes the ids a sit or touch would use, without sending anything.
    /// The UUID, LocalID and label are derived exactly as in TryRunWorldObjectAction.
    /// </summary>
    private QuickWorldActionResult BuildWorldActionDiagnostic(QuickWorldObjectInfo obj, bool wantSit)
    {
        if (obj is null)
            return new QuickWorldActionResult(false, "No object was selected.");

        var uuid = LooksLikeUuid(obj.Id) ? obj.Id : string.Empty;
        // LocalID comes from obj.LocalId when set, otherwise from obj.Id when Id is not a UUID.
        // For example, Id "12345" with no LocalId gives localId "12345" and an empty uuid.
        var localId = !string.IsNullOrWhiteSpace(obj.LocalId) ? obj.LocalId : (LooksLikeUuid(obj.Id) ? string.Empty : obj.Id);
        // The label is the name, else "Object #" plus the LocalID, else the raw Id.
        var label = string.IsNullOrWhiteSpace(obj.Name) ? (string.IsNullOrWhiteSpace(localId) ? obj.Id : $"Object #{localId}") : obj.Name;
        var requested = wantSit ? "sit" : "touch";
        var uuidText = string.IsNullOrWhiteSpace(uuid) ? "no UUID/key" : $"UUID/key {ShortenId(uuid)}";
        var localText = string.IsNullOrWhiteSpace(localId) ? "no LocalID" : $"LocalID {localId}";
        return new QuickWorldActionResult(false,
            $"Test {requested} only for {label}: {uuidText}, {localText}. No packet sent; direct world actions are disabled because the last touch attempt disconnected the session.");
    }

    /// <summary>
    /// Works through a synchronous chain and returns at the first success. If everything fails, it
    /// returns the UUID attempt's failure if any, else the direct touch failure, else a generic
    /// message.
    /// </summary>
    private QuickWorldActionResult TryRunWorldObjectAction(QuickWorldObjectInfo obj, bool wantSit)
    {
        if (obj is null)
            return new QuickWorldActionResult(false, "No object was selected.");

        var uuid = LooksLikeUuid(obj.Id) ? obj.Id : string.Empty;
        var localId = !string.IsNullOrWhiteSpace(obj.LocalId) ? obj.LocalId : (LooksLikeUuid(obj.Id) ? string.Empty : obj.Id);
        var label = string.IsNullOrWhiteSpace(obj.Name) ? (string.IsNullOrWhiteSpace(localId) ? obj.Id : $"Object #{localId}") : obj.Name;
        var requested = wantSit ? "sit" : "touch";

        // At least one usable id is required; with neither, no method is tried.
        if (string.IsNullOrWhiteSpace(uuid) && string.IsNullOrWhiteSpace(localId))
            return new QuickWorldActionResult(false, $"Cannot {requested} '{label}' because Quick SL has no usable UUID or LocalID for it.");

        QuickWorldActionResult? uuidAttempt = null;
        QuickWorldActionResult? directAttempt = null;

        // For touch, try the direct touch packets by LocalID first.
        if (!wantSit && !string.IsNullOrWhiteSpace(localId))
        {
            // A failed direct touch is kept only as a fallback message; the UUID and reflection
            // paths still run.
            var direct = TrySendDirectTouchPackets(localId, label);
            if (direct.Success)
                return direct;
            directAttempt = direct;
        }

        if (!string.IsNullOrWhiteSpace(uuid))
        {
            // A null result means no UUID overload applied or the UUID could not be parsed. A
            // failed result is remembered, but in both cases the broad scan below still runs.
            var uuidResult = wantSit ? TryRequestSitByUuidFirst(uuid, label) : TryTouchByUuidFirst(uuid, label);
            if (uuidResult?.Success == true)
                return uuidResult;

            if (uuidResult is not null)
                uuidAttempt = uuidResult;
        }

        try
        {
            // After nulls are filtered, the list is Self then Objects for either action. Distinct
            // drops the repeat if both members return the same instance.
            var targetManagers = new List<object?>
            {
                wantSit ? GetClientMember("Self") : null,
                wantSit ? null : GetClientMember("Self"),
                GetClientMember("Objects")
            }
            .Where(m => m is not null)
            .Distinct()
            .ToList();

            foreach (var target in targetManagers)
            {
                // Candidates arrive ordered by GetWorldActionMethodPriority. A method whose
                // arguments cannot be built is skipped without being invoked.
                var methods = GetWorldActionMethods(target!, wantSit);
                foreach (var method in methods)
                {
                    var args = BuildWorldActionArguments(method, uuid, localId, wantSit);
                    if (args is null) continue;

                    try
                    {
                        // Any exception from Invoke, including one raised inside the library and
                        // wrapped by reflection, moves on to the next candidate.
                        method.Invoke(target, args);
                        // For sit, the viewer usually follows with AgentSit after simulator agrees,
                        // so try it once as a fallback.
                        if (wantSit)
                            TryInvokeParameterlessSit();
                        return new QuickWorldActionResult(true, $"Requested {requested} on {label}.");
                    }
                    catch
                    {
                        // Try the next overload/method.
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only errors outside the per-method try, such as a failing member lookup, reach this
            // result.
            return new QuickWorldActionResult(false, $"Could not {requested} {label}: {ex.Message}");
        }

        // The earlier failure messages are preferred over the generic one because they say which
        // path was tried.
        return uuidAttempt ?? directAttempt ?? new QuickWorldActionResult(false, $"Could not find a usable {requested} method for {label}. Quick SL can see the object, but this OpenMetaverse build may expose the action differently.");
    }

    /// <summary>
    /// Ranks public Self methods whose name contains RequestSit and that take a UUID-like
    /// parameter: the exact name first, then fewer parameters. It returns null when no overload
    /// applies, so the caller moves on. If every candidate threw, it returns a failure carrying the
    /// last exception's message.
    /// </summary>
    private QuickWorldActionResult? TryRequestSitByUuidFirst(string uuid, string label)
    {
        // Current LibreMetaverse exposes UUID-based requests more directly than the broad object method probe.
        // Use RequestSit(...) with the UUID first.
        var self = GetClientMember("Self");
        // A missing Self manager gives a failure rather than null; the caller records it and still
        // runs the broad scan.
        if (self is null)
            return new QuickWorldActionResult(false, $"Could not sit on {label}: Self manager is unavailable.");

        // If this UUID is not valid yet, let the LocalID-compatible method logic handle it.
        if (TryMakeUuid(uuid) is null)
            return null;

        var methods = self.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m =>
                m.Name.Equals("RequestSit", StringComparison.OrdinalIgnoreCase) ||
                m.Name.Contains("RequestSit", StringComparison.OrdinalIgnoreCase))
            .Where(m => m.GetParameters().Any(p => TypeLooksLikeUuid(p.ParameterType)))
            .OrderBy(m => m.Name.Equals("RequestSit", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(m => m.GetParameters().Length)
            .ToList();

        if (methods.Count == 0)
            return null;

        Exception? lastInvokeFailure = null;
        foreach (var method in methods)
        {
            // The LocalID text is empty here, so an int or uint parameter without a default makes
            // the builder return null, and that overload is skipped.
            var args = BuildWorldActionArgumentsUuidFirst(method, uuid, string.Empty, true);
            if (args is null) continue;

            try
            {
                method.Invoke(self, args);
                // Blocks the calling thread for 150 ms between the library request and the
                // follow-up sit calls.
                Thread.Sleep(150);
                TryInvokeParameterlessSit();
                // The library call did not throw, so the sit request went out; the message says
                // whether the direct sit packets went out too.
                var sent = TrySendDirectSitPackets(uuid);
                // The result is a success either way; only the message depends on whether the
                // direct sit packets went out.
                return new QuickWorldActionResult(true, sent
                    ? $"Sent sit request to {label} using UUID/key {ShortenId(uuid)}."
                    : $"Requested sit on {label} using UUID/key {ShortenId(uuid)}, but direct packet fallback failed.");
            }
            catch (TargetInvocationException tie)
            {
                // Invoked but the library rejected it. Try the next UUID overload instead of LocalID.
                lastInvokeFailure = tie.InnerException ?? tie;
            }
            catch (Exception ex)
            {
                lastInvokeFailure = ex;
            }
        }

        if (lastInvokeFailure is not null)
            return new QuickWorldActionResult(false, $"Could not request sit on {label} using UUID/key {ShortenId(uuid)}: {lastInvokeFailure.Message}");

        return null;
    }

    /// <summary>
    /// Same ranking as the sit lookup, but for names containing Touch or Click, with an exact
    /// "Touch" first. A successful invoke returns at once, with no pause or follow-up calls.
    /// </summary>
    private QuickWorldActionResult? TryTouchByUuidFirst(string uuid, string label)
    {
        var self = GetClientMember("Self");
        if (self is null)
            return new QuickWorldActionResult(false, $"Could not touch {label}: Self manager is unavailable.");

        // If this UUID is not valid yet, let the LocalID-compatible method logic handle it.
        if (TryMakeUuid(uuid) is null)
            return null;

        var methods = self.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m =>
                m.Name.Contains("Touch", StringComparison.OrdinalIgnoreCase) ||
                m.Name.Contains("Click", StringComparison.OrdinalIgnoreCase))
            .Where(m => m.GetParameters().Any(p => TypeLooksLikeUuid(p.ParameterType)))
            .OrderBy(m => m.Name.Equals("Touch", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(m => m.GetParameters().Length)
            .ToList();

        if (methods.Count == 0)
            return null;

        Exception? lastInvokeFailure = null;
        foreach (var method in methods)
        {
            var args = BuildWorldActionArgumentsUuidFirst(method, uuid, string.Empty, false);
            if (args is null) continue;

            try
            {
                method.Invoke(self, args);
                return new QuickWorldActionResult(true, $"Requested touch on {label} using UUID/key {ShortenId(uuid)}.");
            }
            catch (TargetInvocationException tie)
            {
                // The inner exception carries the library's own message, so it is unwrapped from
                // the reflection wrapper when present.
                lastInvokeFailure = tie.InnerException ?? tie;
            }
            catch (Exception ex)
            {
                lastInvokeFailure = ex;
            }
        }

        if (lastInvokeFailure is not null)
            return new QuickWorldActionResult(false, $"Could not request touch on {label} using UUID/key {ShortenId(uuid)}: {lastInvokeFailure.Message}");

        return null;
    }

    /// <summary>
    /// Fills each parameter by its type and returns null if any one cannot be filled. Unlike
    /// BuildWorldActionArguments, an int or uint is filled only when LocalID text is given, and a
    /// string always receives the UUID.
    /// </summary>
    private object[]? BuildWorldActionArgumentsUuidFirst(MethodInfo method, string uuid, string localIdText, bool wantSit)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];

        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i].ParameterType;

            if (TypeLooksLikeUuid(p))
            {
                // A UUID that does not parse rejects the whole overload rather than passing a
                // partial argument list.
                var id = TryMakeUuid(uuid);
                if (id is null) return null;
                args[i] = UuidArgumentFor(p, id);
            }
            else if ((p == typeof(uint) || p == typeof(int)) && !string.IsNullOrWhiteSpace(localIdText))
            {
                if (p == typeof(uint))
                {
                    if (!uint.TryParse(localIdText, out var localId)) return null;
                    args[i] = localId;
                }
                else
                {
                    if (!int.TryParse(localIdText, out var localId)) return null;
                    args[i] = localId;
                }
            }
            else if (p == typeof(Simulator))
            {
                // A null current simulator rejects the overload instead of passing null to the
                // library.
                args[i] = _client.Network?.CurrentSim;
                if (args[i] is null) return null;
            }
            else if (p == typeof(Vector3) || p == typeof(Vector3d))
            {
                // Creating a default instance of either vector struct gives the zero offset
                // <0,0,0>.
                args[i] = Activator.CreateInstance(p);
            }
            else if (p == typeof(bool))
            {
                // Every bool parameter is set to true, whatever it means for that overload.
                args[i] = true;
            }
            else if (p.IsEnum)
            {
                // Enum values follow the requested action, "Sit" or "Touch"; if no such member
                // exists, the first declared value is used.
                args[i] = GetEnumValue(p, wantSit ? "Sit" : "Touch") ?? Enum.GetValues(p).GetValue(0);
            }
            else if (p == typeof(string))
            {
                args[i] = uuid;
            }
            else if (parameters[i].HasDefaultValue)
            {
                // Parameters that match no known type are accepted only if they declare a default
                // value.
                args[i] = parameters[i].DefaultValue;
            }
            else
            {
                return null;
            }
        }

        return args;
    }

    /// <summary>
    /// For example, "0123456789ab" becomes "01234567…". Values of eight characters or fewer are
    /// returned whole, and null or whitespace gives an empty string.
    /// </summary>
    private static string ShortenId(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        return value.Length <= 8 ? value : value[..8] + "…";
    }

    /// <summary>
    /// OrderBy is a stable sort, so methods with equal priority keep the order reflection returned
    /// them in.
    /// </summary>
    private IEnumerable<MethodInfo> GetWorldActionMethods(object target, bool wantSit)
    {
        return target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(m => IsWorldActionMethod(m, wantSit))
            .OrderBy(m => GetWorldActionMethodPriority(m, wantSit));
    }

    /// <summary>
    /// Accepts one to six parameters, at least one of them a UUID-like type, uint or int. The name
    /// must contain Sit for sit, or Touch or Click for touch.
    /// </summary>
    private static bool IsWorldActionMethod(MethodInfo method, bool wantSit)
    {
        var name = method.Name;
        var ps = method.GetParameters();
        if (ps.Length == 0 || ps.Length > 6) return false;

        if (wantSit)
        {
            // Do not use Sit() with no parameters on an arbitrary remote UUID; require a UUID or LocalID parameter.
            return name.Contains("Sit", StringComparison.OrdinalIgnoreCase) &&
                   (ps.Any(p => TypeLooksLikeUuid(p.ParameterType)) ||
                    ps.Any(p => p.ParameterType == typeof(uint) || p.ParameterType == typeof(int)));
        }

        return (name.Contains("Touch", StringComparison.OrdinalIgnoreCase) || name.Contains("Click", StringComparison.OrdinalIgnoreCase)) &&
               (ps.Any(p => TypeLooksLikeUuid(p.ParameterType)) ||
                ps.Any(p => p.ParameterType == typeof(uint) || p.ParameterType == typeof(int)));
    }

    /// <summary>
    /// A lower number sorts first. For sit: exact "RequestSit" 0, names containing it such as
    /// RequestSitOnObject 1, exact "Sit" 2. For touch: "Touch" 0, other Touch names 1,
    /// "ClickObject" 2, other Click names 3. Anything else gets 9.
    /// </summary>
    private static int GetWorldActionMethodPriority(MethodInfo method, bool wantSit)
    {
        var name = method.Name;
        if (wantSit)
        {
            if (name.Equals("RequestSit", StringComparison.OrdinalIgnoreCase)) return 0;
            if (name.Contains("RequestSit", StringComparison.OrdinalIgnoreCase)) return 1;
            if (name.Equals("Sit", StringComparison.OrdinalIgnoreCase)) return 2;
            return 9;
        }

        if (name.Equals("Touch", StringComparison.OrdinalIgnoreCase)) return 0;
        if (name.Contains("Touch", StringComparison.OrdinalIgnoreCase)) return 1;
        if (name.Equals("ClickObject", StringComparison.OrdinalIgnoreCase)) return 2;
        if (name.Contains("Click", StringComparison.OrdinalIgnoreCase)) return 3;
        return 9;
    }

    /// <summary>
    /// Unlike the UUID-first builder, every int or uint parameter is parsed from localIdText, so an
    /// empty LocalID rejects such an overload. A string gets the UUID, or the LocalID text when
    /// there is no UUID.
    /// </summary>
    private object[]? BuildWorldActionArguments(MethodInfo method, string uuid, string localIdText, bool wantSit)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];

        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i].ParameterType;

            if (TypeLooksLikeUuid(p))
            {
                var id = TryMakeUuid(uuid);
                if (id is null) return null;
                args[i] = UuidArgumentFor(p, id);
            }
            else if (p == typeof(uint))
            {
                // Parsing fails for negative or non-numeric text, which rejects this overload.
                if (!uint.TryParse(localIdText, out var localId)) return null;
                args[i] = localId;
            }
            else if (p == typeof(int))
            {
                if (!int.TryParse(localIdText, out var localId)) return null;
                args[i] = localId;
            }
            else if (p == typeof(Simulator))
            {
                args[i] = _client.Network?.CurrentSim;
                if (args[i] is null) return null;
            }
            else if (p == typeof(Vector3) || p == typeof(Vector3d))
            {
                args[i] = Activator.CreateInstance(p);
            }
            else if (p == typeof(bool))
            {
                args[i] = true;
            }
            else if (p.IsEnum)
            {
                // The requested action picks the enum value, as in the UUID-first builder.
                args[i] = GetEnumValue(p, wantSit ? "Sit" : "Touch") ?? Enum.GetValues(p).GetValue(0);
            }
            else if (p == typeof(string))
            {
                args[i] = !string.IsNullOrWhiteSpace(uuid) ? uuid : localIdText;
            }
            else if (parameters[i].HasDefaultValue)
            {
                args[i] = parameters[i].DefaultValue;
            }
            else
            {
                return null;
            }
        }

        return args;
    }

    /// <summary>
    /// Looks up a parameterless Sit on Self and calls it. A missing manager or method does nothing,
    /// and any exception is swallowed, so callers cannot tell whether it ran.
    /// </summary>
    private void TryInvokeParameterlessSit()
    {
        try
        {
            var self = GetClientMember("Self");
            var sit = self?.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name.Equals("Sit", StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0);
            sit?.Invoke(self, Array.Empty<object>());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs at most once per session instance. The flag is set before the inspection, so a failed
    /// inspection is not retried; the flag is read and set without a lock.
    /// </summary>
    private void LogGrabMethodDiagnosticsOnce()
    {
        if (_grabMethodDiagnosticsLogged) return;
        _grabMethodDiagnosticsLogged = true;
        try
        {
            StatusChanged?.Invoke("[sit-debug] Grab method diagnostics enabled for this run.");
            LogGrabMethodsForManager("Client.Objects", _client.Objects);
            LogGrabMethodsForManager("Client.Self", _client.Self);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"[sit-debug] Failed to inspect grab methods: {ex.Message}");
        }
    }
}
