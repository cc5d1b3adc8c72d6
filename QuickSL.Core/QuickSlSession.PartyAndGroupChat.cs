/*
 * Starts and drives Second Life party (conference) chat and group chat for the session. To start a
 * party, it posts an LLSD "start conference" request to the ChatSessionRequest capability, which
 * it looks up through the seed capability and caches. On HTTP 400 it falls back to a SessionAdd
 * instant message whose binary bucket holds the avatar ids at 16 bytes each. Party messages go
 * through InstantMessageGroup first, then through an InstantMessage overload picked by reflection
 * and filled by parameter type and name hints. The public send methods check login and input, look
 * up sessions in _activeSessions, report each step through StatusChanged, and request a throttled
 * group chat join before a group send.
 */
using OpenMetaverse;
using QuickSL.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections;
using System.Xml.Linq;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
    /// <summary>
    /// Gives a result instead of throwing: any exception becomes a failed PartyChatCapStartResult
    /// carrying the exception type and message. The HTTP calls block the caller with
    /// GetAwaiter().GetResult(), and the request times out after 20 seconds. On success the session
    /// id comes from the LLSD reply, or is UUID.Zero if the reply has none. The 400 fallback also
    /// returns UUID.Zero, so callers go on using tempSessionId.
    /// </summary>
    private PartyChatCapStartResult TryStartPartyChatViaChatSessionRequestCap(UUID tempSessionId, IReadOnlyList<UUID> avatarUuids)
    {
        try
        {
            // A null here means either the seed lookup failed or the simulator did not list the
            // capability; both cases get the same message.
            Uri? chatSessionRequestUri = TryGetChatSessionRequestUri();
            if (chatSessionRequestUri == null)
            {
                return new PartyChatCapStartResult(false, "ChatSessionRequest capability was not returned by the simulator seed capability.", UUID.Zero);
            }

            string requestXml = BuildChatSessionRequestXml(tempSessionId, avatarUuids);
            StatusChanged?.Invoke($"[party-debug] ChatSessionRequest URL: {chatSessionRequestUri}");
            StatusChanged?.Invoke("[party-debug] ChatSessionRequest body: " + TrimForLog(requestXml, 900));

            using HttpClient httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20)
            };

            using StringContent content = new StringContent(requestXml, Encoding.UTF8, "application/llsd+xml");
            using HttpResponseMessage response = httpClient.PostAsync(chatSessionRequestUri, content).GetAwaiter().GetResult();
            // The body is read before the status is checked, so error replies are logged as well.
            string responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            string responseForLog = TrimForLog(responseText, 1200);

            StatusChanged?.Invoke($"[party-debug] ChatSessionRequest POST HTTP {(int)response.StatusCode} {response.ReasonPhrase}; bytes={Encoding.UTF8.GetByteCount(responseText)}");
            if (!String.IsNullOrWhiteSpace(responseForLog))
            {
                StatusChanged?.Invoke("[party-debug] ChatSessionRequest response: " + responseForLog);
            }

            if (!response.IsSuccessStatusCode)
            {
                // If the capability rejects the request body, fall back to the deprecated
                // conference bootstrap: SessionAdd with a binary list-of-avatar-UUID bucket,
                // followed by ordinary SessionSend IMs.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    byte[] legacyBinaryBucket = BuildConferenceBinaryBucket(avatarUuids);
                    StatusChanged?.Invoke("[party-debug] ChatSessionRequest returned 400; falling back to deprecated SessionAdd UDP bootstrap.");
                    // With an empty avatar list, the SessionAdd target is UUID.Zero and the bucket
                    // is zero bytes long.
                    UUID firstAvatar = avatarUuids.Count > 0 ? avatarUuids[0] : UUID.Zero;
                    if (TrySendPartyInstantMessage(tempSessionId, firstAvatar, "Party Chat started.", InstantMessageDialog.SessionAdd, legacyBinaryBucket, out string udpError))
                    {
                        return new PartyChatCapStartResult(true, "ChatSessionRequest returned 400; deprecated SessionAdd fallback sent.", UUID.Zero);
                    }

                    return new PartyChatCapStartResult(false, "ChatSessionRequest HTTP 400 and deprecated fallback failed: " + udpError, UUID.Zero);
                }

                return new PartyChatCapStartResult(false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {responseForLog}", UUID.Zero);
            }

            // Several key spellings are accepted because the first key in document order that both
            // matches and is followed by a parseable GUID wins.
            UUID? sessionId = TryExtractUuidFromLlsd(responseText, "session_id", "session-id", "sessionID", "session");
            return new PartyChatCapStartResult(true, String.IsNullOrWhiteSpace(responseForLog) ? "ChatSessionRequest accepted." : responseForLog, sessionId ?? UUID.Zero);
        }
        catch (Exception ex)
        {
            return new PartyChatCapStartResult(false, ex.GetType().Name + ": " + ex.Message, UUID.Zero);
        }
    }

    /// <summary>
    /// Only a successful lookup fills _chatSessionRequestUriText. After a failure, every later call
    /// repeats the reflection walk and the seed POST. Exceptions are logged and turned into null.
    /// </summary>
    private Uri? TryGetChatSessionRequestUri()
    {
        try
        {
            if (!String.IsNullOrWhiteSpace(_chatSessionRequestUriText)
                && Uri.TryCreate(_chatSessionRequestUriText, UriKind.Absolute, out Uri? cachedChatSessionRequestUri))
            {
                return cachedChatSessionRequestUri;
            }

            NetworkManager network = _client.Network;
            // Each member is tried under two names so that either naming of the current simulator
            // and its capabilities is found; a null at either step is still passed on to
            // FindSeedCapabilityUri.
            object? currentSim = GetMemberValue(network, "CurrentSim") ?? GetMemberValue(network, "CurrentSimulator");
            object? caps = GetMemberValue(currentSim, "Caps") ?? GetMemberValue(currentSim, "Capabilities");
            Uri? seedUri = FindSeedCapabilityUri(network, currentSim, caps, network.LoginResponseData);
            if (seedUri == null)
            {
                return null;
            }

            List<string> lines = new();
            // The helper collects its log lines into a list instead of raising StatusChanged
            // itself, because it is static; they are replayed here with the party-debug prefix.
            Dictionary<string, string> seedCaps = RequestSpecificSeedCapabilities(lines, seedUri, new[] { "ChatSessionRequest" });
            foreach (string line in lines) StatusChanged?.Invoke("[party-debug] " + line);

            if (seedCaps.TryGetValue("ChatSessionRequest", out string? value) && Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            {
                _chatSessionRequestUriText = uri.ToString();
                return uri;
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("[party-debug] ChatSessionRequest capability lookup failed: " + ex.GetType().Name + ": " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Asks the seed capability for just the named capabilities and returns whatever name-to-URL
    /// map it answers with. An HTTP error or an exception both give an empty case-insensitive
    /// dictionary and leave a log line, so callers only need to handle a missing key.
    /// </summary>
    private static Dictionary<string, string> RequestSpecificSeedCapabilities(List<string> lines, Uri seedUri, IEnumerable<string> capNames)
    {
        try
        {
            string requestXml = BuildSeedCapabilityRequestXml(capNames);
            using HttpClient httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(12);
            using StringContent content = new StringContent(requestXml, Encoding.UTF8, "application/llsd+xml");
            using HttpResponseMessage response = httpClient.PostAsync(seedUri, content).GetAwaiter().GetResult();
            string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            lines.Add($"Seed cap POST for {String.Join(",", capNames)} -> HTTP {(int)response.StatusCode} {response.ReasonPhrase}; bytes={Encoding.UTF8.GetByteCount(body)}");
            if (!response.IsSuccessStatusCode)
            {
                lines.Add("Seed cap body: " + TrimForLog(body, 800));
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            Dictionary<string, string> caps = ParseLlsdMapForCapabilities(body);
            // The found capabilities are logged in case-insensitive name order, so the debug
            // output is stable between runs.
            foreach (KeyValuePair<string, string> kv in caps.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                lines.Add("  " + kv.Key + ": " + kv.Value);
            }
            return caps;
        }
        catch (Exception ex)
        {
            lines.Add("Seed cap lookup failed: " + ex.GetType().Name + ": " + ex.Message);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Builds an LLSD map with method "start conference", the temporary session-id, and a params
    /// array of one uuid element per avatar in input order. For example, two avatars give params of
    /// &lt;uuid&gt;A&lt;/uuid&gt;&lt;uuid&gt;B&lt;/uuid&gt;, and an empty list gives an empty
    /// array.
    /// </summary>
    private static string BuildChatSessionRequestXml(UUID tempSessionId, IReadOnlyList<UUID> avatarUuids)
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<llsd><map>");
        sb.Append("<key>method</key><string>start conference</string>");
        sb.Append("<key>session-id</key><uuid>").Append(SecurityElement.Escape(tempSessionId.ToString())).Append("</uuid>");
        sb.Append("<key>params</key><array>");
        foreach (UUID avatar in avatarUuids)
        {
            sb.Append("<uuid>").Append(SecurityElement.Escape(avatar.ToString())).Append("</uuid>");
        }
        sb.Append("</array>");
        sb.Append("</map></llsd>");
        return sb.ToString();
    }

    /// <summary>
    /// Walks every element in document order and treats each key element as naming the element that
    /// comes right after it. So &lt;key&gt;session_id&lt;/key&gt;&lt;uuid&gt;X&lt;/uuid&gt; yields
    /// X when "session_id" is wanted, and keys are compared case-insensitively. A matching key
    /// whose value is not a GUID is skipped and the search goes on. Empty input, malformed XML, or
    /// no match all give null.
    /// </summary>
    private static UUID? TryExtractUuidFromLlsd(string xml, params string[] keys)
    {
        if (String.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        try
        {
            XDocument doc = XDocument.Parse(xml);
            HashSet<string> wanted = new HashSet<string>(keys ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            List<XElement> elements = doc.Descendants().ToList();
            // The loop stops one short of the end because every candidate key needs a following
            // element to read as its value.
            for (int i = 0; i < elements.Count - 1; i++)
            {
                if (!String.Equals(elements[i].Name.LocalName, "key", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string key = (elements[i].Value ?? String.Empty).Trim();
                if (!wanted.Contains(key))
                {
                    continue;
                }

                string value = (elements[i + 1].Value ?? String.Empty).Trim();
                if (Guid.TryParse(value, out Guid guid))
                {
                    return new UUID(guid.ToString());
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Lays the avatar ids end to end, 16 bytes each, with avatar i at offset i*16. For example,
    /// three avatars give a 48-byte bucket with the third id at bytes 32 to 47.
    /// </summary>
    private static byte[] BuildConferenceBinaryBucket(IReadOnlyList<UUID> avatarUuids)
    {
        byte[] bucket = new byte[avatarUuids.Count * 16];
        for (int i = 0; i < avatarUuids.Count; i++)
        {
            CopyUuidBytes(avatarUuids[i], bucket, i * 16);
        }
        return bucket;
    }

    /// <summary>
    /// Writes the id's bytes in the order they appear in its text form. For example, a UUID printed
    /// as 00112233-… puts 0x00, 0x11, 0x22, 0x33 at offset to offset+3. The caller must leave 16
    /// free bytes from offset.
    /// </summary>
    private static void CopyUuidBytes(UUID uuid, byte[] buffer, int offset)
    {
        string hex = uuid.ToString().Replace("-", "", StringComparison.Ordinal).Trim();
        if (hex.Length == 32)
        {
            for (int i = 0; i < 16; i++)
            {
                buffer[offset + i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return;
        }

        // Reached only when the text, without dashes, is not 32 characters; the bytes then follow
        // Guid.ToByteArray's layout instead of the text order.
        byte[] guidBytes = Guid.Parse(uuid.ToString()).ToByteArray();
        Array.Copy(guidBytes, 0, buffer, offset, 16);
    }

    /// <summary>
    /// Formats at most the first 64 bytes as 128 uppercase hex digits and adds an ellipsis when the
    /// bucket is longer. For example, a five-avatar bucket of 80 bytes shows 64 bytes and then "…".
    /// </summary>
    private static string FormatBucketPreview(byte[] bucket)
    {
        if (bucket.Length == 0)
        {
            return "empty";
        }

        int count = Math.Min(bucket.Length, 64);
        string hex = BitConverter.ToString(bucket, 0, count).Replace("-", "", StringComparison.Ordinal);
        return bucket.Length > count ? hex + "…" : hex;
    }

    /// <summary>
    /// The first attempt uses InstantMessageGroup with the session id. If it throws, the
    /// SessionSend fallback runs with an empty bucket and targetUuid. That fallback resets error at
    /// its start, so the error returned is the fallback's and not the first failure's.
    /// </summary>
    private bool TrySendPartySessionMessage(UUID sessionUuid, UUID targetUuid, string message, out string error)
    {
        error = String.Empty;
        AgentManager self = _client.Self;
        string from = AvatarName ?? self.Name ?? "Quick SL";

        try
        {
            self.InstantMessageGroup(from, sessionUuid, message);
            StatusChanged?.Invoke($"[party-debug] Party follow-up used InstantMessageGroup(fromName, sessionId, message); session={sessionUuid}");
            return true;
        }
        catch (Exception ex)
        {
            // Reflection-raised failures are unwrapped so the log shows the inner cause and not
            // the invocation wrapper.
            error = ex is TargetInvocationException tie && tie.InnerException != null
                ? tie.InnerException.Message
                : ex.Message;
            StatusChanged?.Invoke("[party-debug] InstantMessageGroup party send failed; falling back to SessionSend payload: " + error);
        }

        return TrySendPartyInstantMessage(sessionUuid, targetUuid, message, InstantMessageDialog.SessionSend, Utils.EmptyBytes, out error);
    }

    /// <summary>
    /// Scans the public instance methods named InstantMessage and uses the first 9-parameter one
    /// whose parameters can all be filled. Strings get the sender name and the message; UUIDs get
    /// the target, the session, then UUID.Zero for any left over; the other values are the dialog,
    /// Online, Vector3.Zero and the bucket. It returns false with the last overload's exception
    /// message, or, if none threw, a list of up to eight candidate signatures.
    /// </summary>
    private bool TrySendPartyInstantMessage(UUID sessionUuid, UUID targetUuid, string message, InstantMessageDialog dialog, byte[]? binaryBucket, out string error)
    {
        error = String.Empty;
        AgentManager self = _client.Self;
        string from = AvatarName ?? self.Name ?? "Quick SL";
        byte[] bucket = binaryBucket ?? Utils.EmptyBytes;
        MethodInfo[] methods = self.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
            .Where(x => x.Name.Equals("InstantMessage", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        foreach (MethodInfo method in methods)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 9)
            {
                continue;
            }

            try
            {
                object?[] args = new object?[9];
                bool[] used = new bool[9];

                // The order of these calls matters. Both strings and several UUIDs share a type,
                // so the earlier, name-hinted fills claim their parameters first, and a later fill
                // takes whichever parameter of that type is still free.
                if (!FillInstantMessageArgument(parameters, args, used, typeof(string), from, "from")) continue;
                if (!FillInstantMessageArgument(parameters, args, used, typeof(string), message, "message")) continue;
                if (!FillInstantMessageArgument(parameters, args, used, typeof(UUID), targetUuid, "target", "to", "recipient")) continue;
                if (!FillInstantMessageArgument(parameters, args, used, typeof(UUID), sessionUuid, "session")) continue;
                if (!FillInstantMessageArgument(parameters, args, used, typeof(InstantMessageDialog), dialog)) continue;
                if (!FillInstantMessageArgument(parameters, args, used, typeof(InstantMessageOnline), InstantMessageOnline.Online)) continue;
                if (!FillInstantMessageArgument(parameters, args, used, typeof(Vector3), Vector3.Zero)) continue;
                if (!FillInstantMessageArgument(parameters, args, used, typeof(byte[]), bucket)) continue;

                for (int i = 0; i < parameters.Length; i++)
                {
                    if (used[i])
                    {
                        continue;
                    }

                    if (parameters[i].ParameterType == typeof(UUID))
                    {
                        args[i] = UUID.Zero;
                        used[i] = true;
                    }
                }

                // An overload is invoked only when all nine slots are filled; any parameter of a
                // type not handled above leaves a slot unused, and the overload is skipped without
                // error.
                if (used.All(x => x))
                {
                    method.Invoke(self, args!);
                    StatusChanged?.Invoke($"[party-debug] InstantMessage {dialog} used overload: {DescribeMethod(method)}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = ex is TargetInvocationException tie && tie.InnerException != null
                    ? tie.InnerException.Message
                    : ex.Message;
            }
        }

        if (String.IsNullOrWhiteSpace(error))
        {
            string candidates = String.Join(", ", methods.Select(DescribeMethod).Take(8));
            error = String.IsNullOrWhiteSpace(candidates)
                ? "No public InstantMessage overloads were found."
                : "No supported 9-argument InstantMessage overload matched. Candidates: " + candidates;
        }

        return false;
    }

    /// <summary>
    /// A first pass picks the first unused parameter of the given type whose name contains any
    /// hint, matched case-insensitively as a substring. A second pass takes the first unused
    /// parameter of that type whatever its name. Returning false, when no unused parameter of that
    /// type is left, makes the caller skip the overload.
    /// </summary>
    private static bool FillInstantMessageArgument(ParameterInfo[] parameters, object?[] args, bool[] used, Type type, object? value, params string[] nameHints)
    {
        if (nameHints != null && nameHints.Length > 0)
        {
            for (int i = 0; i < parameters.Length; i++)
            {
                if (used[i] || parameters[i].ParameterType != type)
                {
                    continue;
                }

                string name = parameters[i].Name ?? String.Empty;
                if (nameHints.Any(h => name.Contains(h, StringComparison.OrdinalIgnoreCase)))
                {
                    args[i] = value;
                    used[i] = true;
                    return true;
                }
            }
        }

        for (int i = 0; i < parameters.Length; i++)
        {
            if (used[i] || parameters[i].ParameterType != type)
            {
                continue;
            }

            args[i] = value;
            used[i] = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts a method as conference-like only when its name contains Session, Conference or
    /// Invite (in any case) and at least one parameter is a UUID collection as IsUuidCollectionType
    /// defines it.
    /// </summary>
    private static bool LooksLikePartySessionMethod(MethodInfo method)
    {
        string name = method.Name;
        bool hasSessionLikeName = name.Contains("Session", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Conference", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Invite", StringComparison.OrdinalIgnoreCase);

        return hasSessionLikeName && method.GetParameters().Any(p => IsUuidCollectionType(p.ParameterType));
    }

    /// <summary>
    /// Fills each parameter by its type alone. UUID collections get the avatar ids, every string
    /// gets displayName, every UUID gets sessionUuid, bools get true, and CancellationToken gets
    /// None. The first parameter of any other type makes it return false with an empty args array.
    /// </summary>
    private static bool TryBuildPartySessionArguments(MethodInfo method, IReadOnlyList<UUID> avatarUuids, string displayName, UUID sessionUuid, out object?[] args)
    {
        ParameterInfo[] parameters = method.GetParameters();
        args = new object?[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            Type type = parameters[i].ParameterType;

            if (IsUuidCollectionType(type))
            {
                args[i] = BuildUuidCollectionArgument(type, avatarUuids);
                continue;
            }

            if (type == typeof(string))
            {
                args[i] = displayName;
                continue;
            }

            if (type == typeof(UUID))
            {
                args[i] = sessionUuid;
                continue;
            }

            if (type == typeof(bool))
            {
                args[i] = true;
                continue;
            }

            if (type == typeof(CancellationToken))
            {
                args[i] = CancellationToken.None;
                continue;
            }

            args = Array.Empty<object?>();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Recognises UUID arrays, the listed list and enumerable types, and any generic type with a
    /// single UUID argument that is enumerable. For example, HashSet&lt;UUID&gt; passes, while
    /// Nullable&lt;UUID&gt;, which is not enumerable, does not.
    /// </summary>
    private static bool IsUuidCollectionType(Type type)
    {
        if (type == typeof(UUID[]))
        {
            return true;
        }

        if (type == typeof(List<UUID>)
            || type == typeof(IList<UUID>)
            || type == typeof(IEnumerable<UUID>)
            || type == typeof(IReadOnlyList<UUID>))
        {
            return true;
        }

        if (type.IsArray && type.GetElementType() == typeof(UUID))
        {
            return true;
        }

        if (type.IsGenericType)
        {
            Type[] genericArgs = type.GetGenericArguments();
            if (genericArgs.Length == 1 && genericArgs[0] == typeof(UUID))
            {
                return typeof(IEnumerable).IsAssignableFrom(type) || typeof(IEnumerable<UUID>).IsAssignableFrom(type);
            }
        }

        return false;
    }

    /// <summary>
    /// Always returns a new collection built from the input: an array, a List&lt;UUID&gt;, or, for a
    /// type a list does not fit, that collection (a HashSet&lt;UUID&gt; for a set interface). If it
    /// cannot be created, it falls back to an array.
    /// </summary>
    private static object BuildUuidCollectionArgument(Type type, IReadOnlyList<UUID> avatarUuids)
    {
        // This covers multi-dimensional UUID arrays too, which get a plain one-dimensional array.
        if (type.IsArray)
        {
            return avatarUuids.ToArray();
        }

        if (type == typeof(List<UUID>)
            || type == typeof(IList<UUID>)
            || type == typeof(IEnumerable<UUID>)
            || type == typeof(IReadOnlyList<UUID>))
        {
            return avatarUuids.ToList();
        }

        try
        {
            // A set or other concrete collection is built from the ids by its own constructor.
            if (!type.IsAssignableFrom(typeof(List<UUID>)))
                return Activator.CreateInstance(type.IsInterface ? typeof(HashSet<UUID>) : type, avatarUuids.ToList())!;

            // This is reached for types that a List<UUID> can be assigned to but that are not
            // among the types checked above, such as ICollection<UUID>.
            Type listType = typeof(List<>).MakeGenericType(typeof(UUID));
            IList list = (IList)Activator.CreateInstance(listType)!;
            foreach (UUID uuid in avatarUuids)
            {
                list.Add(uuid);
            }
            return list;
        }
        catch
        {
            return avatarUuids.ToArray();
        }
    }

    /// <summary>
    /// Runs in the background and does not block the caller. After the delay, it logs a notice only
    /// if no traffic was recorded in _partySessionsWithTraffic under the full id or under the id as
    /// returned by ShortenId. It never closes anything, and any exception, including one from a
    /// StatusChanged handler, is swallowed.
    /// </summary>
    private void SchedulePartyChatSessionTimeout(string displayName, int avatarCount, string methodName, string sessionId, TimeSpan timeout)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(timeout).ConfigureAwait(false);

                string shortId = ShortenId(sessionId);
                if (_partySessionsWithTraffic.Contains(sessionId) || _partySessionsWithTraffic.Contains(shortId))
                {
                    return;
                }

                StatusChanged?.Invoke($"[party] No matching party traffic was observed for {displayName} after {(int)timeout.TotalSeconds} seconds on session {ShortenId(sessionId)}. The tab remains open, but this only means Quick SL has not seen grid traffic for that session yet.");
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Never waits. A task still running, faulted or cancelled gives an empty string, as does a
    /// task type without a public Result or one whose read throws. A completed task's Result, or
    /// any other value, is passed to ExtractSessionId.
    /// </summary>
    private static string ExtractImmediatePartySessionId(object? rawResult)
    {
        if (rawResult == null)
        {
            return String.Empty;
        }

        if (rawResult is Task task)
        {
            if (!task.IsCompleted || task.IsFaulted || task.IsCanceled)
            {
                return String.Empty;
            }

            PropertyInfo? resultProperty = task.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);
            if (resultProperty == null)
            {
                return String.Empty;
            }

            try
            {
                return ExtractSessionId(resultProperty.GetValue(task));
            }
            catch
            {
                return String.Empty;
            }
        }

        return ExtractSessionId(rawResult);
    }

    /// <summary>
    /// Unlike ExtractImmediatePartySessionId, this blocks the caller for up to timeout. Values that
    /// are not tasks are returned as they are, with an empty message. For tasks, null is returned
    /// when the wait times out, fails, or finds no Result, and message gives the reason; otherwise
    /// the task's Result is returned.
    /// </summary>
    private static object? ResolveAsyncPartyResult(object? rawResult, TimeSpan timeout, out string message)
    {
        message = String.Empty;
        if (rawResult is not Task task)
        {
            return rawResult;
        }

        message = $"[party] Conference method returned {task.GetType().Name}; waiting up to {(int)timeout.TotalSeconds} seconds for a session id.";
        try
        {
            if (!task.Wait(timeout))
            {
                message = $"[party] Conference task did not complete within {(int)timeout.TotalSeconds} seconds.";
                return null;
            }

            if (task.IsFaulted)
            {
                message = "[party] Conference task failed: " + (task.Exception?.GetBaseException().Message ?? "unknown error");
                return null;
            }

            PropertyInfo? resultProperty = task.GetType().GetProperty("Result", BindingFlags.Instance | BindingFlags.Public);
            if (resultProperty == null)
            {
                message = "[party] Conference task completed but returned no session id.";
                return null;
            }

            object? value = resultProperty.GetValue(task);
            message = "[party] Conference task completed.";
            return value;
        }
        catch (Exception ex)
        {
            message = "[party] Conference task wait failed: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// A non-zero UUID is returned in its text form. Any other value is returned as its ToString
    /// text, but only when that text parses as a GUID; otherwise the result is an empty string.
    /// </summary>
    private static string ExtractSessionId(object? rawResult)
    {
        if (rawResult == null)
        {
            return String.Empty;
        }

        if (rawResult is UUID uuid && uuid != UUID.Zero)
        {
            return uuid.ToString();
        }

        string text = rawResult.ToString() ?? String.Empty;
        return Guid.TryParse(text, out _) ? text : String.Empty;
    }

    /// <summary>
    /// Builds a signature such as InstantMessage(String fromName, UUID target, …) from type short
    /// names and parameter names, which is used only in log and error text.
    /// </summary>
    private static string DescribeMethod(MethodInfo method)
    {
        string parameters = String.Join(", ", method.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name));
        return method.Name + "(" + parameters + ")";
    }

    /// <summary>
    /// Kept as a second entry point; it behaves the same as SendGroupSessionMessageAsync.
    /// </summary>
    public Task SendSessionMessageAsync(string shortSessionId, string message)
    {
        return SendGroupSessionMessageAsync(shortSessionId, message);
    }

    /// <summary>
    /// Not async. Validation failures, an unknown session, and a failed party send are all thrown
    /// directly to the caller rather than placed in the returned task, and the send itself runs
    /// synchronously. Sessions whose last dialog begins with "Party" go through the party path; all
    /// others use InstantMessageGroup with the stored session id.
    /// </summary>
    public Task SendGroupSessionMessageAsync(string shortSessionId, string message)
    {
        if (!IsLoggedIn)
        {
            throw new InvalidOperationException("Not logged in.");
        }

        if (String.IsNullOrWhiteSpace(shortSessionId))
        {
            throw new ArgumentException("Session ID is required.", nameof(shortSessionId));
        }

        if (String.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Message is required.", nameof(message));
        }

        // The key is tried as given first, then trimmed and cut to the first eight characters, the
        // key the IM handler stores sessions under, so either a full or a short id finds the session.
        if (!_activeSessions.TryGetValue(shortSessionId, out ChatSessionInfo? session))
        {
            string fullId = shortSessionId.Trim();
            string shortId = fullId.Length >= 8 ? fullId[..8] : fullId;
            if (!_activeSessions.TryGetValue(shortId, out session))
            {
                throw new InvalidOperationException("Unknown session '" + shortSessionId + "'. Select a recent IM first.");
            }
        }

        UUID sessionUuid = new UUID(session.SessionId);
        string name = AvatarName ?? _client.Self.Name ?? "Quick SL";
        if (session.LastDialog.StartsWith("Party", StringComparison.OrdinalIgnoreCase))
        {
            // The last speaker becomes the fallback IM target when it looks like a UUID; otherwise
            // the target is UUID.Zero, which is used only if InstantMessageGroup fails.
            UUID targetUuid = LooksLikeUuid(session.LastSpeakerId) ? new UUID(session.LastSpeakerId) : UUID.Zero;
            if (!TrySendPartySessionMessage(sessionUuid, targetUuid, message, out string partyError))
            {
                throw new InvalidOperationException("Party follow-up failed: " + partyError);
            }

            StatusChanged?.Invoke("Sent party session message to " + shortSessionId + ": " + message);
            return Task.CompletedTask;
        }

        _client.Self.InstantMessageGroup(name, sessionUuid, message);
        StatusChanged?.Invoke("Sent session message to " + shortSessionId + ": " + message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Throttles per group id string: a second request within 30 seconds of the last is dropped
    /// with a status line. For example, calls at 0 s and 20 s send once, and a call at 31 s sends
    /// again. The timestamp is stored before the attempt, so a request that fails is throttled too.
    /// An empty id does nothing.
    /// </summary>
    public void RequestJoinGroupChat(string groupId)
    {
        if (String.IsNullOrWhiteSpace(groupId))
        {
            return;
        }

        DateTime now = DateTime.UtcNow;
        if (_lastGroupJoinRequestUtc.TryGetValue(groupId, out DateTime lastUtc)
            && (now - lastUtc).TotalSeconds < 30)
        {
            StatusChanged?.Invoke("Group join request throttled: " + groupId);
            return;
        }

        _lastGroupJoinRequestUtc[groupId] = now;

        RefreshKnownGroupMap();
        try
        {
            // The known group is filed under its group id as a session key, which matches
            // SendGroupMessageAsync using the group id as the session UUID.
            if (_knownGroupsById.TryGetValue(groupId, out QuickGroupInfo? knownGroup))
            {
                _groupSessionsBySessionId[groupId] = knownGroup;
            }

            // Parsing the id happens inside the try, so a malformed group id is logged rather than
            // thrown.
            _client.Self.RequestJoinGroupChat(new UUID(groupId));
            StatusChanged?.Invoke("Requested group chat join: " + groupId);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("RequestJoinGroupChat failed: " + ex.Message);
        }
    }


    /// <summary>
    /// The join request can be throttled or fail without stopping the send, because
    /// RequestJoinGroupChat only logs. The message is then sent with the group id as the session
    /// UUID, and the returned task is already completed.
    /// </summary>
    public Task SendGroupMessageAsync(string groupId, string message)
    {
        if (!IsLoggedIn)
        {
            throw new InvalidOperationException("Not logged in.");
        }

        if (String.IsNullOrWhiteSpace(groupId))
        {
            throw new ArgumentException("Group ID is required.", nameof(groupId));
        }

        if (String.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Message is required.", nameof(message));
        }

        // Group chat first needs the client to join/request the group chat session.
        RequestJoinGroupChat(groupId);

        UUID groupSessionUuid = new UUID(groupId);
        string name = AvatarName ?? _client.Self.Name ?? "Quick SL";

        _client.Self.InstantMessageGroup(name, groupSessionUuid, message);
        StatusChanged?.Invoke("Sent group message attempt to " + groupId + ": " + message);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sending is left to TrySendDirectByReflection. When that reports no usable overload, a status
    /// line is logged and NotSupportedException is thrown directly, as the validation errors also
    /// are.
    /// </summary>
    public Task SendDirectMessageAsync(string avatarIdOrName, string message)
    {
        if (!IsLoggedIn)
        {
            throw new InvalidOperationException("Not logged in.");
        }

        if (String.IsNullOrWhiteSpace(avatarIdOrName))
        {
            throw new ArgumentException("Avatar target is required.", nameof(avatarIdOrName));
        }

        if (String.IsNullOrWhiteSpace(message))
        {
            throw new ArgumentException("Message is required.", nameof(message));
        }

        if (TrySendDirectByReflection(avatarIdOrName, message))
        {
            StatusChanged?.Invoke("Sent direct IM attempt to " + avatarIdOrName + ": " + message);
            return Task.CompletedTask;
        }

        StatusChanged?.Invoke("Direct IM send overload was not found in this LibreMetaverse build.");
        throw new NotSupportedException("Direct IM by friend selection is not wired for this LibreMetaverse build yet.");
    }
}
