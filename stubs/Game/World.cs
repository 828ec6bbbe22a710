// Stands in for the game's world: zones of 64 m loaded around the reference position, the world
// generator's ground and biomes, the heightmap builder thread and heightmaps with their saved
// terrain edits (TerrainComp), locations and dungeon rooms behind soft asset references.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using SoftReferenceableAssets;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => x * 65536 + y;
    public override string ToString() => $"({x}, {y})";
}

public struct BiomeSector : IEquatable<BiomeSector>
{
    public Heightmap.Biome Biome; public short X, Z;
    public bool Equals(BiomeSector o) => Biome == o.Biome && X == o.X && Z == o.Z;
    public override bool Equals(object o) => o is BiomeSector b && Equals(b);
    public override int GetHashCode() => HashCode.Combine(Biome, X, Z);
    public static bool operator ==(BiomeSector a, BiomeSector b) => a.Equals(b);
    public static bool operator !=(BiomeSector a, BiomeSector b) => !a.Equals(b);
}

/// <summary>The ground: rolling hills from the seed, biomes in rings around the centre.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    readonly float seed;
    public WorldGenerator(int seed) { this.seed = seed % 1000; instance = this; }
    public float GetHeight(float x, float z) => 30f + 8f * Mathf.Sin((x + seed) * 0.013f) * Mathf.Cos((z - seed) * 0.017f) + 2f * Mathf.Sin(x * 0.11f + z * 0.07f);
    public Heightmap.Biome GetBiome(float x, float z)
    {
        float d = Mathf.Sqrt(x * x + z * z);
        return z > 6000f ? Heightmap.Biome.DeepNorth : z < -6000f ? Heightmap.Biome.AshLands
            : d < 1000f ? Heightmap.Biome.Meadows : d < 2000f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Plains;
    }
    public BiomeSector GetBiomeSector(float x, float z, bool menu) =>
        new BiomeSector { Biome = GetBiome(x, z), X = (short)Mathf.FloorToInt(x / 64f), Z = (short)Mathf.FloorToInt(z / 64f) };
}

public class HeightmapBuilder
{
    public static HeightmapBuilder instance;

    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public bool m_distantLod, m_menu;
        public WorldGenerator m_worldGen;
        public List<float> m_baseHeights;
        public Color[] m_baseMask;
        public BiomeSector[] m_cornerBiomes;
        public HMBuildData(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
        { m_center = center; m_width = width; m_scale = scale; m_distantLod = distantLod; m_worldGen = worldGen; }
        public bool IsEqual(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen) =>
            m_center == center && m_width == width && m_scale == scale && m_distantLod == distantLod && m_worldGen == worldGen;
    }

    List<HMBuildData> m_toBuild = new List<HMBuildData>(), m_ready = new List<HMBuildData>();
    object m_lock = new object();
    bool m_stop;
    readonly Thread m_builder;
    /// <summary>Tiles built since this builder started, by thread name, for a look at who built what.</summary>
    public static readonly Dictionary<string, int> BuiltBy = new Dictionary<string, int>();

    public HeightmapBuilder()
    {
        instance = this;
        lock (BuiltBy) BuiltBy.Clear();
        m_builder = new Thread(BuildThread) { IsBackground = true, Name = "Heightmap builder" };
        m_builder.Start();
    }

    public void Dispose()
    {
        lock (m_lock) m_stop = true;
        m_builder.Join();
        if (instance == this) instance = null;
    }

    /// <summary>The game's single builder thread: takes the first waiting tile, builds it, files it as ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void BuildThread()
    {
        while (true)
        {
            HMBuildData d = null;
            lock (m_lock) { if (m_stop) return; if (m_toBuild.Count > 0) d = m_toBuild[0]; }
            if (d == null) { Thread.Sleep(1); continue; }
            Build(d);
            lock (m_lock) { m_toBuild.Remove(d); m_ready.Add(d); while (m_ready.Count > 16) m_ready.RemoveAt(0); }
        }
    }

