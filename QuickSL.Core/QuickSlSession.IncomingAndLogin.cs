/*
 * Handles incoming instant-message formatting, group-notice routing, login and a few world queries
 * for the session on top of OpenMetaverse. Much of it uses reflection, so it keeps working when
 * library builds name their members differently. Incoming text is first stripped of a
 * parenthesised prefix, then shaped into a speaker, inventory or group-notice line. Group notices
 * are matched to a group by checking, in order, a session-id cache, the known-group map, a
 * short-lived list of locally sent notices, and finally the group name. LoginAsync checks its
 * input and logs in on a worker thread, then requests the balance and groups and starts the
 * watchdog. Friend, avatar and object lists are gathered into case-insensitive id dictionaries,
 * then filtered and sorted.
 */
using System.Reflection;
using System.Runtime;
using System.Linq.Expressions;
using OpenMetaverse;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
    // ---------------------------------------------------------------
    // Balance request (best-effort; method varies between libomv builds)
    // ---------------------------------------------------------------
    public void RequestBalanceUpdate()
    {
        // Any exception is reported through StatusChanged instead of propagating, including one
        // thrown inside the invoked method and wrapped by reflection. Login calls this, so a
        // balance failure can never turn a successful login into a failed one.
        try
        {
            var self = _client.Self; // OpenMetaverse.AgentManager
            var selfType = self.GetType();
            // Names are tried in this order, and the first one that exists is invoked; later names
            // are not tried even if they also exist.
            var candidates = new[] { "RequestBalance", "RequestMoneyBalance", "RequestMoneyBalanceAsync" };
            foreach (var name in candidates)
            {
                // Type.EmptyTypes limits the lookup to parameterless overloads, so a candidate
                // that only exists with arguments is skipped.
                var m = selfType.GetMethod(name, BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes);
                if (m != null)
                {
                    m.Invoke(self, Array.Empty<object>());
                    StatusChanged?.Invoke($"Requested money balance via {name}.");
                    return;
                }
            }
            StatusChanged?.Invoke("No RequestBalance method found.");
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke("Balance request failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Blank input yields an empty string so callers can drop it. For an emote, speaker "Ann" with
    /// "/me waves " becomes "Ann waves"; plain text becomes "Ann: hello".
    /// </summary>
    private static string FormatIncomingSpeakerMessage(string speakerName, string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return "";

        string cleanedMessage = CleanIncomingChatMessage(message);

        if (cleanedMessage.StartsWith("/me ", StringComparison.OrdinalIgnoreCase))
            return $"{speakerName} {cleanedMessage[4..].Trim()}";

        return $"{speakerName}: {cleanedMessage}";
    }


    /// <summary>
    /// The pattern requires an uppercase letter right after "(", at most 24 more non-")"
    /// characters, and whitespace after ")". So "(Whisper) hi" becomes "hi", while "(whisper) hi"
    /// and "(Whisper)hi" stay as they are.
    /// </summary>
    private static string CleanIncomingChatMessage(string message)
    {
        // Strip a leading parenthesised type prefix such as "(Whisper) ".
        return System.Text.RegularExpressions.Regex.Replace(
            message.Trim(),
            @"^\([A-Z][^)]{0,24}\)\s+",
            "",
            System.Text.RegularExpressions.RegexOptions.Compiled).Trim();
    }

    /// <summary>
    /// This is a case-insensitive substring test, so any dialog name containing one of these words
    /// counts, for example "InventoryOffered". Null or blank returns false.
    /// </summary>
    private static bool IsInventoryOfferDialog(string dialog)
    {
        if (string.IsNullOrWhiteSpace(dialog)) return false;

        return dialog.Contains("Inventory", StringComparison.OrdinalIgnoreCase)
            || dialog.Contains("TaskInventory", StringComparison.OrdinalIgnoreCase)
            || dialog.Contains("Offered", StringComparison.OrdinalIgnoreCase)
            || dialog.Contains("Give", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsGroupNoticeDialog(string dialog)
    {
        if (string.IsNullOrWhiteSpace(dialog)) return false;

        return dialog.Contains("GroupNotice", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The text is split at the first '|': "Meeting|Tonight at 8" gives subject "Meeting" and body
    /// "Tonight at 8". Without a '|', the whole text becomes the body and there is no subject. The
    /// body goes on its own second line.
    /// </summary>
    private static string FormatIncomingGroupNoticeMessage(string groupName, string senderName, string message, object? im)
    {
        var cleanedMessage = CleanIncomingChatMessage(message);
        var subject = string.Empty;
        var body = cleanedMessage;
        var separator = cleanedMessage.IndexOf('|');
        if (separator >= 0)
        {
            subject = cleanedMessage[..separator].Trim();
            body = cleanedMessage[(separator + 1)..].Trim();
        }

        // A blank group name falls back to "Group" and a blank sender to "unknown". When the
        // sender equals the group name, ignoring case, the ", sent by" part is left out.
        var cleanedGroupName = string.IsNullOrWhiteSpace(groupName) ? "Group" : groupName.Trim();
        var cleanedSenderName = string.IsNullOrWhiteSpace(senderName) ? "unknown" : senderName.Trim();
        var sentByText = cleanedSenderName.Equals(cleanedGroupName, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : $", sent by {cleanedSenderName}";
        var first = string.IsNullOrWhiteSpace(subject)
            ? $"[group notice] Group Notice from {cleanedGroupName}{sentByText}"
            : $"[group notice] Group Notice from {cleanedGroupName}{sentByText}: {subject}";

        return string.IsNullOrWhiteSpace(body)
            ? first
            : $"{first}\n{body}";
    }

    /// <summary>
    /// Each run of characters other than letters, digits, '_', '.' and '-' becomes one '-'. Dashes
    /// are trimmed from the ends and the result is lowercased, so "My Group!" becomes "my-group".
    /// If nothing is left, the fallback is returned as given, neither sanitized nor lowercased.
    /// </summary>
    private static string SanitizeConversationKey(string label, string fallback)
    {
        var source = string.IsNullOrWhiteSpace(label) ? fallback : label;
        var collapsed = System.Text.RegularExpressions.Regex.Replace(source ?? string.Empty, "[^A-Za-z0-9_.-]+", "-")
            .Trim('-');
        return string.IsNullOrWhiteSpace(collapsed) ? fallback : collapsed.ToLowerInvariant();
    }

    /// <summary>
    /// The order of checks matters. Accepted and Declined are tested before the general offer
    /// words, so "InventoryAccepted" reports an acceptance, not an offer. When a binary payload is
    /// present, the text tells the user to use another viewer.
    /// </summary>
    private static string FormatIncomingInventoryMessage(string dialog, string message, object? im = null)
    {
        var cleanedMessage = CleanIncomingChatMessage(message);
        // A null im counts as having no payload.
        var hasAttachmentPayload = im != null && HasIncomingInventoryAttachmentPayload(im);

        if (dialog.Contains("Accepted", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(cleanedMessage)
                ? "[inventory] Inventory offer accepted."
                : $"[inventory] Accepted: {cleanedMessage}";
        }

        if (dialog.Contains("Declined", StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrWhiteSpace(cleanedMessage)
                ? "[inventory] Inventory offer declined."
                : $"[inventory] Declined: {cleanedMessage}";
        }

        if (dialog.Contains("Offered", StringComparison.OrdinalIgnoreCase)
            || dialog.Contains("Offer", StringComparison.OrdinalIgnoreCase)
            || dialog.Contains("Inventory", StringComparison.OrdinalIgnoreCase)
            || dialog.Contains("Give", StringComparison.OrdinalIgnoreCase))
        {
            if (hasAttachmentPayload)
            {
                // The generic text "Inventory offer received." is treated like a blank message, so
                // the user gets the full guidance instead of that sentence repeated.
                return string.IsNullOrWhiteSpace(cleanedMessage) || cleanedMessage.Equals("Inventory offer received.", StringComparison.OrdinalIgnoreCase)
                    ? "[inventory] Inventory offer received. Quick SL cannot accept/display the item here. Log into a normal viewer and check Recent Items / Inventory."
                    : $"[inventory] Offer received: {cleanedMessage}\n[Please log into a normal viewer and check Recent Items / Inventory to accept or retrieve it.]";
            }

            return string.IsNullOrWhiteSpace(cleanedMessage)
                ? "[inventory] Inventory offer received. Quick SL could not read the item name; log into a normal viewer and check Recent Items / Inventory."
                : $"[inventory] Offer received: {cleanedMessage}";
        }

        // Reached only for dialog names with none of the offer words. The dialog name itself is
        // shown when the message is blank.
        if (hasAttachmentPayload)
        {
            return string.IsNullOrWhiteSpace(cleanedMessage)
                ? $"[inventory] {dialog}: inventory/attachment payload received. Log into a normal viewer and check Inventory."
                : $"[inventory] {cleanedMessage}\n[Inventory/attachment payload present; use a normal viewer if Quick SL cannot display it.]";
        }

        return string.IsNullOrWhiteSpace(cleanedMessage) ? $"[inventory] {dialog}" : $"[inventory] {cleanedMessage}";
    }


    /// <summary>
    /// Member names are tried in order and the first non-null value is used. Only a non-empty byte
    /// array counts; any other type, or a reflection failure, gives false.
    /// </summary>
    private static bool HasIncomingInventoryAttachmentPayload(object im)
    {
        try
        {
            var payload = GetMemberValue(im, "BinaryBucket")
                ?? GetMemberValue(im, "BinaryBucketData")
                ?? GetMemberValue(im, "Bucket")
                ?? GetMemberValue(im, "BinaryData");

            return payload is byte[] bytes && bytes.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static string ExtractIncomingInventoryAttachmentHint(object im)
    {
        return string.Empty;
    }

    /// <summary>
    /// Only an exact "SessionSend" matches, ignoring case.
    /// </summary>
    private bool IsGroupLikeDialog(string dialog)
    {
        return dialog.Equals("SessionSend", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the party session only when its LastDialog is exactly "PartyPending"; any other
    /// party state gives null.
    /// </summary>
    private ChatSessionInfo? ResolvePendingPartySession(string sessionId, string shortSessionId)
    {
        var session = ResolvePartySession(sessionId, shortSessionId);
        return session is not null && session.LastDialog.Equals("PartyPending", StringComparison.OrdinalIgnoreCase)
            ? session
            : null;
    }

    /// <summary>
    /// The full session id is tried before the short id. Each must map to a session whose
    /// LastDialog starts with "Party". A full-id hit with a non-party dialog still falls through to
    /// the short id.
    /// </summary>
    private ChatSessionInfo? ResolvePartySession(string sessionId, string shortSessionId)
    {
        if (!string.IsNullOrWhiteSpace(sessionId) &&
            _activeSessions.TryGetValue(sessionId, out var sessionById) &&
            sessionById.LastDialog.StartsWith("Party", StringComparison.OrdinalIgnoreCase))
        {
            return sessionById;
        }

        if (!string.IsNullOrWhiteSpace(shortSessionId) &&
            _activeSessions.TryGetValue(shortSessionId, out var sessionByShort) &&
            sessionByShort.LastDialog.StartsWith("Party", StringComparison.OrdinalIgnoreCase))
        {
            return sessionByShort;
        }

        return null;
    }

    /// <summary>
    /// True whenever ResolvePartySession finds a party session under either id.
    /// </summary>
    private bool IsPartyRelatedIncomingIm(string dialog, string sessionId, string shortSessionId)
    {
        return ResolvePartySession(sessionId, shortSessionId) is not null;
    }

    /// <summary>
    /// Uses the same member search order as HasIncomingInventoryAttachmentPayload. It returns the
    /// byte length, or Count for any other collection. It returns -1 when nothing is found or
    /// reflection fails, so callers can tell a missing payload (-1) from an empty one (0).
    /// </summary>
    private static int GetIncomingImBinaryBucketLength(object im)
    {
        try
        {
            var payload = GetMemberValue(im, "BinaryBucket")
                ?? GetMemberValue(im, "BinaryBucketData")
                ?? GetMemberValue(im, "Bucket")
                ?? GetMemberValue(im, "BinaryData");

            if (payload is byte[] bytes)
            {
                return bytes.Length;
            }

            if (payload is System.Collections.ICollection collection)
            {
                return collection.Count;
            }
        }
        catch
        {
        }

        return -1;
    }

    /// <summary>
    /// The lookup order is the cache, then known groups (first for sessionId, then fromAgentId),
    /// then pending notice routes, then a name match. A hit below the cache is written back under
    /// sessionId, so later messages in that session resolve from the cache directly.
    /// </summary>
    private QuickGroupInfo? ResolveIncomingGroup(string dialog, string sessionId, string fromAgentId, string fromName, string message)
    {
        // The map is refreshed first because group data can arrive after login, and an id seen now
        // may not have been known at the last refresh.
        RefreshKnownGroupMap();

        foreach (var key in new[] { sessionId, fromAgentId })
        {
            if (string.IsNullOrWhiteSpace(key))
                continue;

            if (_groupSessionsBySessionId.TryGetValue(key, out var cachedGroup))
                return cachedGroup;

            if (_knownGroupsById.TryGetValue(key, out var group))
            {
                if (!string.IsNullOrWhiteSpace(sessionId))
                    _groupSessionsBySessionId[sessionId] = group;
                // Also caches under the matching key itself, which on the second pass is the
                // sender's agent id.
                _groupSessionsBySessionId[key] = group;
                return group;
            }
        }

        // Pending outgoing routes are consulted only for GroupNotice dialogs. Other dialogs go
        // straight to the name match.
        if (IsGroupNoticeDialog(dialog))
        {
            var pendingGroup = ResolvePendingOutgoingGroupNoticeRoute(message);
            if (pendingGroup != null)
            {
                if (!string.IsNullOrWhiteSpace(sessionId))
                    _groupSessionsBySessionId[sessionId] = pendingGroup;
                return pendingGroup;
            }
        }

        if (!string.IsNullOrWhiteSpace(fromName))
        {
            // The comparison ignores case and takes the first match in dictionary order, so two
            // groups with the same name resolve to whichever is enumerated first.
            var group = _knownGroupsById.Values.FirstOrDefault(g => g.Name.Equals(fromName, StringComparison.OrdinalIgnoreCase));
            if (group != null)
            {
                if (!string.IsNullOrWhiteSpace(sessionId))
                    _groupSessionsBySessionId[sessionId] = group;
                return group;
            }
        }

        return null;
    }

    // Viewers sometimes send GroupNotice sends through a transient agent session id.
    // Keep a short-lived route we created locally so the returned echo can be shown
    // under the original Group Notices conversation.
    private QuickGroupInfo? ResolvePendingOutgoingGroupNoticeRoute(string message)
    {
        // The incoming text is cleaned and its whitespace collapsed the same way as the stored
        // routes. Without this, an echo differing only in spacing or a type prefix would not
        // match.
        var now = DateTime.UtcNow;
        var cleaned = CleanIncomingChatMessage(message ?? string.Empty);
        var normalized = NormalizeNoticeRouteText(cleaned);
        lock (_pendingGroupNoticeRoutesLock)
        {
            // Expired routes are removed under the same lock that
            // RegisterPendingOutgoingGroupNoticeRoute uses, since both change the list.
            _pendingGroupNoticeRoutes.RemoveAll(x => x.ExpiresUtc <= now);

            // Walking from the end checks the newest routes first, so the most recently sent
            // matching notice wins.
            for (var i = _pendingGroupNoticeRoutes.Count - 1; i >= 0; i--)
            {
                var pending = _pendingGroupNoticeRoutes[i];
                var pendingText = NormalizeNoticeRouteText(string.IsNullOrWhiteSpace(pending.Subject)
                    ? pending.Body
                    : pending.Subject + "|" + pending.Body);

                // A match is either equal normalized text, where stored text is "Subject|Body" or
                // just the body, or the message containing both a non-blank subject and body. The
                // matched entry is not removed, so repeated echoes within five minutes resolve to
                // the same group.
                if (pendingText.Equals(normalized, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(pending.Subject) && cleaned.Contains(pending.Subject, StringComparison.OrdinalIgnoreCase) &&
                     !string.IsNullOrWhiteSpace(pending.Body) && cleaned.Contains(pending.Body, StringComparison.OrdinalIgnoreCase)))
                {
                    return pending.Group;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A group missing from the known map gets a placeholder with the real id and the name "Group".
    /// Each route expires five minutes after it is registered.
    /// </summary>
    private void RegisterPendingOutgoingGroupNoticeRoute(UUID groupId, string subject, string body)
    {
        try
        {
            RefreshKnownGroupMap();

            var groupIdText = groupId.ToString();
            var group = _knownGroupsById.TryGetValue(groupIdText, out var known)
                ? known
                : new QuickGroupInfo(groupIdText, "Group");

            lock (_pendingGroupNoticeRoutesLock)
            {
                // Expired entries are swept on each add as well, so the list only holds routes
                // from the last five minutes.
                _pendingGroupNoticeRoutes.RemoveAll(x => x.ExpiresUtc <= DateTime.UtcNow);
                _pendingGroupNoticeRoutes.Add(new PendingGroupNoticeRoute(group, subject, body, DateTime.UtcNow.AddMinutes(5)));
            }
        }
        catch
        {
            // Do not break the send path if group metadata is unavailable.
        }
    }

    /// <summary>
    /// Collapses every whitespace run, newlines included, to one space and trims, so "a\n  b" and
    /// "a b" compare equal.
    /// </summary>
    private static string NormalizeNoticeRouteText(string text)
    {
        return System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Entries are added or overwritten by id and never removed, so groups that disappear from
    /// GetGroups stay in the map.
    /// </summary>
    private void RefreshKnownGroupMap()
    {
        try
        {
            foreach (var group in GetGroups())
            {
                if (!string.IsNullOrWhiteSpace(group.Id))
                    _knownGroupsById[group.Id] = group;
            }
        }
        catch
        {
            // Group data can arrive after login; fall back to direct id metadata when available.
        }
    }
// ---------------------------------------------------------------
    // Login
    // ---------------------------------------------------------------
    public Task<bool> LoginAsync(string username, string password, string? mfaCode = null, string? savedMfaHash = null, CancellationToken cancellationToken = default)
    {
        // The cancellation token only gates starting the login task; it is not
        // passed to the underlying GridClient.Network.Login call.
        StatusChanged?.Invoke("Preparing real Second Life login...");
        // These are reset before input checks, so a rejected or failed attempt never shows results
        // from an earlier login.
        LastLoginErrorKey = null;
        LastLoginMessage = null;
        LastMfaHash = null;
        _loginSucceeded = false;
        ClearActionObjectState("login start", log: false);

        if (string.IsNullOrWhiteSpace(username))
        {
            StatusChanged?.Invoke("Username is required.");
            return Task.FromResult(false);
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            StatusChanged?.Invoke("Password is required.");
            return Task.FromResult(false);
        }

        string firstName;
        string lastName;
        // Splits into at most two parts: "Ann Smith" gives Ann / Smith, and "Ann Van Smith" gives
        // Ann / "Van Smith". A single word such as "Ann" gets the last name "Resident".
        var parts = username.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);

        if (parts.Length == 1)
        {
            firstName = parts[0];
            lastName = "Resident";
        }
        else
        {
            firstName = parts[0];
            lastName = parts[1];
        }

        StatusChanged?.Invoke($"Logging in as {firstName} {lastName}...");

        return Task.Run(() =>
        {
            try
            {
                _client.Settings.LOGIN_SERVER = "https://login.agni.lindenlab.com/cgi-bin/login.cgi";

                var loginParams = _client.Network.DefaultLoginParams(
                    firstName,
                    lastName,
                    password,
                    "Quick SL",
                    "0.1"
                );

                loginParams.Start = "last";
                // MFA is always flagged on. A missing code or hash is sent as an empty string, not
                // omitted.
                loginParams.MfaEnabled = true;

                // OpenMetaverse expects MFA Token + MfaHash for XML-RPC login.
                // Token is the numeric code from the authenticator app/Linden email.
                // MfaHash is the trusted-device hash returned by a previous successful MFA login.
                loginParams.Token = mfaCode ?? "";
                loginParams.MfaHash = savedMfaHash ?? "";

                StatusChanged?.Invoke("MFA support enabled for login request.");

                // This is a blocking call, which is why the body runs inside Task.Run. On failure,
                // the reason is read from LoginErrorKey and LoginMessage.
                var success = _client.Network.Login(loginParams);

                if (!success)
                {
                    LastLoginErrorKey = _client.Network.LoginErrorKey;
                    LastLoginMessage = _client.Network.LoginMessage;
                    StatusChanged?.Invoke("Login failed: " + _client.Network.LoginMessage);
                    StatusChanged?.Invoke("Login error key: " + _client.Network.LoginErrorKey);
                    // Only selected fields are printed, and for the MFA hash only whether it is
                    // present, never its value.
                    DumpSafeLoginResponseData();
                    return false;
                }

                // The avatar name comes from the entered name parts, not the server response.
                // Success state is set before the balance, group and watchdog requests that
                // follow.
                AvatarName = firstName + " " + lastName;
                _loginSucceeded = true;
                // Null when there is no response data or no hash. A caller can keep a non-blank
                // value and pass it back as savedMfaHash on the next login.
                LastMfaHash = _client.Network.LoginResponseData?.MfaHash;
                ClearActionObjectState("login complete", log: false);
                StatusChanged?.Invoke($"Logged in as {AvatarName}.");

                if (!string.IsNullOrWhiteSpace(LastMfaHash))
                {
                    StatusChanged?.Invoke("Received MFA hash for future trusted logins.");
                }

                StatusChanged?.Invoke("Waiting for IMs...");
                RequestBalanceUpdate();
                RequestCurrentGroups();
                StartSessionWatchdog();
                return true;
            }
            catch (Exception ex)
            {
                // The exception path records only the message; LastLoginErrorKey stays null from
                // the reset above.
                LastLoginMessage = ex.Message;
                StatusChanged?.Invoke("Login exception: " + ex.Message);
                return false;
            }
        },
        cancellationToken);
    }

    private void DumpSafeLoginResponseData()
    {
        var response = _client.Network.LoginResponseData;
        if (response == null)
        {
            StatusChanged?.Invoke("Login response data: <null>");
            return;
        }

        StatusChanged?.Invoke("Login response data:");
        StatusChanged?.Invoke("  Reason: " + response.Reason);
        StatusChanged?.Invoke("  Message: " + response.Message);
        StatusChanged?.Invoke($"  MfaHash present: {!string.IsNullOrWhiteSpace(response.MfaHash)}");
        StatusChanged?.Invoke("  NextMethod: " + response.NextMethod);
        StatusChanged?.Invoke("  NextUrl: " + response.NextUrl);
        StatusChanged?.Invoke($"  NextDuration: {response.NextDuration}");
    }

    /// <summary>
    /// Checks a public non-indexed instance property first, then a field with the same name. A
    /// throwing getter is swallowed and the field is tried. A null result can mean either that the
    /// member is missing or that its value is null.
    /// </summary>
    private object? GetClientMember(string name)
    {
        var type = _client.GetType();
        var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (prop != null && prop.GetIndexParameters().Length == 0)
        {
            try { return prop.GetValue(_client); }
            catch { }
        }

        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (field != null)
        {
            try { return field.GetValue(_client); }
            catch { }
        }

        return null;
    }


    /// <summary>
    /// The property must be writable, otherwise a same-named field is tried. Returns true only
    /// after a set succeeds; a type mismatch or other exception gives false.
    /// </summary>
    private static bool TrySetMemberValue(object? source, string name, object? value)
    {
        if (source == null) return false;
        var type = source.GetType();

        var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (prop != null && prop.GetIndexParameters().Length == 0 && prop.CanWrite)
        {
            try { prop.SetValue(source, value); return true; } catch { }
        }

        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (field != null)
        {
            try { field.SetValue(source, value); return true; } catch { }
        }

        return false;
    }

    /// <summary>
    /// Null input returns null, so lookups can be chained through missing objects. GetFriends and
    /// GetNearbyActionObjects depend on this.
    /// </summary>
    private static object? GetMemberValue(object? source, string name)
    {
        if (source == null) return null;
        var type = source.GetType();
        var prop = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        if (prop != null && prop.GetIndexParameters().Length == 0)
        {
            try { return prop.GetValue(source); }
            catch { }
        }
        var field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (field != null)
        {
            try { return field.GetValue(source); }
            catch { }
        }
        return null;
    }


    /// <summary>
    /// Live friends are harvested first, then the login buddy list, both into one dictionary keyed
    /// by id without regard to case. Errors are reported, and whatever was gathered before the
    /// error is still returned.
    /// </summary>
    public IReadOnlyList<QuickFriendInfo> GetFriends()
    {
        var byId = new Dictionary<string, QuickFriendInfo>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Prefer the client's live Friends member when present.
            var friendsObj = GetClientMember("Friends");
            if (friendsObj != null)
            {
                HarvestFriends(friendsObj, byId, 0);
            }

            // Fallback only: raw login buddy list can contain stale online=true values.
            // Keep it for names that were not available in the live friend list yet.
            HarvestFriends(GetMemberValue(_client.Network.LoginResponseData, "BuddyList"), byId, 0);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Friend refresh error: {ex.Message}");
        }

        // A descending sort on the boolean puts online friends first; names break ties, ignoring
        // case.
        return byId.Values
            .Where(x => IsGoodDisplayName(x.Name))
            .OrderByDescending(x => x.IsOnline)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
    /// <summary>
    /// Returns an empty list when there is no current region. Results keep only UUID-like ids,
    /// exclude the own agent, and are sorted by name.
    /// </summary>
    public IReadOnlyList<QuickAvatarRecipientInfo> GetNearbyAvatars()
    {
        var byId = new Dictionary<string, QuickAvatarRecipientInfo>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var sim = _client.Network?.CurrentSim;
            if (sim == null) return Array.Empty<QuickAvatarRecipientInfo>();

            HarvestNearbyAvatarMembers(sim, byId, 0);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Nearby avatar scan error: {ex.Message}");
        }

        return byId.Values
            .Where(x => LooksLikeUuid(x.Id) && !IsSelfAgentId(x.Id))
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ---------------------------------------------------------------
    // Nearby action object diagnostics
    // ---------------------------------------------------------------


    public IReadOnlyList<QuickWorldObjectInfo> GetNearbyActionObjects()
    {
        // Every refresh clears earlier action-object state and registers the object update hooks
        // again before scanning.
        ClearActionObjectState("actions refresh/open", log: true);
        RegisterObjectUpdateHooks();

        var byId = new Dictionary<string, QuickWorldObjectInfo>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var sim = _client.Network?.CurrentSim;
            if (sim == null) return Array.Empty<QuickWorldObjectInfo>();

            // All sources below feed the same id-keyed dictionary, so an object reported by
            // several collections appears once per id.
            HarvestNearbyObjectMembers(sim, byId, 0);

            // Then scan known-through-public-API object collections.  Do not assume any one
            // OpenMetaverse build exposes the exact same object member names.
            var objectManager = GetClientMember("Objects");
            // If objectManager is null, GetMemberValue returns null for each name below. Those
            // lines then pass null along instead of throwing here.
            HarvestNearbyObjectMembers(objectManager, byId, 0);

            HarvestNearbyObjectMembers(GetMemberValue(sim, "ObjectsPrimitives"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(sim, "Objects"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(sim, "Primitives"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(sim, "Entities"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(sim, "SceneObjects"), byId, 0);

            HarvestNearbyObjectMembers(GetMemberValue(objectManager, "ObjectsPrimitives"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(objectManager, "Objects"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(objectManager, "Primitives"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(objectManager, "Entities"), byId, 0);
            HarvestNearbyObjectMembers(GetMemberValue(objectManager, "SceneObjects"), byId, 0);
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Nearby object scan error: {ex.Message}");
        }

        // Zero or unknown distance sorts as 9999, behind measured objects. Ties prefer sittable,
        // then touchable, then name, and the list is capped at 150 entries.
        return byId.Values
            .Where(x => LooksLikeUuid(x.Id) && !string.IsNullOrWhiteSpace(x.Name))
            .OrderBy(x => x.DistanceMeters <= 0 ? 9999 : x.DistanceMeters)
            .ThenByDescending(x => x.MaySit)
            .ThenByDescending(x => x.MayTouch)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Take(150)
            .ToList();
    }

    public async Task<QuickWorldActionResult> SitOnWorldObjectAsync(QuickWorldObjectInfo obj)
    {
        // All sit logic lives in RunSitHandshakeAsync; ConfigureAwait(false) avoids resuming on
        // the caller's context.
        return await RunSitHandshakeAsync(obj).ConfigureAwait(false);
    }

    public Task<QuickWorldActionResult> TouchWorldObjectAsync(QuickWorldObjectInfo obj)
    {
        // Returns whatever BuildWorldActionDiagnostic reports with wantSit false, as an already
        // completed task.
        return Task.FromResult(BuildWorldActionDiagnostic(obj, wantSit: false));
    }

    /// <summary>
    /// Checks the login session, network, agent manager and a Stand method in that order. Each
    /// failure returns a false result with a reason instead of throwing.
    /// </summary>
    public Task<QuickWorldActionResult> StandAvatarAsync()
    {
        try
        {
            if (!HasLoginSession)
                return Task.FromResult(new QuickWorldActionResult(false, "[stand] Login first, then Quick SL can request stand."));

            if (!IsNetworkConnected)
                return Task.FromResult(new QuickWorldActionResult(false, $"[stand] Network reports disconnected ({ConnectionSummary}). Relog before trying Stand."));

            var self = _client.Self;
            if (self == null)
                return Task.FromResult(new QuickWorldActionResult(false, "[stand] Agent manager is unavailable."));

            // Matches the name regardless of case and accepts only a parameterless overload,
            // taking the first one found.
            var standMethod = self.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(m => m.Name.Equals("Stand", StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0);

            if (standMethod == null)
                return Task.FromResult(new QuickWorldActionResult(false, "[stand] This OpenMetaverse build does not expose Self.Stand()."));

            standMethod.Invoke(self, null);
            StatusChanged?.Invoke("[stand] Stand request sent.");
            // The connection check is started and not awaited, so the success result returns
            // immediately while verification continues.
            _ = VerifyConnectionAfterWorldActionAsync("stand", "avatar");
            return Task.FromResult(new QuickWorldActionResult(true, "[stand] Stand request sent."));
        }
        catch (TargetInvocationException tex) when (tex.InnerException != null)
        {
            return Task.FromResult(new QuickWorldActionResult(false, $"[stand] Stand request failed: {tex.InnerException.Message}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new QuickWorldActionResult(false, $"[stand] Stand request failed: {ex.Message}"));
        }
    }


}
