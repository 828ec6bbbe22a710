/*
 * Starts the mod and connects it to a separate shadow mod. Awake first renames leftover files in
 * its folder and loads the native library. It then binds each setting and starts every subsystem
 * with the shared config and one Harmony instance, skipping client-only parts when
 * NearPlayers.IsServerOnly is set. After that it applies all attribute patches and copies settings
 * from the earlier name's config file. WiresShadowsCompat finds the shadow mod once through the
 * plugin list and binds its private members by reflection. Each binding that fails is switched off
 * with a warning, so its calls fall back to the vanilla answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
    /// <summary>
    /// Works with Wire's Shadows where the two mods meet. Pieces it hides stay in combined areas, and its light
    /// shadows are redrawn after combined areas change. It is found by its plugin GUID. Where it's absent, every
    /// call here gives the vanilla answer.
    /// </summary>
    internal static class WiresShadowsCompat
    {
        /// <summary>
        /// The plugin list is searched by this GUID; it is also named as a soft dependency below.
        /// </summary>
        public const string Guid = "wire.valheim.shadows";
        /// <summary>
        /// looked makes Look run its search only once; present is set only when the plugin entry
        /// was found with a live instance.
        /// </summary>
        static bool looked, present;
        /// <summary>
        /// The shadow mod's own on/off setting. It stays null if that section and key aren't bound
        /// there, and On then counts the mod as on.
        /// </summary>
        static ConfigEntry<bool> enabled;
        /// <summary>
        /// Handles to its set of hidden ids, its slot array and each slot's renderer array. All
        /// three are nulled together when any has an unexpected shape, so later code needs only
        /// check fHidden.
        /// </summary>
        static System.Reflection.FieldInfo fHidden, fSlots, fRenderers;
        /// <summary>
        /// Bound delegates. Each is nulled after its first exception, which switches that part off
        /// for the rest of the session.
        /// </summary>
        static Action showAll;
        static Action<Vector3, UnityEngine.Object> pieceChanged;

        /// <summary>
        /// Reading it runs the one-time lookup.
        /// </summary>
        public static bool Present { get { Look(); return present; } }

        static void Look()
        {
            if (looked) return;
            looked = true;
            // A plugin entry without an instance counts as absent, and since looked is already
            // set, present stays false for good.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info.Instance == null) return;
            present = true;
            // TryGetEntry leaves enabled null when the entry isn't bound.
            info.Instance.Config.TryGetEntry("1 - General", "Enabled", out enabled);
            var asm = info.Instance.GetType().Assembly;
            var occ = asm.GetType("WiresShadows.Occlusion");
            var cache = asm.GetType("WiresShadows.ShadowCache");
            if (occ != null)
            {
                fHidden = occ.GetField("s_hidden", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                fSlots = occ.GetField("s_slots", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                var slot = occ.GetNestedType("Slot", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                fRenderers = slot?.GetField("Renderers", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // All of these must hold: the id set is a HashSet<int>, the slots are an array,
                // and each slot holds a Renderer[]. Otherwise none of the three is used and only
                // the warning below remains.
                if (fHidden?.FieldType != typeof(HashSet<int>) || fSlots == null || !fSlots.FieldType.IsArray || fRenderers?.FieldType != typeof(Renderer[]))
                    { fHidden = null; fSlots = null; fRenderers = null; }
                // AccessTools.Method gives null when no parameterless ShowAll exists; Delegate
                // then logs it and returns null.
                showAll = Delegate<Action>(AccessTools.Method(occ, "ShowAll", Type.EmptyTypes), "Occlusion.ShowAll");
            }
            if (cache != null)
                pieceChanged = Delegate<Action<Vector3, UnityEngine.Object>>(AccessTools.Method(cache, "PieceChanged",
                    new[] { typeof(Vector3), typeof(UnityEngine.Object) }), "ShadowCache.PieceChanged");
            // The delegates can still work without the hidden list, so this is only a warning.
            if (fHidden == null)
                Plugin.Log.LogWarning("Wire's Shadows: its hidden-piece list couldn't be read; combined areas may miss pieces it hides.");
            Plugin.Log.LogInfo("Wire's Shadows found: combined buildings keep the pieces it hides, its light shadows redraw after combined areas change, and Max light shadows steps aside while it's enabled.");
        }
        /// <summary>
        /// Turns a found method into a typed delegate. A null method logs "wasn't found", a binding
        /// exception logs the error, and in both cases the caller just gets null.
        /// </summary>
        static D Delegate<D>(System.Reflection.MethodInfo m, string what) where D : Delegate
        {
            try { if (m != null) return AccessTools.MethodDelegate<D>(m); }
            catch (Exception e) { Failed(what, e); return null; }
            Plugin.Log.LogWarning("Wire's Shadows: " + what + " wasn't found; that part of working with it is off.");
            return null;
        }
        static void Failed(string what, Exception e)
            => Plugin.Log.LogWarning("Wire's Shadows: " + what + " couldn't be used (" + e.GetType().Name + ": " + e.Message + "); that part of working with it is off.");

        /// <summary>Installed and not switched off in its own settings.</summary>
        public static bool On => Present && (enabled == null || enabled.Value);
        /// <summary>While it's on, light shadows are left to it.</summary>
        public static bool HandlesLightShadows => On;

        /// <summary>
        /// Renderers the shadow mod hides, cached for one frame; hiddenFrame -1 forces a rebuild on
        /// the next Hides call.
        /// </summary>
        static readonly HashSet<Renderer> hidden = new HashSet<Renderer>();
        static int hiddenFrame = -1;

        /// <summary>This renderer belongs to a piece Wire's Shadows is hiding right now.</summary>
        public static bool Hides(Renderer r)
        {
            // Cheap checks come first. Only a shadows-only renderer can be one of its hidden
            // pieces, so no other renderer triggers the reflection rebuild.
            if (r == null || r.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly || !Present || fHidden == null) return false;
            if (hiddenFrame != Time.frameCount)
            {
                hiddenFrame = Time.frameCount;
                hidden.Clear();
                // Rebuilt once a frame, on the first question asked.
                try
                {
                    // Each id indexes the slot array, and ids outside it or null slots are
                    // skipped. With 64 slots and ids {3, 70}, only slot 3's renderers are added.
                    // Any exception nulls fHidden, so Hides answers false from then on.
                    if (fHidden.GetValue(null) is HashSet<int> ids && fSlots.GetValue(null) is System.Array slots)
                        foreach (var id in ids)
                            if (id >= 0 && id < slots.Length && slots.GetValue(id) is var slot && slot != null
                                && fRenderers.GetValue(slot) is Renderer[] rs)
                                foreach (var x in rs) if (x != null) hidden.Add(x);
                }
                catch (Exception e) { fHidden = null; hidden.Clear(); Failed("its hidden-piece list", e); }
            }
            // Checked against the cache built this frame, so every call after the first in a frame
            // is one set lookup.
            return hidden.Contains(r);
        }

        /// <summary>The renderer's shadow mode, with a piece it hides counted as casting normally.</summary>
        public static UnityEngine.Rendering.ShadowCastingMode RealShadows(Renderer r)
            => Hides(r) ? UnityEngine.Rendering.ShadowCastingMode.On : r.shadowCastingMode;
        /// <summary>
        /// Collected by HandedBack calls and cleared by the next HandBackDone.
        /// </summary>
        static readonly List<Renderer> handedBack = new List<Renderer>();

        /// <summary>Notes a renderer handed back to the game while Wire's Shadows hides its piece.</summary>
        public static void HandedBack(Renderer r)
        {
            // Hides filters the renderers, so only those the shadow mod hides this frame are kept.
            if (Hides(r)) handedBack.Add(r);
        }

        /// <summary>
        /// After renderers were handed back: if one of them is still enabled and only casts shadows, asks
        /// Wire's Shadows to show all its pieces again.
        /// </summary>
        public static void HandBackDone()
        {
            if (handedBack.Count == 0) return;
            bool any = false;
            // One enabled, still shadows-only renderer is enough to ask for ShowAll; null
            // (destroyed) renderers are skipped.
            foreach (var r in handedBack) if (r != null && r.enabled && r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) { any = true; break; }
            handedBack.Clear();
            // The list is already cleared, so a missing or failed ShowAll drops this round's
            // renderers.
            if (!any || showAll == null) return;
            // hiddenFrame is reset so the next Hides reads the list again after ShowAll has
            // changed it.
            try { showAll(); hiddenFrame = -1; }
            catch (Exception e) { showAll = null; Failed("Occlusion.ShowAll", e); }
        }

        /// <summary>
        /// Cells already reported during the current PiecesChanged call.
        /// </summary>
        static readonly HashSet<Vector3Int> told = new HashSet<Vector3Int>();

        /// <summary>Tells its shadow cache where pieces changed, so it redraws the light shadows there.</summary>
        public static void PiecesChanged(List<Vector3> spots)
        {
            if (spots.Count == 0 || pieceChanged == null || !On) return;
            told.Clear();
            // Two-meter cells: one call per cell, at most 64 per round.
            try
            {
                // Spots are grouped into 2 m cells by flooring half of each coordinate. x 2.0 and
                // 3.9 both give cell 1 (1.0 and 1.95), while x -0.1 gives -1. Only the first spot
                // in each cell is passed on, with null as the object.
                foreach (var v in spots)
                    if (told.Add(new Vector3Int(Mathf.FloorToInt(v.x * 0.5f), Mathf.FloorToInt(v.y * 0.5f), Mathf.FloorToInt(v.z * 0.5f))))
                    {
                        pieceChanged(v, null);
                        // After the 64th distinct cell, the remaining spots of this call are
                        // dropped.
                        if (told.Count >= 64) break;
                    }
            }
            catch (Exception e) { pieceChanged = null; Failed("ShadowCache.PieceChanged", e); }
        }
    }

    /// <summary>
    /// Hard dependencies must be installed and load first. Soft ones load first only when present,
    /// which lets WiresShadowsCompat find the shadow mod in the plugin list.
    /// </summary>
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency("welnelix.runeheimcore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("Badgers.HDValheimTextures", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("p0kahontazz.immersivetrader", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ru.ivest.farlands", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ru.ivest.weatheroverhaul", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("wire.valheim.shadows", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welnelix.brilerio";
        public const string ModName = "BrileRio";
        public const string Version = "0.13.11";
        /// <summary>
        /// GUID under the earlier name; CarryOverDevSettings reads the config file named after it.
        /// </summary>
        const string DevName = "welnelix.runeheimrust";

        /// <summary>
        /// Instance and Log are set at the very start of Awake, so every subsystem and
        /// WiresShadowsCompat can log from its first call.
        /// </summary>
        public static Plugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Master switch; ParallelTerrain's prefix reads it on every BuildThread call.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyboardShortcut> OverlayKey;
        public static ConfigEntry<bool> CombineMeshes, SmoothWear, ShowRealWhileBuilding, ShadowCullOn;
        public static ConfigEntry<float> ChunkSize, BuildToolRadius, WearCycle, ShadowDistance;
        /// <summary>
        /// One instance holds every runtime patch and the PatchAll patches, so UnpatchSelf in
        /// OnDestroy removes them all.
        /// </summary>
        Harmony harmony;

        internal static readonly string Notice = "BrileRio (c) 2026 Welnelix. All rights reserved. Not open source; no reuse of this code, by hand or by AI, without permission.";

        void Awake()
        {
            Instance = this;
            Log = Logger;
            var dir = Path.GetDirectoryName(Info.Location);
            // Old files are renamed before the native library is loaded from the same folder.
            RetireOldFiles(dir);
            RuneheimCore.RhLoc.AddFolder(Path.Combine(dir, "translations"));
            Enabled = Config.Bind("General", "Native systems", true, "Runs the systems BrileRio has taken over in its native library. Off: the game's own code everywhere.");
            // Bound before Native.Load so its value is there when the main thread is pinned just
            // below.
            Native.Hybrid = Config.Bind("Native systems", "Hybrid CPU awareness", true, "On processors with performance and efficiency cores (Intel 12th gen and later): the game's main thread and terrain building prefer the performance cores, and background work (merging meshes) runs on the efficiency cores. No effect on other processors. Takes effect after a restart.");
            Native.Load(dir);
            // The main thread is pinned only when the native library loaded and the hybrid setting
            // is on.
            if (Native.Ready && Native.Hybrid.Value)
                Native.PinCurrent(Native.CoreKind.Performance);
            if (!NearPlayers.IsServerOnly)
            {
                Upscaler.UpscalerNative.Load(dir);
                // Status returns the renderer code and fills the interface count and D3D12 flag;
                // here they are only logged.
                int renderer = Upscaler.UpscalerNative.Status(out int interfaces, out bool d3d12);
                Log.LogInfo(string.Format("Upscaler plugin: {0} (route: {1}); renderer {2}, Unity interfaces {3}, D3D12 {4}, FSR runtime {5}, game API {6}.",
                    Upscaler.UpscalerNative.Loaded ? "loaded" : Upscaler.UpscalerNative.Why, Upscaler.UpscalerNative.LoadRoute,
                    renderer, interfaces, d3d12, Upscaler.UpscalerNative.FsrReady, SystemInfo.graphicsDeviceType));
            }
            // Runs on servers too, so the upscaler settings exist everywhere; its component is
            // added only on clients.
            Upscaler.Upscale.Init(Config);
            if (!NearPlayers.IsServerOnly)
                gameObject.AddComponent<Upscaler.Upscale>();

            // Created before the first Init call that takes it.
            harmony = new Harmony(Guid);
            SceneStartGuard.Init(harmony);
            if (!NearPlayers.IsServerOnly)
                CameraCallbackGuard.Init(harmony);
            ParallelTerrain.Init(Config, harmony);
            TerrainStream.Init(Config);
            TerrainEditShadow.Init(Config, harmony);
            TerrainEditNative.Init(Config, harmony);
            SupportSkip.Init(Config, harmony);
            if (!NearPlayers.IsServerOnly)
                ImmersiveTraderNpcs.Init(harmony);
            Preload.Init(Config, harmony);
            SmartOwnership.Init(Config, harmony);
            if (!NearPlayers.IsServerOnly)
                GfxPresets.Init(Config, harmony);
            if (!NearPlayers.IsServerOnly)
                BadgerPreload.Start(this);
            if (!NearPlayers.IsServerOnly)
                Upscaler.HdTexturesDx12.Init(harmony);
            if (!NearPlayers.IsServerOnly)
            {
                LagCompensation.Init(Config, harmony);
                gameObject.AddComponent<LagCompensation.Runner>();
            }
            if (!NearPlayers.IsServerOnly)
                AutoLod.Init(Config, harmony);
            // The carry-over must run after every Bind, because Config.ContainsKey only knows
            // entries that are already bound.
            PerformanceFeatures();
            CarryOverDevSettings();
            Log.LogInfo(ModName + " " + Version + " loaded. Native library: " + Native.Status);
        }

        void PerformanceFeatures()
        {
            OverlayKey = Config.Bind("General", "Overlay key", new KeyboardShortcut(KeyCode.F10), "Shows the performance overlay.");
            CombineMeshes = Config.Bind("Combined meshes", "Enabled", false, "Draw building pieces as a few combined meshes per area (visual only: pieces stay real for building, damage, support and the server). Machines, chests, doors and other interactables are never combined.");
            // AcceptableValueRange keeps the area size between 8 and 64 meters.
            ChunkSize = Config.Bind("Combined meshes", "Area size", 32f, new ConfigDescription("Meters per combined area. Smaller areas rebuild faster after a change; bigger ones draw fewer meshes.", new AcceptableValueRange<float>(8f, 64f)));
            ShowRealWhileBuilding = Config.Bind("Combined meshes", "Real pieces while building", true, "With a hammer, hoe or cultivator out, areas near you show the real pieces (highlights, repair and placement look exactly as normal).");
            BuildToolRadius = Config.Bind("Combined meshes", "Building radius", 20f, "How far from you the real pieces show while building.");
            SmoothWear = Config.Bind("Wear updates", "Smooth the once-a-second pass", false, "Vanilla checks roof cover and Ashlands wear on every piece in one frame once a second (a hitch in big builds). This spreads the same work over the second.");
            // 0 keeps vanilla's pace; the range allows up to 20 seconds.
            WearCycle = Config.Bind("Wear updates", "Full cycle (seconds)", 0f, new ConfigDescription("How long one round of structural checks over the whole build takes. Vanilla checks up to 100 pieces a frame (about 3 s for 15,000 pieces); 8 s or more checks fewer per frame for a fraction of the cost. Rain wear and a collapse after removing support can take this long to happen. 0 = vanilla.", new AcceptableValueRange<float>(0f, 20f)));
            ShadowCullOn = Config.Bind("Shadows", "Cull distant piece shadows", false, "Building pieces stop casting sun shadows beyond the distance below (Unity's own per-layer shadow cull: costs nothing). Up close shadows are unchanged.");
            ShadowDistance = Config.Bind("Shadows", "Piece shadow distance", 60f, new ConfigDescription("Meters from the camera beyond which pieces cast no sun shadow.", new AcceptableValueRange<float>(20f, 200f)));
            RustMeshes.Init(Config);
            // Combiner.Instance is null on servers and before the component starts, and the toggle
            // is ignored then.
            CombineMeshes.SettingChanged += (s, e) => Combiner.Instance?.SetEnabled(CombineMeshes.Value);
            EffectFilter.Init(Config);
            LightLimiter.Init(Config);
            DecorCull.Init(Config);
            FireSmoke.Init(Config);
            AiThrottle.Init(Config);
            AnimThrottle.Init(Config);
            DropMerge.Init(Config);
            Grass.Init(Config, harmony);
            BigFps.Init(Config);
            IdlePhysics.Init(Config);
            SpreadLoading.Init(Config);
            PhysicsCap.Init(Config);
            ClothCull.Init(Config);
            MachineChecks.Init(Config);
            ShadowBudget.Init(Config);
            AdaptiveRes.Init(Config);
            PathBudget.Init(Config);
            Instancing.Init(Config);
            MipStreaming.Init(Config);
            DungeonCheck.Init(Config);
            Preset.Init(Config);
            ServerSim.Init(Config);
            PerfSettings.Register(Config);
            Upscaler.UpscalerPage.Register();
            // Runs after every Init above has bound its settings, so the attribute patches start
            // with them in place.
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Added to the plugin's own GameObject, so they live as long as it; these four are
            // added on servers too.
            gameObject.AddComponent<WearSmoothing>();
            gameObject.AddComponent<PhysicsCap>();
            gameObject.AddComponent<ServerSim>();
            gameObject.AddComponent<TerrainStreamRunner>();
            if (!NearPlayers.IsServerOnly)
            {
                gameObject.AddComponent<Overlay>();
                gameObject.AddComponent<Combiner>();
                gameObject.AddComponent<ShadowCull>();
                gameObject.AddComponent<LightLimiter>();
                gameObject.AddComponent<DecorCull>();
                gameObject.AddComponent<FireSmoke>();
                gameObject.AddComponent<AnimThrottle>();
                gameObject.AddComponent<Grass>();
                gameObject.AddComponent<BigFps>();
                gameObject.AddComponent<ClothCull>();
                gameObject.AddComponent<ShadowBudget>();
                gameObject.AddComponent<AdaptiveRes>();
                gameObject.AddComponent<MipStreaming>();
            }
        }

        /// <summary>Copies settings once from the config file of the mod's earlier name.</summary>
        void CarryOverDevSettings()
        {
            // Hidden flag entry, checked first, so earlier settings are copied at most once per
            // config file.
            var done = Config.Bind("Internal", "Earlier settings carried over", false, new ConfigDescription("Set once settings from the mod's earlier name were copied here.", null, "Browsable: false"));
            if (done.Value) return;
            try
            {
                string path = Path.Combine(Paths.ConfigPath, DevName + ".cfg");
                if (File.Exists(path))
                {
                    string section = null;
                    int count = 0;
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        // Blank lines and # comment lines are skipped.
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            // "[Terrain]" gives the section "Terrain".
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        // "Terrain threads = 4" under [Terrain] gives eq 15, the key "Terrain
                        // threads" and the value "4".
                        int eq = line.IndexOf(" = ");
                        // Lines before any section header, without " = ", or with an empty key are
                        // skipped.
                        if (section == null || eq <= 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq));
                        // Only entries this mod has bound are copied. Internal is excluded so the
                        // copied file can't set the done flag.
                        if (Config.ContainsKey(def) && section != "Internal")
                        {
                            // SetSerializedValue parses the text with the entry's own type.
                            Config[def].SetSerializedValue(line.Substring(eq + 3));
                            count++;
                        }
                    }
                    Log.LogInfo(string.Format("Carried over {0} settings from Runeheim Rust.", count));
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not carry over earlier settings: " + e.Message);
            }
            // Set after the try even when it failed, so the copy is tried only once.
            done.Value = true;
        }

        /// <summary>Renames files an earlier version left beside this one to .old.</summary>
        static void RetireOldFiles(string dir)
        {
            // Each name is handled in its own try, so one locked file doesn't stop the others.
            foreach (var name in new[] { "RuneheimRust.dll", "runeheim_rust.dll", "runeheim_rust.pdb" })
            {
                try
                {
                    string path = Path.Combine(dir, name);
                    if (!File.Exists(path)) continue;
                    string old = path + ".old";
                    // File.Move throws when the target exists, so an earlier .old is deleted
                    // first.
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                    Log.LogInfo("Renamed the old file " + name + " (from an earlier version) to " + name + ".old.");
                }
                catch (Exception e)
                {
                    // The file stays in place and the user is asked to delete it; loading goes on.
                    Log.LogWarning("An old file from an earlier version, " + name + ", is still in " + dir + ": delete it (" + e.Message + ").");
                }
            }
        }

        void OnDestroy()
        {
            // Removes every patch made under this Harmony id, then shuts the native library down.
            harmony?.UnpatchSelf();
            Native.Shutdown();
        }
    }
}
