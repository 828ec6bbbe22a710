// Stands in for the game's networking, which a dedicated server or a client runs: the network
// objects (ZDO) and their manager, peers with their positions, the routed RPC and the scene that
// spawns an instance for each object near a player. One process plays both ends: peers are
// records the host adds, and a routed RPC reaches the handlers registered here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent = true, Created;
    public ObjectType Type;
    public float m_tempSortValue;
    public byte TempRemoveEarmark;
    long owner;
    int prefab;
    Vector3 position;
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();
    readonly Dictionary<string, float> floats = new Dictionary<string, float>();

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public bool HasOwner() => owner != 0;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 p) => position = p;
    public Vector2s GetSector() => ZoneSystem.GetZone(position);
    public int GetInt(string key, int otherwise = 0) => ints.TryGetValue(key, out int v) ? v : otherwise;
    public float GetFloat(string key, float otherwise = 0f) => floats.TryGetValue(key, out float v) ? v : otherwise;
    public void Set(string key, int value) => ints[key] = value;
    public void Set(string key, float value) => floats[key] = value;
}

/// <summary>The manager of all network objects, filed by zone.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    static long session;
    uint next = 1;
    readonly Dictionary<ZDOID, ZDO> all = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionId) { session = sessionId; instance = this; }
    public static long GetSessionID() => session;
    public IEnumerable<ZDO> All => all.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var z = new ZDO { m_uid = new ZDOID(session, next++) };
        z.SetPosition(position); z.SetPrefab(prefab); z.SetOwner(session);
        all[z.m_uid] = z;
        return z;
    }
    public ZDO GetZDO(ZDOID id) => all.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO z) { if (z != null) all.Remove(z.m_uid); }

    /// <summary>Objects in the zones around sector: near within the near distance, distant beyond it up to the far one.</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance sim, List<ZDO> near, List<ZDO> distant)
    {
        foreach (var z in all.Values)
        {
            var s = z.GetSector();
            int d = Math.Max(Math.Abs(s.x - sector.x), Math.Abs(s.y - sector.y));
            if (d <= sim.NearSimulationDistance) near?.Add(z);
            else if (d <= sim.NearSimulationDistance + sim.FarSimulationDistance) distant?.Add(z);
        }
    }

    /// <summary>Whether point lies in the active area of the peer uid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == session) return ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
        var p = ZNet.instance.GetPeer(uid);
        return p != null && ZNetScene.InActiveArea(point, p.GetRefPos());
    }

    /// <summary>The game's ownership pass, every two seconds: the server's own area, then each peer's.</summary>
    public void ReleaseZDOS()
    {
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), session);
        foreach (var p in ZNet.instance.GetPeers()) ReleaseNearbyZDOS(p.GetRefPos(), p.m_uid);
    }

    /// <summary>Releases the objects uid owns outside its area and takes free ones inside it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        var zone = ZoneSystem.GetZone(refPosition);
        var near = new List<ZDO>();
        FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), near, null);
        foreach (var z in near)
        {
            if (!z.Persistent) continue;
            if (z.GetOwner() == uid && !ZNetScene.InActiveArea(z.GetPosition(), zone)) z.SetOwner(0);
            else if (z.GetOwner() == 0 && ZNetScene.InActiveArea(z.GetPosition(), zone)) z.SetOwner(uid);
        }
    }
}

public class SimulationDistance
{
    public int NearSimulationDistance, FarSimulationDistance;
    public bool IsClassic;
    public SimulationDistance(int near, int far, bool classic) { NearSimulationDistance = near; FarSimulationDistance = far; IsClassic = classic; }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool m_ready = true;
    public ZNetPeer(long uid, Vector3 position) { m_uid = uid; m_refPos = position; }
    public Vector3 GetRefPos() => m_refPos;
    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>Set by the host before the world loads: a dedicated server, or a client of one.</summary>
    public static bool Dedicated;
    public static int Ping = 40;
    readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    ZNetPeer server;
    Vector3 reference;
    readonly SimulationDistance sim = new SimulationDistance(2, 2, true);

    void Awake()
    {
        instance = this;
        if (!Dedicated) server = new ZNetPeer(1, Vector3.zero);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (instance == this) instance = null; }
    float releaseTimer;
    void Update()
    {
        releaseTimer += Time.deltaTime;
        if (releaseTimer < 2f || ZDOMan.instance == null || !IsServer()) return;
        releaseTimer = 0f;
        ZDOMan.instance.ReleaseZDOS();
    }

    public bool IsServer() => Dedicated;
    public bool IsDedicated() => Dedicated;
    public ZNetPeer GetServerPeer() => server;
    public List<ZNetPeer> GetPeers() => peers;
    public ZNetPeer GetPeer(long uid) => uid == server?.m_uid ? server : peers.Find(p => p.m_uid == uid);
    public void AddPeer(ZNetPeer p) => peers.Add(p);
    public Vector3 GetReferencePosition() => reference;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetReferencePosition(Vector3 p) => reference = p;
    public SimulationDistance GetSyncedSimulationDistance() => sim;
    public void GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f; ping = server != null ? Ping : 0; outByteSec = inByteSec = 0f;
    }
}

public class ZPackage
{
    readonly MemoryStream stream = new MemoryStream();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public byte[] GetArray() => stream.ToArray();
    public void Write(int v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
}

/// <summary>RPCs routed by name to a peer or to everybody; here every handler runs in this process.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0;
    readonly Dictionary<string, Action<long, object>> handlers = new Dictionary<string, Action<long, object>>();
    /// <summary>Every call made: target, name and argument.</summary>
    public readonly List<(long target, string name, object arg)> Sent = new List<(long, string, object)>();

    public ZRoutedRpc() { instance = this; }
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = (s, a) => handler(s, (T)a);
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        object a = args.Length > 0 ? args[0] : null;
        Sent.Add((target, name, a));
        if (a is ZPackage p) a = new ZPackage(p.GetArray());
        if (handlers.TryGetValue(name, out var h)) h(ZDOMan.GetSessionID(), a);
    }
    /// <summary>A call arriving from the peer sender (the other end, played by the host or a test).</summary>
    public void Deliver(long sender, string name, object arg)
    {
        if (arg is ZPackage p) arg = new ZPackage(p.GetArray());
        if (handlers.TryGetValue(name, out var h)) h(sender, arg);
    }
    public bool Has(string name) => handlers.ContainsKey(name);
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
}
