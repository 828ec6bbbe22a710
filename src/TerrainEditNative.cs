/*
 * Replays saved terrain edits in native code by putting a Harmony prefix on
 * TerrainComp.ApplyToHeightmap. Init binds the switch and installs the prefix. Each call then
 * reads six private TerrainComp fields, checks that every array is present and sized to the
 * heights list and the cleared-mask texture, and runs a native heights pass and a native paint
 * pass on copies. The game's list and texture are overwritten only when both passes return 0. Any
 * other outcome returns true, so the game's own method runs.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    // Replay saved terrain edits (dig, raise, level, paths, farmland) with native code when an area loads.
    // Same result as the game's own code. Off, or when anything doesn't fit: the game's own code, as before.
    internal static class TerrainEditNative
    {
        public static ConfigEntry<bool> On;

        public static void Init(ConfigFile c, Harmony h)
        {
            On = c.Bind("Native systems", "Terrain edits", true,
                "Replays saved terrain edits (digging, raising, leveling, paths, farmland) with " +
                "BrileRio's native code when an area loads. Same result as the game; " + 
                "off uses the game's own code.");
            try
            {
                // Any failure while patching is caught, so the plugin keeps loading and the game's
                // method stays unpatched.
                h.Patch(AccessTools.Method(typeof(TerrainComp), "ApplyToHeightmap"),
                    prefix: new HarmonyMethod(typeof(TerrainEditNative), nameof(Prefix)) { priority = Priority.Low });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Native terrain edits unavailable, the game's code is used: " + e.Message);
            }
        }

        /// <summary>
        /// These are cached once; each call reaches the game's own arrays through them.
        /// </summary>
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

        private static bool warned;

        // Return false: the replay is done here. Returns true, the game runs if something's off.
        private static bool Prefix(TerrainComp __instance, Texture2D clearedMask, List<float> heights)
        {
            // Shadow mode takes precedence because it needs the game's code to run so it can
            // compare the result.
            if (!On.Value || !Plugin.Enabled.Value || !Native.Ready || TerrainEditShadow.On.Value)
                return true;
            try
            {
                if (!Initialized(__instance)) return true;
                var mh = ModHeight(__instance); var ld = LevelDelta(__instance);
                var sd = SmoothDelta(__instance); var mp = ModPaint(__instance);
                var pt = Paint(__instance);
                if (mh == null || ld == null || sd == null || mp == null || pt == null
                    || heights == null || clearedMask == null)
                    return true;
                int n = heights.Count;
                // Sizes are checked before native code sees the arrays. Height arrays need one
                // entry per height point (for example 4225 for a 65×65 grid), and paint arrays
                // need one entry per texel of the cleared mask.
                if (mh.Length != n || ld.Length != n || sd.Length != n
                    || mp.Length != clearedMask.width * clearedMask.height || pt.Length != mp.Length)
                    return true;

                // Native works on a copy, so a failure part-way leaves the game's level untouched.
                var heightsArr = heights.ToArray();
                if (Native.TerrainEditHeights(heightsArr, mh, ld, sd) != 0) return Fallback("heights");

                // Each pixel is flattened to four bytes in r, g, b, a order, so texel 3 fills
                // mask[12..15]; the same layout is read back after the paint pass.
                var cleared = clearedMask.GetPixels32();
                var mask = new byte[cleared.Length * 4];
                for (int i = 0; i < cleared.Length; i++)
                {
                    mask[i * 4] = cleared[i].r; mask[i * 4 + 1] = cleared[i].g;
                    mask[i * 4 + 2] = cleared[i].b; mask[i * 4 + 3] = cleared[i].a;
                }
                if (Native.TerrainEditPaint(mask, mp, pt) != 0) return Fallback("paint");

                // Results are written back only after both passes return 0. A paint failure
                // therefore leaves the heights unchanged too, and the game's method redoes both.
                for (int i = 0; i < n; i++) heights[i] = heightsArr[i];
                for (int i = 0; i < cleared.Length; i++)
                    cleared[i] = new Color32(mask[i * 4], mask[i * 4 + 1], mask[i * 4 + 2], mask[i * 4 + 3]);
                clearedMask.SetPixels32(cleared);
                return false;
            }
            catch (Exception e) { return Fallback(e.Message); }
        }

        /// <summary>
        /// Logs only the first reason and is silent after that. It always returns true, so a caller
        /// can return its result to let the game's method run.
        /// </summary>
        private static bool Fallback(string why)
        {
            if (!warned)
            {
                warned = true;
                Plugin.Log.LogWarning("Native terrain edits: fell back to the game's code (" + why +
                                      "). Further fallbacks are silent.");
            }
            return true;
        }
    }
}
