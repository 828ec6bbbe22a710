/*
 * Two Harmony prefixes replace the scene's object creation and removal passes while the option is
 * on and no loading screen shows; otherwise the game's own methods run. Creation sorts the
 * not-yet-created near objects with the game's comparer and makes them until a count cap or, past
 * the per-frame minimum, a time budget is reached. Removal stamps every near and distant object,
 * then destroys at most MaxRemoved unstamped instances per call. WearSmoothing visits building
 * pieces in per-frame slices, holds the updater's full pass back to once a second, and times both
 * for the overlay.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Spreads ZNetScene.CreateObjectsSorted and RemoveObjects across frames, so walking up to a big base
/// doesn't create or remove hundreds of objects in one frame. Objects are still created nearest
/// first, in the game's own order. Loading screens are untouched.
/// </summary>
public static class SpreadLoading
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Budget;
    public static ConfigEntry<int> MaxRemoved;

    // Objects still waiting to be created after the last pass.
    public static int Waiting;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Spread loading", "Spread object loading", false,
            "Pieces and creatures near you are created and removed a few at a time instead of hundreds in one frame " +
            "(the freeze when walking up to a big base). Loading screens are untouched.");
        Budget = c.Bind("Spread loading", "Time per go (ms)", 6f,
            new ConfigDescription("Most time spent creating objects per go (30 a second) once vanilla's minimum of 10 are made. " +
                "Lower = smoother, a big base fills in a little more slowly.",
                new AcceptableValueRange<float>(2f, 20f)));
        MaxRemoved = c.Bind("Spread loading", "Max removed per go", 100,
            new ConfigDescription("Most objects removed per go when you walk away from an area (vanilla: all at once).",
                new AcceptableValueRange<int>(20, 1000)));
    }

    private static bool Active(ZNetScene s)
    {
        // If any reflected delegate is null the feature stays off and the game's own passes run.
        if (!On.Value || Create == null || Loading == null || Compare == null) return false;
        try { return !Loading(s); } catch { return false; }
    }

    private static readonly AccessTools.FieldRef<ZNetScene, List<ZDO>> Sorted = AccessTools.FieldRefAccess<ZNetScene, List<ZDO>>("m_tempCurrentObjects2");
    private static readonly AccessTools.FieldRef<ZNetScene, List<ZNetView>> Removed = AccessTools.FieldRefAccess<ZNetScene, List<ZNetView>>("m_tempRemoved");
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances = AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
    private static readonly System.Func<ZNetScene, ZDO, GameObject> Create = AccessTools.MethodDelegate<System.Func<ZNetScene, ZDO, GameObject>>(AccessTools.Method(typeof(ZNetScene), "CreateObject"));
    private static readonly System.Func<ZNetScene, bool> Loading = AccessTools.MethodDelegate<System.Func<ZNetScene, bool>>(AccessTools.Method(typeof(ZNetScene), "InLoadingScreen"));
    private static readonly System.Comparison<ZDO> Compare = AccessTools.MethodDelegate<System.Comparison<ZDO>>(AccessTools.Method(typeof(ZNetScene), "ZDOCompare"));
    private static readonly Stopwatch watch = new Stopwatch();

    [HarmonyPatch(typeof(ZNetScene), "CreateObjectsSorted")]
    private static class CreateSorted
    {
        private static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
        {
            if (!Active(__instance)) return true;
            // Returning false here skips the game's pass entirely, so nothing is created until the
            // active area has loaded.
            if (!ZoneSystem.instance.IsActiveAreaLoaded()) return false;

            List<ZDO> list = Sorted(__instance);
            list.Clear();
            Vector3 point = ZNet.instance.GetReferencePosition();
            foreach (ZDO zdo in currentNearObjects)
            {
                if (zdo.Created) continue;
                zdo.m_tempSortValue = Utils.DistanceSqr(point, zdo.GetPosition());
                list.Add(zdo);
            }
            // The count cap is a hundredth of the waiting list or the game's per-frame minimum,
            // whichever is larger: 2,500 waiting with a minimum of 10 allows up to 25 in this
            // call.
            int amount = Mathf.Max(list.Count / 100, maxCreatedPerFrame);
            list.Sort(Compare);
            float budget = SpreadLoading.Budget.Value;

            watch.Restart();
            int made = 0;
            foreach (ZDO zdo in list)
            {
                if (!ZoneSystem.instance.IsZoneReadyForType(zdo.GetSector(), zdo.Type)) continue;
                GameObject go = Create(__instance, zdo);
                if (go == null)
                {
                    // A null result means no object could be made for the ZDO; on the server the
                    // ZDO is taken over and destroyed, while on a client it is only skipped.
                    if (ZNet.instance.IsServer())
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                        ZLog.Log("Destroyed invalid prefab ZDO:" + zdo.m_uid);
                        ZDOMan.instance.DestroyZDO(zdo);
                    }
                    continue;
                }
                created++;
                made++;
                // created is passed in by reference and not reset here, so objects already counted
                // by the caller count toward both the cap and the minimum.
                if (created >= amount) break;
                // the time budget applies only once the per-frame minimum is made
                if (created < maxCreatedPerFrame) continue;
                // The stopwatch runs from the start of the loop, so the budget includes the
                // minimum's own time: with a 6 ms budget and 10 objects taking 5 ms, creation goes
                // on until the total passes 6 ms.
                if (watch.Elapsed.TotalMilliseconds > budget) break;
            }
            Waiting = list.Count - made;    // everything not created in this go
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    private static class Remove
    {
        private static bool Prefix(ZNetScene __instance, List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
        {
            if (!Active(__instance)) return true;
            // The low byte of the frame number serves as this call's mark; instances whose ZDO
            // doesn't carry it are the ones no longer near or distant.
            byte earmark = (byte)(Time.frameCount & 0xFF);
            foreach (ZDO z in currentNearObjects) z.TempRemoveEarmark = earmark;
            foreach (ZDO z in currentDistantObjects) z.TempRemoveEarmark = earmark;

            List<ZNetView> removed = Removed(__instance);
            var instances = Instances(__instance);
            removed.Clear();
            int max = SpreadLoading.MaxRemoved.Value;
            // Only the first MaxRemoved unmarked instances are collected; the rest are found again
            // by later calls, since the marks are rewritten every call.
            foreach (ZNetView zview in instances.Values)
                if (zview.GetZDO().TempRemoveEarmark != earmark)
                {
                    removed.Add(zview);
                    if (removed.Count >= max) break;
                }
            for (int i = 0; i < removed.Count; i++)
            {
                ZNetView zview = removed[i];
                ZDO zdo = zview.GetZDO();
                // The view is detached from its ZDO before the object is destroyed; the ZDO itself
                // is destroyed only when it is non-persistent and owned here, so persistent data
                // remains.
                zview.ResetZDO();
                Object.Destroy(zview.gameObject);
                if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
                instances.Remove(zdo);
            }
            return false;
        }
    }
}

/// <summary>
/// Spreads the cover and Ashlands material updates of every WearNTear over time: each second, every
/// piece is visited once, a slice per frame. The game's own big pass is then held back to once a
/// second, and its per-frame update count follows the wear cycle setting. The time spent is tracked
/// for the overlay (last frame and the worst frame of the previous second).
/// </summary>
public class WearSmoothing : MonoBehaviour
{
    private int cursor;
    /// <summary>
    /// Fraction of a piece owed from earlier frames, carried over so that short frames still add up
    /// to the full count per second.
    /// </summary>
    private float carry;

    public static readonly Stopwatch Watch = new Stopwatch();
    public static double LastFrameMs, MaxMsThisSecond, ShownMax;
    private static float maxResetAt;

    private void Update()
    {
        Watch.Reset();
        Watch.Start();
        if (Plugin.SmoothWear.Value) Slice();
        Watch.Stop();
        Track(Watch.Elapsed.TotalMilliseconds);
    }

    internal static void Track(double ms)
    {
        LastFrameMs = ms;
        if (ms > MaxMsThisSecond) MaxMsThisSecond = ms;
        if (Time.unscaledTime > maxResetAt)
        {
            ShownMax = MaxMsThisSecond;
            MaxMsThisSecond = 0;
            maxResetAt = Time.unscaledTime + 1f;
        }
    }

    private static readonly AccessTools.FieldRef<WearNTearUpdater, float> SleepUntil = AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntil");
    private static readonly AccessTools.FieldRef<WearNTearUpdater, float> SleepUntilNext = AccessTools.FieldRefAccess<WearNTearUpdater, float>("m_sleepUntilNext");
    private static readonly int AshTex = Shader.PropertyToID("_AshlandsWearTexture");

    /// <summary>
    /// The updater's per-frame count. With a wear cycle set, it is raised so every WearNTear is
    /// visited about once per cycle (between 5 and 100 per frame).
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTearUpdater, int> PerFrame = AccessTools.FieldRefAccess<WearNTearUpdater, int>("m_updatesPerFrame");

    [HarmonyPatch(typeof(WearNTearUpdater), "UpdateWearNTear")]
    static class SkipBigPass
    {
        private static readonly Stopwatch sw = new Stopwatch();

        private static float lastCycle = 0f;
        static bool Prefix(WearNTearUpdater __instance, float time)
        {
            sw.Reset();
            sw.Start();
            // Recomputed on every call so a change of the cycle setting takes effect while playing.
            if (Plugin.WearCycle.Value > 0f)
            {
                try
                {
                    // Per-frame count that covers all pieces once per cycle: 600 pieces, a 1/60 s
                    // frame and a 2 s cycle give ceil(600/60/2)=5; 6,000 pieces give 50. The
                    // result is clamped to 5..100.
                    PerFrame(__instance) = Mathf.Clamp(Mathf.CeilToInt(WearNTear.GetAllInstances().Count * Time.deltaTime / Plugin.WearCycle.Value), 5, 100);
                }
                catch { }
            }
            else if (lastCycle > 0f)
            {
                try
                {
                    // Only on the call after the cycle is switched off, the count is set for a
                    // one-second cycle, e.g. 600 pieces at 60 fps give 10; after that it is left
                    // as it is.
                    PerFrame(__instance) = Mathf.Clamp(Mathf.CeilToInt(WearNTear.GetAllInstances().Count * Time.deltaTime), 5, 100);
                }
                catch { }
            }
            lastCycle = Plugin.WearCycle.Value;

            if (!Plugin.SmoothWear.Value) return true;
            try
            {
                // Only a call where the two stamps are equal is skipped; setting the next stamp a
                // second ahead makes them differ again, so the game's own code handles the calls
                // that follow.
                if (!SleepUntilNext(__instance).Equals(SleepUntil(__instance))) return true;
                SleepUntilNext(__instance) = time + 1f;   // the big pass runs at most once a second
                Shader.SetGlobalTexture(AshTex, __instance.m_ashlandsWearTexture);
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Harmony runs the postfix even when the prefix skipped the pass, so in that case the
        /// recorded time covers the prefix alone.
        /// </summary>
        private static void Postfix()
        {
            sw.Stop();
            Overlay.WearUpdaterMs = sw.Elapsed.TotalMilliseconds;
            Overlay.NoteWear(sw.Elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Updates a slice of all WearNTear each frame, so that every piece is visited about once a
    /// second: cover for the enabled ones, Ashlands material values for all.
    /// </summary>
    private void Slice()
    {
        List<WearNTear> list = WearNTear.GetAllInstances();
        int n = list.Count;
        if (n == 0)
        {
            cursor = 0;
            return;
        }
        // carry grows by n times the frame time, so about n pieces are visited per second: 1,200
        // pieces at 0.016 s add 19.2, giving 19 now and 0.2 carried.
        carry += n * Time.deltaTime;
        // Min caps a long frame at one full lap, so no piece is visited twice in one frame.
        int amount = Mathf.Min(n, Mathf.FloorToInt(carry));
        carry -= amount;
        float dt = Time.deltaTime;
        float now = Time.time;
        for (int i = 0; i < amount; i++)
        {
            if (cursor >= list.Count) cursor = 0;
            WearNTear wnt = list[cursor++];
            if (wnt == null) continue;
            try
            {
                if (wnt.enabled) wnt.UpdateCover(dt);
                wnt.UpdateAshlandsMaterialValues(now);
            }
            catch { }
        }
    }
}
