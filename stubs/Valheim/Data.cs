/*
 * Stand-in for the game's data layer: ZPackage (a binary buffer), ZDOID and ZDO (a networked
 * object's id, pose, owner, revisions and keyed values), ZDOExtraData (the tables that hold those
 * values), ZDOVars (the common keys), the stable string hash and the prefab-name helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        writer.Write(data);
        stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Clear()
    {
        stream.SetLength(0);
        stream.Position = 0;
    }

    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int position) => stream.Position = position;
    public byte[] GetArray() => stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int value) => writer.Write(value);
    public void Write(uint value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(ulong value) => writer.Write(value);
    public void Write(ushort value) => writer.Write(value);
    public void Write(byte value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(double value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");

    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    public void Write(Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public void Write(Quaternion value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
        writer.Write(value.w);
    }

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public ulong ReadULong() => reader.ReadUInt64();
    public ushort ReadUShort() => reader.ReadUInt16();
    public byte ReadByte() => reader.ReadByte();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    /// <summary>Writes one argument of an RPC by its runtime type.</summary>
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case ushort v: Write(v); break;
            case byte v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case HitData v: v.Serialize(this); break;
            default: throw new ArgumentException("Cannot serialize an RPC argument of type " + value?.GetType().Name);
        }
    }

    /// <summary>Reads one argument of an RPC as the handler's parameter type.</summary>
    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(ulong)) return ReadULong();
        if (type == typeof(ushort)) return ReadUShort();
        if (type == typeof(byte)) return ReadByte();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(HitData)) return HitData.Deserialize(this);
        throw new ArgumentException("Cannot read an RPC argument of type " + type.Name);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The tables that hold every ZDO's keyed values and connections.</summary>
public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned, Attached }

    internal static readonly Dictionary<ZDOID, Dictionary<int, float>> Floats = new Dictionary<ZDOID, Dictionary<int, float>>();
    internal static readonly Dictionary<ZDOID, Dictionary<int, Vector3>> Vec3s = new Dictionary<ZDOID, Dictionary<int, Vector3>>();
    internal static readonly Dictionary<ZDOID, Dictionary<int, Quaternion>> Quats = new Dictionary<ZDOID, Dictionary<int, Quaternion>>();
    internal static readonly Dictionary<ZDOID, Dictionary<int, int>> Ints = new Dictionary<ZDOID, Dictionary<int, int>>();
    internal static readonly Dictionary<ZDOID, Dictionary<int, long>> Longs = new Dictionary<ZDOID, Dictionary<int, long>>();
    internal static readonly Dictionary<ZDOID, Dictionary<int, string>> Strings = new Dictionary<ZDOID, Dictionary<int, string>>();
    internal static readonly Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>> Connections = new Dictionary<ZDOID, Dictionary<ConnectionType, ZDOID>>();

    internal static bool TryGet<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, out T value)
    {
        value = default;
        return table.TryGetValue(id, out Dictionary<int, T> values) && values.TryGetValue(hash, out value);
    }

    /// <summary>Stores a value; returns false when the same value was already there.</summary>
    internal static bool Put<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out Dictionary<int, T> values)) table.Add(id, values = new Dictionary<int, T>());
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        values[hash] = value;
        return true;
    }

    public static void Set(ZDOID id, int hash, int value) => Put(Ints, id, hash, value);
    public static void Set(ZDOID id, int hash, float value) => Put(Floats, id, hash, value);
    public static void Set(ZDOID id, int hash, long value) => Put(Longs, id, hash, value);
    public static void Set(ZDOID id, int hash, string value) => Put(Strings, id, hash, value);
    public static void Set(ZDOID id, int hash, Vector3 value) => Put(Vec3s, id, hash, value);
    public static void Set(ZDOID id, int hash, Quaternion value) => Put(Quats, id, hash, value);

    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var found = new List<ZDOID>();
        void Scan<T>(Dictionary<ZDOID, Dictionary<int, T>> table)
        {
            foreach (KeyValuePair<ZDOID, Dictionary<int, T>> pair in table)
                if (pair.Value.ContainsKey(hash)) found.Add(pair.Key);
        }
        switch (type)
        {
            case Type.Float: Scan(Floats); break;
            case Type.Vec3: Scan(Vec3s); break;
            case Type.Quat: Scan(Quats); break;
            case Type.Int: Scan(Ints); break;
            case Type.Long: Scan(Longs); break;
            case Type.String: Scan(Strings); break;
        }
        return found;
    }

    internal static void Release(ZDOID id)
    {
        Floats.Remove(id); Vec3s.Remove(id); Quats.Remove(id); Ints.Remove(id);
        Longs.Remove(id); Strings.Remove(id); Connections.Remove(id);
    }

    internal static void Reset()
    {
        Floats.Clear(); Vec3s.Clear(); Quats.Clear(); Ints.Clear();
        Longs.Clear(); Strings.Clear(); Connections.Clear();
    }
}

public class ZDO
{
    public ZDOID m_uid;
    public float m_tempSortValue;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private long owner;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        this.position = position;
    }

    public ushort OwnerRevision { get; set; }
    public uint DataRevision { get; set; }
    public bool Persistent { get; set; } = true;

    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) { if (prefab != hash) { prefab = hash; IncreaseDataRevision(); } }
    public Vector3 GetPosition() => position;
    public Quaternion GetRotation() => rotation;

    public void SetPosition(Vector3 value)
    {
        if (position == value) return;
        Vector2i before = ZoneSystem.GetZone(position);
        position = value;
        if (IsOwner()) IncreaseDataRevision();
        if (before != ZoneSystem.GetZone(position)) ZDOMan.instance?.MoveSector(this, before);
    }

    public void SetRotation(Quaternion value)
    {
        if (rotation == value) return;
        rotation = value;
        IncreaseDataRevision();
    }

    public Vector2i GetSector() => ZoneSystem.GetZone(position);

    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;
    public bool IsOwner() => owner != 0L && owner == ZDOMan.GetSessionID();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (owner == uid) return;
        owner = uid;
        OwnerRevision++;
    }

    /// <summary>Sets the owner without a new revision, as data received from its sender does.</summary>
    internal void SetOwnerInternal(long uid) => owner = uid;

    public void IncreaseDataRevision()
    {
        DataRevision++;
        ZDOMan.instance?.ClientChanged(m_uid);
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.TryGet(ZDOExtraData.Floats, m_uid, hash, out float value) ? value : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.TryGet(ZDOExtraData.Ints, m_uid, hash, out int value) ? value : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ZDOExtraData.TryGet(ZDOExtraData.Ints, m_uid, hash, out int value) ? value != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.TryGet(ZDOExtraData.Longs, m_uid, hash, out long value) ? value : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.TryGet(ZDOExtraData.Strings, m_uid, hash, out string value) ? value : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.Vec3s, m_uid, hash, out Vector3 value) ? value : defaultValue;

    public ZDOID GetZDOID(KeyValuePair<int, int> hashes)
    {
        long user = GetLong(hashes.Key);
        uint id = (uint)GetLong(hashes.Value);
        return user == 0L || id == 0U ? ZDOID.None : new ZDOID(user, id);
    }

    public void Set(int hash, float value) { if (ZDOExtraData.Put(ZDOExtraData.Floats, m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, int value) { if (ZDOExtraData.Put(ZDOExtraData.Ints, m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, long value) { if (ZDOExtraData.Put(ZDOExtraData.Longs, m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, string value) { if (ZDOExtraData.Put(ZDOExtraData.Strings, m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, Vector3 value) { if (ZDOExtraData.Put(ZDOExtraData.Vec3s, m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(int hash, Quaternion value) { if (ZDOExtraData.Put(ZDOExtraData.Quats, m_uid, hash, value)) IncreaseDataRevision(); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(KeyValuePair<int, int> hashes, ZDOID id)
    {
        Set(hashes.Key, id.UserID);
        Set(hashes.Value, (long)id.ID);
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        ZDOExtraData.Connections.TryGetValue(m_uid, out var links) && links.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (!ZDOExtraData.Connections.TryGetValue(m_uid, out var links)) ZDOExtraData.Connections.Add(m_uid, links = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>());
        if (links.TryGetValue(type, out ZDOID old) && old == target) return;
        if (target.IsNone()) links.Remove(type);
        else links[type] = target;
        IncreaseDataRevision();
    }

    /// <summary>Writes the keyed values and connections, as both saving and sending do.</summary>
    public void Serialize(ZPackage package)
    {
        void Write<T>(Dictionary<ZDOID, Dictionary<int, T>> table, Action<T> write)
        {
            table.TryGetValue(m_uid, out Dictionary<int, T> values);
            package.Write(values?.Count ?? 0);
            if (values is null) return;
            foreach (KeyValuePair<int, T> pair in values)
            {
                package.Write(pair.Key);
                write(pair.Value);
            }
        }
        package.Write(prefab);
        package.Write(rotation);
        Write(ZDOExtraData.Floats, package.Write);
        Write(ZDOExtraData.Vec3s, package.Write);
        Write(ZDOExtraData.Quats, package.Write);
        Write(ZDOExtraData.Ints, package.Write);
        Write(ZDOExtraData.Longs, package.Write);
        Write(ZDOExtraData.Strings, package.Write);
        ZDOExtraData.Connections.TryGetValue(m_uid, out var links);
        package.Write(links?.Count ?? 0);
        if (links is null) return;
        foreach (var link in links)
        {
            package.Write((byte)link.Key);
            package.Write(link.Value);
        }
    }

    /// <summary>Replaces the keyed values and connections with those in the package.</summary>
    public void Deserialize(ZPackage package)
    {
        void Read<T>(Dictionary<ZDOID, Dictionary<int, T>> table, Func<T> read)
        {
            table.Remove(m_uid);
            for (int count = package.ReadInt(); count > 0; count--)
            {
                int hash = package.ReadInt();
                ZDOExtraData.Put(table, m_uid, hash, read());
            }
        }
        prefab = package.ReadInt();
        rotation = package.ReadQuaternion();
        Read(ZDOExtraData.Floats, package.ReadSingle);
        Read(ZDOExtraData.Vec3s, package.ReadVector3);
        Read(ZDOExtraData.Quats, package.ReadQuaternion);
        Read(ZDOExtraData.Ints, package.ReadInt);
        Read(ZDOExtraData.Longs, package.ReadLong);
        Read(ZDOExtraData.Strings, package.ReadString);
        ZDOExtraData.Connections.Remove(m_uid);
        for (int count = package.ReadInt(); count > 0; count--)
        {
            var type = (ZDOExtraData.ConnectionType)package.ReadByte();
            ZDOID target = package.ReadZDOID();
            if (!ZDOExtraData.Connections.TryGetValue(m_uid, out var links)) ZDOExtraData.Connections.Add(m_uid, links = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>());
            links[type] = target;
        }
    }

    /// <summary>Writes the whole object as the world file keeps it.</summary>
    public void Save(ZPackage package)
    {
        package.Write(position);
        // This stub saves only the position followed by the keyed values and connections. The
        // game's own world-file record lays out its fields differently, so packages saved here do
        // not match what the game writes or reads.
        Serialize(package);
    }

    /// <summary>Reads what Save wrote; the id and owner stay this object's own.</summary>
    public void Load(ZPackage package)
    {
        position = package.ReadVector3();
        Deserialize(package);
        IncreaseDataRevision();
    }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_scaleScalarHash = "scaleScalar".GetStableHashCode();
    public static readonly int s_forward = "forward".GetStableHashCode();
    public static readonly int s_rudder = "rudder".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and every run (FNV-1a over UTF-16 units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // This stub hashes with FNV-1a. The game's own GetStableHashCode uses a djb2-style
            // hash that runs two lanes over alternate characters. Each key name therefore gives a
            // different number here than in the game, so hashes taken from the game cannot look up
            // values stored through this stub.
            uint hash = 2166136261;
            foreach (char character in text)
            {
                hash ^= character;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }

    /// <summary>The text without &lt;tag&gt; markup.</summary>
    public static string RemoveRichTextTags(this string text)
    {
        var plain = new StringBuilder(text.Length);
        int depth = 0;
        foreach (char character in text)
        {
            if (character == '<') depth++;
            else if (character == '>' && depth > 0) depth--;
            else if (depth == 0) plain.Append(character);
        }
        return plain.ToString();
    }
}

public static class Utils
{
    /// <summary>The name of the prefab an instance was made from: its name without "(Clone)".</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}
