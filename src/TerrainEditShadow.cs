using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    // Correctness check for the terrain-edit replay. The game's own code runs as usual for the
    // world you see - nothing about what you build changes, even if this finds a mismatch. Before
    // it runs, the native replay runs on its own copies of the same states; afterwards the two are
    // compared point by point (bit for bit for heights) and anything different is logged with the
    // tile coordinates. OFF by default; turn on in your config file, play a while, send the log.
    internal static class TerrainEditShadow
    {
        public static ConfigEntry<bool> On;

        public static void Init(ConfigFile c, Harmony h)
        {
            On = c.Bind("Shadow mode", "Terrain edits", false,
                "Correctness check for the native terrain-edit replay: runs it beside the game's own on " +
                "every tile you load, keeps the game's result, and logs only tiles where the two differ " +
                "(plus a count when the world closes).");
            try
            {
                h.Patch(AccessTools.Method(typeof(TerrainComp), "ApplyToHeightmap"),
                    prefix: new HarmonyMethod(typeof(TerrainEditShadow), nameof(Pre)),
                    postfix: new HarmonyMethod(typeof(TerrainEditShadow), nameof(Post)));
                h.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnDestroy)),
                    prefix: new HarmonyMethod(typeof(TerrainEditShadow), nameof(Summary)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Terrain-edit shadow mode unavailable: " + e.Message);
            }
        }

        // The fields the game's own code uses - the check reads exactly what it reads.
        private static readonly AccessTools.FieldRef<TerrainComp, bool> Initialized =
            AccessTools.FieldRefAccess<TerrainComp, bool>("m_initialized");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModHeight =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        private static readonly AccessTools.FieldRef<TerrainComp, bool[]> ModPaint =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        private static readonly AccessTools.FieldRef<TerrainComp, Color[]> Paint =
            AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");

        private class Shadow { public float[] heights; public byte[] mask; }

        private static int compared, mismatched, seen;   // counters for the end-of-session line
        private static readonly Dictionary<string, int> skipped = new Dictionary<string, int>();

        // A tile only deserves a log line if the check actually happened - these reasons get a count
        // for the end-of-session summary, so an off state or a missing library never reads as "proven".
        private static void Skip(string why)
        {
            skipped.TryGetValue(why, out int n);
            skipped[why] = n + 1;
        }

        private static void Pre(TerrainComp __instance, Texture2D clearedMask, List<float> heights,
                                out Shadow __state)
        {
            __state = null;
            seen++;
            if (seen == 1)
                Plugin.Log.LogInfo("Shadow (terrain edits): first tile seen (setting " +
                    (On.Value ? "on" : "off") + ", native " + (Native.Ready ? "ready" : "not ready") + ").");
            if (!On.Value) { Skip("setting off"); return; }
            if (!Native.Ready) { Skip("native library not ready"); return; }
            if (!Plugin.Enabled.Value) { Skip("native systems off"); return; }
            try
            {
                if (!Initialized(__instance)) { Skip("edits not loaded yet"); return; }
                var mh = ModHeight(__instance); var ld = LevelDelta(__instance);
                var sd = SmoothDelta(__instance); var mp = ModPaint(__instance);
                var pt = Paint(__instance);
                if (mh == null || ld == null || sd == null || mp == null || pt == null
                    || heights == null || clearedMask == null)
                { Skip("missing data"); return; }
                var heightsArr = heights.ToArray();
                if (heightsArr.Length != mh.Length) { Skip($"grid sizes differ ({heightsArr.Length} vs {mh.Length})"); return; }

                int heightStatus = Native.TerrainEditHeights(heightsArr, mh, ld, sd);
                var cleared = clearedMask.GetPixels32();
                byte[] mask = null;
                if (cleared.Length == mp.Length)
                {
                    mask = new byte[cleared.Length * 4];
                    for (int i = 0; i < cleared.Length; i++)
                    {
                        mask[i * 4] = cleared[i].r; mask[i * 4 + 1] = cleared[i].g;
                        mask[i * 4 + 2] = cleared[i].b; mask[i * 4 + 3] = cleared[i].a;
                    }
                    if (Native.TerrainEditPaint(mask, mp, pt) != 0) mask = null;
                }
                if (heightStatus != 0)
                {
                    Plugin.Log.LogWarning($"Shadow (terrain edits): native call failed ({heightStatus}) on tile {Tile(__instance)}");
                    return;
                }
                __state = new Shadow { heights = heightsArr, mask = mask };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Shadow (terrain edits) before: " + e.Message);
                __state = null;
            }
        }

        private static void Post(TerrainComp __instance, Texture2D clearedMask, List<float> heights, Shadow __state)
        {
            if (__state == null) return;
            try
            {
                compared++;
                // Heights: bit for bit - the native code does the same float math in the same order.
                int hDiff = 0, firstBad = -1;
                for (int i = 0; i < __state.heights.Length && i < heights.Count; i++)
                    if (BitConverter.ToInt32(BitConverter.GetBytes(__state.heights[i]), 0)
                        != BitConverter.ToInt32(BitConverter.GetBytes(heights[i]), 0))
                    { if (firstBad < 0) firstBad = i; hDiff++; }

                int pDiff = 0;
                if (__state.mask != null)
                {
                    var cleared = clearedMask.GetPixels32();
                    for (int i = 0; i < cleared.Length; i++)
                        if (cleared[i].r != __state.mask[i * 4] || cleared[i].g != __state.mask[i * 4 + 1]
                            || cleared[i].b != __state.mask[i * 4 + 2] || cleared[i].a != __state.mask[i * 4 + 3])
                            pDiff++;
                }

                if (hDiff > 0 || pDiff > 0)
                {
                    mismatched++;
                    Plugin.Log.LogWarning(
                        $"Shadow (terrain edits) MISMATCH on tile {Tile(__instance)}: {hDiff} heights" +
                        (hDiff > 0 ? $" (first at point {firstBad}: native {__state.heights[firstBad]:R}, game {heights[firstBad]:R})" : "") +
                        $", {pDiff} paint cells differ.");
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Shadow (terrain edits) after: " + e.Message); }
        }

        // Prefixing ZNet.OnDestroy runs this on the main thread just before the world is destroyed.
        private static void Summary()
        {
            if (seen == 0)
                Plugin.Log.LogInfo("Shadow (terrain edits): no tiles with saved terrain edits were loaded this session.");
            else
            {
                string why = skipped.Count == 0 ? "" : " Skipped: " +
                    string.Join(", ", skipped.Select(kv => $"{kv.Key} {kv.Value}")) + ".";
                Plugin.Log.LogInfo($"Shadow (terrain edits): {seen} tiles seen, {compared} compared, {mismatched} with mismatches.{why}");
            }
            seen = mismatched = compared = 0; skipped.Clear();
        }

        private static string Tile(TerrainComp tc)
        {
            var p = tc.transform.position;
            return $"({p.x:0}, {p.z:0})";
        }
    }
}
