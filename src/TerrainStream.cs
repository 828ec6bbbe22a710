/*
 * Lets a dedicated server build terrain heightmaps on a background thread and send them to clients
 * over two routed RPCs. On each frame, a client's Tick asks for zones in a 5×5 block around where
 * the player is or is heading, skipping zones it has cached or built. The server queues these
 * requests, builds them on its worker thread and sends finished tiles from Tick on the main
 * thread. Clients cache the received tiles, and TryFill hands one to a heightmap build in place of
 * local work. The first tiles of a session are also built locally and compared exactly; any
 * difference turns streaming off until Reset runs at the next Game.Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    // The server builds the ground on a spare core and sends it; your PC builds less terrain.
    // On a dedicated server that also has this plugin, its own config decides whether the service
    // is on. The client setting applies on this side. The ground is checked against your own
    // build at the start of each session before it is used.
    internal static class TerrainStream
    {
        public static ConfigEntry<bool> On;
        /// <summary>
        /// Both sides register these names, so they must match between server and client.
        /// </summary>
        private const string ReqRpc = "RR_TileReq", TileRpc = "RR_Tile";

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Terrain", "Server-streamed terrain", true,
                "On a dedicated server that also has BrileRio: the server builds the ground " +
                "ahead of you and sends it, so your PC builds less terrain while you travel. The ground is " +
                "exactly the same (checked against your own build at the start of each session). On the " +
                "server, its own value switches the service on or off.");
        }

        /// <summary>
        /// Runs from the Game.Start postfix so the cache, counters and the disabled flag start
        /// fresh; zoneWidth and zoneScale are not cleared here.
        /// </summary>
        private static void Reset()
        {
            lock (cacheLock) { cache.Clear(); order.Clear(); }
            requested.Clear();
            inFlight = 0; shadowLeft = ShadowChecks; disabled = false;
            served = 0; used = 0;
        }

        #region Shared

        // One area: the zone's center, rounded to whole units, and the build's shape.
        private struct Key : IEquatable<Key>
        {
            /// <summary>
            /// Two builds share a tile only when their centers round to the same whole units, for
            /// example center (31.6, -64.4) gives X 32, Z -64. Width and Scale must also be exactly
            /// equal.
            /// </summary>
            public int X, Z, Width;
            public float Scale;
            public Key(Vector3 c, int w, float s) { X = Mathf.RoundToInt(c.x); Z = Mathf.RoundToInt(c.z); Width = w; Scale = s; }
            public bool Equals(Key o) => X == o.X && Z == o.Z && Width == o.Width && Scale == o.Scale;
            public override bool Equals(object o) => o is Key k && Equals(k);
            public override int GetHashCode() => X * 73856093 ^ Z * 19349663 ^ Width * 83492791 ^ Scale.GetHashCode();
        }

        private class Tile { public float[] Heights; public Color[] Mask; }

        /// <summary>
        /// Applies in both directions. Unpack rejects larger counts, and OnRequest rejects widths
        /// whose (width+1)² grid exceeds it: width 1023 gives 1,048,576 points and passes, while
        /// 1024 fails.
        /// </summary>
        private const int MaxTilePoints = 1048576;   // the most points a tile may carry either way

        /// <summary>
        /// The key goes uncompressed so it comes first in the package. After it, heights and mask
        /// follow as one Deflate byte array, each prefixed by its count, with mask colors written
        /// as four floats.
        /// </summary>
        private static ZPackage Pack(Key k, Tile t)
        {
            var p = new ZPackage();
            p.Write(k.X); p.Write(k.Z); p.Write(k.Width); p.Write(k.Scale);
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps ms usable after the Deflate stream is disposed; disposing
                // flushes it, and that must happen before ToArray or the end of the data is lost.
                using (var def = new DeflateStream(ms, CompressionLevel.Fastest, true))
                using (var w = new BinaryWriter(def))
                {
                    w.Write(t.Heights.Length);
                    foreach (float h in t.Heights) w.Write(h);
                    w.Write(t.Mask.Length);
                    foreach (Color col in t.Mask) { w.Write(col.r); w.Write(col.g); w.Write(col.b); w.Write(col.a); }
                }
                p.Write(ms.ToArray());
            }
            return p;
        }

        /// <summary>
        /// Reads fields in exactly the order Pack writes them. A count of zero, a negative count or
        /// one above MaxTilePoints returns false before any allocation. Truncated data throws from
        /// the readers instead, and OnTile catches that.
        /// </summary>
        private static bool Unpack(ZPackage p, out Key k, out Tile t)
        {
            k = new Key { X = p.ReadInt(), Z = p.ReadInt(), Width = p.ReadInt(), Scale = p.ReadSingle() };
            t = new Tile();
            using (var ms = new MemoryStream(p.ReadByteArray()))
            using (var def = new DeflateStream(ms, CompressionMode.Decompress))
            using (var r = new BinaryReader(def))
            {
                int n = r.ReadInt32();
                if (n <= 0 || n > MaxTilePoints) return false;
                t.Heights = new float[n];
                for (int i = 0; i < n; i++) t.Heights[i] = r.ReadSingle();
                int m = r.ReadInt32();
                if (m <= 0 || m > MaxTilePoints) return false;
                t.Mask = new Color[m];
                for (int i = 0; i < m; i++) t.Mask[i] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            }
            return true;
        }

        #endregion

        #region Server side

        /// <summary>
        /// OnRequest fills jobs and the worker drains it; the worker fills done and Tick drains it
        /// on the main thread. Each queue is touched only under its own lock.
        /// </summary>
        private static readonly Queue<(long, Key)> jobs = new Queue<(long, Key)>();
        private static readonly Queue<(long, Key, Tile)> done = new Queue<(long, Key, Tile)>();
        private static Thread serverThread;
        private static int served;

        private static void OnRequest(long sender, ZPackage p)
        {
            if (ZNet.instance == null || !ZNet.instance.IsDedicated() || !On.Value || ParallelTerrain.Build == null) return;
            // At most 16 zones are taken per request; any further entries in the package are left
            // unread.
            int n = Math.Min(p.ReadInt(), 16);
            lock (jobs)
                for (int i = 0; i < n; i++)
                {
                    // Each entry is read in full even if it is rejected below, so the next entry
                    // starts in the right place.
                    var c = new Vector3(p.ReadSingle(), 0, p.ReadSingle());
                    int width = p.ReadInt();
                    float scale = p.ReadSingle();
                    // Only shapes a player's side can take back: a positive size within a tile's point limit.
                    if (width <= 0 || (long)(width + 1) * (width + 1) > MaxTilePoints
                        || float.IsNaN(scale) || float.IsInfinity(scale) || scale <= 0)
                        continue;
                    jobs.Enqueue((sender, new Key(c, width, scale)));
                }
            // The worker starts on the first request that passes the server checks, then runs as a
            // background thread for the rest of the process.
            if (serverThread == null)
            {
                serverThread = new Thread(ServerLoop) { IsBackground = true, Name = "Bravilor terrain for players" };
                serverThread.Start();
            }
        }

        private static void ServerLoop()
        {
            Native.PinCurrent(Native.CoreKind.Efficiency);
            while (true)
            {
                (long Who, Key K) job;
                // An empty queue yields a job with Who 0, which means sleep 5 ms and poll again.
                lock (jobs) { if (jobs.Count == 0) job = (0, default); else job = jobs.Dequeue(); }
                if (job.Who == 0) { Thread.Sleep(5); continue; }
                try
                {
                    var builder = HeightmapBuilder.instance;
                    var generator = WorldGenerator.instance;
                    // If the builder or world generator is gone, the job is dropped, not requeued.
                    if (builder == null || generator == null) continue;
                    var data = new HeightmapBuilder.HMBuildData(new Vector3(job.K.X, 0, job.K.Z),
                                                                job.K.Width, job.K.Scale, false, generator);
                    ParallelTerrain.Build(builder, data);
                    // The build fills data's base heights and mask; the heights are copied into a
                    // new array for the tile.
                    var tile = new Tile { Heights = data.m_baseHeights.ToArray(), Mask = data.m_baseMask };
                    lock (done) done.Enqueue((job.Who, job.K, tile));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Server-streamed terrain: a tile failed: " + e.Message); }
            }
        }

        // Registers both RPCs when a game starts and clears the session's state.
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class RegisterRpc
        {
            private static void Postfix()
            {
                if (ZRoutedRpc.instance == null) return;
                ZRoutedRpc.instance.Register<ZPackage>(ReqRpc, OnRequest);
                ZRoutedRpc.instance.Register<ZPackage>(TileRpc, OnTile);
                Reset();
            }
        }

        /// <summary>
        /// Runs once per frame from TerrainStreamRunner. A dedicated server sends at most 8
        /// finished tiles per frame and drops tiles whose requester is no longer connected. Every
        /// other instance runs the client step instead.
        /// </summary>
        public static void Tick()
        {
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            if (ZNet.instance.IsDedicated())
            {
                for (int i = 0; i < 8; i++)
                {
                    (long Who, Key K, Tile T) t;
                    lock (done) { if (done.Count == 0) break; t = done.Dequeue(); }
                    if (ZNet.instance.GetPeer(t.Who) == null) continue;
                    ZRoutedRpc.instance.InvokeRoutedRPC(t.Who, TileRpc, Pack(t.K, t.T));
                    served++;
                }
            }
            else ClientTick();
        }

        #endregion

        #region Client side

        /// <summary>
        /// Only a client connected to a separate server asks for tiles, and a failed session check
        /// turns this off until Reset.
        /// </summary>
        private static bool ClientActive => On.Value && !disabled && ParallelTerrain.On.Value
            && ZNet.instance != null && !ZNet.instance.IsServer() && ZNet.instance.GetServerPeer() != null;

        private static volatile int zoneWidth;  // the zone build's shape, taken from the first local build
        private static float zoneScale;
        private static int inFlight, used;
        private static float nextAsk, lastTileAt;
        private static Vector3 lastPos;
        private static bool hasLast;
        private static volatile bool disabled;  // no good: the ground differs from my own build
        private static int shadowLeft = ShadowChecks;   // verify the first tiles, then trust it
        private const int ShadowChecks = 12;
        /// <summary>
        /// At most 96 tiles are cached and at most 6 zone requests are outstanding.
        /// </summary>
        private const int CacheSize = 96, MaxInFlight = 6;
        private static readonly Dictionary<Key, Tile> cache = new Dictionary<Key, Tile>();
        private static readonly LinkedList<Key> order = new LinkedList<Key>();
        private static readonly object cacheLock = new object();
        /// <summary>
        /// Records when each zone was last requested, so it is not asked for again within 30
        /// seconds.
        /// </summary>
        private static readonly Dictionary<Key, float> requested = new Dictionary<Key, float>();

        private static void ClientTick()
        {
            // Nothing is requested until a local build has set zoneWidth, and after that at most
            // every half second.
            if (!ClientActive || zoneWidth == 0 || Time.unscaledTime < nextAsk) return;
            if (inFlight > 0 && Time.unscaledTime - lastTileAt > 15) inFlight = 0;   // a lost packet
            nextAsk = Time.unscaledTime + 0.5f;
            var player = Player.m_localPlayer;
            if (player == null) return;

            var pos = player.transform.position;
            // Speed is measured over the half-second step. A squared magnitude above 4 means
            // faster than 2 units per second, and then the anchor moves three zone sizes ahead
            // along the direction of travel.
            var vel = hasLast ? (pos - lastPos) / 0.5f : Vector3.zero;
            lastPos = pos; hasLast = true;
            // Ask where we are going: while you travel the server builds ahead, locally builds less.
            var anchor = vel.sqrMagnitude > 4 ? pos + vel.normalized * ZoneSystem.c_ZoneSize * 3 : pos;
            var center = ZoneSystem.GetZone(anchor);

            var pkg = new ZPackage();
            var asking = new List<Key>();
            float now = Time.unscaledTime;
            // Walks the 5×5 zones around the anchor row by row and stops once outstanding plus new
            // requests reach 6; with 4 in flight, only 2 zones are requested.
            for (int dz = -2; dz <= 2 && inFlight + asking.Count < MaxInFlight; dz++)
                for (int dx = -2; dx <= 2 && inFlight + asking.Count < MaxInFlight; dx++)
                {
                    var c = ZoneSystem.GetZonePos(new Vector2s(center.x + dx, center.y + dz));
                    var k = new Key(c, zoneWidth, zoneScale);
                    lock (cacheLock) { if (cache.ContainsKey(k)) continue; }
                    if (requested.TryGetValue(k, out float at) && now - at < 30) continue;
                    if (Heightmap.FindHeightmap(c) != null) continue;   // already built locally
                    requested[k] = now;
                    asking.Add(k);
                }
            if (asking.Count == 0) return;

            pkg.Write(asking.Count);
            // Coordinates are sent as floats to match OnRequest's ReadSingle. The server rebuilds
            // the key with the same rounding, so the tile comes back under this key.
            foreach (var k in asking) { pkg.Write((float)k.X); pkg.Write((float)k.Z); pkg.Write(k.Width); pkg.Write(k.Scale); }
            inFlight += asking.Count;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, ReqRpc, pkg);
            // Clearing the whole table once it passes 2000 entries bounds its size; cleared zones
            // can then be requested again sooner.
            if (requested.Count > 2000) requested.Clear();
        }

        private static void OnTile(long sender, ZPackage p)
        {
            // The counter drops before the active check, so replies that arrive after streaming
            // turns off still free their slot; it never goes below 0.
            inFlight = Math.Max(0, inFlight - 1);
            lastTileAt = Time.unscaledTime;
            if (!ClientActive) return;
            try
            {
                if (!Unpack(p, out var k, out var t)) return;
                lock (cacheLock)
                {
                    // A duplicate reply is dropped, and the existing entry keeps its place in the
                    // eviction order.
                    if (cache.ContainsKey(k)) return;
                    cache[k] = t;
                    order.AddLast(k);
                    // The oldest insertion is evicted first. TryFill also removes the keys it uses
                    // from order, so order holds only keys still cached.
                    while (order.Count > CacheSize)
                    {
                        cache.Remove(order.First.Value);
                        order.RemoveFirst();
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Server-streamed terrain: a tile couldn't be read: " + e.Message); }
        }

        // The biome sectors at a build's four corners.
        private static BiomeSector[] Corners(HeightmapBuilder.HMBuildData job)
        {
            // The build spans width × scale units centered on m_center: width 64, scale 1 and
            // center x 32 give x0 0 and x1 64. The span is computed in double before the cast.
            var wg = job.m_worldGen;
            float x0 = job.m_center.x + job.m_width * job.m_scale * -0.5f;
            float z0 = job.m_center.z + job.m_width * job.m_scale * -0.5f;
            double size = job.m_width * (double)job.m_scale;
            float x1 = (float)(x0 + size), z1 = (float)(z0 + size);
            return new[] { wg.GetBiomeSector(x0, z0, false), wg.GetBiomeSector(x1, z0, false),
                           wg.GetBiomeSector(x0, z1, false), wg.GetBiomeSector(x1, z1, false) };
        }

        // True: the job is filled - from the server's ground, or during the first checks of the
        // session by the local build it was compared with.
        public static bool TryFill(HeightmapBuilder b, HeightmapBuilder.HMBuildData job)
        {
            if (job.m_distantLod || job.m_menu) return false;   // the server builds area heightmaps only
            // The first eligible build fixes the shape that requests use; builds of any other
            // shape are never streamed while zoneWidth stays set.
            if (zoneWidth == 0) { zoneScale = job.m_scale; zoneWidth = job.m_width; }
            if (disabled || job.m_width != zoneWidth || job.m_scale != zoneScale) return false;

            var k = new Key(job.m_center, job.m_width, job.m_scale);
            Tile t;
            lock (cacheLock)
            {
                // A tile is used only once: it leaves the cache here, so a later build of the same
                // zone does not find it.
                if (!cache.TryGetValue(k, out t)) return false;
                cache.Remove(k);
                order.Remove(k);
            }
            // A build of width w has (w+1)² points, so width 64 gives 4225. A tile of any other
            // size is discarded, since it has already left the cache.
            int n = (job.m_width + 1) * (job.m_width + 1);
            if (t.Heights.Length != n || t.Mask.Length != n) return false;

            if (shadowLeft > 0)
            {
                // The first few tiles of the session are built locally too and compared: the server's
                // ground must match this PC's exactly. Mods that change world generation differ -> off.
                ParallelTerrain.Build(b, job);
                // Corner biomes, every height and every mask value are compared by exact equality,
                // stopping at the first difference.
                var corners = Corners(job);
                bool same = true;
                for (int i = 0; i < 4 && same; i++) same = corners[i] == job.m_cornerBiomes[i];
                for (int i = 0; i < n && same; i++)
                    same = job.m_baseHeights[i] == t.Heights[i] && job.m_baseMask[i] == t.Mask[i];
                // The count drops whether or not the tile matched; once 12 checks are done, later
                // tiles are used without checking.
                Interlocked.Decrement(ref shadowLeft);
                if (!same)
                {
                    disabled = true;
                    Plugin.Log.LogWarning("Server-streamed terrain: the server's ground differs from this PC's " +
                        "(a world generation mod or version differs), so this PC builds its own for this session.");
                }
                else if (shadowLeft == 0)
                    Plugin.Log.LogInfo($"Server-streamed terrain: the server's ground matches this PC's " +
                        $"({ShadowChecks} tiles checked); using it.");
                // Returns true in both cases because the job already holds the local build.
                return true;
            }

            // Corner biomes are not sent, so they come from the local world generator. The heights
            // get a new list built from the tile's array.
            job.m_cornerBiomes = Corners(job);
            job.m_baseHeights = new List<float>(t.Heights);
            job.m_baseMask = t.Mask;
            Interlocked.Increment(ref used);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Calls Tick every frame while enabled. The first exception is logged and disables this
    /// component, which stops the per-frame streaming work.
    /// </summary>
    internal sealed class TerrainStreamRunner : MonoBehaviour
    {
        void Update()
        {
            try { TerrainStream.Tick(); }
            catch (Exception e) { Plugin.Log.LogWarning("Server-streamed terrain: " + e.Message); enabled = false; }
        }
    }
}
