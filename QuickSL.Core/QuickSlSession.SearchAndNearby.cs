/*
 * Finds avatars by name or id and gathers nearby avatars and world objects from a client object
 * whose API is reached only through reflection. Avatar search merges local friend and nearby
 * matches with a grid directory search. The directory search attaches a compiled handler to a
 * people-reply event, starts the search by invoking a matched method with filled-in arguments,
 * then waits for the reply or a 12-second timeout. Reply payloads and nearby collections are
 * walked generically, and ids and names are read from candidate member names tried in a fixed
 * order. Nearby objects are also passed to the detail-request and world-object cache helpers, and
 * cached entries seen in the last ten minutes can be added under _worldObjectCacheLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuickSL.Core
{
    public sealed partial class QuickSlSession
    {
        /// <summary>
        /// Returns at most 100 matches, grid rows first and then by name. Errors from the directory
        /// search are reported through StatusChanged instead of thrown, so local matches are still
        /// returned when the grid lookup fails.
        /// </summary>
        public async Task<IReadOnlyList<QuickAvatarRecipientInfo>> SearchAvatarsAsync(string query, CancellationToken cancellationToken = default)
        {
            // A null query becomes empty, so it and any query shorter than two characters after
            // trimming return an empty list before any lookup runs.
            query = (query ?? string.Empty).Trim();
            if (query.Length < 2)
                return Array.Empty<QuickAvatarRecipientInfo>();

            // Both maps are keyed case-insensitively by id, so the same UUID written in different
            // letter case collapses to one entry.
            var gridResults = new Dictionary<string, QuickAvatarRecipientInfo>(StringComparer.OrdinalIgnoreCase);
            var localResults = new Dictionary<string, QuickAvatarRecipientInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (var friend in GetFriends())
            {
                if (friend.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || friend.Id.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    // Matching is a case-insensitive substring test on name or id. For example,
                    // the query "ann" matches a friend named "Joanne".
                    localResults[friend.Id] = new QuickAvatarRecipientInfo(friend.Id, friend.Name, "Local friend");
                }
            }

            foreach (var nearby in GetNearbyAvatars())
            {
                if (nearby.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || nearby.Id.Contains(query, StringComparison.OrdinalIgnoreCase))
                {
                    // This loop runs after the friend loop, so an avatar that is both a friend and
                    // nearby is overwritten here and ends with Source "Local nearby".
                    localResults[nearby.Id] = nearby with { Source = "Local nearby" };
                }
            }

            try
            {
                var directoryResults = await SearchAvatarsViaDirectoryAsync(query, cancellationToken).ConfigureAwait(false);
                foreach (var item in directoryResults)
                {
                    // Rows whose id fails LooksLikeUuid are dropped before merging.
                    if (LooksLikeUuid(item.Id))
                        gridResults[item.Id] = item with { Source = "Grid" };
                }
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Grid avatar search error: " + ex.Message);
            }

            // Grid entries are written after local ones, so when both sources have the same id,
            // the grid entry wins.
            var merged = new Dictionary<string, QuickAvatarRecipientInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in localResults.Values)
                if (LooksLikeUuid(item.Id)) merged[item.Id] = item;
            foreach (var item in gridResults.Values)
                if (LooksLikeUuid(item.Id)) merged[item.Id] = item;

            // The message appears only when the grid produced nothing usable but local matches
            // exist. When both are empty, nothing is reported.
            if (gridResults.Count == 0 && localResults.Count > 0)
            {
                StatusChanged?.Invoke("Grid avatar search returned no directory rows; showing local friend/nearby matches only.");
            }

            // OrderByDescending on a bool puts true (Grid) before false, so a grid "Zed" is listed
            // before a local "Amy".
            return merged.Values
                .Where(x => LooksLikeUuid(x.Id))
                .OrderByDescending(x => x.Source.Equals("Grid", StringComparison.OrdinalIgnoreCase))
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Take(100)
                .ToList();
        }

        /// <summary>
        /// Returns an empty list when the client has no Directory member or no search method. The
        /// event lookup first tries names containing both "People" and "Reply", then falls back to
        /// a name containing "DirPeople".
        /// </summary>
        private async Task<IReadOnlyList<QuickAvatarRecipientInfo>> SearchAvatarsViaDirectoryAsync(string query, CancellationToken cancellationToken)
        {
            var directory = GetClientMember("Directory");
            if (directory == null)
                return Array.Empty<QuickAvatarRecipientInfo>();

            var directoryType = directory.GetType();
            var peopleEvent = directoryType.GetEvents(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(x => x.Name.Contains("People", StringComparison.OrdinalIgnoreCase) && x.Name.Contains("Reply", StringComparison.OrdinalIgnoreCase))
                ?? directoryType.GetEvents(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name.Contains("DirPeople", StringComparison.OrdinalIgnoreCase));

            // An exact StartPeopleSearch is preferred. Otherwise the first public method whose
            // name contains PeopleSearch or SearchPeople is used, and reflection does not
            // guarantee method order when several match.
            var peopleMethod = directoryType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(x => x.Name.Equals("StartPeopleSearch", StringComparison.OrdinalIgnoreCase))
                ?? directoryType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name.Contains("PeopleSearch", StringComparison.OrdinalIgnoreCase) || x.Name.Contains("SearchPeople", StringComparison.OrdinalIgnoreCase));

            if (peopleMethod == null)
                return Array.Empty<QuickAvatarRecipientInfo>();

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises the reply event.
            var tcs = new TaskCompletionSource<List<QuickAvatarRecipientInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
            Delegate? handler = null;

            // The handler is attached before the search is started, so a reply that arrives at
            // once is not missed. If no usable event is found, or attaching fails, nothing will
            // complete the task and only the timeout or cancellation ends the wait.
            if (peopleEvent?.EventHandlerType != null)
            {
                try
                {
                    handler = CreateDirectoryPeopleReplyHandler(peopleEvent.EventHandlerType, tcs);
                    peopleEvent.AddEventHandler(directory, handler);
                }
                catch
                {
                    // Clearing the handler makes the finally block skip removal of a delegate that
                    // was never attached, including the case where it was built but
                    // AddEventHandler threw.
                    handler = null;
                }
            }

            try
            {
                // The search method is invoked synchronously. Any exception it throws other than
                // OperationCanceledException reaches the caller, after the finally block has
                // detached the handler.
                InvokePeopleSearchMethod(directory, peopleMethod, query);

                // The linked source follows the caller's token and gives up after 12 seconds.
                // Either ends the wait with an empty list rather than an exception.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                // If the caller's token is already cancelled, Register runs the callback at once.
                // TrySetCanceled does nothing when a reply has already completed the task.
                using var _ = timeout.Token.Register(() => tcs.TrySetCanceled(timeout.Token));
                // The task can also fault when harvesting the reply threw. That exception is not
                // caught here and surfaces in SearchAvatarsAsync's catch.
                return await tcs.Task.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Timeout and caller cancellation both become an empty list, so the caller cannot
                // tell "no reply" apart from "no matches".
                return Array.Empty<QuickAvatarRecipientInfo>();
            }
            finally
            {
                // The handler is detached on every exit path, so the compiled delegate, which
                // holds this search's tcs, does not stay on the event.
                if (handler != null && peopleEvent != null)
                {
                    try { peopleEvent.RemoveEventHandler(directory, handler); } catch { }
                }
            }
        }

        /// <summary>
        /// Builds a delegate of whatever type the event declares by using an expression tree. Every
        /// parameter is declared, but only the second one, normally the event args, is boxed to
        /// object and passed on; with fewer than two parameters, null is passed. For example,
        /// EventHandler&lt;T&gt; becomes (sender, e) =&gt; HandleDirectoryPeopleReplyEvent(tcs,
        /// (object)e).
        /// </summary>
        private static Delegate CreateDirectoryPeopleReplyHandler(Type handlerType, TaskCompletionSource<List<QuickAvatarRecipientInfo>> tcs)
        {
            var invoke = handlerType.GetMethod("Invoke")
                ?? throw new InvalidOperationException("Directory event handler has no Invoke method.");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name ?? "arg")).ToArray();
            var argsExpr = parameters.Length >= 2 ? (Expression)Expression.Convert(parameters[1], typeof(object)) : Expression.Constant(null, typeof(object));
            // The null-forgiving operator relies on the handler method below staying private,
            // static and named the same. Otherwise mi is null and Expression.Call throws.
            var mi = typeof(QuickSlSession).GetMethod(nameof(HandleDirectoryPeopleReplyEvent), BindingFlags.NonPublic | BindingFlags.Static)!;
            var body = Expression.Call(mi, Expression.Constant(tcs), argsExpr);
            // A new delegate is compiled for each search, with tcs embedded as a constant, so each
            // delegate completes only its own search.
            return Expression.Lambda(handlerType, body, parameters).Compile();
        }

        /// <summary>
        /// The first reply completes the task, and later replies hit TrySetResult on a finished
        /// task and have no effect. An empty reply completes with an empty list instead of waiting
        /// for another reply. Any harvesting error faults the task instead of escaping into the
        /// event raiser.
        /// </summary>
        private static void HandleDirectoryPeopleReplyEvent(TaskCompletionSource<List<QuickAvatarRecipientInfo>> tcs, object args)
        {
            try
            {
                var results = new Dictionary<string, QuickAvatarRecipientInfo>(StringComparer.OrdinalIgnoreCase);
                HarvestPeopleSearchArgs(args, results);
                tcs.TrySetResult(results.Values.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList());
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        }

        /// <summary>
        /// Checks several member names that may hold the result list, then treats args itself as a
        /// collection or an entry. Results are keyed by id, so a person reached by two routes
        /// appears once.
        /// </summary>
        private static void HarvestPeopleSearchArgs(object args, Dictionary<string, QuickAvatarRecipientInfo> results)
        {
            if (args == null)
                return;

            foreach (var memberName in new[] { "MatchedPeople", "People", "Matches", "Results", "Reply" })
            {
                var value = GetMemberValue(args, memberName);
                if (value != null)
                    HarvestPeopleSearchCollection(value, results);
            }

            HarvestPeopleSearchCollection(args, results);
        }

        /// <summary>
        /// Strings are excluded because a string is enumerable as characters. For dictionaries,
        /// each value is harvested, or the key when the value is null. A non-collection object is
        /// treated as a single entry.
        /// </summary>
        private static void HarvestPeopleSearchCollection(object value, Dictionary<string, QuickAvatarRecipientInfo> results)
        {
            if (value == null || value is string)
                return;

            if (value is IDictionary dict)
            {
                foreach (DictionaryEntry entry in dict)
                {
                    HarvestPeopleSearchEntry(entry.Value ?? entry.Key, results);
                }
                return;
            }

            if (value is IEnumerable enumerable)
            {
                foreach (var entry in enumerable)
                {
                    HarvestPeopleSearchEntry(entry, results);
                }
                return;
            }

            HarvestPeopleSearchEntry(value, results);
        }

        /// <summary>
        /// Entries without a UUID-like id are skipped. The name falls back in order: an explicit
        /// name member, then first and last names joined with a space (blanks skipped), then the
        /// id. For example, First "Ann" with an empty Last gives "Ann".
        /// </summary>
        private static void HarvestPeopleSearchEntry(object entry, Dictionary<string, QuickAvatarRecipientInfo> results)
        {
            if (entry == null || entry is string)
                return;

            var id = GetStringMember(entry, "AgentID", "AgentId", "AvatarID", "AvatarId", "ID", "Id", "UUID", "Uuid");
            if (!LooksLikeUuid(id))
                return;

            var first = GetStringMember(entry, "FirstName", "First", "GivenName");
            var last = GetStringMember(entry, "LastName", "Last", "Surname");
            var name = GetStringMember(entry, "DisplayName", "Name", "AvatarName", "LegacyName", "Username", "UserName");
            if (string.IsNullOrWhiteSpace(name))
                name = string.Join(" ", new[] { first, last }.Where(x => !string.IsNullOrWhiteSpace(x))).Trim();
            if (string.IsNullOrWhiteSpace(name))
                name = id;

            results[id] = new QuickAvatarRecipientInfo(id, CleanDisplayName(name), "Grid");
        }

        /// <summary>
        /// Returns the first name that is non-blank and not UUID-like after CleanDisplayName,
        /// checking the entry itself first and then each nested properties object in the listed
        /// order. Returns an empty string when none is found. Rejecting UUID-like names lets
        /// callers fall back to BuildObjectFallbackName.
        /// </summary>
        private static string GetObjectDisplayName(object entry)
        {
            var name = GetStringMember(entry, "ObjectName", "Name", "LocalName");
            name = CleanDisplayName(name ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(name) && !LooksLikeUuid(name))
                return name;

            foreach (var propertyName in new[] { "Properties", "ObjectProperties", "ObjectPropertiesData", "ObjectData", "PropertiesData" })
            {
                var value = GetMemberValue(entry, propertyName);
                if (value == null)
                    continue;

                name = GetStringMember(value, "Name", "ObjectName", "LocalName");
                name = CleanDisplayName(name ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(name) && !LooksLikeUuid(name))
                    return name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the same lookup order and the same rejection of blank or UUID-like text as
        /// GetObjectDisplayName, applied to description members.
        /// </summary>
        private static string GetObjectDescription(object entry)
        {
            var description = GetStringMember(entry, "Description", "Desc", "ObjectDescription", "ItemDescription");
            description = CleanDisplayName(description ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(description) && !LooksLikeUuid(description))
                return description;

            foreach (var propertyName in new[] { "Properties", "ObjectProperties", "ObjectPropertiesData", "ObjectData", "PropertiesData" })
            {
                var value = GetMemberValue(entry, propertyName);
                if (value == null)
                    continue;

                description = GetStringMember(value, "Description", "Desc", "ObjectDescription", "ItemDescription");
                description = CleanDisplayName(description ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(description) && !LooksLikeUuid(description))
                    return description;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the ToString of the first listed member whose text is not blank, and null when
        /// none qualify. A member that is present but blank is skipped, so an empty DisplayName
        /// falls through to Name.
        /// </summary>
        private static string? GetStringMember(object source, params string[] names)
        {
            foreach (var name in names)
            {
                var value = GetMemberValue(source, name);
                if (value == null)
                    continue;

                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }

            return null;
        }

        /// <summary>
        /// Fills each parameter by its type: every string parameter gets the query, int and uint
        /// get 0, bool gets true, and CancellationToken gets None. Any other parameter gets its
        /// declared default, or else the type's default value. Exceptions thrown inside the target
        /// arrive wrapped in TargetInvocationException.
        /// </summary>
        private void InvokePeopleSearchMethod(object directory, MethodInfo method, string query)
        {
            var parameters = method.GetParameters();
            var args = new object?[parameters.Length];

            for (var i = 0; i < parameters.Length; i++)
            {
                var p = parameters[i];
                var pt = p.ParameterType;

                if (pt == typeof(string))
                    args[i] = query;
                else if (pt == typeof(int))
                    args[i] = 0;
                else if (pt == typeof(uint))
                    args[i] = 0u;
                else if (pt == typeof(bool))
                    args[i] = true;
                else if (pt == typeof(CancellationToken))
                    args[i] = CancellationToken.None;
                else if (p.HasDefaultValue)
                    args[i] = p.DefaultValue;
                else
                    args[i] = pt.IsValueType ? Activator.CreateInstance(pt) : null;
            }

            method.Invoke(directory, args);
        }

        /// <summary>
        /// Adds cached objects seen in the last ten minutes, overwriting any result that has the
        /// same UUID key. The snapshot is taken under the lock and processed after release, so the
        /// lock is held only for the query.
        /// </summary>
        private void AddCachedWorldObjects(Dictionary<string, QuickWorldObjectInfo> results)
        {
            var cached = new List<CachedWorldObjectInfo>();
            lock (_worldObjectCacheLock)
            {
                // The group key is the id, or "local:{LocalId}" when the id is blank, and only the
                // most recently seen entry per key is kept. Local-only groups are then dropped by
                // the UUID check below.
                cached = _worldObjectDetails.Values
                    .Where(x => x.LastSeenUtc > DateTime.UtcNow.AddMinutes(-10))
                    .GroupBy(x => string.IsNullOrWhiteSpace(x.Id) ? $"local:{x.LocalId}" : x.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.OrderByDescending(x => x.LastSeenUtc).First())
                    .ToList();
            }

            foreach (var item in cached)
            {
                var uuid = item.Id;
                if (!LooksLikeUuid(uuid))
                    continue;

                // When the cached name is blank, the fallback is "Object " plus the first eight
                // characters of the id.
                var name = !string.IsNullOrWhiteSpace(item.Name) ? item.Name : BuildObjectFallbackName(item.Id, string.Empty);
                var nameLower = name.ToLowerInvariant();
                var looksInteractive = LooksLikeUuid(uuid)
                    || nameLower.Contains("sit") || nameLower.Contains("seat") || nameLower.Contains("chair")
                    || nameLower.Contains("vehicle") || nameLower.Contains("car") || nameLower.Contains("truck")
                    || nameLower.Contains("bike") || nameLower.Contains("boat") || nameLower.Contains("plane")
                    || nameLower.Contains("ride") || nameLower.Contains("driver") || nameLower.Contains("passenger");

                var technical = item.TechnicalType ?? string.Empty;
                var meshLike = technical.Contains("Mesh", StringComparison.OrdinalIgnoreCase) || technical.Contains("Sculpt", StringComparison.OrdinalIgnoreCase);
                var interactionHint = looksInteractive ? "Sit / Touch" : "Nearby Object / Touch?";
                // A mesh or sculpt technical type prefixes the hint, giving for example "Mesh /
                // Sit / Touch".
                if (meshLike && !interactionHint.Contains("Mesh", StringComparison.OrdinalIgnoreCase))
                    interactionHint = "Mesh / " + interactionHint;

                results[uuid] = new QuickWorldObjectInfo(uuid, name, interactionHint, item.DistanceMeters, true, looksInteractive, technical, string.Empty);
            }
        }


        /// <summary>
        /// Recurses up to depth 2: starting at 0, calls at depths 1 and 2 run, and depth 3 returns.
        /// The elements of dictionaries and enumerables are treated directly as avatar entries and
        /// are not recursed into. For other objects, public instance properties and fields whose
        /// names contain "Avatar" are read and walked.
        /// </summary>
        private void HarvestNearbyAvatarMembers(object? source, Dictionary<string, QuickAvatarRecipientInfo> results, int depth)
        {
            if (source == null || depth > 2)
                return;

            if (source is IDictionary dict)
            {
                foreach (DictionaryEntry entry in dict)
                    HarvestNearbyAvatarObject(entry.Value ?? entry.Key, results);
                return;
            }

            if (source is IEnumerable enumerable && source is not string)
            {
                foreach (var entry in enumerable)
                    HarvestNearbyAvatarObject(entry, results);
                return;
            }

            var type = source.GetType();
            foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // Indexers are skipped because GetValue without index arguments would throw for
                // them.
                if (prop.GetIndexParameters().Length != 0)
                    continue;
                if (!prop.Name.Contains("Avatar", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    var value = prop.GetValue(source);
                    if (value != null)
                        HarvestNearbyAvatarMembers(value, results, depth + 1);
                }
                catch { }
            }

            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!field.Name.Contains("Avatar", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    var value = field.GetValue(source);
                    if (value != null)
                        HarvestNearbyAvatarMembers(value, results, depth + 1);
                }
                catch { }
            }
        }

        /// <summary>
        /// Skips the session's own agent through IsSelfAgentId. A later entry with the same id
        /// overwrites an earlier one.
        /// </summary>
        private void HarvestNearbyAvatarObject(object? entry, Dictionary<string, QuickAvatarRecipientInfo> results)
        {
            if (entry == null || entry is string)
                return;

            var id = GetStringMember(entry, "ID", "Id", "UUID", "Uuid", "AgentID", "AgentId", "AvatarID", "AvatarId");
            if (!LooksLikeUuid(id) || IsSelfAgentId(id))
                return;

            var name = GetStringMember(entry, "Name", "AvatarName", "DisplayName", "LegacyName", "Username", "UserName", "LocalName");
            // When the name is missing or is itself UUID-like, the friend list's name for this id
            // is used, and the raw id when there is none.
            if (string.IsNullOrWhiteSpace(name) || LooksLikeUuid(name))
                name = GetFriends().FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase))?.Name ?? id;

            results[id] = new QuickAvatarRecipientInfo(id, CleanDisplayName(name), "Nearby");
        }

        /// <summary>
        /// Follows the same walk as the avatar version, but allows depth 4 and follows members
        /// whose names contain Object, Primitive or Prim. For dictionaries, both the value and the
        /// key are offered as candidates.
        /// </summary>
        private void HarvestNearbyObjectMembers(object? source, Dictionary<string, QuickWorldObjectInfo> results, int depth)
        {
            if (source == null || depth > 4)
                return;

            if (source is string)
                return;

            if (source is IDictionary dictionary)
            {
                foreach (DictionaryEntry entry in dictionary)
                {
                    HarvestNearbyObjectCandidate(entry.Value, results);
                    HarvestNearbyObjectCandidate(entry.Key, results);
                }
                return;
            }

            if (source is IEnumerable enumerable && source.GetType() != typeof(string))
            {
                foreach (var entry in enumerable)
                    HarvestNearbyObjectCandidate(entry, results);
                return;
            }

            var type = source.GetType();
            foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var name = prop.Name;
                if (!name.Contains("Object", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("Primitive", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("Prim", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    var value = prop.GetValue(source);
                    if (value != null)
                        HarvestNearbyObjectMembers(value, results, depth + 1);
                }
                catch { }
            }

            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var name = field.Name;
                if (!name.Contains("Object", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("Primitive", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("Prim", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    var value = field.GetValue(source);
                    if (value != null)
                        HarvestNearbyObjectMembers(value, results, depth + 1);
                }
                catch { }
            }
        }

        /// <summary>
        /// Rejects entries that LooksLikeAvatarObject accepts, as well as entries whose type name
        /// does not suggest an object unless HasWorldObjectShape accepts them. A UUID-like id is
        /// required. Blank name, distance and technical type are filled from the cache when
        /// possible, and the result is keyed by the trimmed UUID.
        /// </summary>
        private void HarvestNearbyObjectCandidate(object? entry, Dictionary<string, QuickWorldObjectInfo> results)
        {
            if (entry == null)
                return;

            var typeName = entry.GetType().Name;
            if (LooksLikeAvatarObject(entry, typeName))
                return;

            var isObjectLike = typeName.Contains("Primitive", StringComparison.OrdinalIgnoreCase)
                || typeName.Contains("Prim", StringComparison.OrdinalIgnoreCase)
                || typeName.Contains("Object", StringComparison.OrdinalIgnoreCase)
                || typeName.Contains("Mesh", StringComparison.OrdinalIgnoreCase)
                || typeName.Contains("Sculpt", StringComparison.OrdinalIgnoreCase)
                || HasWorldObjectShape(entry);

            if (!isObjectLike)
                return;

            var uuid = GetStringMember(entry, "UUID", "Uuid", "ObjectID", "ObjectId", "FullID", "FullId", "ID", "Id");
            var localId = GetStringMember(entry, "LocalID", "LocalId", "LocalIdCode", "LocalIDCode", "LocalIDNumber", "LocalIdNumber");
            if (!LooksLikeUuid(uuid ?? string.Empty))
                return;

            var normalizedUuid = uuid!.Trim();
            var itemKey = normalizedUuid;
            // The entry is passed to the cache before GetCachedWorldObject reads it back. Details
            // were requested on the previous call, and that is the step requestDetails: false
            // leaves out here.
            TryRequestObjectDetails(entry, uuid, localId);
            CacheWorldObjectFromEvent(entry, requestDetails: false);
            var cached = GetCachedWorldObject(uuid, localId);

            var name = GetObjectDisplayName(entry);
            if (string.IsNullOrWhiteSpace(name) && cached != null)
                name = cached.Name;
            if (string.IsNullOrWhiteSpace(name))
                name = BuildObjectFallbackName(uuid, localId);

            var distance = TryGetDistanceFromSelf(entry);
            // A distance of zero or less counts as unknown, and the cached distance replaces it
            // only when the cached value is positive.
            if (distance <= 0 && cached != null && cached.DistanceMeters > 0)
                distance = cached.DistanceMeters;
            var nameLower = name.ToLowerInvariant();
            var technicalType = GetObjectTechnicalType(entry, typeName);
            if (string.IsNullOrWhiteSpace(technicalType) && cached != null)
                technicalType = cached.TechnicalType;
            var hasSitTarget = HasTruthyMember(entry, "SitTarget", "SitPosition", "SitRotation", "SitName", "SitText", "ClickAction");
            var looksInteractive = LooksLikeUuid(normalizedUuid)
                || hasSitTarget
                || nameLower.Contains("sit") || nameLower.Contains("chair") || nameLower.Contains("seat")
                || nameLower.Contains("bench") || nameLower.Contains("stool") || nameLower.Contains("couch") || nameLower.Contains("sofa")
                || nameLower.Contains("vehicle") || nameLower.Contains("car") || nameLower.Contains("truck")
                || nameLower.Contains("bike") || nameLower.Contains("boat") || nameLower.Contains("plane")
                || nameLower.Contains("ride") || nameLower.Contains("driver") || nameLower.Contains("passenger");

            var meshAware = technicalType.Contains("Mesh", StringComparison.OrdinalIgnoreCase)
                || technicalType.Contains("Sculpt", StringComparison.OrdinalIgnoreCase)
                || typeName.Contains("Mesh", StringComparison.OrdinalIgnoreCase)
                || typeName.Contains("Sculpt", StringComparison.OrdinalIgnoreCase);

            var rideable = true;
            var interactionHint = looksInteractive ? "Sit / Touch" : "Nearby Object / Touch?";
            if (meshAware && !interactionHint.Contains("Mesh", StringComparison.OrdinalIgnoreCase))
                interactionHint = "Mesh / " + interactionHint;

            results[itemKey] = new QuickWorldObjectInfo(normalizedUuid, name, interactionHint, distance, rideable, looksInteractive, technicalType, string.Empty);
        }

        /// <summary>
        /// For example, "12345678-aaaa-…" gives "Object 12345678…". Ids of eight characters or
        /// fewer are kept whole, and a blank uuid gives "Nearby Object".
        /// </summary>
        private static string BuildObjectFallbackName(string? uuid, string? localId)
        {
            if (!string.IsNullOrWhiteSpace(uuid))
            {
                var shortId = uuid.Trim();
                if (shortId.Length > 8)
                    shortId = shortId.Substring(0, 8) + "…";
                return "Object " + shortId;
            }

            return "Nearby Object";
        }
    }
}
