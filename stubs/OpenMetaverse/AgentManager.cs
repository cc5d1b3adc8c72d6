// Replacement for the OpenMetaverse client library: the agent manager (Self) with the members that
// QuickSL.Core calls directly or finds through reflection. Each call is carried out by the stand-in
// grid (StandIn/StandInGrid.cs).
using OpenMetaverse.Packets;
using OpenMetaverse.StandIn;

namespace OpenMetaverse;

public sealed class InstantMessage
{
    public UUID FromAgentID;
    public string FromAgentName = string.Empty;
    public string Message = string.Empty;
    public InstantMessageDialog Dialog;
    public UUID IMSessionID;
    public byte[] BinaryBucket = Utils.EmptyBytes;
}

public sealed class InstantMessageEventArgs : EventArgs
{
    public InstantMessageEventArgs(InstantMessage im) => IM = im;

    public InstantMessage IM { get; }
}

public sealed class ChatEventArgs : EventArgs
{
    public ChatEventArgs(string fromName, string message, ChatSourceType sourceType)
    {
        FromName = fromName;
        Message = message;
        SourceType = sourceType;
    }

    public string FromName { get; }
    public string Message { get; }
    public ChatSourceType SourceType { get; }
}

/// <summary>The one money event's args: the balance and the transaction's text.</summary>
public sealed class MoneyBalanceReplyEventArgs : EventArgs
{
    public MoneyBalanceReplyEventArgs(int balance, string description)
    {
        Balance = balance;
        Description = description;
    }

    public int Balance { get; }
    public string Description { get; }
}

public sealed class AgentManager
{
    private readonly GridClient _client;

    internal AgentManager(GridClient client) => _client = client;

    public event EventHandler<InstantMessageEventArgs>? IM;
    public event EventHandler<ChatEventArgs>? ChatFromSimulator;
    public event EventHandler<MoneyBalanceReplyEventArgs>? MoneyBalanceReply;

    public UUID AgentID { get; internal set; }
    public UUID SessionID { get; internal set; }
    public string Name { get; internal set; } = string.Empty;
    public Vector3 SimPosition { get; internal set; }

    /// <summary>Group chat sessions this client has joined.</summary>
    internal HashSet<UUID> JoinedGroupChats { get; } = new();
    /// <summary>The object of the last accepted sit request.</summary>
    internal UUID RequestedSitTarget { get; set; }

    public void InstantMessage(UUID target, string message) => InstantMessage(Name, target, message);

    public void InstantMessage(string fromName, UUID target, string message) =>
        InstantMessage(fromName, target, message, UUID.Combine(AgentID, target), InstantMessageDialog.MessageFromAgent,
            InstantMessageOnline.Online, SimPosition, UUID.Zero, Utils.EmptyBytes);

    /// <summary>
    /// The offline flag, position and region ID are dropped in this stub, unlike OpenMetaverse,
    /// which sends them in the instant message packet.
    /// </summary>
    public void InstantMessage(string fromName, UUID target, string message, UUID imSessionID, InstantMessageDialog dialog,
        InstantMessageOnline offline, Vector3 position, UUID regionID, byte[] binaryBucket) =>
        StandInGrid.DeliverToAgent(_client, target, new InstantMessage
        {
            FromAgentID = AgentID,
            FromAgentName = fromName,
            Message = message,
            Dialog = dialog,
            IMSessionID = imSessionID,
            BinaryBucket = binaryBucket
        }, throwWhenAbsent: false);

    public void InstantMessageGroup(string fromName, UUID groupID, string message) =>
        StandInGrid.SendSessionMessage(_client, fromName, groupID, message);

    public void RequestJoinGroupChat(UUID groupID) => StandInGrid.JoinGroupChat(_client, groupID);

    /// <summary>
    /// The chat type and the typing flag are ignored in this stub, unlike OpenMetaverse, which
    /// sends the type with the chat to the simulator.
    /// </summary>
    public void Chat(string message, int channel, ChatType type, bool sendTyping) =>
        StandInGrid.LocalChat(_client, message, channel);

    public void RequestBalance() => StandInGrid.ReportBalance(_client);

    public void GiveAvatarMoney(UUID target, int amount, string description) =>
        StandInGrid.GiveMoney(_client, target, amount, description);

    public void Teleport(string simName, Vector3 position) => StandInGrid.Teleport(_client, simName, position);

    public void GoHome() => StandInGrid.GoHome(_client);

    public void SendTeleportLure(UUID targetID, string message) =>
        SendLure(targetID, message, InstantMessageDialog.RequestTeleport);

    public void SendTeleportLureRequest(UUID targetID, string message) =>
        SendLure(targetID, message, InstantMessageDialog.RequestLure);

    /// <summary>
    /// The offset is ignored in this stub, unlike OpenMetaverse, which puts it in the
    /// AgentRequestSit packet it sends.
    /// </summary>
    public void RequestSit(UUID targetID, Vector3 offset) => StandInGrid.RequestSit(_client, targetID);

    public void Sit() => StandInGrid.Sit(_client);

    public void Stand() => StandInGrid.Stand(_client);

    private void SendLure(UUID targetID, string message, InstantMessageDialog dialog) =>
        StandInGrid.DeliverToAgent(_client, targetID, new InstantMessage
        {
            FromAgentID = AgentID,
            FromAgentName = Name,
            Message = message,
            Dialog = dialog,
            IMSessionID = UUID.Combine(AgentID, targetID)
        }, throwWhenAbsent: true);

    internal void RaiseIm(InstantMessage im) => IM?.Invoke(this, new InstantMessageEventArgs(im));

    internal void RaiseChat(string fromName, string message) =>
        ChatFromSimulator?.Invoke(this, new ChatEventArgs(fromName, message, ChatSourceType.Agent));

    internal void RaiseMoney(int balance, string description) =>
        MoneyBalanceReply?.Invoke(this, new MoneyBalanceReplyEventArgs(balance, description));
}
