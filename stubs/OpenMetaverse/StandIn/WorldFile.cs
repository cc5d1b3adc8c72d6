// Stand-in grid: the world file's shape (stubs/OpenMetaverse/standin-grid.json, or the file that
// QUICKSL_STANDIN_GRID names). Balances, positions and regions change in memory for the process.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenMetaverse.StandIn;

internal sealed class WorldFile
{
    public List<RegionDef> Regions { get; set; } = new();
    public List<AccountDef> Accounts { get; set; } = new();
    public List<GroupDef> Groups { get; set; } = new();

    public static WorldFile Load()
    {
        string? path = Environment.GetEnvironmentVariable("QUICKSL_STANDIN_GRID");
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(AppContext.BaseDirectory, "standin-grid.json");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        return JsonSerializer.Deserialize<WorldFile>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException("The stand-in world file " + path + " is empty.");
    }
}

internal sealed class RegionDef
{
    public string Name { get; set; } = string.Empty;
    public List<ObjectDef> Objects { get; set; } = new();
}

internal sealed class ObjectDef
{
    public string Key { get; set; } = string.Empty;
    public uint LocalId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public float[] Position { get; set; } = new float[3];
    public Vector3 Vector => ToVector(Position);

    public static Vector3 ToVector(float[] p) => new(p[0], p[1], p[2]);
}

internal sealed class AccountDef
{
    public string Key { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? MfaCode { get; set; }
    public int Balance { get; set; }
    public string Region { get; set; } = string.Empty;
    public float[] Position { get; set; } = new float[3];
    public string HomeRegion { get; set; } = string.Empty;
    public float[] HomePosition { get; set; } = new float[3];
    public List<string> Friends { get; set; } = new();
    public InventoryDef Inventory { get; set; } = new();
    public string Name => FirstName + " " + LastName;
    public UUID Id => new(Key);
}

internal sealed class InventoryDef
{
    public List<FolderDef> Folders { get; set; } = new();
    public List<ItemDef> Items { get; set; } = new();
}

internal sealed class FolderDef
{
    public string Key { get; set; } = string.Empty;
    public string? Parent { get; set; }
    public string Name { get; set; } = string.Empty;
    public FolderType Type { get; set; }
}

internal sealed class ItemDef
{
    public string Key { get; set; } = string.Empty;
    public string Parent { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public InventoryType InventoryType { get; set; }
    public AssetType AssetType { get; set; }
    public string AssetKey { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

internal sealed class GroupDef
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<string> Members { get; set; } = new();
}
