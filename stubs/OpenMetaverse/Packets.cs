// Replacement for the OpenMetaverse client library: the packets that QuickSL.Core builds, sends or
// receives, with the blocks it fills. The stand-in grid acts on AgentSit.
namespace OpenMetaverse.Packets;

public enum PacketType
{
    AvatarSitResponse,
    AgentRequestSit,
    AgentSit,
    ObjectGrab,
    ObjectDeGrab,
    GroupNoticeAdd
}

public abstract class Packet
{
    public abstract PacketType Type { get; }
}

public sealed class AgentDataBlock
{
    public UUID AgentID;
    public UUID SessionID;
}

public sealed class AvatarSitResponsePacket : Packet
{
    public override PacketType Type => PacketType.AvatarSitResponse;
}

public sealed class AgentRequestSitPacket : Packet
{
    public sealed class TargetObjectBlock
    {
        public UUID TargetID;
        public Vector3 Offset;
    }

    public AgentDataBlock AgentData = new();
    public TargetObjectBlock TargetObject = new();
    public override PacketType Type => PacketType.AgentRequestSit;
}

public sealed class AgentSitPacket : Packet
{
    public AgentDataBlock AgentData = new();
    public override PacketType Type => PacketType.AgentSit;
}

/// <summary>
/// This packet carries no blocks in this stub, unlike OpenMetaverse, where it has agent, object and
/// surface info blocks.
/// </summary>
public sealed class ObjectGrabPacket : Packet
{
    public override PacketType Type => PacketType.ObjectGrab;
}

public sealed class ObjectDeGrabPacket : Packet
{
    public override PacketType Type => PacketType.ObjectDeGrab;
}

public sealed class GroupNoticeAddPacket : Packet
{
    public override PacketType Type => PacketType.GroupNoticeAdd;
}
