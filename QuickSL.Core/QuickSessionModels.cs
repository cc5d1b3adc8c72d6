/*
 * Immutable records for friend, recipient, party chat and world object data, mostly strings, flags
 * and numbers.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using OpenMetaverse;

namespace QuickSL.Core;

public sealed record QuickFriendInfo(
    string Id,
    string Name,
    bool IsOnline
    );

public sealed record QuickAvatarRecipientInfo(
    string Id,
    string Name,
    string Source
    );

public sealed record QuickPartyChatResult(
    bool Success,
    string SessionId,
    string ShortSessionId,
    string DisplayName,
    string Message
    );

/// <summary>
/// Unlike QuickPartyChatResult, this keeps the returned session id as an OpenMetaverse UUID and is
/// internal to the assembly.
/// </summary>
internal sealed record PartyChatCapStartResult(
    bool Success,
    string Message,
    UUID ReturnedSessionId
    );

/// <summary>
/// TechnicalType and LocalId default to empty strings, so callers may omit them.
/// </summary>
public sealed record QuickWorldObjectInfo(
    string Id,
    string Name,
    string Kind,
    double DistanceMeters,
    bool MayTouch,
    bool MaySit,
    string TechnicalType = "",
    string LocalId = ""
    );
