/*
 * Wraps one GridClient for a chat-centred session. It turns incoming instant messages and local
 * chat into conversation-keyed events, and records each IM session in a dictionary. Instant
 * messages are routed to an active party stream, a group notice, a known group, a group-like
 * session, or a person, in that order of precedence. Money, balance and object update events are
 * found by reflection and bound through delegates compiled from expression trees. Object details
 * go into a cache keyed by UUID and "local:" id, guarded by one lock. An AvatarSitResponse packet
 * callback works with a pending sit request shared under _sitResponseLock, so AgentSit is sent at
 * most once per request.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OpenMetaverse;
using OpenMetaverse.Packets;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
    /// <summary>
    /// The single client that every hook, event and session check in this class goes through.
    /// </summary>
    private readonly GridClient _client = new();
    /// <summary>
    /// Keyed by the short session id, and for party streams also by the full id. It uses the
    /// default comparer, unlike the case-insensitive collections around it.
    /// </summary>
    private readonly Dictionary<string, ChatSessionInfo> _activeSessions = new();
    /// <summary>
    /// Gets both the full and the short session id of any party session that receives an IM.
    /// </summary>
    private readonly HashSet<string> _partySessionsWithTraffic = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, QuickGroupInfo> _knownGroupsById = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, QuickGroupInfo> _groupSessionsBySessionId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _lastGroupJoinRequestUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _pendingGroupNoticeRoutesLock = new();
    private readonly List<PendingGroupNoticeRoute> _pendingGroupNoticeRoutes = new();
    private readonly object _inventoryIndexLock = new();
    private readonly Dictionary<string, QuickInventoryItemInfo> _inventorySearchIndex = new(StringComparer.OrdinalIgnoreCase);
    private Task? _inventoryIndexTask;
    private CancellationTokenSource? _inventoryIndexCts;
    private volatile bool _inventoryIndexRunning;
    private DateTime _lastInventoryCacheSaveUtc = DateTime.MinValue;
    private string? _inventoryApiV3UriText;
    private string? _chatSessionRequestUriText;
    /// <summary>
    /// Null until a money event reports a balance. After that it lets a later event that carries
    /// only a higher balance derive the amount received.
    /// </summary>
    private int? _lastKnownBalance;

    // Sit/Attach response coordination. Keep the request short-lived and in-memory only.
    private readonly object _sitResponseLock = new();
    /// <summary>
    /// Read and updated only under _sitResponseLock in the packet handler. When it is null, an
    /// incoming AvatarSitResponse is only logged.
    /// </summary>
    private PendingSitRequest? _pendingSitRequest;
    /// <summary>
    /// Set only after RegisterCallback succeeds, so a failed registration leaves the flag clear and
    /// a later call can try again.
    /// </summary>
    private bool _sitResponseCallbackRegistered;

    private readonly object _worldObjectCacheLock = new();
    /// <summary>
    /// Case-insensitive cache where one object can sit under its UUID and also under "local:" plus
    /// its local id. Every access takes _worldObjectCacheLock.
    /// </summary>
    private readonly Dictionary<string, CachedWorldObjectInfo> _worldObjectDetails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented under _worldObjectCacheLock each time the object cache is cleared.
    /// </summary>
    private int _actionObjectScanGeneration;
    /// <summary>
    /// True only when at least one object event was actually hooked.
    /// </summary>
    private bool _objectEventHooksRegistered;
    private volatile bool _loginSucceeded;
    private readonly object _sessionHealthLock = new();
    private bool _grabMethodDiagnosticsLogged;
    private CancellationTokenSource? _sessionWatchdogCts;
    private int _failedSessionHealthChecks;

    private readonly object _sitActionLock = new();
    private DateTime _lastSitActionStartedUtc = DateTime.MinValue;
    private static bool s_sitActionGlobalInFlight;
    private static int s_sitActionGlobalSequence;
    private int _sitActionSequence;
    private const int SitFallbackDelayMs = 850;
    private const int SitResponseWatchSeconds = 180;

    public QuickSlSession()
    {
        // The counter is incremented before the typing check, so typing notifications are counted
        // even though they produce no output.
        _client.Self.IM += (_, e) =>
        {
            IncomingImEventCount++;

            // A blank sender name falls back to the sender's UUID text, so fromName is never
            // empty.
            string fromName = string.IsNullOrWhiteSpace(e.IM.FromAgentName)
                ? e.IM.FromAgentID.ToString()
                : e.IM.FromAgentName;

            string message = e.IM.Message ?? string.Empty;
            string dialog = e.IM.Dialog.ToString();
            string sessionId = e.IM.IMSessionID.ToString();
            string fromAgentId = e.IM.FromAgentID.ToString();
            // The first eight characters of the session id, for example "1a2b3c4d" from a full
            // UUID. Shorter ids are used whole. This short form keys _activeSessions and "recent:"
            // conversations.
            string shortSession = sessionId.Length >= 8 ? sessionId[..8] : sessionId;

            // Typing is recognised by the dialog enum's name and returns before any status line or
            // event is raised.
            bool isTyping = dialog.Equals("StartTyping", StringComparison.OrdinalIgnoreCase) ||
                            dialog.Equals("StopTyping", StringComparison.OrdinalIgnoreCase);
            bool isInventoryOfferDialog = IsInventoryOfferDialog(dialog);
            bool isGroupNoticeDialog = IsGroupNoticeDialog(dialog);

            if (isTyping)
                return;

            // OpenMetaverse can expose inventory offers as MessageFromAgent with no text.
            // Do NOT drop those events. Let the inventory detector inspect the raw IM.
            if (string.IsNullOrWhiteSpace(message) && isInventoryOfferDialog)
            {
                message = "Inventory offer received.";
            }
            else if (string.IsNullOrWhiteSpace(message) && isGroupNoticeDialog)
            {
                message = "Group notice received.";
            }
            else if (string.IsNullOrWhiteSpace(message))
            {
                message = "[system] Empty IM event received: dialog=" + dialog + ". If this was an inventory offer, log into a normal viewer and check Recent Items / Inventory.";
            }

            // Logged for every non-typing IM, including marketplace notifications that return just
            // below.
            StatusChanged?.Invoke($"RX IM #{IncomingImEventCount}: dialog={dialog}, from={fromName}, fromId={fromAgentId}, session={sessionId}, messageLen={message.Length}, inventoryLike={isInventoryOfferDialog}, groupNoticeLike={isGroupNoticeDialog}");
            if (isInventoryOfferDialog)
            {
                StatusChanged?.Invoke($"[inventory] Incoming inventory offer-like IM: dialog={dialog}, from={fromName}, bucketLen={GetIncomingImBinaryBucketLength(e.IM)}, message='{message}'");
            }
            if (IsPartyRelatedIncomingIm(dialog, sessionId, shortSession))
            {
                StatusChanged?.Invoke($"[party-debug] RX party-ish IM: dialog={dialog}, from={fromName}, fromId={fromAgentId}, session={sessionId}, bucketLen={GetIncomingImBinaryBucketLength(e.IM)}, messageLen={message.Length}");
            }

            // Marketplace notifications go to the local chat stream with the object flag set. They
            // return before _activeSessions is touched.
            if (IsMarketplaceNotification(fromName, fromAgentId, sessionId, message))
            {
                LocalChatReceivedDetailed?.Invoke("local:local", "Marketplace Notifications", message, true);
                return;
            }

            // Every other IM overwrites the entry for its short session id, so the dictionary
            // keeps only the latest message per session.
            ChatSessionInfo info = new(sessionId, shortSession, fromName, fromAgentId, dialog, message);
            // Resolved before the new info is stored under shortSession.
            var activeParty = ResolvePartySession(sessionId, shortSession);
            _activeSessions[shortSession] = info;

            // OpenMetaverse can deliver or classify an IM service/camera reply on an
            // unexpected session id.  If this new IM comes from the avatar currently
            // attached to the open active-party stream, keep it inside that stream
            // instead of creating a second left-pane thread.
            activeParty ??= ResolvePendingPartySession(sessionId, shortSession);

            var group = ResolveIncomingGroup(dialog, sessionId, fromAgentId, fromName, message);

            string conversationName;
            string conversationKey;
            string visibleMessage = message;

            // Branch precedence: an active party wins over a group notice dialog, which wins over
            // a resolved group, then a group-like dialog, then a plain person.
            if (activeParty is not null)
            {
                _partySessionsWithTraffic.Add(activeParty.SessionId);
                _partySessionsWithTraffic.Add(activeParty.ShortSessionId);
                // A copy marked "PartyActive", stored under both the short and the full id so
                // either key finds it. If the short ids match, it replaces the entry written just
                // above.
                var partyInfo = activeParty with
                {
                    LastDialog = "PartyActive",
                    LastMessage = message
                };
                _activeSessions[activeParty.ShortSessionId] = partyInfo;
                _activeSessions[activeParty.SessionId] = partyInfo;
                // The conversation keeps the party's LastSpeakerName as its title. The actual
                // sender's name is carried inside the message text instead.
                conversationName = activeParty.LastSpeakerName;
                conversationKey = $"recent:{activeParty.ShortSessionId}";
                visibleMessage = FormatIncomingSpeakerMessage(fromName, message);
            }
            else if (isGroupNoticeDialog)
            {
                // Solo/longstanding/explicit group notice. Never fabricate Delivery
                // Status, Lost and Found, or Inventory wrappers here.
                conversationName = group?.Name ?? (string.IsNullOrWhiteSpace(fromName) ? "Group Notice" : fromName);
                // A resolved group gives "group:<id>". Otherwise the key is "group-notice:" plus
                // whatever SanitizeConversationKey returns for the name and short session.
                conversationKey = group is not null ? $"group:{group.Id}" : $"group-notice:{SanitizeConversationKey(conversationName, shortSession)}";
                visibleMessage = FormatIncomingGroupNoticeMessage(conversationName, fromName, message, e.IM);
            }
            else if (group is not null)
            {
                conversationName = group.Name;
                conversationKey = $"group:{group.Id}";
                visibleMessage = FormatIncomingSpeakerMessage(fromName, message);
            }
            else if (IsGroupLikeDialog(dialog))
            {
                // For example "Group Chat 1a2b3c4d". The key uses the full session id, so two
                // sessions sharing a short prefix stay separate.
                conversationName = "Group Chat " + shortSession;
                conversationKey = $"group-session:{sessionId}";
                visibleMessage = FormatIncomingSpeakerMessage(fromName, message);
            }
            else
            {
                // A MessageFromAgent or inventory offer from agent X gets "friend:X". Any other
                // dialog falls back to "recent:" plus the short session.
                conversationName = fromName;
                // Private IMs and inventory offers are keyed by person.
                // Inventory replies must appear inside that same conversation.
                conversationKey = (dialog.Equals("MessageFromAgent", StringComparison.OrdinalIgnoreCase) || isInventoryOfferDialog) &&
                                  !string.IsNullOrWhiteSpace(fromAgentId)
                    ? $"friend:{fromAgentId}"
                    : $"recent:{shortSession}";

                // Only this branch reformats inventory offers. In the party and group branches an
                // offer keeps the speaker or notice format, but is still routed as an inventory
                // line below.
                if (isInventoryOfferDialog)
                {
                    visibleMessage = FormatIncomingInventoryMessage(dialog, message, e.IM);
                }
            }

            // Inventory offers raise only InventoryConversationLine with a timestamped line.
            // Everything else raises the plain IM event and then the detailed one.
            if (isInventoryOfferDialog)
            {
                // Uses the local clock and the long time pattern ("T") of the current culture.
                string inventoryLine = $"[{DateTime.Now:T}] {conversationName}: {visibleMessage}";
                InventoryConversationLine?.Invoke(conversationKey, conversationName, inventoryLine);
                StatusChanged?.Invoke($"[inventory] Visible inventory offer line routed to {conversationName}: dialog={dialog}, key={conversationKey}");
            }
            else
            {
                InstantMessageReceived?.Invoke(conversationName, visibleMessage);
                InstantMessageReceivedDetailed?.Invoke(conversationKey, conversationName, visibleMessage);
            }
        };

        // Local chat always uses key "local:local". The object flag is true only when the source
        // type's name is "Object", and blank messages raise nothing.
        _client.Self.ChatFromSimulator += (_, e) =>
        {
            string fromName = string.IsNullOrWhiteSpace(e.FromName) ? "Unknown" : e.FromName;
            string message = e.Message ?? string.Empty;
            if (string.IsNullOrWhiteSpace(message)) return;

            string sourceType = e.SourceType.ToString();
            bool isObject = sourceType.Equals("Object", StringComparison.OrdinalIgnoreCase);

            LocalChatReceivedDetailed?.Invoke("local:local", fromName, message, isObject);
            StatusChanged?.Invoke($"Local chat metadata: sourceType={sourceType}, from={fromName}, messageLen={message.Length}");
        };

        SubscribeMoneyEvents();
        RegisterSitResponseCallback();
        RegisterObjectUpdateHooks();
    }

    /// <summary>
    /// False when Network is null as well as when it reports disconnected.
    /// </summary>
    public bool IsNetworkConnected => _client.Network?.Connected == true;
    /// <summary>
    /// Needs both the login flag and non-zero agent and session ids. IsLoggedIn is just another
    /// name for this.
    /// </summary>
    public bool HasLoginSession => _loginSucceeded && HasAgentSessionIdentity();
    public bool IsLoggedIn => HasLoginSession;
    public string? AvatarName { get; private set; }
    public string? LastLoginErrorKey { get; private set; }
    public string? LastLoginMessage { get; private set; }
    public string? LastMfaHash { get; private set; }

    /// <summary>
    /// Any exception while reading Self is treated as having no identity, so callers never see a
    /// throw from this check.
    /// </summary>
    private bool HasAgentSessionIdentity()
    {
        try
        {
            AgentManager self = _client.Self;
            if (self is null)
                return false;

            // After logout, OpenMetaverse can briefly keep a dead session while
            // Network.Connected still reports true. Require real agent and session ids.
            return self.AgentID != UUID.Zero && self.SessionID != UUID.Zero;
        }
        catch
        {
            return false;
        }
    }

    public int IncomingImEventCount { get; private set; }

    /// <summary>
    /// Produces text such as "network connected; agent session missing", which can show the two
    /// checks disagreeing.
    /// </summary>
    public string ConnectionSummary
    {
        get
        {
            string network = IsNetworkConnected ? "network connected" : "network reports disconnected";
            string agent = HasAgentSessionIdentity() ? "agent session present" : "agent session missing";
            return $"{network}; {agent}";
        }
    }

    /// <summary>
    /// Returns the same dictionary the IM handler writes to, not a snapshot.
    /// </summary>
    public IReadOnlyDictionary<string, ChatSessionInfo> ActiveSessions => _activeSessions;

    public event Action<string>? StatusChanged;
    public event Action<string, string>? InstantMessageReceived;
    /// <summary>
    /// Arguments are conversation key, conversation name, then the formatted message.
    /// </summary>
    public event Action<string, string, string>? InstantMessageReceivedDetailed;
    /// <summary>
    /// Arguments are conversation key, speaker name, message, then whether the speaker is an
    /// object.
    /// </summary>
    public event Action<string, string, string, bool>? LocalChatReceivedDetailed;
    public event Action<int>? BalanceChanged;
    /// <summary>
    /// Arguments are source id, source name, positive amount, then description.
    /// </summary>
    public event Action<string, string, int, string>? MoneyReceivedDetailed;
    /// <summary>
    /// Arguments are conversation key, conversation name, then a ready-made timestamped line.
    /// </summary>
    public event Action<string, string, string>? InventoryConversationLine;

    /// <summary>
    /// Tries six candidate event names on the client's Objects member. Names the type lacks are
    /// skipped silently. The flag is set only if at least one hook succeeds, so a later call with
    /// none hooked tries again.
    /// </summary>
    private void RegisterObjectUpdateHooks()
    {
        if (_objectEventHooksRegistered)
            return;

        try
        {
            object? objects = GetClientMember("Objects");
            if (objects is null)
                return;

            int hooked = 0;
            string[] updateEventNames =
            {
                "OnObjectUpdate",
                "ObjectUpdate",
                "ObjectUpdated",
                "ObjectProperties",
                "OnObjectProperties",
                "ObjectPropertiesUpdated"
            };

            foreach (string eventName in updateEventNames)
            {
                // For example "ObjectPropertiesUpdated" goes to the properties handler, while
                // "ObjectUpdated" goes to the update handler.
                bool propertyEvent = eventName.Contains("Propert", StringComparison.OrdinalIgnoreCase);
                if (TryHookObjectEvent(objects, eventName, propertyEvent ? HandleObjectPropertiesEvent : HandleObjectUpdateEvent))
                    hooked++;
            }

            _objectEventHooksRegistered = hooked > 0;
            if (_objectEventHooksRegistered)
                StatusChanged?.Invoke($"[actions] Object update/property hooks active ({hooked}).");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("[actions] Object hook setup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns false instead of throwing when the event is missing or reflection fails.
    /// </summary>
    private bool TryHookObjectEvent(object source, string eventName, Action<object?> handler)
    {
        try
        {
            EventInfo? evt = source.GetType().GetEvent(eventName, BindingFlags.Instance | BindingFlags.Public);
            Type? handlerType = evt?.EventHandlerType;
            if (evt is null || handlerType is null)
                return false;

            Delegate del = BuildObjectEventDelegate(handlerType, handler);
            evt.AddEventHandler(source, del);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a delegate of the event's exact type whose body passes only its last parameter,
    /// converted to object, to the handler. For (sender, e) the handler receives e. With no
    /// parameters it receives null. The result is compiled once per hooked event.
    /// </summary>
    private static Delegate BuildObjectEventDelegate(Type eventHandlerType, Action<object?> handler)
    {
        MethodInfo invokeMethod = eventHandlerType.GetMethod("Invoke") ?? throw new InvalidOperationException("Event handler has no Invoke method.");
        ParameterExpression[] parameters = invokeMethod.GetParameters()
            .Select(p => Expression.Parameter(p.ParameterType, p.Name ?? "arg"))
            .ToArray();

        Expression eventArgs = parameters.Length == 0
            ? Expression.Constant(null, typeof(object))
            : Expression.Convert(parameters[^1], typeof(object));
        InvocationExpression invokeHandler = Expression.Invoke(Expression.Constant(handler), eventArgs);
        return Expression.Lambda(eventHandlerType, invokeHandler, parameters).Compile();
    }

    /// <summary>
    /// Tries the candidate member names in order and falls back to the event args themselves. It
    /// passes requestDetails true, so update events may trigger a details request.
    /// </summary>
    private void HandleObjectUpdateEvent(object? eventArgs)
    {
        try
        {
            object? prim = GetMemberValue(eventArgs, "Prim")
                ?? GetMemberValue(eventArgs, "Primitive")
                ?? GetMemberValue(eventArgs, "Object")
                ?? GetMemberValue(eventArgs, "Obj")
                ?? eventArgs;
            CacheWorldObjectFromEvent(prim, requestDetails: true);
        }
        catch
        {
            // Object caching is opportunistic.
        }
    }

    /// <summary>
    /// Passes requestDetails false, so property events only refresh the cache and never ask for
    /// more details.
    /// </summary>
    private void HandleObjectPropertiesEvent(object? eventArgs)
    {
        try
        {
            object? properties = GetMemberValue(eventArgs, "Properties")
                ?? GetMemberValue(eventArgs, "ObjectProperties")
                ?? GetMemberValue(eventArgs, "ObjectPropertiesData")
                ?? GetMemberValue(eventArgs, "Data")
                ?? eventArgs;
            CacheWorldObjectFromEvent(properties, requestDetails: false);
        }
        catch
        {
            // Properties are opportunistic. Do not let object cache work
            // break the live session.
        }
    }

    /// <summary>
    /// Called from the constructor. The flag guards against registering the same callback twice.
    /// </summary>
    private void RegisterSitResponseCallback()
    {
        if (_sitResponseCallbackRegistered)
            return;

        try
        {
            _client.Network.RegisterCallback(PacketType.AvatarSitResponse, OnAvatarSitResponsePacket);
            _sitResponseCallbackRegistered = true;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Sit response callback hook failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The request is read, and AgentSitSent claimed, inside the lock, so two responses for one
    /// request send AgentSit at most once. Logging and sending happen after the lock is released.
    /// With no pending request, responseMs stays -1 and only a notice is logged.
    /// </summary>
    private void OnAvatarSitResponsePacket(object? sender, PacketReceivedEventArgs e)
    {
        try
        {
            if (e.Packet is not AvatarSitResponsePacket)
                return;

            PendingSitRequest? req;
            bool sendAgentSit = false;
            bool alreadySent = false;
            double responseMs = -1;

            lock (_sitResponseLock)
            {
                req = _pendingSitRequest;
                if (req is not null)
                {
                    responseMs = (DateTime.UtcNow - req.RequestSentUtc).TotalMilliseconds;
                    alreadySent = req.AgentSitSent;

                    if (req.AllowAgentSitOnResponse && !req.AgentSitSent)
                    {
                        req.AgentSitSent = true;
                        sendAgentSit = true;
                    }
                }
            }

            if (req is not null)
            {
                // For example, an elapsed 1250 ms is logged as 1.250s.
                StatusChanged?.Invoke($"[sit] R96: AvatarSitResponse received for {req.Label} after {responseMs / 1000d:0.000}s. AgentSit already sent={alreadySent}.");
            }
            else
            {
                StatusChanged?.Invoke("[sit] R96: AvatarSitResponse received from simulator, but no active pending sit request was registered.");
            }

            // TrySetResult leaves an already completed result as it is, so a repeated response for
            // the same request does not throw.
            req?.ResponseSeen.TrySetResult(true);

            if (sendAgentSit)
            {
                if (TrySendAgentSitOnly(out string sendErr))
                    StatusChanged?.Invoke("[sit] R96: AgentSit sent immediately after AvatarSitResponse for " + (req?.Label ?? "selected object") + ".");
                else
                    StatusChanged?.Invoke("[sit] R96: AgentSit after AvatarSitResponse failed: " + sendErr);
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("[sit] AvatarSitResponse handler error: " + ex.Message);
        }
    }

    /// <summary>
    /// Skips null, strings and anything LooksLikeAvatarObject accepts. It needs a UUID or a local
    /// id, stores the object under every key it has, and asks for details only on update events
    /// that carry a local id.
    /// </summary>
    private void CacheWorldObjectFromEvent(object? entry, bool requestDetails)
    {
        if (entry is null || entry is string)
            return;

        string typeName = entry.GetType().Name;
        if (LooksLikeAvatarObject(entry, typeName))
            return;

        // Candidate member names are handed to GetStringMember in this order.
        string id = GetStringMember(entry,
            "UUID", "Uuid", "ObjectID", "ObjectId", "FullID", "FullId", "ID", "Id");
        string localId = GetStringMember(entry,
            "LocalID", "LocalId", "LocalIdCode", "LocalIDCode", "LocalIDNumber", "LocalIdNumber");

        if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(localId))
            return;

        string name = GetObjectDisplayName(entry);
        string description = GetObjectDescription(entry);
        double distance = TryGetDistanceFromSelf(entry);
        string technicalType = GetObjectTechnicalType(entry, typeName);

        var cached = new CachedWorldObjectInfo
        {
            Id = id ?? string.Empty,
            LocalId = localId ?? string.Empty,
            Name = name,
            Description = description,
            TechnicalType = technicalType,
            DistanceMeters = distance,
            LastSeenUtc = DateTime.UtcNow
        };

        // Both keys are written within one lock acquisition.
        lock (_worldObjectCacheLock)
        {
            if (!string.IsNullOrWhiteSpace(cached.Id))
                MergeCachedWorldObject(cached.Id, cached);

            if (!string.IsNullOrWhiteSpace(cached.LocalId))
                MergeCachedWorldObject("local:" + cached.LocalId, cached);
        }

        // The details request happens after the lock is released.
        if (requestDetails && !string.IsNullOrWhiteSpace(localId))
        {
            TryRequestObjectDetails(entry, id, localId);
        }
    }

    /// <summary>
    /// Callers must hold _worldObjectCacheLock. A new key stores the incoming instance itself, so
    /// one instance can back both its UUID key and its local key. Later merges then change the
    /// shared record.
    /// </summary>
    private void MergeCachedWorldObject(string key, CachedWorldObjectInfo incoming)
    {
        if (!_worldObjectDetails.TryGetValue(key, out CachedWorldObjectInfo? existing))
        {
            _worldObjectDetails[key] = incoming;
            return;
        }

        // Only non-blank text and a positive distance overwrite. An existing name "Chair" survives
        // an incoming blank name, and a distance of 0 keeps the old distance.
        if (!string.IsNullOrWhiteSpace(incoming.Id))
            existing.Id = incoming.Id;
        if (!string.IsNullOrWhiteSpace(incoming.LocalId))
            existing.LocalId = incoming.LocalId;
        if (!string.IsNullOrWhiteSpace(incoming.Name))
            existing.Name = incoming.Name;
        if (!string.IsNullOrWhiteSpace(incoming.Description))
            existing.Description = incoming.Description;
        if (!string.IsNullOrWhiteSpace(incoming.TechnicalType))
            existing.TechnicalType = incoming.TechnicalType;
        if (incoming.DistanceMeters > 0)
            existing.DistanceMeters = incoming.DistanceMeters;
        existing.LastSeenUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Looks up the UUID key first, then "local:" plus the local id. Returns null when neither is
    /// present or both arguments are blank.
    /// </summary>
    private CachedWorldObjectInfo? GetCachedWorldObject(string uuid, string localId)
    {
        lock (_worldObjectCacheLock)
        {
            if (!string.IsNullOrWhiteSpace(uuid) && _worldObjectDetails.TryGetValue(uuid, out CachedWorldObjectInfo? byUuid))
                return byUuid;
            if (!string.IsNullOrWhiteSpace(localId) && _worldObjectDetails.TryGetValue("local:" + localId, out CachedWorldObjectInfo? byLocal))
                return byLocal;
        }
        return null;
    }

    /// <summary>
    /// Removes every cached object and bumps the generation in the same locked step. The log line
    /// is optional.
    /// </summary>
    private void ClearActionObjectState(string reason, bool log = false)
    {
        lock (_worldObjectCacheLock)
        {
            _worldObjectDetails.Clear();
            _actionObjectScanGeneration++;
        }

        if (log)
            StatusChanged?.Invoke("[actions] list cleared (" + reason + "). It will repopulate only from the next live object scan.");
    }

    /// <summary>
    /// Requires the nil UUID text in the agent id, session id or name, plus a non-blank message
    /// containing one of the listed phrases.
    /// </summary>
    private static bool IsMarketplaceNotification(string fromName, string fromAgentId, string sessionId, string message)
    {
        // True only for the nil UUID string after trimming, compared without regard to case.
        bool IsZeroUuid(string? value) => !string.IsNullOrWhiteSpace(value) &&
            value.Trim().Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase);

        if (!(IsZeroUuid(fromAgentId) || IsZeroUuid(sessionId) || IsZeroUuid(fromName)))
            return false;

        if (string.IsNullOrWhiteSpace(message))
            return false;

        return message.Contains("Marketplace", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Marketplace store", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("has purchased the following item", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("You received L$", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scans every public instance event on Self whose name contains "Money" or "Balance" and has a
    /// two-parameter handler. Each one is bound to HandleMoneyEvent with its event name baked in. A
    /// failure on one event is logged and the scan goes on.
    /// </summary>
    private void SubscribeMoneyEvents()
    {
        try
        {
            AgentManager agent = _client.Self;
            Type type = agent.GetType();

            foreach (EventInfo evt in type.GetEvents(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!evt.Name.Contains("Money", StringComparison.OrdinalIgnoreCase) &&
                    !evt.Name.Contains("Balance", StringComparison.OrdinalIgnoreCase))
                    continue;

                Type? handlerType = evt.EventHandlerType;
                if (handlerType is null) continue;

                try
                {
                    ParameterInfo[]? invokeParams = handlerType.GetMethod("Invoke")?.GetParameters();
                    if (invokeParams is null || invokeParams.Length != 2) continue;

                    ParameterExpression senderParam = Expression.Parameter(invokeParams[0].ParameterType, "sender");
                    ParameterExpression argsParam = Expression.Parameter(invokeParams[1].ParameterType, "args");

                    var senderObj = Expression.Convert(senderParam, typeof(object));
                    var argsObj = Expression.Convert(argsParam, typeof(object));

                    // NonPublic is needed to find the private HandleMoneyEvent. The null-forgiving
                    // operator assumes the method exists.
                    var call = Expression.Call(
                        Expression.Constant(this),
                        typeof(QuickSlSession).GetMethod(nameof(HandleMoneyEvent), BindingFlags.Instance | BindingFlags.NonPublic)!,
                        senderObj,
                        argsObj,
                        Expression.Constant(evt.Name));

                    Delegate del = Expression.Lambda(handlerType, call, senderParam, argsParam).Compile();
                    evt.AddEventHandler(agent, del);
                    StatusChanged?.Invoke("Money event hooked: " + evt.Name);
                }
                catch (Exception ex)
                {
                    StatusChanged?.Invoke("Money event hook failed for " + evt.Name + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Money event scan failed: " + ex.Message);
        }
    }

    /// <summary>
    /// For "Some Resident paid you L$25 for an item" it gives ("Some Resident", 25). The lazy name
    /// stops at the first " paid you". Digits too large for int give a null amount.
    /// </summary>
    private static (string? name, int? amount) TryParsePaidYouDescription(string? description)
    {
        if (string.IsNullOrWhiteSpace(description)) return (null, null);
        Match match = Regex.Match(
            description.Trim(),
            @"^(?<name>.+?)\s+paid\s+you\s+L\$\s*(?<amount>\d+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        if (!match.Success) return (null, null);

        string? name = match.Groups["name"].Value.Trim();
        int? amount = int.TryParse(match.Groups["amount"].Value, out int parsed) ? parsed : null;
        return (string.IsNullOrWhiteSpace(name) ? null : name, amount);
    }

    /// <summary>
    /// Reads balance, amount, name, id and description from the first matching member names. It
    /// fills gaps from the parsed description and then from a balance increase, stores the new
    /// balance, and raises MoneyReceivedDetailed only for a positive amount.
    /// </summary>
    private void HandleMoneyEvent(object? sender, object? args, string eventName)
    {
        try
        {
            int? balance = ReadIntMember(args, "Balance")
                ?? ReadIntMember(args, "MoneyBalance")
                ?? ReadIntMember(args, "NewBalance")
                ?? ReadIntMember(args, "AgentBalance")
                ?? ReadIntMember(args, "UpdatedBalance");

            int? delta = ReadIntMember(args, "Delta")
                ?? ReadIntMember(args, "Amount")
                ?? ReadIntMember(args, "TransactionAmount")
                ?? ReadIntMember(args, "Money")
                ?? ReadIntMember(args, "Credit")
                ?? ReadIntMember(args, "Payment");

            // An empty but present member such as SourceName "" ends this chain. The whitespace
            // check below then still replaces it with a name parsed from the description.
            string sourceName =
                ReadStringMember(args, "SourceName") ??
                ReadStringMember(args, "FromName") ??
                ReadStringMember(args, "PayerName") ??
                ReadStringMember(args, "AgentName") ??
                ReadStringMember(args, "AvatarName") ??
                ReadStringMember(args, "Name") ??
                "Unknown";

            string sourceId =
                ReadStringMember(args, "SourceID") ??
                ReadStringMember(args, "SourceId") ??
                ReadStringMember(args, "FromID") ??
                ReadStringMember(args, "FromId") ??
                ReadStringMember(args, "PayerID") ??
                ReadStringMember(args, "PayerId") ??
                ReadStringMember(args, "AgentID") ??
                ReadStringMember(args, "AgentId") ??
                "";

            string description =
                ReadStringMember(args, "Description") ??
                ReadStringMember(args, "TransactionInfo") ??
                ReadStringMember(args, "Message") ??
                ReadStringMember(args, "ItemDescription") ??
                "";

            // Pay notifications are often structured like:
            // "<name> paid you L$2". Use that as a fallback whenever
            // LibreMetaverse gives a sender UUID but no readable display name.
            (string? descriptionName, int? descriptionAmount) = TryParsePaidYouDescription(description);
            if ((string.IsNullOrWhiteSpace(sourceName) || sourceName.Equals("Unknown", StringComparison.OrdinalIgnoreCase)) &&
                !string.IsNullOrWhiteSpace(descriptionName))
            {
                sourceName = descriptionName;
            }
            if (!delta.HasValue && descriptionAmount.HasValue)
                delta = descriptionAmount.Value;

            // With a last known balance of 100 and a new one of 130 and no reported amount, the
            // delta becomes 30. A decrease, or a first event with no previous balance, derives
            // nothing.
            if (!delta.HasValue &&
                balance.HasValue &&
                _lastKnownBalance.HasValue &&
                balance.Value > _lastKnownBalance.Value)
            {
                delta = balance.Value - _lastKnownBalance.Value;
            }

            if (balance.HasValue)
            {
                // Updated only after the derivation above, so that comparison uses the previous
                // balance.
                _lastKnownBalance = balance.Value;
                BalanceChanged?.Invoke(balance.Value);
            }

            StatusChanged?.Invoke($"Money event: {eventName}, balance={balance?.ToString() ?? "?"}, delta={delta?.ToString() ?? "?"}, source={sourceName}, sourceId={sourceId}");

            if (delta.HasValue && delta.Value > 0)
            {
                MoneyReceivedDetailed?.Invoke(sourceId, sourceName, delta.Value, description);
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Money event parse failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A uint or long is truncated without an overflow check, so long 4294967297 becomes 1. Other
    /// types are parsed from ToString. A missing member or any exception gives null.
    /// </summary>
    private static int? ReadIntMember(object? source, string name)
    {
        try
        {
            object? value = GetMemberValue(source, name);
            if (value is null) return null;
            if (value is int i) return i;
            if (value is uint u) return unchecked((int)u);
            if (value is long l) return unchecked((int)l);
            if (int.TryParse(value.ToString(), out int parsed)) return parsed;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the member's ToString text, which can be empty rather than null. A missing member or
    /// a thrown exception gives null.
    /// </summary>
    private static string? ReadStringMember(object? source, string name)
    {
        try
        {
            object? value = GetMemberValue(source, name);
            return value?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
