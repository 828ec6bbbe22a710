/*
 * Harmony wraps the game's UpdateSupport for each building piece. After every call, a record is
 * kept per piece in a weak table: the support bits, the bits GetSupport returns, whether that call
 * changed support, and each neighbour with its GetSupport bits. On the next call the prefix
 * compares the record with the current state and skips the original only when everything matches
 * and the previous call left support unchanged. In shadow mode the original still runs, and its
 * result is compared with the recorded one. Counters are logged and reset when the ZNet instance
 * is destroyed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

/// Building pieces whose support can't have changed skip the game's support recalculation; a shadow mode checks the remembered answer instead.
internal static class SupportSkip
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<bool> Shadow;
    private static int runs;
    private static int settled;
    private static int checkedSettled;
    private static int mismatches;

    /// <summary>
    /// Private members are reached through accessors built once, when the class is first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<WearNTear, float> Support = AccessTools.FieldRefAccess<WearNTear, float>("m_support");
    private static readonly AccessTools.FieldRef<WearNTear, bool> ClearCached = AccessTools.FieldRefAccess<WearNTear, bool>("m_clearCachedSupport");
    private static readonly System.Func<WearNTear, float> Read = AccessTools.MethodDelegate<System.Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetSupport"), null, true);
    private static readonly AccessTools.FieldRef<WearNTear, List<WearNTear>> Neighbours = AccessTools.FieldRefAccess<WearNTear, List<WearNTear>>("m_supportWearNTear");
    /// <summary>
    /// The table holds keys weakly, so it never keeps a piece object alive, and a record goes away
    /// with its piece.
    /// </summary>
    private static readonly ConditionalWeakTable<WearNTear, Last> last = new ConditionalWeakTable<WearNTear, Last>();

    public static void Init(ConfigFile c, Harmony h)
    {
        On = c.Bind("Native systems", "Skip settled pieces", false, "Building pieces whose support can't have changed (same neighbours, same neighbour support, nothing refreshed) skip the game's support recalculation. Exact: a piece is only skipped when the game would get the same answer.");
        Shadow = c.Bind("Shadow mode", "Settled pieces", false, "Correctness check for Skip settled pieces: the game's support code always runs, and wherever a piece would have been skipped its answer is checked against the remembered one. Logs only mismatches, plus a count when the world closes.");
        // Patching stops at the first failure and logs it, leaving the game's code in charge.
        try
        {
            var update = AccessTools.Method(typeof(WearNTear), "UpdateSupport");
            h.Patch(update, new HarmonyMethod(typeof(SupportSkip), nameof(Prefix)), new HarmonyMethod(typeof(SupportSkip), nameof(Postfix)));
            h.Patch(AccessTools.Method(typeof(ZNet), "OnDestroy"), new HarmonyMethod(typeof(SupportSkip), nameof(Summary)));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Skip settled pieces unavailable, the game's code is used: " + e.Message);
        }
    }

    /// <summary>
    /// Floats are compared by their raw bits, so any change is seen exactly: 0 and -0 differ, and
    /// NaN matches only the same NaN bits.
    /// </summary>
    private static int Bits(float f) => System.BitConverter.ToInt32(System.BitConverter.GetBytes(f), 0);

    private static bool IsSettled(WearNTear w, out Last l)
    {
        if (!last.TryGetValue(w, out l)) return false;
        // A piece whose last call changed its support must run again.
        if (!l.still) return false;
        // The game's flag for dropping the cached support forces a full run.
        if (ClearCached(w)) return false;
        if (Bits(Support(w)) != l.result || Bits(Read(w)) != l.readResult) return false;
        List<WearNTear> neighbours = Neighbours(w);
        if (neighbours == null || neighbours.Count != l.who.Length) return false;
        for (int i = 0; i < neighbours.Count; i++)
        {
            WearNTear n = neighbours[i];
            // The neighbours must be the same objects in the same order. A destroyed neighbour
            // fails Unity's null test.
            if (!n || (object)n != l.who[i]) return false;
            if (Bits(Read(n)) != l.theirs[i]) return false;
        }
        return true;
    }

    private static bool Prefix(WearNTear __instance, out Pending __state)
    {
        // Taken even when the feature is off, so the postfix can tell whether this call changed
        // support.
        __state = new Pending { before = Bits(Support(__instance)) };
        if (!(On.Value || Shadow.Value) || !Plugin.Enabled.Value) return true;
        try
        {
            if (!IsSettled(__instance, out Last l)) return true;
            if (Shadow.Value)
            {
                __state.shadowSettled = true;
                __state.remembered = l.result;
                return true;
            }
            settled++;
            // False skips the original. Harmony still runs the postfix, which rewrites the record
            // with matching values, so the piece stays settled until something changes.
            return false;
        }
        catch
        {
            // Any failure runs the game's code.
            return true;
        }
    }

    private static void Postfix(WearNTear __instance, Pending __state)
    {
        // Reads as (!On && !Shadow) || !Enabled.
        if (!On.Value && !Shadow.Value || !Plugin.Enabled.Value) return;
        try
        {
            runs++;
            int now = Bits(Support(__instance));
            if (__state.shadowSettled)
            {
                checkedSettled++;
                if (now != __state.remembered)
                {
                    mismatches++;
                    if (mismatches <= 20)
                    {
                        Vector3 p = __instance.transform.position;
                        Plugin.Log.LogWarning(string.Format("Shadow (settled pieces) MISMATCH: {0} at ({1:0.0}, {2:0.0}, {3:0.0}): remembered {4:R}, game {5:R}.",
                            Utils.GetPrefabName(__instance.gameObject), p.x, p.y, p.z,
                            System.BitConverter.ToSingle(System.BitConverter.GetBytes(__state.remembered), 0), Support(__instance)));
                    }
                }
            }
            List<WearNTear> neighbours = Neighbours(__instance);
            Last l = last.GetOrCreateValue(__instance);
            // Example: support 100 before and 100 after marks the piece as still. A change from
            // 100 to 80 does not, so the next call runs in full.
            l.still = now == __state.before;
            l.result = now;
            l.readResult = Bits(Read(__instance));
            int count = neighbours != null ? neighbours.Count : 0;
            // The arrays are reallocated only when the neighbour count changes.
            if (l.who.Length != count)
            {
                l.who = new WearNTear[count];
                l.theirs = new int[count];
            }
            for (int i = 0; i < count; i++)
            {
                l.who[i] = neighbours[i];
                // A destroyed neighbour is recorded as 0, and IsSettled rejects it anyway.
                l.theirs[i] = neighbours[i] ? Bits(Read(neighbours[i])) : 0;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Skip settled pieces: " + e.Message);
        }
    }

    private static void Summary()
    {
        // A session with no activity logs nothing.
        if (runs == 0 && settled == 0) return;
        if (Shadow.Value)
            Plugin.Log.LogInfo(string.Format("Shadow (settled pieces): {0} support runs, {1} would have been skipped, {2} of those differed.", runs, checkedSettled, mismatches));
        else
            Plugin.Log.LogInfo(string.Format("Skip settled pieces: {0} support runs skipped, {1} ran.", settled, runs));
        runs = settled = checkedSettled = mismatches = 0;
    }

    /// <summary>
    /// One piece's last call, compared field by field in IsSettled.
    /// </summary>
    private class Last
    {
        public bool still;
        public int result;
        public int readResult;
        public WearNTear[] who = System.Array.Empty<WearNTear>();
        public int[] theirs = System.Array.Empty<int>();
    }

    /// <summary>
    /// Carried from the prefix to the postfix through Harmony's __state.
    /// </summary>
    private struct Pending
    {
        public bool shadowSettled;
        public int remembered;
        public int before;
    }
}
