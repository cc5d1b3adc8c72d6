// Replacement for the OpenMetaverse client library: the client, its network manager, login and
// simulator types that QuickSL.Core calls. Every call is answered by the in-process stand-in grid
// (StandIn/StandInGrid.cs); nothing leaves the process but the loopback capability server.
using OpenMetaverse.Packets;

namespace OpenMetaverse;

public sealed class GridClient
{
    public GridClient()
    {
        Network = new NetworkManager(this);
        Self = new AgentManager(this);
        Inventory = new InventoryManager(this);
        Friends = new FriendsManager(this);
        Groups = new GroupManager(this);
    }

    public Settings Settings { get; } = new();
    public NetworkManager Network { get; }
    public AgentManager Self { get; }
    public InventoryManager Inventory { get; }
    public FriendsManager Friends { get; }
    public GroupManager Groups { get; }
    public DirectoryManager Directory { get; } = new();
    public ObjectManager Objects { get; } = new();
    public GridManager Grid { get; } = new();
}

public sealed class Settings
{
    /// <summary>Kept as given; the stand-in grid answers logins in process and never calls it.</summary>
    public string LOGIN_SERVER = string.Empty;
}

/// <summary>Teleports go through AgentManager; the grid manager holds nothing the core calls.</summary>
public sealed class GridManager
{
}

public sealed class LoginParams
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Start { get; set; } = "last";
    public bool MfaEnabled { get; set; }
    public string Token { get; set; } = string.Empty;
    public string MfaHash { get; set; } = string.Empty;
}

public sealed class LoginResponseData
{
    public UUID AgentID { get; internal set; }
    public UUID InventoryRoot { get; internal set; }
    public List<InventoryFolder> InventorySkeleton { get; internal set; } = new();
    public string SeedCapability { get; internal set; } = string.Empty;
    public string MfaHash { get; internal set; } = string.Empty;
    public string Reason { get; internal set; } = string.Empty;
    public string Message { get; internal set; } = string.Empty;
    public string NextMethod { get; internal set; } = string.Empty;
    public string NextUrl { get; internal set; } = string.Empty;
    public int NextDuration { get; internal set; }
}

public sealed class PacketReceivedEventArgs : EventArgs
{
    public PacketReceivedEventArgs(Packet packet) => Packet = packet;

    public Packet Packet { get; }
}

public sealed class NetworkManager
{
    private readonly GridClient _client;
    private readonly List<(PacketType Type, EventHandler<PacketReceivedEventArgs> Callback)> _callbacks = new();

    internal NetworkManager(GridClient client) => _client = client;

    public bool Connected { get; internal set; }
    public string LoginErrorKey { get; internal set; } = string.Empty;
    public string LoginMessage { get; internal set; } = string.Empty;
    public LoginResponseData? LoginResponseData { get; internal set; }
    public Simulator? CurrentSim { get; internal set; }

    /// <summary>The stand-in world's account this client is logged in as.</summary>
    internal StandIn.AccountDef? Account { get; set; }

    /// <summary>
    /// Channel and version are ignored in this stub, unlike OpenMetaverse, which records them in
    /// the login parameters it returns.
    /// </summary>
    public LoginParams DefaultLoginParams(string firstName, string lastName, string password, string channel, string version) =>
        new() { FirstName = firstName, LastName = lastName, Password = password };

    public bool Login(LoginParams loginParams) => StandIn.StandInGrid.Login(_client, loginParams);

    public void Logout() => StandIn.StandInGrid.Disconnect(_client);

    public void RegisterCallback(PacketType type, EventHandler<PacketReceivedEventArgs> callback)
    {
        lock (_callbacks)
            _callbacks.Add((type, callback));
    }

    /// <summary>
    /// Only AgentSit is acted on, as a call to Self.Sit, and any other packet throws, unlike
    /// OpenMetaverse, which sends any packet to the current simulator.
    /// </summary>
    public void SendPacket(Packet packet)
    {
        switch (packet)
        {
            case AgentSitPacket:
                _client.Self.Sit();
                break;
            default:
                throw new NotSupportedException("The stand-in grid does not handle " + packet.Type + " packets.");
        }
    }

    internal void RaisePacket(Packet packet)
    {
        List<EventHandler<PacketReceivedEventArgs>> matching;
        lock (_callbacks)
            matching = _callbacks.Where(c => c.Type == packet.Type).Select(c => c.Callback).ToList();
        foreach (var callback in matching)
            callback(this, new PacketReceivedEventArgs(packet));
    }
}

public sealed class Caps
{
    internal Caps(Uri seedCapability) => SeedCapability = seedCapability;

    public Uri SeedCapability { get; }
}

/// <summary>One client's view of the region it stands in.</summary>
public sealed class Simulator
{
    private readonly GridClient _client;

    internal Simulator(GridClient client, StandIn.RegionDef region, Uri seedCapability)
    {
        _client = client;
        Name = region.Name;
        Caps = new Caps(seedCapability);
        ObjectsPrimitives = region.Objects.ToDictionary(o => o.LocalId, o => new Primitive(new UUID(o.Key), o.LocalId, o.Vector));
    }

    public string Name { get; }
    public Caps Caps { get; }
    public Dictionary<uint, Primitive> ObjectsPrimitives { get; }

    /// <summary>The avatars of the other clients standing in this region now.</summary>
    public Dictionary<uint, Avatar> ObjectsAvatars => StandIn.StandInGrid.AvatarsNear(_client);
}
