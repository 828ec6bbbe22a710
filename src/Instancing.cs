/*
 * Turns on GPU instancing for the mesh materials of objects the network scene creates, checking
 * each material once. The seen set records every material inspected, and changed records those
 * switched on here. Undo, run when the option is turned off, switches off only the materials in
 * changed and clears both sets.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio;

// Turns on Unity GPU instancing for the materials of world objects as they are created. Building
// pieces, characters, ships, carts and item drops are skipped, as are terrain, water, particle, sky,
// UI and similar shaders. Turning the option off restores every changed material.
public static class Instancing
{
    public static ConfigEntry<bool> On;
    /// <summary>
    /// Number of materials currently switched on by this class.
    /// </summary>
    public static int Count => changed.Count;

    private static readonly HashSet<Material> changed = new HashSet<Material>();
    private static readonly HashSet<Material> seen = new HashSet<Material>();

    private static readonly string[] SkipShaders =
    {
        "terrain", "water", "particle", "sky", "ui", "lava", "heightmap", "fog", "cloth", "sprite", "text",
    };

    // Runs on every object the network scene creates.
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    private static class OnCreate
    {
        private static void Postfix(GameObject __result)
        {
            try
            {
                if (!On.Value || __result == null) return;
                // No graphics device means nothing is drawn, so nothing is changed.
                if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
                if (__result.GetComponent<Piece>() || __result.GetComponent<Character>() ||
                    __result.GetComponent<Ship>() || __result.GetComponent<Vagon>() ||
                    __result.GetComponent<ItemDrop>()) return;
                // Includes inactive children. sharedMaterials are the material assets themselves,
                // so one change covers every renderer that uses them.
                foreach (var r in __result.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (var m in r.sharedMaterials)
                    {
                        // Skips a material already seen, already instancing, or without a shader.
                        // seen.Add returns false for repeats, so each material is considered once
                        // until Undo clears the set.
                        if (m == null || !seen.Add(m) || m.enableInstancing || m.shader == null) continue;
                        var shader = m.shader.name.ToLowerInvariant();
                        var skip = false;
                        // Substring test on the lowercased shader name, so any name containing ui
                        // or text, for example, is skipped.
                        foreach (var s in SkipShaders)
                            if (shader.Contains(s)) { skip = true; break; }
                        if (skip) continue;
                        m.enableInstancing = true;
                        changed.Add(m);
                    }
            }
            catch { }
        }

    }

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Rendering", "GPU instancing for world objects", false,
            "Rocks, trees, ore and other repeated world objects may be drawn many at a time on the graphics card (fewer draw calls). " +
            "Building pieces are left to combined meshes.");
        // Turning the option back on changes nothing at once; only objects created afterwards are
        // handled.
        On.SettingChanged += (s, e) => { if (!On.Value) Undo(); };
    }

    private static void Undo()
    {
        foreach (var m in changed) if (m != null) m.enableInstancing = false;
        changed.Clear();
        // Clearing seen lets these materials be considered again once instancing is back on.
        seen.Clear();
    }
}
