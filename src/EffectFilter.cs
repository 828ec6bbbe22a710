/*
 * Hides chosen kinds of visual effects. Every effect the game creates through EffectList.Create is
 * sorted by its object's name (first matching kind wins, checked in the order smoke, tree, mining,
 * building), and the particles of a hidden kind are stopped and cleared; sounds and everything
 * else on the effect stay. Smoke puffs are removed as they wake, wherever they come from
 * (chimneys, fires, smelters, kilns).
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
  public static class EffectFilter
  {
    public static ConfigEntry<bool> HideSmoke, HideBuildDust, HideTreeDust, HideMineDust;

    static (ConfigEntry<bool> on, string[] words)[] kinds;

    public static void Init(ConfigFile c)
    {
      HideSmoke     = c.Bind("Effects", "Hide smoke", false, "No smoke from chimneys, fires, smelters and kilns.");
      HideBuildDust = c.Bind("Effects", "Hide building dust", false, "No dust or debris when placing, hitting or removing build pieces. Sounds stay.");
      HideTreeDust  = c.Bind("Effects", "Hide tree dust", false, "No dust, leaves or wood chips when chopping trees. Sounds stay.");
      HideMineDust  = c.Bind("Effects", "Hide mining dust", false, "No dust or rock chips when mining. Sounds stay.");
      kinds = new[]
      {
        (HideSmoke, new[] { "smoke" }),
        (HideTreeDust, new[] { "tree", "log", "leaves" }),
        (HideMineDust, new[] { "rock", "mine" }),
        (HideBuildDust, new[] { "place", "build", "piece", "destroy", "debris" }),
      };
    }

    static bool Hidden(string name)
    {
      name = name.ToLowerInvariant();
      foreach (var k in kinds)
        foreach (var w in k.words)
          if (name.Contains(w)) return k.on.Value;
      return false;
    }

    [HarmonyPatch(typeof(EffectList), "Create")]
    static class Effects
    {
      static void Postfix(GameObject[] __result)
      {
        if (__result == null) return;
        try
        {
          foreach (var g in __result)
            if (g != null && Hidden(g.name))
              foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        catch { }
      }
    }

    [HarmonyPatch(typeof(Smoke), "Awake")]
    static class Puffs
    {
      static void Postfix(Smoke __instance)
      {
        if (HideSmoke.Value) Object.Destroy(__instance.gameObject);
      }
    }
  }
}
