/*
 * Runs two optional coroutines on a host behaviour during loading, reaching the other mods only
 * through reflection by type and member name. The terrain path runs only when an AppDomain data
 * slot reads "held". It flips the slot to released and loads each tile through the mod's own
 * loader one file per frame. It copies the tiles into texture arrays, writes those into the mod's
 * static fields and repoints heightmaps already in the scene. The sky path polls a ready flag
 * behind a time-limited loading-bar step. Both end their bar step in a finally block, so the bar
 * is released even when a coroutine stops early.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BravilorCore;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrileRio;

/// <summary>
/// Moves the heavy loading of other mods under the loading bar.
///
/// HD Terrain: when its own load is held back, its terrain tiles are loaded here one file
/// per frame, with the bar showing progress, and the finished arrays are handed back to it.
///
/// Badger's sky: its panoramas are decoded on another thread; the bar stays up until its
/// cube map is ready, bounded at one minute in case that work never finishes.
/// </summary>
internal static class BadgerPreload
{
    /// <summary>AppDomain data slot that marks HD Terrain's own load as held back.</summary>
    private const string HeldKey = "Bravilor.HDTerrainHeld";

    public static void Start(MonoBehaviour host)
    {
        try
        {
            // Any exception here is only logged, including one from reading the slot or starting a
            // coroutine, so a missing or changed mod never stops this one from starting.
            if (AppDomain.CurrentDomain.GetData(HeldKey) as string == "held")
                host.StartCoroutine(Terrain());
            // By type name, so this mod doesn't have to depend on it being installed.
            var skies = AccessTools.TypeByName("BadgersValheimSkies.ValheimSkies");
            if (skies != null) host.StartCoroutine(Skies(skies));
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Badger preload: {e.Message}"); }
    }

    /// <summary>Points the heightmaps already loaded with HD Terrain's shader at the new arrays;
    /// distant ones get the distant arrays when those exist.</summary>
    private static void Reapply(Shader shader, Texture d, Texture n, Texture dl, Texture nl, Texture caustics)
    {
        if (shader == null) return;
        // The distant-LOD flag is read by reflection; if the field isn't found, every heightmap
        // gets the near arrays.
        var isLod = AccessTools.Field(typeof(Heightmap), "m_isDistantLod");
        foreach (var h in Object.FindObjectsByType<Heightmap>(FindObjectsSortMode.None))
        {
            var m = h != null ? h.m_material : null;
            // Only materials using the shader passed in are touched, so heightmaps with other
            // shaders keep their textures.
            if (m == null || m.shader != shader) continue;
            bool lod = isLod != null && (bool)isLod.GetValue(h);
            m.SetTexture("_DiffuseArrayTex", lod && dl != null ? dl : d);
            m.SetTexture("_NormalArrayTex", lod && nl != null ? nl : n);
            if (caustics != null) m.SetTexture("_WaterCaustics", caustics);
        }
    }

    /// <summary>
    /// Holds Badger's photographic sky behind the bar until its own cube maps are built.
    ///
    /// The wait is bounded: Badger's worker thread decodes the HDR panoramas, and if that
    /// task faults the cube map never becomes ready and an unbounded wait would leave the
    /// game loading forever.
    /// </summary>
    private static IEnumerator Skies(System.Type skies)
    {
        var fBox = AccessTools.Field(skies, "m_SkyBox");

        // Badger's own Awake may not have run yet.
        yield return null;

        var box = fBox?.GetValue(null);
        var pReady = box != null ? AccessTools.Property(box.GetType(), "CubeMapReady") : null;
        if (box == null || pReady == null) yield break;

        // Already built this session.
        if ((bool)pReady.GetValue(box)) yield break;

        var step = RhLoading.Begin("Loading the sky", 0.5f);
        float wait = 60f;
        // Progress is the fraction of the 60-second limit used so far, so the bar fills by time
        // rather than by decode progress: after 15 s it reads 0.25. When the limit passes, the
        // loop ends and the step is closed whether or not the sky is ready.
        float give = Time.realtimeSinceStartup + wait;
        try
        {
            while (!(bool)pReady.GetValue(box) && Time.realtimeSinceStartup < give)
            {
                step.Set((wait - (give - Time.realtimeSinceStartup)) / wait);
                yield return null;
            }
        }
        finally { step.End(); }
    }

    /// <summary>
    /// Reflection handles into HD Terrain's mod type, passed by ref to the helpers below; size is
    /// the number of array slices, read from the mod's ArraySize field.
    /// </summary>
    private struct TerrainAccess
    {
        public Type mod;
        public MethodInfo load, make;
        public int size;
    }

    private static FieldInfo ModField(string n, ref TerrainAccess a) => a.mod == null ? null : AccessTools.Field(a.mod, n);
    /// <summary>
    /// A missing file yields null without calling the mod's loader; the two flags are passed on as
    /// given.
    /// </summary>
    private static Texture2D LoadTile(string path, bool linear, bool mips, ref TerrainAccess a)
        => System.IO.File.Exists(path) ? (Texture2D)a.load.Invoke(null, new object[] { path, linear, mips }) : null;
    private static Texture2DArray MakeArray(int px, bool linear, bool mips, ref TerrainAccess a)
        => (Texture2DArray)a.make.Invoke(null, new object[] { px, a.size, linear, mips });

    private static IEnumerator Terrain()
    {
        var a = new TerrainAccess { mod = AccessTools.TypeByName("ValheimHDTerrain.Mod") };
        a.load = a.mod != null ? AccessTools.Method(a.mod, "LoadTexture") : null;
        a.make = a.mod != null ? AccessTools.Method(a.mod, "CreateTextureArray") : null;
        var create = a.mod != null ? AccessTools.Method(a.mod, "CreateTerrainArrays") : null;
        var dir = a.mod != null ? AccessTools.Field(a.mod, "TerrainTiles")?.GetValue(null) as string : null;
        var dirN = a.mod != null ? AccessTools.Field(a.mod, "TerrainTilesLod")?.GetValue(null) as string : null;
        var fieldSize = a.mod != null ? AccessTools.Field(a.mod, "ArraySize") : null;
        // The loader, the array factory, both tile folders, the size field and two of the mod's
        // fields are checked first. If any is absent, the hold is lifted and the mod's own
        // CreateTerrainArrays is called once. Its failures are only logged, using the inner
        // exception's message when reflection wraps one.
        if (a.load == null || a.make == null || dir == null || dirN == null || fieldSize == null
            || ModField("DiffuseArray", ref a) == null || ModField("ReplaceTextures", ref a) == null)
        {
            // A version of HD Terrain whose loading steps differ is released and
            // left to build its arrays in one go.
            Plugin.Log.LogWarning("HD Terrain: this version's loading steps weren't all found, so it loads in one go.");
            AppDomain.CurrentDomain.SetData(HeldKey, "released");
            try { create?.Invoke(null, null); }
            catch (Exception e) { Plugin.Log.LogWarning($"HD Terrain: {e.InnerException?.Message ?? e.Message}"); }
            yield break;
        }
        // Release the hold before the work starts.
        AppDomain.CurrentDomain.SetData(HeldKey, "released");
        a.size = (int)fieldSize.GetValue(null);

        var step = RhLoading.Begin("Loading HD terrain", 2f);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        Texture2DArray dTex = null, nTex = null, dlTex = null, nlTex = null;
        bool ok = true;
        try
        {
            // Each pass loads up to four files with a yield after each, so a slow decode costs one
            // frame at a time. With 32 tiles, tile 0 reports 1/128, 2/128 and 3/128, then (0+1)/32
            // = 4/128. Distant tiles are only loaded for indices 0 to 15, so later tiles skip the
            // third point.
            for (int i = 0; i < a.size && ok; i++)
            {
                var d = LoadTile(Path.Combine(dir, $"terraintile{i}.png"), false, true, ref a);
                step.Set((i * 4 + 1f) / (a.size * 4f));
                yield return null;
                var n = LoadTile(Path.Combine(dir, $"terraintilen{i}.png"), true, true, ref a);
                step.Set((i * 4 + 2f) / (a.size * 4f));
                yield return null;
                Texture2D dl = null, nl = null;
                if (i <= 15)
                {
                    dl = LoadTile(Path.Combine(dirN, $"terraintile{i}.png"), false, false, ref a);
                    step.Set((i * 4 + 3f) / (a.size * 4f));
                    yield return null;
                    nl = LoadTile(Path.Combine(dirN, $"terraintilen{i}.png"), true, false, ref a);
                }
                // A missing near tile ends the loop after this pass; a missing distant tile only
                // skips the distant copy.
                if (d == null || n == null) { ok = false; }
                else
                {
                    // Arrays are created only on the first pass, so later tiles are copied into
                    // arrays sized from tile 0. A distant array exists only if tile 0's distant
                    // file was found.
                    if (i == 0)
                    {
                        // The first tiles set the arrays' sizes.
                        dTex = MakeArray(d.width, false, true, ref a);
                        nTex = MakeArray(n.width, true, true, ref a);
                        if (dl != null) dlTex = MakeArray(dl.width, false, false, ref a);
                        if (nl != null) nlTex = MakeArray(nl.width, true, false, ref a);
                    }
                    if (dTex == null || nTex == null) { ok = false; }
                    else
                    {
                        // Every mip level of the near tiles goes into slice i; the distant tiles
                        // were loaded without mips, so only their level 0 is copied.
                        for (int m = 0; m < d.mipmapCount; m++)
                        {
                            Graphics.CopyTexture(d, 0, m, dTex, i, m);
                            Graphics.CopyTexture(n, 0, m, nTex, i, m);
                            if (m == 0 && dl != null && nl != null && dlTex != null && nlTex != null)
                            {
                                Graphics.CopyTexture(dl, 0, 0, dlTex, i, 0);
                                Graphics.CopyTexture(nl, 0, 0, nlTex, i, 0);
                            }
                        }
                    }
                }
                // Each source texture is destroyed right after its copy, so at most one tile's
                // textures are held at a time.
                if (d != null) Object.DestroyImmediate(d);
                if (n != null) Object.DestroyImmediate(n);
                if (dl != null) Object.DestroyImmediate(dl);
                if (nl != null) Object.DestroyImmediate(nl);
                step.Set((i + 1f) / a.size);
                yield return null;
            }
            if (!ok)
            {
                // A missing tile turns HD Terrain off, as it does itself.
                Plugin.Log.LogWarning("HD Terrain: a terrain tile couldn't be loaded, so HD Terrain is off (as it does itself).");
                // The partly filled arrays are not handed to the mod, and are destroyed.
                ModField("ReplaceTextures", ref a).SetValue(null, false);
                foreach (var t in new[] { dTex, nTex, dlTex, nlTex }) if (t != null) Object.Destroy(t);
                yield break;
            }

            if (dlTex != null)
                Graphics.CopyTexture(dlTex, 4, dlTex, 2);
            // Apply with makeNoLongerReadable true uploads the arrays and frees their CPU-side
            // copies; mips were copied already, so none are regenerated.
            dTex.Apply(false, true); nTex.Apply(false, true);
            dlTex?.Apply(false, true); nlTex?.Apply(false, true);
            // The distant fields are written even when their arrays are null.
            ModField("DiffuseArray", ref a).SetValue(null, dTex);
            ModField("NormalArray", ref a).SetValue(null, nTex);
            ModField("DiffuseArrayLod", ref a).SetValue(null, dlTex);
            ModField("NormalArrayLod", ref a).SetValue(null, nlTex);
            Plugin.Log.LogInfo($"HD Terrain: {a.size} terrain tiles loaded in {sw.Elapsed.TotalSeconds:0.0} s under the loading bar.");
            // Heightmaps already in the scene get the new arrays too.
            Reapply(ModField("TerrainShader", ref a)?.GetValue(null) as Shader, dTex, nTex, dlTex, nlTex,
                    ModField("WaterCaustics", ref a)?.GetValue(null) as Texture);
        }
        finally { step.End(); }
    }
}
