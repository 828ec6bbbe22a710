/*
 * Holds a one-shot preset switch. When it turns true, Apply writes a fixed set of low-spec values
 * into other modules' config entries, then clears the switch. It writes only the values listed in
 * Apply, so all of them can be changed again afterwards.
 */
using BepInEx.Configuration;
using RuneheimCore;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// One-click settings for weaker hardware, applied when the "Apply low-spec preset"
/// config value is set to true. Nothing else in the config file is touched, so everything
/// stays tunable afterwards.
/// </summary>
public static class Preset
{
    public static ConfigEntry<bool> LowSpec;

    public static void Init(ConfigFile c)
    {
        // Must be bound before PerfSettings.Register looks up "Presets" / "Apply low-spec preset",
        // or the preset row does not appear.
        LowSpec = c.Bind("Presets", "Apply low-spec preset", false,
            "Turns on combined meshes, wear smoothing (8 s cycle), piece shadow cull, the light limiter, small piece draw distance, the smoke limit, AI and animation throttles, drop merging, resting idle ships, spread object loading, the physics catch-up cap, distant cloth pause and fewer distant crop and machine checks, the sun shadow distance cap, adaptive resolution, the pathfinding budget, GPU instancing for world objects and faster dungeon generation. Flips back off by itself; change anything afterwards as you like.");
        // Fires on every change to the entry, but only a change to true runs Apply, so clearing
        // the switch does nothing.
        LowSpec.SettingChanged += (s, e) => { if (LowSpec.Value) Apply(); };
    }

    /// <summary>
    /// Each assignment goes through ConfigEntry.Value, so every touched setting raises its own
    /// change event. The entries must already be bound, since each one is written directly.
    /// </summary>
    public static void Apply()
    {
        // Highest-value combination for low-end PCs: far fewer draw calls and lights,
        // wear at a slower pace spread over the second.
        Plugin.CombineMeshes.Value = true;
        Plugin.SmoothWear.Value = true;
        // With the wear cycle slider's label, 8 shows as "8 s".
        Plugin.WearCycle.Value = 8f;
        Plugin.ShadowCullOn.Value = true;
        Plugin.ShadowDistance.Value = 60f;
        LightLimiter.On.Value = true;
        // Keeps the 12 nearest lights on and lets only 2 of them cast shadows.
        LightLimiter.MaxLights.Value = 12;
        LightLimiter.MaxShadows.Value = 2;
        DecorCull.On.Value = true;
        FireSmoke.LimitSmoke.Value = true;
        FireSmoke.SmokeIgnoreEachOther.Value = true;
        AiThrottle.On.Value = true;
        AnimThrottle.On.Value = true;
        DropMerge.On.Value = true;
        IdlePhysics.On.Value = true;
        SpreadLoading.On.Value = true;
        PhysicsCap.On.Value = true;
        ClothCull.On.Value = true;
        MachineChecks.On.Value = true;
        ShadowBudget.On.Value = true;
        ShadowBudget.Distance.Value = 80f;
        PathBudget.On.Value = true;
        Instancing.On.Value = true;
        DungeonCheck.On.Value = true;
        AdaptiveRes.On.Value = true;
        // Cleared last, after every value is written. This re-raises SettingChanged, but with
        // Value false, so Apply does not run again, and the page toggle shows off.
        LowSpec.Value = false;
        Plugin.Log.LogInfo("Low-spec preset applied.");
    }
}
