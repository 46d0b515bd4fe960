// Stand-in for the game's data helpers: stable string hashes, the binary package that RPC
// parameters travel in, object ids and objects (ZDO) with their positions, and user identity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ text[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public interface ISerializableParameter
{
    void Serialize(ref ZPackage package);
    void Deserialize(ref ZPackage package);
}

/// <summary>Little-endian binary package; byte arrays and strings carry their length.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(uint value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }
    public void Write(ZPackage value) => Write(value.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => ReadByteArray(reader.ReadInt32());
    public byte[] ReadByteArray(int count) => reader.ReadBytes(count);
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => stream.ToArray();
    public int GetPos() => (int)stream.Position;
    public void SetPos(int position) => stream.Position = position;
    public int Size() => (int)stream.Length;
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public override string ToString() => UserID + ":" + ID;
}

public sealed class ZDO
{
    public ZDOID m_uid;
    private Vector3 position;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly long owner;
    private uint next;

    internal ZDOMan(long owner) { this.owner = owner; }

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(owner, ++next) };
        zdo.SetPosition(position);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO found) ? found : null;
    internal IEnumerable<ZDO> Objects => objects.Values;
}

public sealed class PlatformUserID
{
    private readonly string id;
    public PlatformUserID(string id) { this.id = id; }
    public override string ToString() => id;
}

public sealed class UserInfo
{
    internal static string LocalName = "", LocalId = "";
    public string Name;
    public PlatformUserID UserId;

    public static UserInfo GetLocalUser() => new UserInfo { Name = LocalName, UserId = new PlatformUserID(LocalId) };

    public void Serialize(ref ZPackage package)
    {
        package.Write(Name);
        package.Write(UserId?.ToString() ?? "");
    }

    public void Deserialize(ref ZPackage package)
    {
        Name = package.ReadString();
        UserId = new PlatformUserID(package.ReadString());
    }
}
