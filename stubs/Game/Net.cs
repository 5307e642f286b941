// Stands in for Valheim's networked object store: ZDOs with typed values, their manager, the views
// that hold them, the prefab scene and the binary packages that values travel in.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public bool IsNone() => UserID == 0 && ID == 0;
}

public sealed class ZDO
{
    // One value a key and kind, as a key set as an int is not found as a string.
    private readonly Dictionary<(int Key, Type Kind), object> values = new();
    private readonly int prefab;
    private long owner;

    internal ZDO(ZDOID uid, int prefab, long owner)
    {
        m_uid = uid;
        this.prefab = prefab;
        this.owner = owner;
    }

    public ZDOID m_uid { get; }

    public int GetPrefab() => prefab;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => owner = uid;

    public void Set<T>(int hash, T value) => values[(hash, typeof(T))] = value;
    public void Set<T>(string key, T value) => Set(key.GetStableHashCode(), value);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string key, string defaultValue = "") => Get(key.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), default(ZDOID));

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue((hash, typeof(T)), out var value) ? (T)value : defaultValue;
}

public sealed class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint nextId;

    public static ZDOMan instance { get; } = new();

    /// <summary>
    /// The session id is the process id here, whereas Valheim gives each session a generated id.
    /// </summary>
    public static long GetSessionID() => Environment.ProcessId;

    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), ++nextId), prefab, GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.GetValueOrDefault(id);

    /// <summary>
    /// Only removes the ZDO from this table; Valheim's manager also queues the destruction for
    /// other peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO zdo;

    // The object's prefab is its name, as for Valheim's spawned prefabs.
    private void Awake() => zdo = ZDOMan.instance.CreateNewZDO(gameObject.name.GetStableHashCode());

    public ZDO GetZDO() => zdo;

    // A destroyed ZDO leaves its view invalid.
    public bool IsValid() => zdo != null && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo;
}

public sealed class ZNetScene
{
    private readonly Dictionary<string, GameObject> prefabs = new();

    /// <summary>
    /// Only CargoCrate is known, so any other name gives null from GetPrefab; Valheim's scene holds
    /// every registered prefab.
    /// </summary>
    private ZNetScene()
    {
        var crate = new GameObject("CargoCrate");
        crate.AddComponent<Container>();
        // A prefab is no object in the scene.
        GameObject.all.Remove(crate);
        prefabs[crate.name] = crate;
    }

    public static ZNetScene instance { get; } = new();

    public GameObject GetPrefab(string name) => prefabs.GetValueOrDefault(name);
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);

    public int ReadInt() => reader.ReadInt32();
    public string ReadString() => reader.ReadString();
    public float ReadSingle() => reader.ReadSingle();
    public long ReadLong() => reader.ReadInt64();

    public byte[] GetArray() => stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

public static class StringExtensionMethods
{
    // The same text gives the same hash in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = 5381;
            foreach (var c in text) { hash = hash * 33 ^ c; }
            return hash;
        }
    }
}
