// Replacement for the OpenMetaverse client library (LibreMetaverse is not served here): the value
// types and enums that QuickSL.Core calls, written from the core's call sites.
namespace OpenMetaverse;

public readonly struct UUID : IEquatable<UUID>
{
    private readonly Guid _guid;

    public UUID(string val) => _guid = Guid.Parse(val.Trim());

    public UUID(Guid val) => _guid = val;

    public static readonly UUID Zero = new(Guid.Empty);

    public static UUID Random() => new(Guid.NewGuid());

    public static bool TryParse(string? val, out UUID result)
    {
        bool ok = Guid.TryParse(val?.Trim(), out Guid guid);
        result = new UUID(guid);
        return ok;
    }

    /// <summary>The key two agents share for their direct IMs: the bytes of both keys XORed.</summary>
    public static UUID Combine(UUID first, UUID second)
    {
        byte[] a = first._guid.ToByteArray(), b = second._guid.ToByteArray();
        for (int i = 0; i < a.Length; i++) a[i] ^= b[i];
        return new UUID(new Guid(a));
    }

    public byte[] GetBytes() => _guid.ToByteArray();

    public bool Equals(UUID other) => _guid.Equals(other._guid);
    public override bool Equals(object? obj) => obj is UUID other && Equals(other);
    public override int GetHashCode() => _guid.GetHashCode();
    public override string ToString() => _guid.ToString("D");
    public static bool operator ==(UUID left, UUID right) => left.Equals(right);
    public static bool operator !=(UUID left, UUID right) => !left.Equals(right);
}

public struct Vector3
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static readonly Vector3 Zero = new(0f, 0f, 0f);
    public static readonly Vector3 UnitZ = new(0f, 0f, 1f);

    public static float Distance(Vector3 a, Vector3 b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

    public override string ToString() => $"<{X}, {Y}, {Z}>";
}

/// <summary>
/// Vector3d has no coordinates here, unlike LibreMetaverse's, which holds X, Y and Z as doubles.
/// </summary>
public struct Vector3d
{
    public static readonly Vector3d Zero = new();
}

/// <summary>
/// Members here are numbered 0 to 6 in order, unlike LibreMetaverse, whose InstantMessageDialog has
/// more members with fixed wire values.
/// </summary>
public enum InstantMessageDialog
{
    MessageFromAgent,
    RequestTeleport,
    RequestLure,
    GroupNotice,
    InventoryOffered,
    SessionAdd,
    SessionSend
}

public enum InstantMessageOnline
{
    Online
}

public enum ChatType
{
    Normal
}

public enum ChatSourceType
{
    Agent
}

public enum InventorySortOrder
{
    ByName
}

public enum FolderType
{
    Root,
    Notecard,
    Texture,
    Landmark,
    Object
}

public enum InventoryType
{
    Notecard,
    Texture,
    Landmark,
    Object
}

public enum AssetType
{
    Notecard,
    Texture,
    Landmark,
    Object
}

public static class Utils
{
    public static readonly byte[] EmptyBytes = Array.Empty<byte>();
}
