/*
 * Rations BaseAI path calculations per frame through a Harmony prefix on FindPath. Calls made
 * within a second of the last search, or aimed at nearly the same target within five seconds, pass
 * straight through without being counted. Other calls are counted against the budget for the
 * frame. Once the budget is used up, the previous result is returned without searching.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace BrileRio
{
  // In a raid with twenty mobs, many creatures can start a new path calculation in the same frame -
  // the multi-millisecond freezes when a raider rounds a corner and retargets everyone.
  //
  // A creature that never had a path, and any boss, always gets its calculation. Everyone else over
  // this frame's budget keeps the result of the path they have and tries again later.
  public static class PathBudget
  {
    public static ConfigEntry<bool> On;
    public static ConfigEntry<int> PerFrame;
    public static int Deferred;
    /// <summary>
    /// frame and used are reset by the first budgeted call of each new frame.
    /// </summary>
    static int frame = -1, used;

    public static void Init(ConfigFile c)
    {
      On       = c.Bind("Creature AI", "Pathfinding budget", false,
                        "Creatures work out at most a few new paths per frame; the rest keep their current path one more frame. Smooths the spikes in raids and crowds.");
      PerFrame = c.Bind("Creature AI", "Paths per frame", 4,
                        new ConfigDescription("Most new creature paths worked out in one frame.", new AcceptableValueRange<int>(1, 20)));
    }

    static readonly AccessTools.FieldRef<BaseAI, float> LastTime = AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
    static readonly AccessTools.FieldRef<BaseAI, Vector3> LastTarget = AccessTools.FieldRefAccess<BaseAI, Vector3>("m_lastFindPathTarget");
    static readonly AccessTools.FieldRef<BaseAI, bool> LastResult = AccessTools.FieldRefAccess<BaseAI, bool>("m_lastFindPathResult");
    static readonly AccessTools.FieldRef<BaseAI, Character> Owner = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

    [HarmonyPatch(typeof(BaseAI), "FindPath")]
    static class Budget
    {
      static bool Prefix(BaseAI __instance, Vector3 target, ref bool __result)
      {
        try
        {
          if (!On.Value) return true;
          float last = LastTime(__instance);
          float age = Time.time - last;
          if (age < 1f || (Vector3.Distance(target, LastTarget(__instance)) < 1f && age < 5f)) return true;
          // Deferred is cleared in the same reset, so it shows the count from the latest frame
          // that had budgeted calls.
          if (frame != Time.frameCount) { frame = Time.frameCount; used = 0; Deferred = 0; }
          var character = Owner(__instance);
          // A last time of zero or less means no path was ever searched. First paths and bosses
          // still use up budget: with 4 per frame, a boss and three others fill it, and the next
          // counted call is deferred.
          if (last <= 0f || character != null && character.IsBoss() || used < PerFrame.Value) { used++; return true; }
          Deferred++;
          // The original search is skipped, and the caller gets its last path result.
          __result = LastResult(__instance);
          return false;
        }
        catch { return true; }
      }
    }
  }
}
