// Stand-in for the game's networked object data, written from this project's callers.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One networked object's data: typed values by key hash (or by key string, hashed), its owner
/// peer, prefab, position and whether it is saved with the world. Every change counts up
/// m_dataRevision (a change of owner also m_ownerRevision), so the network sends what changed.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool Persistent;
    public bool m_destroyed;
    public uint m_dataRevision;
    public uint m_ownerRevision;

    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, ZDOID> m_ids = new Dictionary<int, ZDOID>();

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => !m_destroyed;

    // ---- owner ----
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        m_ownerRevision++;
        m_dataRevision++;
    }

    // ---- prefab and placement ----
    public int GetPrefab() => m_prefab;
    public void SetPosition(Vector3 pos)
    {
        if (m_position.Equals(pos)) return;
        m_position = pos;
        m_dataRevision++;
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation.Equals(rot)) return;
        m_rotation = rot;
        m_dataRevision++;
    }

    // ---- setters by hash ----
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(int hash, ZDOID value) => Put(m_ids, hash, value);

    void Put<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[hash] = value;
        m_dataRevision++;
    }

    // ---- setters by name ----
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    // ---- getters by hash ----
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_ids.TryGetValue(hash, out var v) ? v : ZDOID.None;

    // ---- getters by name ----
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    // ---- on the network: the whole object, read back in place ----
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(m_ownerRevision);
        pkg.Write(m_dataRevision);
        pkg.Write(Persistent);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        Write(pkg, m_ints, pkg.Write);
        Write(pkg, m_longs, pkg.Write);
        Write(pkg, m_floats, pkg.Write);
        Write(pkg, m_strings, pkg.Write);
        Write(pkg, m_vec3, pkg.Write);
        Write(pkg, m_ids, pkg.Write);
    }

    public void Deserialize(ZPackage pkg)
    {
        m_uid = pkg.ReadZDOID();
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        m_ownerRevision = pkg.ReadUInt();
        m_dataRevision = pkg.ReadUInt();
        Persistent = pkg.ReadBool();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        Read(pkg, m_ints, pkg.ReadInt);
        Read(pkg, m_longs, pkg.ReadLong);
        Read(pkg, m_floats, pkg.ReadSingle);
        Read(pkg, m_strings, pkg.ReadString);
        Read(pkg, m_vec3, pkg.ReadVector3);
        Read(pkg, m_ids, pkg.ReadZDOID);
    }

    static void Write<T>(ZPackage pkg, Dictionary<int, T> values, System.Action<T> write)
    {
        pkg.Write(values.Count);
        foreach (KeyValuePair<int, T> kv in values)
        {
            pkg.Write(kv.Key);
            write(kv.Value);
        }
    }

    /// <summary>
    /// Clearing first means a read replaces the whole table, so a key the sender no longer has is
    /// dropped here too.
    /// </summary>
    static void Read<T>(ZPackage pkg, Dictionary<int, T> values, System.Func<T> read)
    {
        values.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            values[key] = read();
        }
    }

    public override string ToString() => "ZDO " + m_uid;
}