    /// <summary>One tile's ground heights and base paint, (width+1)² of each, and its corner biomes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Build(HMBuildData data)
    {
        int w = data.m_width + 1;
        float x0 = data.m_center.x - data.m_width * data.m_scale * 0.5f, z0 = data.m_center.z - data.m_width * data.m_scale * 0.5f;
        var h = new List<float>(w * w);
        for (int j = 0; j < w; j++)
            for (int i = 0; i < w; i++) h.Add(data.m_worldGen.GetHeight(x0 + i * data.m_scale, z0 + j * data.m_scale));
        var mask = new Color[w * w];
        for (int k = 0; k < mask.Length; k++) mask[k] = new Color(0, 0, 0, 0);
        float x1 = x0 + data.m_width * data.m_scale, z1 = z0 + data.m_width * data.m_scale;
        data.m_cornerBiomes = new[] { data.m_worldGen.GetBiomeSector(x0, z0, false), data.m_worldGen.GetBiomeSector(x1, z0, false),
            data.m_worldGen.GetBiomeSector(x0, z1, false), data.m_worldGen.GetBiomeSector(x1, z1, false) };
        data.m_baseMask = mask;
        data.m_baseHeights = h;
        lock (BuiltBy) { string n = Thread.CurrentThread.Name ?? "?"; BuiltBy[n] = BuiltBy.TryGetValue(n, out int c) ? c + 1 : 1; }
    }

    /// <summary>The built tile when ready; else queues it once and returns null.</summary>
    public HMBuildData RequestTerrainSync(Vector3 center, int width, float scale, bool distantLod, WorldGenerator worldGen)
    {
        lock (m_lock)
        {
            var r = m_ready.Find(d => d.IsEqual(center, width, scale, distantLod, worldGen));
            if (r != null) { m_ready.Remove(r); return r; }
            if (!m_toBuild.Exists(d => d.IsEqual(center, width, scale, distantLod, worldGen)))
                m_toBuild.Add(new HMBuildData(center, width, scale, distantLod, worldGen));
            return null;
        }
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    static readonly List<Heightmap> all = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 2f;
    public bool m_isDistantLod;
    public Material m_material;
    public List<float> m_heights;
    public Texture2D m_paintMask;

    void Awake() { all.RemoveAll(h => !h); all.Add(this); }
    void OnDestroy() => all.Remove(this);

    /// <summary>Asks the builder each frame until the tile is there, then applies the saved edits.</summary>
    void Update()
    {
        if (m_heights != null || HeightmapBuilder.instance == null) return;
        var d = HeightmapBuilder.instance.RequestTerrainSync(transform.position, m_width, m_scale, m_isDistantLod, WorldGenerator.instance);
        if (d == null) return;
        m_heights = new List<float>(d.m_baseHeights);
        m_paintMask = new Texture2D(m_width + 1, m_width + 1);
        m_paintMask.SetPixels32(System.Array.ConvertAll(d.m_baseMask, c => (Color32)c));
        var tc = GetComponent<TerrainComp>();
        if (tc != null) tc.ApplyToHeightmap(m_paintMask, m_heights);
    }

    public bool IsReady => m_heights != null;
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (var h in all)
        {
            if (!h) continue;
            float half = h.m_width * h.m_scale * 0.5f; var c = h.transform.position;
            if (point.x >= c.x - half && point.x <= c.x + half && point.z >= c.z - half && point.z <= c.z + half) return h;
        }
        return null;
    }
    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point.x, point.z) : Biome.Meadows;
}

/// <summary>A tile's saved terrain edits: level and smooth deltas and paint, per point of the (width+1)² grid.</summary>
public class TerrainComp : MonoBehaviour
{
    bool m_initialized;
    bool[] m_modifiedHeight, m_modifiedPaint;
    float[] m_levelDelta, m_smoothDelta;
    Color[] m_paintMask;

