/*
 * Every half second of unscaled time, the local player's smoothed ground velocity and the position
 * of each known place instance go to the native predictor. For each prefab asset the soonest
 * arrival estimate is kept, and background loads start in that order. Loaded prefabs and their
 * dungeon rooms are held in a dictionary keyed by asset. An entry is refreshed while it is still
 * wanted and released once it has been unwanted for longer than the grace time. Everything held is
 * let go when the feature is off, when the world changes or closes, or when the component is
 * destroyed, and the first tick's batch feeds a loading step.
 */
using System.Collections.Generic;
using RuneheimCore;
using UnityEngine;

namespace BrileRio;

/// <summary>Loads the prefabs of the places the player is heading for, and their dungeon rooms, in the background before they are needed. After the first batch at spawn, at most StartsPerTick loads are started per tick, and places no longer wanted are let go after a grace period.</summary>
internal sealed class PredictivePreload : MonoBehaviour
{
    /// <summary>
    /// Seconds between ticks.
    /// </summary>
    private const float Tick = 0.5f;
    /// <summary>
    /// Seconds an asset that left the wanted set stays held. LastWanted is refreshed on every tick
    /// the asset is still wanted.
    /// </summary>
    private const float Grace = 60f;
    /// <summary>
    /// The spawn loading step is closed after this many seconds even if some loads never report
    /// done.
    /// </summary>
    private const float SpawnWaitMax = 30f;
    /// <summary>
    /// Caps new loads per tick once the spawn batch is done. Assets that are already held don't
    /// count toward it.
    /// </summary>
    private const int StartsPerTick = 12;

    private ZoneSystem zoneSystem;
    private float next;
    private Vector3 lastPos;
    /// <summary>
    /// When lastPos was taken; the time since divides the movement into a speed per second.
    /// </summary>
    private float lastAt;
    private bool hasLast;
    private Vector2 vel;
    private bool spawnBatchDone;
    private RhLoading.Step spawnStep;
    private float spawnStarted;
    private int statLoaded;
    private int statReleased;
    private int statPeak;
    /// <summary>
    /// Set in Awake so the static WorldClosed can reach the live component. It holds only the
    /// component that woke last.
    /// </summary>
    private static PredictivePreload instance;

    /// <summary>
    /// Keyed by prefab asset, so several instances of one place share a single load. Each entry
    /// alone owns its prefab and room references.
    /// </summary>
    private readonly Dictionary<SoftReferenceableAssets.AssetID, Held> held = new Dictionary<SoftReferenceableAssets.AssetID, Held>();
    /// <summary>
    /// Instance count at the last snapshot. The value -1 forces a snapshot on the first tick in a
    /// world.
    /// </summary>
    private int known = -1;
    /// <summary>
    /// Parallel arrays indexed by snapshot slot: the place, its x and z, and the estimate the
    /// native call writes back. They only grow, and unused tail slots hold null with far-off
    /// coordinates.
    /// </summary>
    private ZoneSystem.ZoneLocation[] locs = new ZoneSystem.ZoneLocation[0];
    private float[] xs = new float[0];
    private float[] zs = new float[0];
    private float[] eta = new float[0];
    private readonly float[] noSeeds = new float[0];

    public static bool Active => Preload.UsePredictive && Native.Ready;

