/*
 * Finds the weather plugin once through BepInEx's loaded-plugin table, then uses reflection to
 * answer which of sky, clouds and fog it draws and whether a texture is one of its own. Lookups
 * are lazy. The first use of Present does the search, the flags are re-read at most every half
 * second, and the texture set is built on first request and never rebuilt. A reflection failure
 * falls back to assuming it draws everything, or to an empty texture set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Weather Overhaul draws its own sky, clouds and fog. It publishes which parts it draws as a public
/// static `WeatherOverhaul.Ownership.Current` (bit 1 sky, 2 clouds, 4 fog). This reads it, at most
/// twice a second, and also collects the overhaul's own textures so they can be told apart.
/// </summary>
internal static class WeatherOverhaulCompat
{
    public const string Guid = "ru.ivest.weatheroverhaul";
    private const int Sky = 1, Clouds = 2, Fog = 4;

    private static bool looked, present;
    private static BepInEx.BaseUnityPlugin instance;
    /// <summary>
    /// Starting at -10 makes the first read of Flags poll at once, even right after start when
    /// unscaled time is near zero.
    /// </summary>
    private static float flagsAt = -10f;
    private static PropertyInfo pOwnership;
    private static int flags;                       // the last poll; Sky|Clouds|Fog when unreadable
    private static HashSet<Texture> ownTextures;

    /// <summary>
    /// Each call runs Look, which does its work only on the first call, so a plugin loaded after
    /// that is not noticed.
    /// </summary>
    public static bool Present { get { Look(); return present; } }

    private static void Look()
    {
        if (looked) return;
        looked = true;
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out PluginInfo info) || info.Instance == null) return;
        present = true;
        instance = info.Instance;
        // Located by type name in the plugin's assembly; if it is missing, the flags stay at their
        // unreadable default.
        pOwnership = instance.GetType().Assembly.GetType("WeatherOverhaul.Ownership")?.GetProperty("Current", BindingFlags.Public | BindingFlags.Static);
        Plugin.Log.LogInfo("Weather Overhaul found: the upscaler keeps its sky, clouds and fog smooth, and" +
            " resolution changes are spaced out for its clouds.");
    }

    private static int Flags
    {
        get
        {
            // Without the plugin the flags are 0, so DrawsAir and DrawsClouds are both false.
            if (!Present) return 0;
            if (Time.unscaledTime - flagsAt < 0.5f) return flags;
            flagsAt = Time.unscaledTime;
            if (pOwnership == null) { flags = Sky | Clouds | Fog; return flags; }
            // Convert.ToInt32 accepts the property as an int or an enum: a value of 6 reads as
            // clouds and fog, so DrawsAir and DrawsClouds are both true.
            try { flags = Convert.ToInt32(pOwnership.GetValue(null)); }
            catch (Exception e)
            {
                // Not tried again; assume it draws everything. Logged once.
                pOwnership = null;
                flags = Sky | Clouds | Fog;
                Plugin.Log.LogWarning("Weather Overhaul: its Ownership flags couldn't be read (" +
                    e.GetType().Name + "); assuming it draws sky, clouds and fog.");
            }
            return flags;
        }
    }

    public static bool DrawsAir => (Flags & (Sky | Clouds | Fog)) != 0;
    public static bool DrawsClouds => (Flags & Clouds) != 0;

    // The overhaul's own textures, read once from its private shader table, so the upscaler's mip
    // bias can leave them alone.
    public static bool IsOwnTexture(Texture t)
    {
        if (!Present) return false;
        if (ownTextures == null)
        {
            // The set is assigned before the read, so a failed read leaves it empty and it is not
            // tried again.
            ownTextures = new HashSet<Texture>();
            try
            {
                object shaders = instance.GetType().GetField("_shaders", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(instance);
                if (shaders?.GetType().GetField("_textures", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(shaders) is IDictionary textures)
                {
                    foreach (object v in textures.Values)
                        if (v is Texture tex) ownTextures.Add(tex);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Weather Overhaul: its texture list couldn't be read (" +
                    e.GetType().Name + "); the upscaler's mip bias may sharpen its clouds' textures too.");
            }
        }
        return t != null && ownTextures.Contains(t);
    }
}
