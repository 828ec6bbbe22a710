/*
 * Makes a dedicated server simulate the world around every connected player and take ownership of
 * objects near them, while players' PCs learn from a routed announcement that the server is doing
 * so. Update, once per frame, rebuilds the shared lists of ready peers and their zones; the
 * Harmony patches read those lists for area checks, object creation, ownership and zone loading.
 * The server pins the game's reference position to the first player, and KeepPosition blocks other
 * callers. Prefab categories are cached. Counters fill between status logs and are cleared after
 * each one.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    // On a dedicated server the game loads the world around each connected player instead of only
    // around the server's reference position, and the server takes ownership of creatures, building
    // pieces and other objects near the players, so their PCs mostly draw them.
    // On a client or a self-hosted game this does nothing apart from reporting.
    public class ServerSim : MonoBehaviour
    {
        // kind of thing that sits in a zone, decided from its parts: players, ships, carts, fish and
        // pickables are never taken, item holders only when free, machines change items, creatures
        // have an AI, pieces wear and tear, and the rest is other
        private enum Cat { Never, FreeOnly, Creature, Piece, Machine, Other }

        /// <summary>
        /// Bound in Init, which must run before the first Update, because Active and several
        /// patches read On.Value.
        /// </summary>
        public static ConfigEntry<bool> On;
        public static ConfigEntry<bool> Creatures;
        public static ConfigEntry<bool> Pieces;
        public static ConfigEntry<bool> Others;
        public static ConfigEntry<bool> StripVisuals;

        // read every prefab's parts once and remember the answer
        private static readonly Dictionary<int, Cat> cats = new Dictionary<int, Cat>();

        /// <summary>
        /// Counts calls to the game's create-and-destroy pass on a dedicated server; LogStatus
        /// reports the count and clears it each minute.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static class CountCdo
        {
            private static void Prefix() { if (Dedicated) cdoCalls++; }
        }

        /// <summary>
        /// Sums the sizes of the near lists handed in, adding -1 for a null list, so LogStatus can
        /// print an average per call.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
        private static class CountSorted
        {
            private static void Prefix(List<ZDO> currentNearObjects)
            {
                if (!Dedicated) return;
                sortedCalls++;
                if (!ZoneSystem.instance.IsActiveAreaLoaded()) sortedAreaNotLoaded++;
                sortedNearSum += currentNearObjects != null ? currentNearObjects.Count : -1;
            }
        }

        /// <summary>
        /// Counts object creations and those that returned null; both are reset in LogStatus.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
        private static class CountCreate
        {
            private static void Postfix(GameObject __result)
            {
                if (!Dedicated) return;
                createCalls++;
                if (__result == null) createNull++;
            }
        }

        /// <summary>
        /// Registered in RegisterRpc on every game start and sent by the server to everybody every
        /// five seconds, carrying the Running flag.
        /// </summary>
        private const string Rpc = "RR_ServerSim";
        /// <summary>
        /// Remembers whether the simulation ran on the previous frame, so the stop path (release
        /// and reset) runs once, on the frame it stops.
        /// </summary>
        private static bool wasActive;

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Server simulation", "Enabled", false, new ConfigDescription(
                "DEDICATED SERVER ONLY (install this mod on the server): the server loads the world " +
                "around every player and runs creatures, building pieces and other objects there, so " +
                "players' PCs only draw them. Does nothing on a client or a self-hosted game.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Creatures = c.Bind("Server simulation", "Creatures", true,
                "The server runs creature AI, movement and attacks. At high ping attacks can land " +
                "a moment late; switch this off to keep creatures on the players' side and still " +
                "offload the rest.");
            Pieces = c.Bind("Server simulation", "Building pieces", true,
                "The server runs building support, wear and damage (the structural checks leave the players' PCs).");
            Others = c.Bind("Server simulation", "Everything else", true,
                "The server runs the rest: trees, rocks, spawners, fires, and anything nobody owns.");
            StripVisuals = c.Bind("Server simulation", "Skip visuals on the server", true,
                "Particles, cloth and lights are switched off on the server (nothing is drawn there), so its CPU goes to simulation.");
            // AnimateOnServer only reaches characters that wake later, so switching the feature on
            // walks the characters that already exist.
            On.SettingChanged += (s, e) => { if (On.Value && Dedicated) ApplyAnimators(); };
        }

        // true while the server has announced within the last 15 seconds that it runs the simulation
        static bool ServerSays => announced && Time.unscaledTime - announcedAt < 15f;

        /// <summary>
        /// ZNet.instance is null outside a session, which makes every dedicated-only path a no-op
        /// there.
        /// </summary>
        static bool Dedicated => ZNet.instance != null && ZNet.instance.IsDedicated();

        /// <summary>
        /// Also requires the game singletons, so patches that read them can rely on them while this
        /// is true.
        /// </summary>
        static bool Active => On.Value && Dedicated && ZDOMan.instance != null
            && ZNetScene.instance != null && ZoneSystem.instance != null;

        /// <summary>
        /// Running needs at least one ready peer, and peers is refilled each frame in Update, so it
        /// turns false on the frame the last player leaves.
        /// </summary>
        static bool Running => Active && peers.Count > 0;

        // the game's own private methods and fields, reached directly
        static readonly Func<ZoneSystem, Vector3, bool> CreateLocalZones
            = AccessTools.MethodDelegate<Func<ZoneSystem, Vector3, bool>>(
                AccessTools.Method(typeof(ZoneSystem), "CreateLocalZones"));

        /// <summary>
        /// These delegates are bound once, when the class is first used, and call the game's
        /// private creation and removal passes directly.
        /// </summary>
        static readonly Action<ZNetScene, List<ZDO>, List<ZDO>> CreateObjects
            = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(
                AccessTools.Method(typeof(ZNetScene), "CreateObjects"));
        static readonly Action<ZNetScene, List<ZDO>, List<ZDO>> RemoveObjects
            = AccessTools.MethodDelegate<Action<ZNetScene, List<ZDO>, List<ZDO>>>(
                AccessTools.Method(typeof(ZNetScene), "RemoveObjects"));
        /// <summary>
        /// Gives direct access to the scene's map from network object to spawned instance; it is
        /// used for counting and for ReleaseAll.
        /// </summary>
        public static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances
            = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        // the ready players and the zone each of them stands in
        static readonly List<ZNetPeer> peers = new List<ZNetPeer>();
        /// <summary>
        /// Parallel to peers: zones[i] is the zone of peers[i], and zones[0] matches the reference
        /// position set in Update.
        /// </summary>
        static readonly List<Vector2s> zones = new List<Vector2s>();

        /// <summary>
        /// A smoothed frame rate that starts at 50 so the first minutes of logging are not dragged
        /// toward zero.
        /// </summary>
        static float fpsAvg = 50f;
        static float zoneTimer;
        static float logAt;
        static float announceAt;
        static int gameZoneTicks;
        static int zonesMade;
        static bool zoneWarned;
        static int cdoCalls, sortedCalls, createCalls, createNull;
        static int sortedAreaNotLoaded;
        static long sortedNearSum;

        /// <summary>
        /// Counted by Ownership.Pass and printed and zeroed by LogStatus, so each log line covers
        /// about one minute.
        /// </summary>
        public static int TakenCreatures, TakenPieces, TakenOther;

        static bool uiOnServer;

        private void Awake()
        {
            // Decided once at start-up; MayHold and MaySteal use it to let the server hold
            // item-changing machines only when that plugin is loaded.
            uiOnServer = Chainloader.PluginInfos.ContainsKey("welnelix.runeheimui");
        }

        /// <summary>
        /// Order per frame: the client report, then on a dedicated server the peer lists, the
        /// reference position, the extra zone loading, the smoothed frame rate, the announcement
        /// and the status log.
        /// </summary>
        private void Update()
        {
            // on a player's PC: a log line now and then with how many nearby objects the server runs
            if (!Dedicated && ServerSays && Time.unscaledTime > playerLogAt && ZNetScene.instance != null
                && ZNet.instance != null && ZNet.instance.GetServerPeer() != null)
            {
                // Limits this report to about once a minute; playerLogAt starts at zero, so the
                // first report comes as soon as the server's announcement is fresh.
                playerLogAt = Time.unscaledTime + 60f;
                // Owners are compared by id: the server peer's uid counts toward the first number,
                // this session's id toward the second, and objects owned by anyone else or nobody
                // only count toward the total.
                long server = ZNet.instance.GetServerPeer().m_uid;
                long mine = ZDOMan.GetSessionID();
                int nearby = 0, onServer = 0, onThisPc = 0;
                foreach (KeyValuePair<ZDO, ZNetView> it in Instances(ZNetScene.instance))
                {
                    if (it.Key == null) continue;
                    nearby++;
                    long o = it.Key.GetOwner();
                    if (o == server) onServer++;
                    else if (o == mine) onThisPc++;
                }
                Plugin.Log.LogInfo($"Server simulation (this player): server runs {onServer} of " +
                    $"{nearby} nearby objects, this PC {onThisPc}.");
            }
            if (!Dedicated) return;

            // Cleared every frame, so when the feature is off or the server is not ready, both
            // lists stay empty and Running is false.
            peers.Clear();
            zones.Clear();
            if (Active)
            {
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // Peers that are still connecting are skipped, so they neither move the
                    // reference position nor widen the active areas.
                    if (peer == null || !peer.IsReady()) continue;
                    peers.Add(peer);
                    zones.Add(ZoneSystem.GetZone(peer.GetRefPos()));
                }
            }

            if (Running)
            {
                // Setting ours lets this one call through the KeepPosition patch, which otherwise
                // blocks position changes while running.
                ours = true;
                ZNet.instance.SetReferencePosition(peers[0].GetRefPos());
                ours = false;
                wasActive = true;
            }
            else if (wasActive)
            {
                // The held objects are released first, while the instance map is still loaded;
                // then the position goes back to the origin.
                ReleaseAll();
                ours = true;
                ZNet.instance.SetReferencePosition(Vector3.zero);
                ours = false;
                wasActive = false;
            }

            if (Running)
            {
                // the engine loads the world around the reference position, which is the first
                // player: load zones around every player too, ten times a second, at most one
                // zone per tick
                zoneTimer += Time.unscaledDeltaTime;
                // The timer is set to zero, not reduced by 0.1, so after a long stall only one
                // tick follows rather than a burst of ticks.
                if (zoneTimer >= 0.1f)
                {
                    zoneTimer = 0f;
                    try
                    {
                        for (int i = 0; i < peers.Count; i++)
                        {
                            // The loop stops at the first player for whom a zone was created, so
                            // at most one zone is made per tick. Later players in the list only
                            // get a zone once the earlier players' areas have nothing left to
                            // create.
                            if (CreateLocalZones(ZoneSystem.instance, peers[i].GetRefPos()))
                            {
                                zonesMade++;
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the first failure is logged, so a repeating error does not flood
                        // the log ten times a second.
                        if (!zoneWarned)
                        {
                            zoneWarned = true;
                            Plugin.Log.LogWarning("Server simulation: loading zones: " + e);
                        }
                    }
                }
            }

            // A moving average weighted 0.02 toward the current frame. At an average of 50 and a
            // 0.04 s frame (25 fps), it becomes 50 + 0.02 × (25 − 50) = 49.5. The Max call keeps a
            // zero delta from dividing by zero.
            fpsAvg = Mathf.Lerp(fpsAvg, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.02f);

            // The announcement goes out every five seconds, but clients trust it for fifteen, so
            // up to two lost announcements do not switch them back. It is sent even when not
            // running, so clients learn of a stop within one interval.
            if (Time.unscaledTime > announceAt && ZRoutedRpc.instance != null && ZNet.instance.GetPeers().Count > 0)
            {
                announceAt = Time.unscaledTime + 5f;
                try { ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, Running); }
                catch { }
            }
            // Once a minute, which is what the "last minute" counters assume.
            if (Running && Time.unscaledTime > logAt)
            {
                logAt = Time.unscaledTime + 60f;
                LogStatus();
            }
        }

        // how much this server is doing: frame rate, players, loaded objects, how many of them the
        // server runs, and details on zone and object loading around the first player
        static void LogStatus()
        {
            // Counts every loaded instance and, among them, those this session owns.
            int loaded = 0, mineCount = 0;
            long mine = ZDOMan.GetSessionID();
            foreach (KeyValuePair<ZDO, ZNetView> it in Instances(ZNetScene.instance))
            {
                loaded++;
                if (it.Key != null && it.Key.GetOwner() == mine) mineCount++;
            }
            Plugin.Log.LogInfo($"Server simulation: {fpsAvg:0} fps, {peers.Count} player(s), " +
                $"{loaded} objects loaded, server runs {mineCount} (taken in the last minute: " +
                $"{TakenCreatures} creatures, {TakenPieces} pieces, {TakenOther} other)");

            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                Vector3 rp = ZNet.instance.GetReferencePosition();
                Vector2s centre = ZoneSystem.GetZone(rp);
                int near = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
                int total = 0, loadedZones = 0;
                // Walks the full square around the reference zone, (2 × near + 1)² zones, so a
                // near distance of 2 checks 25 zones; AreaLoaded may skip the corners instead.
                for (int y = centre.y - near; y <= centre.y + near; y++)
                for (int x = centre.x - near; x <= centre.x + near; x++)
                {
                    total++;
                    if (zs.IsZoneLoaded(new Vector2s(x, y))) loadedZones++;
                }

                // the terrain tiles still waiting for the generator, read by field name
                HeightmapBuilder hb = HeightmapBuilder.instance;
                // Prints -1 when the builder is missing or the field does not hold a collection.
                int toBuild = hb == null ? -1 : (Traverse.Create(hb).Field("m_toBuild").GetValue() as System.Collections.ICollection)?.Count ?? -1;
                int ready = hb == null ? -1 : (Traverse.Create(hb).Field("m_ready").GetValue() as System.Collections.ICollection)?.Count ?? -1;

                Plugin.Log.LogInfo($"Server simulation detail: server stands at {rp:F0} (zone {centre.x},{centre.y}), " +
                    $"player 1 at {(peers.Count > 0 ? peers[0].GetRefPos().ToString("F0") : "-")}; " +
                    $"zones loaded {loadedZones}/{total} (near distance {near}), active area loaded {zs.IsActiveAreaLoaded()}; " +
                    $"terrain tiles waiting {toBuild}, ready {ready}; locations generated {zs.LocationsGenerated}; " +
                    $"game zone loader ran {gameZoneTicks}x, zones we loaded {zonesMade} (last minute).");
                // Reset only after a successful detail line; if an earlier step throws, these
                // counts carry over into the next minute.
                gameZoneTicks = 0;
                zonesMade = 0;

                // the objects the server knows around the first player: how many exist, how many
                // are created, how many sit in a zone not yet ready for them
                List<ZDO> nearObjects = new List<ZDO>(), far = new List<ZDO>();
                // Finds the objects around the reference zone using the full synced distance, so
                // the far list is filled here too.
                ZDOMan.instance.FindSectorObjects(centre, ZNet.instance.GetSyncedSimulationDistance(), nearObjects, far);
                int created = 0, zoneWait = 0;
                foreach (ZDO z in nearObjects)
                {
                    if (z.Created) created++;
                    // Counts objects whose sector is not ready yet for their type.
                    if (!zs.IsZoneReadyForType(z.GetSector(), z.Type)) zoneWait++;
                }
                // The average uses integer division and shows 0 when no sorted pass ran.
                Plugin.Log.LogInfo($"Server simulation objects: near player 1 the server knows {nearObjects.Count} (+{far.Count} distant), created {created}, zone not ready for {zoneWait}; " +
                    $"spread loading on {SpreadLoading.On.Value}, waiting {SpreadLoading.Waiting}; calls in the last minute: create-destroy {cdoCalls}, sorted creation {sortedCalls}, create object {createCalls} ({createNull} failed); in the sorted pass the area was not loaded {sortedAreaNotLoaded}x, objects handed in {(sortedCalls > 0 ? sortedNearSum / sortedCalls : 0)} on average; zones total {Traverse.Create(zs).Field("m_zones").GetValue<System.Collections.ICollection>()?.Count}.");
                cdoCalls = sortedCalls = createCalls = createNull = sortedAreaNotLoaded = 0;
                sortedNearSum = 0;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Server simulation detail: " + e.Message); }
            // This stays outside the try, so the taken counts are cleared each minute even when
            // the detail lines fail.
            TakenCreatures = TakenPieces = TakenOther = 0;
        }

        // when the simulation stops, every persistent object the server holds is given up
        static void ReleaseAll()
        {
            // Only persistent objects owned by this session are handed back; owner 0 means nobody,
            // so a player can take them up afterwards.
            if (ZNetScene.instance == null || ZDOMan.instance == null) return;
            long mine = ZDOMan.GetSessionID();
            foreach (KeyValuePair<ZDO, ZNetView> it in Instances(ZNetScene.instance))
            {
                if (it.Key != null && it.Key.Persistent && it.Key.GetOwner() == mine)
                    it.Key.SetOwner(0L);
            }
        }

        /// <summary>
        /// Starts far in the past, so ServerSays stays false until a real announcement arrives.
        /// </summary>
        static float announcedAt = -100f;

        // The game's creator only looks at the area around the reference position and removes
        // everything outside it. With several players, objects around every player are gathered
        // and kept; those of a player whose area is not fully loaded yet are kept but not created.
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        private static class MoreObjects
        {
            /// <summary>
            /// These lists are reused on every call to avoid allocating each frame; Prefix clears
            /// all of them except the temporary pair, which is cleared per zone.
            /// </summary>
            static readonly List<ZDO> near = new List<ZDO>(), distant = new List<ZDO>();
            static readonly List<ZDO> keepNear = new List<ZDO>(), keepDistant = new List<ZDO>();
            static readonly List<ZDO> tmpNear = new List<ZDO>(), tmpDistant = new List<ZDO>();
            /// <summary>
            /// Objects kept (seen) and objects handed to creation (allowed), each taken once.
            /// </summary>
            static readonly HashSet<ZDO> seen = new HashSet<ZDO>(), allowed = new HashSet<ZDO>();

            private static bool Prefix(ZNetScene __instance)
            {
                // With one player the game's own pass already works, because the reference
                // position is that player; then only the original runs.
                if (!Running || peers.Count < 2) return true;
                try
                {
                    near.Clear(); distant.Clear(); keepNear.Clear(); keepDistant.Clear(); seen.Clear(); allowed.Clear();
                    SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
                    for (int i = 0; i < zones.Count; i++)
                    {
                        tmpNear.Clear(); tmpDistant.Clear();
                        ZDOMan.instance.FindSectorObjects(zones[i], sim, tmpNear, tmpDistant);
                        // Zone 0 is the reference position, which the game loads itself, so it is
                        // always allowed; other players must have their whole area loaded first.
                        bool allow = i == 0 || AreaLoaded(zones[i]);
                        // An object kept for a loading player is still created for a later loaded one.
                        foreach (ZDO z in tmpNear)
                        { if (seen.Add(z)) keepNear.Add(z); if (allow && allowed.Add(z)) near.Add(z); }
                        foreach (ZDO z in tmpDistant)
                        { if (seen.Add(z)) keepDistant.Add(z); if (allow && allowed.Add(z)) distant.Add(z); }
                    }
                    CreateObjects(__instance, near, distant);
                    // Removal is given the keep lists, which cover every player, so objects of a
                    // player whose area is still loading are not removed.
                    RemoveObjects(__instance, keepNear, keepDistant);
                    // Skips the original pass, which would remove everything outside the first
                    // player's area; on an exception the original runs instead.
                    return false;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Server simulation: " + e.Message); return true; }
            }
        }

        // counts how often the game's own zone loader runs
        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        private static class MoreZones
        {
            /// <summary>
            /// Read and zeroed by LogStatus as the per-minute count of game zone-loader ticks.
            /// </summary>
            private static void Postfix(ZoneSystem __instance)
            {
                gameZoneTicks++;
            }
        }

        // OutsideActiveArea is asked for points far from any player; with several players each of
        // their areas counts
        [HarmonyPatch(typeof(ZNetScene), "OutsideActiveArea", typeof(Vector3))]
        private static class Outside
        {
            /// <summary>
            /// A point inside any player's area is not outside; the original check only knows the
            /// reference position.
            /// </summary>
            private static bool Prefix(Vector3 point, ref bool __result)
            {
                if (!Running) return true;
                __result = !InAnyArea(point);
                return false;
            }
        }

        // asked about the server itself, the server's area is the union of all players' areas
        [HarmonyPatch(typeof(ZDOMan), "IsInPeerActiveArea")]
        private static class ServerArea
        {
            private static bool Prefix(Vector3 point, long uid, ref bool __result)
            {
                // Only questions about the server's own session are answered here; checks for
                // players' uids fall through to the game.
                if (!Running || uid != ZDOMan.GetSessionID()) return true;
                __result = InAnyArea(point);
                return false;
            }
        }

        // on a player's PC, while the server announces the simulation, the server counts as near
        // everything, so this PC does not take its objects away
        [HarmonyPatch(typeof(ZDOMan), "IsInPeerActiveArea")]
        private static class PlayerSide
        {
            private static bool Prefix(long uid, ref bool __result)
            {
                ZNet net = ZNet.instance;
                // This runs on a client only, and only while a fresh announcement says the server
                // simulates.
                if (net == null || net.IsServer() || !ServerSays) return true;
                ZNetPeer server = net.GetServerPeer();
                if (server == null || server.m_uid != uid) return true;
                __result = true;
                return false;
            }
        }

        // The game's release of the server's nearby objects is replaced by this mod's ownership
        // rule: objects the server holds are given back where no player is near or where it may
        // not hold them, and objects near players are taken where the switches allow it.
        [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
        private static class Ownership
        {
            static readonly List<ZDO> found = new List<ZDO>();
            static readonly HashSet<ZDO> seen = new HashSet<ZDO>();

            private static bool Prefix(long uid)
            {
                // This skips the game's release while running, even when Pass throws, so the
                // server's objects are never released by the original in that state.
                if (!Running || uid != ZDOMan.GetSessionID()) return true;
                try { Pass(uid); }
                catch (Exception e) { Plugin.Log.LogWarning("Server simulation: " + e.Message); }
                return false;
            }

            private static void Pass(long me)
            {
                var set = ZNet.instance.GetSyncedSimulationDistance();
                // The far distance is zero and no distant list is passed, so only objects within
                // the near distance of some player are considered.
                SimulationDistance sim = new SimulationDistance(set.NearSimulationDistance, 0, set.IsClassic);
                // the same object can be found through two players' zones: handle it once
                found.Clear();
                seen.Clear();
                foreach (Vector2s z in zones)
                    ZDOMan.instance.FindSectorObjects(z, sim, found, null);
                foreach (ZDO z in found)
                {
                    // Non-persistent objects are skipped, and seen stops an object found through
                    // two players' zones from being handled twice.
                    if (z == null || !z.Persistent || !seen.Add(z)) continue;
                    Vector3 pos = z.GetPosition();
                    bool have = InAnyArea(pos);
                    long owner = z.GetOwner();
                    Cat cat = CatOf(z.GetPrefab());

                    if (owner == me)
                    {
                        // A held object is given back when no player area covers it or when its
                        // category may not be held under the current switches.
                        if (!have || !MayHold(cat))
                            z.SetOwner(0L);
                        continue;
                    }
                    // Only objects that have a live instance on the server are taken.
                    if (!have || ZNetScene.instance.FindInstance(z) == null) continue;
                    // An owner who is not a connected peer, or whose area does not cover the
                    // object, counts as absent, so the object is treated as free. Take a chest
                    // owned by a player far away: FreeOnly is free to take when Others or Pieces
                    // is on. The same chest next to its owner cannot be stolen.
                    bool taken = (owner == 0L || !OwnerNear(pos, owner)) ? MayTakeFree(cat) : MaySteal(cat);
                    if (!taken) continue;
                    z.SetOwner(me);
                    if (cat == Cat.Creature) TakenCreatures++;
                    else if (cat == Cat.Piece || cat == Cat.Machine) TakenPieces++;
                    else TakenOther++;
                }
            }
        }

        // animators on the server always animate, so creatures run there the same as on a client
        [HarmonyPatch(typeof(Character), "Awake")]
        private static class AnimateOnServer
        {
            /// <summary>
            /// Character.Awake covers characters spawned after switching on; the Init handler
            /// covers those that already exist.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (On.Value && Dedicated)
                    try { Animate(__instance); } catch { }
            }
        }

        static void ApplyAnimators()
        {
            foreach (Character ch in Character.GetAllCharacters())
                Animate(ch);
        }

        static void Animate(Character ch)
        {
            if (ch == null) return;
            // Inactive children are included, so animators switched on later also keep their
            // culling mode.
            foreach (Animator a in ch.GetComponentsInChildren<Animator>(true))
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        }

        // drawn effects (particles, cloth, lights) on networked objects and spawned effects are
        // switched off on the server, where nothing is drawn
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        private static class StripObjects
        {
            private static void Postfix(ZNetView __instance)
            {
                // Checked when each networked object wakes; objects already awake when the switch
                // is turned on keep their visuals.
                if (On.Value && StripVisuals.Value && Dedicated)
                    try { Strip(__instance.gameObject); } catch { }
            }
        }

        [HarmonyPatch(typeof(EffectList), "Create")]
        private static class StripEffects
        {
            private static void Postfix(GameObject[] __result)
            {
                if (__result == null || !On.Value || !StripVisuals.Value || !Dedicated) return;
                // The spawned effect objects are handled right after creation; a single bad object
                // aborts the rest of the array silently.
                try { foreach (GameObject g in __result) Strip(g); } catch { }
            }
        }

        static void Strip(GameObject go)
        {
            if (go == null) return;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Emission is turned off before the stop with clear, so no new particles come
                // after the existing ones are dropped.
                var emission = ps.emission;
                emission.enabled = false;
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            foreach (Cloth c in go.GetComponentsInChildren<Cloth>(true)) c.enabled = false;
            foreach (LightLod l in go.GetComponentsInChildren<LightLod>(true)) l.enabled = false;
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        static bool MayHold(Cat c)
        {
            // machines are only held by the server when the machines UI is installed there
            if (c == Cat.Never) return false;
            if (c == Cat.Machine && !uiOnServer) return false;
            // Item holders may be held when either the Others or the Pieces switch is on.
            if (c == Cat.FreeOnly) return Others.Value || Pieces.Value;
            return Switch(c);
        }
        static bool MayTakeFree(Cat c) => MayHold(c); // nobody near owns it, so it is taken
        /// <summary>
        /// Never and FreeOnly objects are never taken from a nearby owner, and machines only when
        /// the plugin checked in Awake is loaded.
        /// </summary>
        static bool MaySteal(Cat c) => (c == Cat.Creature || c == Cat.Piece || c == Cat.Other
            || (c == Cat.Machine && uiOnServer)) && Switch(c);
        /// <summary>
        /// Never and FreeOnly fall to the default case; MayHold returns before reaching this for
        /// those.
        /// </summary>
        static bool Switch(Cat c) { switch (c) { case Cat.Piece: case Cat.Machine: return Pieces.Value; case Cat.Creature: return Creatures.Value; default: return Others.Value; } }
        static Cat CatOf(int prefab)
        {
            // Keyed by the prefab hash; a prefab the scene does not know is cached as Never and
            // stays that way for the session.
            if (cats.TryGetValue(prefab, out Cat c)) return c;
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            c = go == null ? Cat.Never : Classify(go);
            cats[prefab] = c;
            return c;
        }
        /// <summary>
        /// The first match wins, so the order of checks decides overlaps. A creature with a saddle
        /// is FreeOnly, a smelter that also wears is Machine, and a wearing piece with a container
        /// is FreeOnly.
        /// </summary>
        static Cat Classify(GameObject go)
        {
            if (go.GetComponentInChildren<Player>(true) || go.GetComponentInChildren<Ship>(true)
                || go.GetComponentInChildren<Vagon>(true) || go.GetComponentInChildren<Fish>(true)
                || go.GetComponentInChildren<Pickable>(true)) return Cat.Never;
            // things that hold items or terrain changes are only taken when nobody near owns them
            if (go.GetComponentInChildren<Container>(true) || go.GetComponentInChildren<PrivateArea>(true)
                || go.GetComponentInChildren<ItemStand>(true) || go.GetComponentInChildren<ArmorStand>(true)
                || go.GetComponentInChildren<TerrainComp>(true) || go.GetComponentInChildren<ItemDrop>(true)
                || go.GetComponentInChildren<Sadle>(true)) return Cat.FreeOnly;
            // smelters, fermenters, cooking stations, beehives and sap collectors change items over time
            if (go.GetComponentInChildren<Smelter>(true) || go.GetComponentInChildren<Fermenter>(true)
                || go.GetComponentInChildren<CookingStation>(true) || go.GetComponentInChildren<Beehive>(true)
                || go.GetComponentInChildren<SapCollector>(true)) return Cat.Machine;
            if (go.GetComponentInChildren<BaseAI>(true)) return Cat.Creature;
            if (go.GetComponentInChildren<WearNTear>(true)) return Cat.Piece;
            return Cat.Other;
        }

        /// <summary>
        /// True when the point is within the game's active area around any player's zone; false
        /// when there are no zones.
        /// </summary>
        static bool InAnyArea(Vector3 p)
        {
            foreach (Vector2s z in zones)
                if (ZNetScene.InActiveArea(p, z)) return true;
            return false;
        }
        // whether every zone within the near simulation distance around a player's zone is loaded
        static bool AreaLoaded(Vector2s centre)
        {
            SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
            ZoneSystem zs = ZoneSystem.instance;
            int near = sim.NearSimulationDistance;
            for (int y = centre.y - near; y <= centre.y + near; y++)
            for (int x = centre.x - near; x <= centre.x + near; x++)
            {
                Vector2s z = new Vector2s(x, y);
                // In non-classic mode, zones in the square but outside the radius are skipped, so
                // corners that are still loading do not hold a player back.
                if (!sim.IsClassic && !zs.ZonesWithinRadius(centre, z, near, false)) continue;
                if (!zs.IsZoneLoaded(z)) return false;
            }
            return true;
        }

        static bool OwnerNear(Vector3 pos, long owner)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            // Uses the owner's own reference position, not the zone lists, so it also works for
            // owners who are not ready.
            return peer != null && ZNetScene.InActiveArea(pos, peer.GetRefPos());
        }

        // players learn from the server's announcement whether it runs the simulation
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RegisterRpc
        {
            private static void Postfix()
            {
                // Reset on every game start, so a previous session's announcement does not carry
                // over.
                announced = false;
                try { ZRoutedRpc.instance?.Register<bool>(Rpc, (sender, on) => { announced = on; announcedAt = Time.unscaledTime; }); }
                catch (Exception e) { Plugin.Log.LogWarning("Server simulation: " + e.Message); }
            }
        }

        public static string ClientLine()
        {
            // Returns null on a server or outside a loaded scene; counts only persistent objects,
            // split by owner into server, this session, nobody and any other id.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZNetScene.instance == null) return null;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return null;
            long mine = ZDOMan.GetSessionID();
            long theirs = server.m_uid;
            int onServer = 0, onMe = 0, other = 0, free = 0;
            foreach (KeyValuePair<ZDO, ZNetView> it in Instances(ZNetScene.instance))
            {
                ZDO z = it.Key;
                if (z == null || !z.Persistent) continue;
                long o = z.GetOwner();
                if (o == theirs) onServer++;
                else if (o == mine) onMe++;
                else if (o == 0L) free++;
                else other++;
            }
            int total = onServer + onMe + other + free;
            return $"Simulated by server: {onServer} of {total} nearby objects   by you {onMe}   other players {other}   nobody {free}";
        }

        /// <summary>
        /// Set only around the two SetReferencePosition calls in Update, which lets them past
        /// KeepPosition.
        /// </summary>
        static bool ours;
        /// <summary>
        /// An instance field, unlike the others, so each component keeps its own report timer.
        /// </summary>
        float playerLogAt;
        static bool announced;

        // while running, only this class moves the reference position
        [HarmonyPatch(typeof(ZNet), "SetReferencePosition")]
        private static class KeepPosition
        {
            /// <summary>
            /// While running, calls from anywhere else are skipped, so the reference position stays
            /// on the first player.
            /// </summary>
            private static bool Prefix() => ours || !Running;
        }
    }
}