    /// <summary>Raises (or lowers) the heights around a point by delta and paints the cells there.</summary>
    public void Edit(int width, Vector2Int cell, int radius, float delta, Color paint)
    {
        int w = width + 1;
        if (!m_initialized)
        {
            m_modifiedHeight = new bool[w * w]; m_levelDelta = new float[w * w]; m_smoothDelta = new float[w * w];
            m_modifiedPaint = new bool[w * w]; m_paintMask = new Color[w * w];
            m_initialized = true;
        }
        for (int j = cell.y - radius; j <= cell.y + radius; j++)
            for (int i = cell.x - radius; i <= cell.x + radius; i++)
            {
                if (i < 0 || j < 0 || i >= w || j >= w) continue;
                int k = j * w + i;
                m_modifiedHeight[k] = true; m_levelDelta[k] += delta; m_smoothDelta[k] += delta * 0.25f;
                m_modifiedPaint[k] = true; m_paintMask[k] = paint;
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ApplyToHeightmap(Texture2D clearedMask, List<float> heights)
    {
        if (!m_initialized) return;
        for (int i = 0; i < heights.Count; i++)
            if (m_modifiedHeight[i]) heights[i] += m_levelDelta[i] + m_smoothDelta[i];
        var px = clearedMask.GetPixels32();
        for (int i = 0; i < px.Length; i++)
            if (m_modifiedPaint[i]) px[i] = m_paintMask[i];
        clearedMask.SetPixels32(px);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    public bool LocationsGenerated { get; private set; }
    /// <summary>Terrain edits saved with the world, applied to a zone's TerrainComp when it loads.</summary>
    public static readonly Dictionary<Vector2s, Action<TerrainComp>> SavedEdits = new Dictionary<Vector2s, Action<TerrainComp>>();

    void Awake() => instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => SetupLocations();
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Places each location once, in its zone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetupLocations()
    {
        for (int i = 0; i < m_locations.Count; i++)
        {
            var zone = new Vector2s(3 * i - 4, 2 - i);
            m_locationInstances[zone] = new LocationInstance { m_location = m_locations[i], m_position = GetZonePos(zone) };
        }
        LocationsGenerated = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (ZNet.instance != null) CreateLocalZones(ZNet.instance.GetReferencePosition()); }

    /// <summary>Loads the zones of the active area around point, one per call; true when one was made.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool CreateLocalZones(Vector3 point)
    {
        var c = GetZone(point);
        int a = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        for (int y = c.y - a; y <= c.y + a; y++)
            for (int x = c.x - a; x <= c.x + a; x++)
            {
                var z = new Vector2s(x, y);
                if (m_zones.ContainsKey(z)) continue;
                var root = new GameObject("Zone " + z);
                root.transform.position = GetZonePos(z);
                var tc = root.AddComponent<TerrainComp>();
                if (SavedEdits.TryGetValue(z, out var edit)) edit(tc);
                root.AddComponent<Heightmap>();
                m_zones[z] = root;
                return true;
            }
        return false;
    }

    public static Vector2s GetZone(Vector3 p) => new Vector2s(Mathf.FloorToInt((p.x + c_ZoneSize / 2) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s z) => new Vector3(z.x * c_ZoneSize, 0f, z.y * c_ZoneSize);
    public bool IsZoneLoaded(Vector2s z) => m_zones.TryGetValue(z, out var g) && g.GetComponent<Heightmap>().IsReady;
    public bool IsZoneLoaded(Vector3 p) => IsZoneLoaded(GetZone(p));
    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        var c = GetZone(ZNet.instance.GetReferencePosition());
        int a = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
        for (int y = c.y - a; y <= c.y + a; y++)
            for (int x = c.x - a; x <= c.x + a; x++) if (!IsZoneLoaded(new Vector2s(x, y))) return false;
        return true;
    }
    public bool IsZoneReadyForType(Vector2s zone, ZDO.ObjectType type) => type != ZDO.ObjectType.Terrain || IsZoneLoaded(zone);
    /// <summary>Whether zone lies within radius of centre, by the round measure of the new distances.</summary>
    public bool ZonesWithinRadius(Vector2s centre, Vector2s zone, int radius, bool classic)
    {
        int dx = zone.x - centre.x, dy = zone.y - centre.y;
        return classic ? Math.Max(Math.Abs(dx), Math.Abs(dy)) <= radius : dx * dx + dy * dy <= radius * radius + radius;
    }
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public class RoomData { public bool m_enabled = true; public SoftReference<GameObject> m_prefab; }
    List<RoomData> m_rooms = new List<RoomData>();
    public void AddRoom(RoomData r) => m_rooms.Add(r);
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => instance = this;
}

public class Room : MonoBehaviour
{
    /// <summary>The room's box, centred on its position.</summary>
    public Vector3Int m_size;
}

public class DungeonGenerator : MonoBehaviour
{
    public static List<Room> m_placedRooms = new List<Room>();
    public List<SoftReference<GameObject>> m_rooms = new List<SoftReference<GameObject>>();

    public SoftReference<GameObject>[] GetAvailableRoomPrefabs() => m_rooms.ToArray();
    /// <summary>Exact overlap tests made, for the host to read.</summary>
    public static int m_exactTests;

    /// <summary>
    /// Lays out up to count rooms of the first room prefab from seed: each try puts one 1 to 3
    /// room lengths beside a placed room, turned a quarter turn, and keeps it when it overlaps none.
    /// </summary>
    public void Generate(int seed, int count)
    {
        m_placedRooms.Clear();
        var rnd = new System.Random(seed);
        m_rooms[0].Load();
        var prefab = m_rooms[0].Asset.GetComponent<Room>();
        var dirs = new[] { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) };
        for (int i = 0; i < count * 10 && m_placedRooms.Count < count; i++)
        {
            var pos = m_placedRooms.Count == 0 ? transform.position
                : m_placedRooms[rnd.Next(m_placedRooms.Count)].transform.position + dirs[rnd.Next(4)] * (prefab.m_size.x * rnd.Next(1, 4));
            var rot = Quaternion.Euler(0f, 90f * rnd.Next(4), 0f);
            if (TestCollision(prefab, pos, rot)) continue;
            var room = Instantiate(prefab.gameObject, transform).GetComponent<Room>();
            room.transform.SetPositionAndRotation(pos, rot);
            m_placedRooms.Add(room);
        }
        m_rooms[0].Release();
    }

    /// <summary>
    /// Whether a room placed at pos, turned by rot, would overlap a placed room. Rooms turn in
    /// quarter turns about the up axis, so each turned box is the box around it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestCollision(Room room, Vector3 pos, Quaternion rot)
    {
        m_exactTests++;
        var a = Box(room.m_size, pos, rot);
        foreach (var p in m_placedRooms)
        {
            var b = Box(p.m_size, p.transform.position, p.transform.rotation);
            if (a.min.x < b.max.x && b.min.x < a.max.x && a.min.y < b.max.y && b.min.y < a.max.y
                && a.min.z < b.max.z && b.min.z < a.max.z) return true;
        }
        return false;
    }

    static Bounds Box(Vector3Int s, Vector3 c, Quaternion r)
    {
        Vector3 x = r * new Vector3(s.x, 0, 0), y = r * new Vector3(0, s.y, 0), z = r * new Vector3(0, 0, s.z);
        return new Bounds(c, new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
            Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z)));
    }
}

