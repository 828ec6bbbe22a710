// Stands in for the game's network scene (ZNetScene) and network views: each network object near
// the reference position gets an instance made from its prefab, and instances whose object left
// the area are removed. Prefabs are inactive GameObjects the world registers in m_prefabs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Each frame, while the net and object manager exist, the scene gathers network objects in the
/// zones near the reference position and in the far ring beyond them. It makes instances for near
/// objects not yet made: higher Type first, then nearest, at most ten a frame. It destroys
/// instances whose object is in neither list. Creation hands the object over through the static
/// m_initZDO: the prefab is inactive, so the clone's ZNetView.Awake runs at SetActive(true) and
/// takes it there. A view placed with none pending makes its own object, keyed by its prefab name's
/// hash.
/// </summary>
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    ZDO m_zdo;

    /// <summary>Takes the object handed in by the scene, or makes a new one for an object placed directly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; return; }
        if (ZDOMan.instance == null || ZNetScene.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.Hash(Utils.GetPrefabName(gameObject)));
        m_zdo.Created = true;
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    /// <summary>Detaches the object; its data counts as not made, so it is made again when it comes back in range.</summary>
    public void ResetZDO() { if (m_zdo != null) m_zdo.Created = false; m_zdo = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    List<ZNetView> m_tempRemoved = new List<ZNetView>();
    List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();
    readonly Dictionary<int, GameObject> named = new Dictionary<int, GameObject>();
    readonly List<ZDO> near = new List<ZDO>(), distant = new List<ZDO>();

    public static int Hash(string name) { int h = 17; foreach (char c in name) h = h * 31 + c; return h; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) named[Hash(p.name)] = p;
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { if (ZNet.instance != null && ZDOMan.instance != null) CreateDestroyObjects(); }

    public GameObject GetPrefab(int hash) => named.TryGetValue(hash, out var p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(Hash(name));
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var v) && v ? v.gameObject : null;

    /// <summary>Removes a networked object everywhere: its instance, its data and the object.</summary>
    public void Destroy(GameObject go)
    {
        var nv = go.GetComponent<ZNetView>();
        var zdo = nv != null ? nv.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            nv.ResetZDO();
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateDestroyObjects()
    {
        near.Clear(); distant.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()),
            ZNet.instance.GetSyncedSimulationDistance(), near, distant);
        CreateObjects(near, distant);
        RemoveObjects(near, distant);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int created = 0;
        CreateObjectsSorted(currentNearObjects, 10, ref created);
    }

    /// <summary>Makes up to maxCreatedPerFrame of the waiting objects, the nearest first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        if (!ZoneSystem.instance.IsActiveAreaLoaded()) return;
        var list = m_tempCurrentObjects2;
        list.Clear();
        Vector3 point = ZNet.instance.GetReferencePosition();
        foreach (var z in currentNearObjects)
            if (!z.Created) { z.m_tempSortValue = Utils.DistanceSqr(point, z.GetPosition()); list.Add(z); }
        list.Sort(ZDOCompare);
        foreach (var z in list)
        {
            if (!ZoneSystem.instance.IsZoneReadyForType(z.GetSector(), z.Type)) continue;
            if (CreateObject(z) == null) { if (ZNet.instance.IsServer()) ZDOMan.instance.DestroyZDO(z); continue; }
            if (++created >= maxCreatedPerFrame) break;
        }
    }

    static int ZDOCompare(ZDO x, ZDO y) => x.Type != y.Type ? y.Type.CompareTo(x.Type) : x.m_tempSortValue.CompareTo(y.m_tempSortValue);

    [MethodImpl(MethodImplOptions.NoInlining)]
    GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        var go = Object.Instantiate(prefab);
        go.name = prefab.name;
        go.transform.position = zdo.GetPosition();
        go.SetActive(true);
        ZNetView.m_initZDO = null;
        zdo.Created = true;
        var nv = go.GetComponent<ZNetView>();
        if (nv != null) m_instances[zdo] = nv;
        return go;
    }

    /// <summary>Removes the instances whose object is neither near nor distant any more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (var v in m_instances.Values) if (v && !keep.Contains(v.GetZDO())) m_tempRemoved.Add(v);
        foreach (var v in m_tempRemoved)
        {
            var zdo = v.GetZDO();
            v.ResetZDO();
            Object.Destroy(v.gameObject);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
            m_instances.Remove(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool InLoadingScreen() => Player.m_localPlayer == null && !ZNet.instance.IsDedicated();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OutsideActiveArea(Vector3 point) => !InActiveArea(point, ZNet.instance.GetReferencePosition());

    public static bool InActiveArea(Vector2s zone, Vector2s refCenterZone)
    {
        int a = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance : 2;
        return System.Math.Abs(zone.x - refCenterZone.x) <= a && System.Math.Abs(zone.y - refCenterZone.y) <= a;
    }
    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone) => InActiveArea(ZoneSystem.GetZone(point), refCenterZone);
    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));
}