    private void Update()
    {
        if (!Active)
        {
            if (held.Count > 0) ReleaseAll("switched off");
            return;
        }
        ZoneSystem z = ZoneSystem.instance;
        Player player = Player.m_localPlayer;
        if (!z || !player)
        {
            if (zoneSystem && !z) EndWorld();
            return;
        }
        // A different ZoneSystem means a different world, so the old world's held assets and state
        // are dropped before the new one is adopted.
        if (z != zoneSystem) { EndWorld(); zoneSystem = z; }
        // The loading step is checked every frame, not only on ticks.
        if (spawnStep != null) UpdateSpawnStep();
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + Tick;
        // An exception pushes the next attempt five seconds out instead of half a second.
        try { Step(z, player); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Predictive preload: " + e.Message); next = Time.unscaledTime + 5f; }
    }

    private void Step(ZoneSystem z, Player player)
    {
        if (z.m_locationInstances.Count != known) Snapshot(z);
        Vector3 pos = player.transform.position;
        // Velocity is ground movement per second in x and z, blended half and half with the
        // previous value. Example: moving 4 units in x during a half-second tick gives 8 per
        // second, and blended with a previous 0 it stores 4.
        if (hasLast) vel = Vector2.Lerp(vel, new Vector2(pos.x - lastPos.x, pos.z - lastPos.z) / (Time.unscaledTime - lastAt), 0.5f);
        lastPos = pos;
        lastAt = Time.unscaledTime;
        hasLast = true;
        // A speed above 200 units per second is discarded and reset to zero.
        if (vel.magnitude > 200f) vel = Vector2.zero;
        int n = locs.Length;
        // A nonzero return ends the tick with nothing started or released.
        if (Native.PredictEta(new Vector2(pos.x, pos.z), vel, noSeeds, noSeeds, 0, 0f, xs, zs, n, Tuning, eta) != 0) return;
        var best = new Dictionary<SoftReferenceableAssets.AssetID, (float eta, ZoneSystem.ZoneLocation loc)>();
        for (int i = 0; i < n; i++)
        {
            // Infinite estimates and null slots are skipped. For each asset the smallest estimate
            // wins, so the place reached soonest sets that asset's position in the order.
            if (float.IsInfinity(eta[i]) || locs[i] == null) continue;
            SoftReferenceableAssets.AssetID id = locs[i].m_prefab.m_assetID;
            if (!best.TryGetValue(id, out var b) || eta[i] < b.eta) best[id] = (eta[i], locs[i]);
        }
        float now = Time.unscaledTime;
        var order = new List<KeyValuePair<SoftReferenceableAssets.AssetID, (float eta, ZoneSystem.ZoneLocation loc)>>(best);
        // Soonest first, so the per-tick cap spends its starts on the nearest arrivals. Wanted
        // assets the cap leaves out are tried again on the next tick.
        order.Sort((a, b) => a.Value.eta.CompareTo(b.Value.eta));
        int started = 0;
        foreach (var w in order)
        {
            // An asset that is already held is only marked as wanted now, which also keeps it out
            // of the drop pass below.
            if (held.TryGetValue(w.Key, out var h)) h.LastWanted = now;
            else if (started < StartsPerTick || !spawnBatchDone)
            {
                Begin(w.Key, w.Value.loc);
                started++;
            }
        }
        // Drops are collected first because removing from a dictionary while enumerating it
        // throws.
        List<SoftReferenceableAssets.AssetID> drop = null;
        foreach (var kv in held)
            if (!best.ContainsKey(kv.Key) && now - kv.Value.LastWanted > Grace)
                (drop ??= new List<SoftReferenceableAssets.AssetID>()).Add(kv.Key);
        if (drop != null)
            foreach (var id in drop)
            {
                Release(held[id]);
                held.Remove(id);
                statReleased++;
            }
        statPeak = System.Math.Max(statPeak, held.Count);
        // From the second tick on, the start cap applies. A loading step opens only if the first
        // batch left something held.
        if (!spawnBatchDone)
        {
            spawnBatchDone = true;
            if (held.Count > 0)
            {
                spawnStep = RhLoading.Begin("Preloading nearby places", 1f);
                spawnStarted = Time.unscaledTime;
            }
        }
    }

    private void UpdateSpawnStep()
    {
        int ready = 0;
        foreach (var h in held.Values) if (h.Loaded) ready++;
        // Progress is the share of held entries fully loaded, prefab and rooms both. For example,
        // 3 of 12 gives 0.25, and an empty dictionary gives 1.
        spawnStep.Set(held.Count > 0 ? (float)ready / held.Count : 1f);
        if (ready >= held.Count || Time.unscaledTime - spawnStarted > SpawnWaitMax)
        {
            spawnStep.End();
            spawnStep = null;
        }
    }

    private void Snapshot(ZoneSystem z)
    {
        known = z.m_locationInstances.Count;
        int n = known, i = 0;
        // The arrays are reallocated only when too small. A smaller count reuses them, and the
        // loop at the end blanks the leftover tail.
        if (locs.Length < n)
        {
            locs = new ZoneSystem.ZoneLocation[n];
            xs = new float[n];
            zs = new float[n];
            eta = new float[n];
        }
        foreach (var inst in z.m_locationInstances.Values)
        {
            if (i >= n) break;
            ZoneSystem.ZoneLocation loc = inst.m_location;
            // A missing or disabled place, or an invalid prefab reference, leaves a null slot, but
            // its position is still written.
            bool ok = loc != null && loc.m_enable && loc.m_prefab.IsValid;
            locs[i] = ok ? loc : null;
            xs[i] = inst.m_position.x;
            zs[i] = inst.m_position.z;
            i++;
        }
        for (; i < locs.Length; i++)
        {
            locs[i] = null;
            // Tail slots get far coordinates and a null place, and the null is what Step skips.
            xs[i] = zs[i] = 1e9f;
        }
    }

    private void Begin(SoftReferenceableAssets.AssetID id, ZoneSystem.ZoneLocation loc)
    {
        var h = new Held { Prefab = loc.m_prefab, LastWanted = Time.unscaledTime };
        // The entry is stored before the load starts, so the next tick finds it held and doesn't
        // start it again.
        held[id] = h;
        statLoaded++;
        // The callback may arrive after this entry has been released, and OnPrefab checks for
        // that.
        h.Prefab.LoadAsync((assetId, result) => OnPrefab(h, result));
    }

    /// <summary>Once a place's prefab is loaded, the room prefabs of its dungeon generator are loaded too.</summary>
    private static void OnPrefab(Held h, SoftReferenceableAssets.LoadResult result)
    {
        // Set even on failure or after release, so a failed load still counts as finished for the
        // spawn step.
        h.PrefabDone = true;
        // A released entry loads no rooms. Release has already run with Rooms null, so it would
        // never let them go.
        if (h.Released || result != SoftReferenceableAssets.LoadResult.Success || !h.Prefab.IsLoaded) return;
        try
        {
            DungeonGenerator dg = null;
            // The first enabled generator among the children, inactive ones included, supplies the
            // room list.
            foreach (DungeonGenerator g in h.Prefab.Asset.GetComponentsInChildren<DungeonGenerator>(true))
                if (g.enabled) { dg = g; break; }
            if (!dg) return;
            h.Rooms = dg.GetAvailableRoomPrefabs();
            // Counts down as each room callback fires, and Loaded needs it at or below zero. A
            // place with no generator keeps it at zero.
            h.RoomsLeft = h.Rooms.Length;
            foreach (var room in h.Rooms)
                room.LoadAsync((_, _) => h.RoomsLeft--);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Predictive preload: rooms: " + e.Message);
            // Zero lets the entry still count as loaded after a failure here.
            h.RoomsLeft = 0;
        }
    }

    private static void Release(Held h)
    {
        // The flag makes a second call do nothing, so Release may be called again on an entry.
        if (h.Released) return;
        h.Released = true;
        try
        {
            h.Prefab.Release();
            if (h.Rooms != null)
                foreach (var room in h.Rooms) room.Release();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Predictive preload: release: " + e.Message);
        }
    }

    private void ReleaseAll(string why)
    {
        foreach (var h in held.Values) Release(h);
        if (held.Count > 0) Plugin.Log.LogInfo($"Predictive preload: let go of {held.Count} places ({why}).");
        held.Clear();
        // With nothing held the spawn loading step is over.
        spawnStep?.End();
        spawnStep = null;
    }

    private void EndWorld()
    {
        // Statistics are logged only when a world was tracked and something was loaded, then they
        // are reset with the rest.
        if (zoneSystem && statLoaded > 0)
            Plugin.Log.LogInfo($"Predictive preload: {statLoaded} places loaded ahead, {statReleased} let go, at most {statPeak} held at once.");
        ReleaseAll("left the world");
        zoneSystem = null;
        known = -1;
        hasLast = false;
        vel = Vector2.zero;
        // Cleared so the next world gets an uncapped first batch and its own loading step.
        spawnBatchDone = false;
        statLoaded = statReleased = statPeak = 0;
    }

    private void OnDestroy() => ReleaseAll("shut down");

    public static void WorldClosed()
    {
        try { instance?.EndWorld(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Predictive preload: " + e.Message); }
    }

    private void Awake() => instance = this;

    private static readonly Native.PredictParams Tuning = new()
    {
        Near = 320f,
        PathSecs = 60f,
        PathRadius = 160f,
        MinSpeed = 2f,
        WalkSpeed = 5f,
    };

    /// <summary>
    /// One load per asset. The flags here are shared by OnPrefab, Release and UpdateSpawnStep.
    /// </summary>
    private sealed class Held
    {
        public SoftReferenceableAssets.SoftReference<GameObject> Prefab;
        public SoftReferenceableAssets.SoftReference<GameObject>[] Rooms;
        public bool Released;
        public bool PrefabDone;
        public int RoomsLeft;
        public float LastWanted;
        public bool Loaded => PrefabDone && RoomsLeft <= 0;
    }
}