/// <summary>Keeps references it is handed loaded until it is destroyed.</summary>
public class ReferenceHolder : MonoBehaviour
{
    readonly List<SoftReference<GameObject>> held = new List<SoftReference<GameObject>>();
    public void HoldReferenceTo(SoftReference<GameObject> r) { r.Load(); held.Add(r); }
    void OnDestroy() { foreach (var r in held) r.Release(); held.Clear(); }
}

namespace SoftReferenceableAssets
{
    public struct AssetID : IEquatable<AssetID>
    {
        public uint m_value;
        public bool Equals(AssetID o) => m_value == o.m_value;
        public override bool Equals(object o) => o is AssetID a && Equals(a);
        public override int GetHashCode() => (int)m_value;
    }
    public enum LoadResult { Success, Failed }

    /// <summary>
    /// Assets the game loads on demand: a counted reference to a prefab kept in a bundle. Loading
    /// takes a frame per asset; the host's bundle is the table of prefabs registered by id.
    /// </summary>
    public static class Bundle
    {
        internal static readonly Dictionary<uint, GameObject> stored = new Dictionary<uint, GameObject>();
        internal static readonly Dictionary<uint, int> refs = new Dictionary<uint, int>();
        public static int Loaded => refs.Count;
        public static SoftReference<GameObject> Add(uint id, GameObject prefab) { stored[id] = prefab; return new SoftReference<GameObject>(new AssetID { m_value = id }); }
        public static bool IsLoaded(uint id) => refs.ContainsKey(id);
        public static void Clear() { stored.Clear(); refs.Clear(); }
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        public SoftReference(AssetID id) => m_assetID = id;
        public bool IsValid => Bundle.stored.ContainsKey(m_assetID.m_value);
        public bool IsLoaded => Bundle.refs.ContainsKey(m_assetID.m_value);
        /// <summary>
        /// Fixed at false in this stub, since Load finishes at once; the game's soft references
        /// report true while an asynchronous load of the asset is under way.
        /// </summary>
        public bool IsLoading => false;
        public T Asset => IsLoaded ? Bundle.stored[m_assetID.m_value] as T : null;
        public void Load() { if (!IsValid) return; Bundle.refs.TryGetValue(m_assetID.m_value, out int n); Bundle.refs[m_assetID.m_value] = n + 1; }
        /// <summary>
        /// Loads at once here, just as Load does; the game's LoadAsync starts the load and returns
        /// before the asset is in memory.
        /// </summary>
        public void LoadAsync() => Load();
        /// <summary>
        /// The callback runs before this returns in this stub, with Failed for an id never added to
        /// Bundle (whose Load then did nothing); in the game it runs later, when the asynchronous
        /// load ends.
        /// </summary>
        public void LoadAsync(Action<AssetID, LoadResult> done) { Load(); done?.Invoke(m_assetID, IsValid ? LoadResult.Success : LoadResult.Failed); }
        /// <summary>
        /// Empty in this stub, because every load has already finished by the time this could be
        /// called; the game's version blocks until a pending load of the asset completes.
        /// </summary>
        public void WaitForLoadToComplete() { }
        public void Release()
        {
            if (!Bundle.refs.TryGetValue(m_assetID.m_value, out int n)) return;
            if (n <= 1) Bundle.refs.Remove(m_assetID.m_value); else Bundle.refs[m_assetID.m_value] = n - 1;
        }
    }
}
