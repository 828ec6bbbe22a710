/*
 * Preloads location and dungeon-room prefabs right after the game sets them up, and holds a
 * reference to each so they stay loaded for the session. Harmony postfixes on
 * ZoneSystem.SetupLocations and DungeonDB.Start queue each enabled, valid prefab with its owning
 * game object. Kick then starts one coroutine that drains the shared queue, waits on the loads in
 * time slices while it reports progress, and can warm all shaders. A prefix on ZNet.OnDestroy
 * clears the per-world state so the next world load does the work again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.Profiling;

namespace BrileRio;

/// <summary>
/// With KeepLoaded set to On, loads every location and dungeon room prefab when the world loads (through
/// SoftReferenceableAssets, which is how the game asks for them) and holds the references for the whole session,
/// so nothing is loaded or unloaded while you play.
/// </summary>
internal static class Preload
{
    /// <summary>
    /// Only On makes the postfixes here queue anything, and Effective reads Automatic as
    /// Predictive.
    /// </summary>
    public enum Mode { Automatic, On, Predictive, Off }

    /// <summary>
    /// Read through Effective on each call, so a changed value applies the next time the postfixes
    /// run.
    /// </summary>
    public static ConfigEntry<Mode> KeepLoaded;
    public static ConfigEntry<bool> WarmShaders;

    /// <summary>"Automatic" means Predictive, and servers never load any of this.</summary>
    private static Mode Effective => Server ? Mode.Off : KeepLoaded.Value == Mode.Automatic ? Mode.Predictive : KeepLoaded.Value;
    public static bool Enabled => Effective == Mode.On;
    public static bool UsePredictive => Effective == Mode.Predictive;
    /// <summary>
    /// Batch mode or a null graphics device counts as a server, and then Effective is Off whatever
    /// KeepLoaded says.
    /// </summary>
    private static bool Server => Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    public static void Init(ConfigFile c, Harmony h)
    {
        KeepLoaded = c.Bind("Loading", "Preload locations and dungeons (mode)", Mode.Automatic,
            "Stops the multi-second freezes when you first come near a new place (dungeon entrances, traders, ruins). " +
            "Predictive: loads the places ahead of you and nearby before you get there, and lets far-behind ones go (little extra RAM). " +
            "On: loads every location and dungeon room while the world loads and keeps them (no first-visit freezes at all, but about 25 seconds " +
            "longer world loading and 2 GB more RAM). " +
            "Automatic: Predictive, off on dedicated servers. Takes effect from the next world load.");
        WarmShaders = c.Bind("Loading", "Warm up shaders while loading", true,
            "After preloading everything (mode On), compiles the shaders those assets use while the loading screen is still up, so nothing stalls the first time it appears.");

        // systemMemorySize is in MB, so 16384 is logged as 16 GB.
        Plugin.Log.LogInfo($"Preload: {Effective} ({KeepLoaded.Value}, {SystemInfo.systemMemorySize / 1024} GB RAM).");

        // The component is added in every mode, including Off; only servers skip it.
        if (!Server)
            Plugin.Instance.gameObject.AddComponent<PredictivePreload>();

        // If any Patch call throws, the failure is logged, the remaining patches in the block are
        // skipped, and Init still returns normally.
        try
        {
            h.Patch(AccessTools.Method(typeof(ZoneSystem), "SetupLocations"),
                postfix: new HarmonyMethod(typeof(Preload), nameof(LocationsReady)));
            h.Patch(AccessTools.Method(typeof(DungeonDB), "Start"),
                postfix: new HarmonyMethod(typeof(Preload), nameof(RoomsReady)));
            // Passed as a prefix, so Reset runs before ZNet's own teardown.
            h.Patch(AccessTools.Method(typeof(ZNet), "OnDestroy"), new HarmonyMethod(typeof(Preload), nameof(Reset)));
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Preload: couldn't watch the world load: {e.Message}"); }
    }
    /// <summary>
    /// Compiled accessor for the private m_rooms list of a DungeonDB instance.
    /// </summary>
    private static readonly AccessTools.FieldRef<DungeonDB, List<DungeonDB.RoomData>> roomsRef =
        AccessTools.FieldRefAccess<DungeonDB, List<DungeonDB.RoomData>>("m_rooms");

    private static void LocationsReady(ZoneSystem __instance)
    {
        // The instance check means repeated SetupLocations calls on one ZoneSystem queue its
        // prefabs only once.
        if (!Enabled || Server || __instance == null || locationsFor == __instance) return;
        locationsFor = __instance;
        // When the game already disables asset unloading, nothing is queued, but locationsFor is
        // already set, so later calls on this instance also return early.
        if (Settings.AssetMemoryUsagePolicy.HasFlag(AssetMemoryUsagePolicy.DisableAssetUnloading)) return;
        foreach (var l in __instance.m_locations)
            if (l != null && l.m_enable && l.m_prefab.IsValid)
                queue.Add((__instance.gameObject, l.m_prefab));
        Kick();
    }

    private static void RoomsReady(DungeonDB __instance)
    {
        if (!Enabled || Server || __instance == null || roomsFor == __instance) return;
        roomsFor = __instance;
        if (Settings.AssetMemoryUsagePolicy.HasFlag(AssetMemoryUsagePolicy.DisableAssetUnloading)) return;
        // A null list is skipped, and an empty list queues nothing, so Kick returns at once.
        var rooms = roomsRef(__instance);
        if (rooms != null)
            foreach (var r in rooms)
                if (r != null && r.m_enabled && r.m_prefab.IsValid) queue.Add((__instance.gameObject, r.m_prefab));
        Kick();
    }

    private static void Reset()
    {
        // Forgetting the handled instances and clearing warmed lets the next world preload and
        // warm shaders again.
        locationsFor = null;
        roomsFor = null;
        queue.Clear();
        warmed = false;
        PredictivePreload.WorldClosed();
    }

    /// <summary>
    /// Per-frame budget for blocking waits: once a frame passes 200 ms, the remaining loads are
    /// only polled until the next frame.
    /// </summary>
    private const long SliceMs = 200;
    private static void Kick()
    {
        // running allows one coroutine at a time; items queued meanwhile are picked up by its loop
        // or by the re-Kick at its end.
        if (running || queue.Count == 0 || Plugin.Instance == null) return;
        running = true;
        // Opens a loading-screen progress step, which Run's finally block closes.
        step = BravilorCore.RhLoading.Begin("Preloading locations and dungeons", 2f);
        Plugin.Instance.StartCoroutine(Run());
    }

    private static IEnumerator Run()
    {
        var total = Stopwatch.StartNew();
        long memBefore = Mem();
        int done = 0, count = 0;
        // One ReferenceHolder per owner; a holder that reads as null is replaced by a new
        // component.
        var holders = new Dictionary<GameObject, ReferenceHolder>();
        try
        {
            // Waits one frame so the patched method and the rest of the frame finish before
            // loading starts.
            yield return null;
            // Hold: each holder keeps its reference for as long as it exists.
            var pending = new List<SoftReferenceableAssets.SoftReference<GameObject>>();
            var wait = Stopwatch.StartNew();
            while (queue.Count > 0 || pending.Count > 0)
            {
                while (queue.Count > 0)
                {
                    var (owner, reference) = queue[0];
                    queue.RemoveAt(0);
                    if (owner == null) continue;
                    if (!holders.TryGetValue(owner, out var holder) || holder == null) holders[owner] = holder = owner.AddComponent<ReferenceHolder>();
                    try
                    {
                        reference.LoadAsync();
                        holder.HoldReferenceTo(reference);
                        reference.Release();    // the holder still has one
                        pending.Add(reference);
                        count++;
                    }
                    catch (System.Exception e) { Plugin.Log.LogWarning("Preload: " + e.Message); }
                }
                // Wait for the loads, up to SliceMs of each frame at a time.
                var frame = Stopwatch.StartNew();
                // Walking backwards lets RemoveAt(i) drop finished entries without skipping the
                // next one.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    bool finished;
                    try
                    {
                        // A reference that is neither loaded nor loading counts as done, as does
                        // one whose checks throw.
                        finished = pending[i].IsLoaded || !pending[i].IsLoading;
                        if (!finished && frame.ElapsedMilliseconds < SliceMs) { pending[i].WaitForLoadToComplete(); finished = true; }
                    }
                    catch { finished = true; }
                    if (finished) { pending.RemoveAt(i); done++; }
                }
                // For example, 30 done of 120 gives 0.25; Max(1, count) avoids a zero divisor when
                // no load started.
                step.Set((float)done / Mathf.Max(1, count), null);
                if (pending.Count == 0 && queue.Count == 0) break;
                // The limit counts from the start of the loop; the holders keep the references
                // after the break.
                if (wait.Elapsed.TotalSeconds > 120) { Plugin.Log.LogWarning($"Preload: {pending.Count} assets still loading after 120 s; they finish in the background."); break; }
                yield return null;
            }
            step.Set(1f, null);

            long warmMs = -1;
            // warmed limits warm-up to one successful run per world, and a failure leaves it false
            // so a later run tries again.
            if (WarmShaders.Value && !warmed)
            {
                step.Set(1f, "Warming up shaders");
                // Yields so the loading screen shows the new label before the blocking warm-up.
                yield return null;
                var sw = Stopwatch.StartNew();
                try { Shader.WarmupAllShaders(); warmed = true; }
                catch (System.Exception e) { Plugin.Log.LogWarning("Preload: shader warm-up: " + e.Message); }
                warmMs = sw.ElapsedMilliseconds;
            }

            long memAfter = Mem();
            // The sign format prints the memory change as, for example, +512 or -20 MB.
            Plugin.Log.LogInfo($"Preload: {done} locations and dungeon rooms kept loaded in {total.Elapsed.TotalSeconds:0.0} s" +
                               (warmMs >= 0 ? $", shaders warmed in {warmMs} ms" : "") +
                               $"; memory reserved {memAfter / 1048576} MB ({(memAfter - memBefore) / 1048576:+0;-0} MB).");
        }
        finally
        {
            // Runs even if the coroutine throws, so the step always ends and running resets.
            step.End();
            running = false;
        }
        // Items queued after the loop exited, for example after the timeout break, start a new
        // run.
        if (queue.Count > 0) Kick();
    }

    private static long Mem()
    {
        // Falls back to the managed heap size when the profiler reports zero.
        long r = Profiler.GetTotalReservedMemoryLong();
        return r > 0 ? r : System.GC.GetTotalMemory(false);
    }

    private static ZoneSystem locationsFor;
    private static DungeonDB roomsFor;
    private static readonly List<(GameObject, SoftReferenceableAssets.SoftReference<GameObject>)> queue = new();
    private static bool running, warmed;
    private static BravilorCore.RhLoading.Step step;
}
