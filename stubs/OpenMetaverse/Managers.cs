// Replacement for the OpenMetaverse client library: the friends, groups, directory and object
// managers with the members that QuickSL.Core calls or finds through reflection, answered by the
// stand-in grid (StandIn/StandInGrid.cs).
using OpenMetaverse.StandIn;

namespace OpenMetaverse;

public sealed class FriendInfo
{
    internal FriendInfo(UUID id, string name)
    {
        UUID = id;
        Name = name;
    }

    public UUID UUID { get; }
    public string Name { get; }
    public bool IsOnline => StandInGrid.IsOnline(UUID);
}

public sealed class FriendsManager
{
    private readonly GridClient _client;

    internal FriendsManager(GridClient client) => _client = client;

    public Dictionary<UUID, FriendInfo> FriendList => StandInGrid.FriendsOf(_client);
}

public sealed class Group
{
    internal Group(UUID id, string name)
    {
        ID = id;
        Name = name;
    }

    public UUID ID { get; }
    public string Name { get; }
}

public sealed class CurrentGroupsEventArgs : EventArgs
{
    internal CurrentGroupsEventArgs(Dictionary<UUID, Group> groups) => Groups = groups;

    public Dictionary<UUID, Group> Groups { get; }
}

public sealed class GroupNotice
{
    public string Subject { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public UUID AttachmentID { get; set; }
}

public sealed class GroupManager
{
    private readonly GridClient _client;

    internal GroupManager(GridClient client) => _client = client;

    public event EventHandler<CurrentGroupsEventArgs>? CurrentGroups;

    /// <summary>
    /// CurrentGroups fires before this returns in this stub, unlike OpenMetaverse, which sends a
    /// request and raises the event when the simulator's reply arrives.
    /// </summary>
    public void RequestCurrentGroups() =>
        CurrentGroups?.Invoke(this, new CurrentGroupsEventArgs(StandInGrid.GroupsOf(_client)));

    public void SendGroupNotice(UUID group, GroupNotice notice) => StandInGrid.SendGroupNotice(_client, group, notice);
}

public sealed class AgentSearchData
{
    internal AgentSearchData(UUID agentId, string firstName, string lastName)
    {
        AgentID = agentId;
        FirstName = firstName;
        LastName = lastName;
    }

    public UUID AgentID { get; }
    public string FirstName { get; }
    public string LastName { get; }
}

public sealed class DirPeopleReplyEventArgs : EventArgs
{
    internal DirPeopleReplyEventArgs(List<AgentSearchData> matchedPeople) => MatchedPeople = matchedPeople;

    public List<AgentSearchData> MatchedPeople { get; }
}

public sealed class DirectoryManager
{
    public event EventHandler<DirPeopleReplyEventArgs>? DirPeopleReply;

    /// <summary>Always answers, with no rows when nothing matches, since callers wait for the reply.</summary>
    public void StartPeopleSearch(string searchText, int queryStart) =>
        DirPeopleReply?.Invoke(this, new DirPeopleReplyEventArgs(StandInGrid.SearchPeople(searchText).Skip(queryStart).ToList()));
}

public sealed class Avatar
{
    internal Avatar(UUID id, string name)
    {
        ID = id;
        Name = name;
    }

    public UUID ID { get; }
    public string Name { get; }
}

public sealed class ObjectProperties
{
    internal ObjectProperties(UUID objectId, string name, string description)
    {
        ObjectID = objectId;
        Name = name;
        Description = description;
    }

    public UUID ObjectID { get; }
    public string Name { get; }
    public string Description { get; }
}

public sealed class Primitive
{
    internal Primitive(UUID id, uint localId, Vector3 position)
    {
        ID = id;
        LocalID = localId;
        Position = position;
    }

    public UUID ID { get; }
    public uint LocalID { get; }
    public Vector3 Position { get; }
    /// <summary>Empty until the client requests the object's properties.</summary>
    public ObjectProperties? Properties { get; internal set; }
}

public sealed class PrimEventArgs : EventArgs
{
    internal PrimEventArgs(Primitive prim) => Prim = prim;

    public Primitive Prim { get; }
}

public sealed class ObjectPropertiesEventArgs : EventArgs
{
    internal ObjectPropertiesEventArgs(ObjectProperties properties) => Properties = properties;

    public ObjectProperties Properties { get; }
}

public sealed class ObjectManager
{
    public event EventHandler<PrimEventArgs>? ObjectUpdate;
    public event EventHandler<ObjectPropertiesEventArgs>? ObjectProperties;

    /// <summary>Fills the object's properties from the region and raises ObjectProperties before it returns.</summary>
    public void SelectObject(Simulator simulator, uint localID)
    {
        // An unknown local id throws in this stub, unlike OpenMetaverse, which sends the select
        // request for any id and raises ObjectProperties only when the simulator answers.
        if (!simulator.ObjectsPrimitives.TryGetValue(localID, out Primitive? prim))
            throw new ArgumentException($"No object with local id {localID} in {simulator.Name}.", nameof(localID));
        prim.Properties = StandInGrid.PropertiesOf(simulator.Name, prim.ID);
        ObjectProperties?.Invoke(this, new ObjectPropertiesEventArgs(prim.Properties));
    }

    internal void RaiseObjectUpdates(Simulator simulator)
    {
        foreach (Primitive prim in simulator.ObjectsPrimitives.Values)
            ObjectUpdate?.Invoke(this, new PrimEventArgs(prim));
    }
}
