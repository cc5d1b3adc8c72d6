/*
 * Immutable record holding a chat session's ids and its latest speaker, dialog and message.
 */
using System.Collections.Concurrent;
using OpenMetaverse;

namespace QuickSL.Core
{
    public sealed record ChatSessionInfo(
        string SessionId,
        string ShortSessionId,
        string LastSpeakerName,
        string LastSpeakerId,
        string LastDialog,
        string LastMessage
        );

}
