/*
 * Stretches the routine checks of crops, smelters, kilns and fires that are farther than the
 * configured distance from every known player. Crops are stretched by pushing their self-scheduled
 * next check later. Smelter and fireplace updates are skipped outright until a counter kept for
 * each object comes round. Distance comes from NearPlayers, and nothing is throttled while no
 * player position is known.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;

namespace BrileRio
{
  // Vanilla's crop growth check is every 10s, smelter and kiln checks every few seconds, for every piece
  // within range - with a big base that is thousands of checks a second. Distant ones can simply be
  // checked less often (nobody is there to see them tick). Every check first catches the machine up
  // with the time in between, so the same math is just taken in bigger bites.
  public static class MachineChecks
  {
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;
    public static ConfigEntry<int> Every;

    public static void Init(ConfigFile c)
    {
      On       = c.Bind("Crops and machines", "Fewer checks far away", false,
                        "Distant crops, smelters, kilns and fires run their routine checks less often. They catch up on the time in between, so crops grow and machines produce exactly as before.");
      Distance = c.Bind("Crops and machines", "Distance", 40f,
                        new ConfigDescription("Meters from you beyond which crops and machines check less often.", new AcceptableValueRange<float>(20f, 150f)));
      Every    = c.Bind("Crops and machines", "Check every (times vanilla)", 4,
                        new ConfigDescription("Distant ones check once every this many of vanilla's checks.", new AcceptableValueRange<int>(2, 10)));
    }

    // Plant's private update time field, read right after it rescheduled itself.
    static readonly AccessTools.FieldRef<Plant, float> PlantNext = AccessTools.FieldRefAccess<Plant, float>("m_updateTime");

    static bool Far(Component c)
    {
      if (!On.Value || c == null) return false;
      // With no known players nothing counts as far, so machines keep vanilla timing.
      if (!NearPlayers.Any) return false;
      float d = Distance.Value;
      // Squared distances are compared, so no square root is taken.
      return NearPlayers.SqrDistance(c.transform.position) > d * d;
    }

    /// <summary>
    /// Entries don't keep their key alive, so a counter goes away once its machine object is
    /// collected.
    /// </summary>
    static readonly ConditionalWeakTable<UnityEngine.Object, Turn> turns = new ConditionalWeakTable<UnityEngine.Object, Turn>();
    class Turn { public int N; }

    // True if this check should be skipped (the machine has not had its turn). Otherwise the turn is
    // used up, so the next one waits.
    static bool SkipTurn(UnityEngine.Object o)
    {
      var t = turns.GetOrCreateValue(o);
      // With Every 4, calls one to three return true (skip), and the fourth runs and resets the
      // count to zero.
      if (++t.N >= Every.Value) { t.N = 0; return false; }
      return true;
    }

    // Plant reschedules itself at the end of its check - stretch its next check to every Nth one.
    [HarmonyPatch(typeof(Plant), "SUpdate")]
    static class Crops
    {
      /// <summary>
      /// The update time from before the check is carried to the postfix through Harmony's state.
      /// </summary>
      static void Prefix(Plant __instance, out float __state) { __state = PlantNext(__instance); }
      static void Postfix(Plant __instance, float __state)
      {
        try
        {
          // An unchanged time means the plant did not reschedule during this call, so nothing is
          // stretched.
          if (__instance == null || PlantNext(__instance) == __state) return;
          if (!Far(__instance)) return;
          ref float next = ref PlantNext(__instance);
          // Adds the skipped intervals, each taken as 10 seconds: Every 4 adds 30, which gives one
          // check per 40 seconds.
          next += (Every.Value - 1) * 10f;
        }
        catch { }
      }
    }

    // Distant smelters and kilns skip their update until it is their turn.
    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    static class Smelters
    {
      static bool Prefix(Smelter __instance)
      {
        // Returning false skips the game's update; any error falls back to running it.
        try { return !Far(__instance) || !SkipTurn(__instance); } catch { return true; }
      }
    }

    [HarmonyPatch(typeof(Fireplace), "CheckEnv")]
    static class Fires
    {
      static bool Prefix(Fireplace __instance)
      {
        try { return !Far(__instance) || !SkipTurn(__instance); } catch { return true; }
      }
    }
  }
}
