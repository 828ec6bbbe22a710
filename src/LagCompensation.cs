/*
 * A runner component calls Tick every frame. While the feature is active, Tick pushes a sample of
 * the local player's position, blocking state, block timer and dodge invulnerability into a native
 * history. Every two seconds Tick also offers this client's ping to the player's ZDO. When damage
 * reaches the local player from an attacker owned by another peer, the prefix rewinds by the
 * estimated round trip plus a margin and asks the native judge about the hit point. A dodge or
 * Ghost verdict drops the hit. A blocking verdict can lower the block timer and force IsBlocking
 * true, and the finalizer restores both.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

/// Hits from other machines are judged against where the local player really was when they were swung.
internal static class LagCompensation
{
    public static ConfigEntry<bool> Enabled;
    /// <summary>
    /// Seconds added to every network-based rewind.
    /// </summary>
    private const float Smoothing = 0.1f;
    /// <summary>
    /// ZDO key under which each client publishes its ping in milliseconds.
    /// </summary>
    private const string RttKey = "rr_rtt";
    /// <summary>
    /// Set by the prefix for one damage call so the IsBlocking postfix reports a block the player
    /// had then. The finalizer clears it.
    /// </summary>
    private static bool forceBlock;
    /// <summary>
    /// When positive, replaces the network estimate with a fixed rewind in milliseconds and also
    /// judges hits from attackers owned by this machine.
    /// </summary>
    private static int testRewindMs;
    private static int judged;
    private static int ghosts;
    private static int blocks;
    private static int dodges;
    private static float nextRtt;
    /// <summary>
    /// -1 means nothing has been written yet, so the first value skips the 5 ms filter.
    /// </summary>
    private static int lastRtt = -1;
    /// <summary>
    /// The player object lastRtt was written for; a new one (after a respawn) is always written.
    /// </summary>
    private static Player rttFor;

    private static readonly Native.LagTuning Tuning = new Native.LagTuning
    {
        MaxRewind = 0.5f,
        Jitter = 0.05f,
        JitterFrac = 0.25f,
        Height = 1.9f,
        Radius = 0.5f,
        ReachSlack = 1.2f,
    };
    private static readonly AccessTools.FieldRef<Humanoid, float> blockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
    private static readonly AccessTools.FieldRef<Character, ZNetView> nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

    public static bool Active => Enabled.Value && Native.Ready;

    /// <summary>
    /// Unity's null test runs before the private field is read.
    /// </summary>
    private static ZNetView NV(Character c) => c ? nview(c) : null;

    public static void Init(ConfigFile c, Harmony h)
    {
        Enabled = c.Bind("Combat", "Lag compensation", true, "In multiplayer, hits from other players and from creatures another player runs are judged by where you really were when they were swung: no more getting hit after you've already stepped away, and blocks, parries and dodges you made in time count. Only ever helps you; single player is unchanged. Works best when everyone has the mod.");
        try
        {
            h.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                prefix: new HarmonyMethod(typeof(LagCompensation), nameof(BeforeDamage)),
                finalizer: new HarmonyMethod(typeof(LagCompensation), nameof(AfterDamage)));
            h.Patch(AccessTools.Method(typeof(Humanoid), "IsBlocking"),
                postfix: new HarmonyMethod(typeof(LagCompensation), nameof(BlockingThen)));
            h.Patch(AccessTools.Method(typeof(ZNet), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(LagCompensation), nameof(WorldClosed)));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Lag compensation: couldn't hook combat: " + e.Message);
        }
    }

    public static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead()) return;
        // Ping is also shared when the smart ownership client is on, even if lag compensation is
        // off.
        if (Active || SmartOwnership.ClientOn)
        {
            if (Time.unscaledTime >= nextRtt)
            {
                nextRtt = Time.unscaledTime + 2f;
                ShareRtt(player);
            }
        }
        if (!Active) return;
        Vector3 pos = player.transform.position;
        bool blocking = player.IsBlocking();
        // Samples use the same unscaled clock the judge is given. BlockTimer is -1 when the player
        // isn't blocking.
        Native.LagPush(new Native.LagSample
        {
            T = Time.unscaledTimeAsDouble,
            X = pos.x,
            Y = pos.y,
            Z = pos.z,
            Blocking = (byte)(blocking ? 1 : 0),
            Invincible = (byte)(player.IsDodgeInvincible() ? 1 : 0),
            BlockTimer = blocking ? blockTimer(player) : -1f,
        });
    }

    private static int MyRtt()
    {
        ZNet net = ZNet.instance;
        // A server, or no network at all, counts as zero ping.
        if (!net || net.IsServer()) return 0;
        net.GetNetStats(out float localQuality, out float remoteQuality, out int ping, out float outBytes, out float inBytes);
        return Mathf.Max(0, ping);
    }

    private static void ShareRtt(Player p)
    {
        int rtt = MyRtt();
        // Changes under 5 ms aren't written to the same player. Example: with 80 last written, 83
        // is skipped and 86 is written.
        if (lastRtt >= 0 && p == rttFor && Mathf.Abs(rtt - lastRtt) < 5) return;
        ZNetView view = NV(p);
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        // Only the owner writes. lastRtt stays unchanged, so a later tick tries again.
        if (zdo == null || !view.IsOwner()) return;
        zdo.Set(RttKey, rtt);
        lastRtt = rtt;
        rttFor = p;
    }

    /// <summary>
    /// Round trip in ms from the attacker's owner to here. Example: with mine at 40, a server owner
    /// gives 40. A player who shares 70 gives 110, and a player who shares nothing gives 40 +
    /// max(40, 60) = 100. An owner matching no player gives 80.
    /// </summary>
    private static int RttTo(long owner)
    {
        ZNet net = ZNet.instance;
        int mine = MyRtt();
        if (!net) return mine;
        ZNetPeer server = net.IsServer() ? null : net.GetServerPeer();
        if (server != null && server.m_uid == owner) return mine;
        foreach (Player other in Player.GetAllPlayers())
        {
            ZNetView view = NV(other);
            ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
            if (zdo != null && zdo.GetOwner() == owner)
            {
                int theirs = zdo.GetInt(RttKey, -1);
                return mine + (theirs >= 0 ? theirs : Mathf.Max(mine, 60));
            }
        }
        return mine * 2;
    }

    private static bool BeforeDamage(Character __instance, HitData hit, ref float __state)
    {
        // NaN means the block timer was left alone, which the finalizer checks.
        __state = float.NaN;
        try
        {
            if (!Active || hit == null || __instance != Player.m_localPlayer || !NV(__instance) || !NV(__instance).IsOwner()) return true;
            // Only enemy and player hits are judged. All other hit types go through unchanged.
            if (hit.m_hitType != HitData.HitType.EnemyHit && hit.m_hitType != HitData.HitType.PlayerHit) return true;
            ZNetView attacker = NV(hit.GetAttacker());
            ZDO zdo = attacker && attacker.IsValid() ? attacker.GetZDO() : null;
            if (zdo == null) return true;
            long owner = zdo.GetOwner();
            bool testing = testRewindMs > 0;
            if (owner == ZDOMan.GetSessionID() && !testing) return true;
            // Example: 100 ms gives 0.1 + 0.1 = 0.2 seconds of rewind.
            float rewind = testing ? testRewindMs / 1000f : RttTo(owner) / 1000f + Smoothing;
            // A nonzero return means no verdict, so damage proceeds as normal.
            if (Native.LagJudge(Time.unscaledTimeAsDouble, rewind, hit.m_point, Tuning, out Native.LagVerdict verdict) != 0) return true;
            judged++;
            // Checked in order: dodge, then Ghost, then block. A dodge counts only for a dodgeable
            // hit.
            if (verdict.Dodged != 0 && hit.m_dodgeable)
            {
                dodges++;
                // False skips RPC_Damage entirely, and the finalizer still runs.
                return false;
            }
            if (verdict.Ghost != 0)
            {
                ghosts++;
                return false;
            }
            if (verdict.Blocking != 0 && hit.m_blockable)
            {
                var humanoid = (Humanoid)__instance;
                bool blockingNow = humanoid.IsBlocking();
                float then = verdict.BlockTimer;
                // Adjusts only when the player isn't blocking now, or when the recorded timer is
                // smaller than the current one. Example: 0.1 then and 0.6 now sets 0.1 for this
                // hit.
                if (!blockingNow || then >= 0f && then < blockTimer(humanoid))
                {
                    __state = blockTimer(humanoid);
                    // A negative recorded timer leaves the current one in place.
                    if (then >= 0f) blockTimer(humanoid) = then;
                    forceBlock = !blockingNow;
                    blocks++;
                }
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Lag compensation: " + e.Message);
        }
        return true;
    }

    private static System.Exception AfterDamage(Character __instance, float __state, System.Exception __exception)
    {
        forceBlock = false;
        if (!float.IsNaN(__state) && __instance is Humanoid humanoid)
            blockTimer(humanoid) = __state;
        // Returning the exception passes it on unchanged.
        return __exception;
    }

    private static void BlockingThen(Humanoid __instance, ref bool __result)
    {
        // Only turns false into true, only for the local player, and only while forced.
        if (forceBlock && !__result && __instance == Player.m_localPlayer) __result = true;
    }

    private static void WorldClosed()
    {
        if (judged > 0)
            Plugin.Log.LogInfo(string.Format("Lag compensation: {0} hits from other machines judged; {1} ghost hits dropped, {2} blocks or parries counted, {3} dodges counted.", judged, ghosts, blocks, dodges));
        judged = ghosts = blocks = dodges = 0;
        lastRtt = -1;
        // The native history is cleared so the next world starts empty.
        if (Native.Ready) Native.LagClear();
    }

    internal sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            try
            {
                Tick();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Lag compensation: " + e.Message);
                // After one failure this component stops calling Tick.
                enabled = false;
            }
        }
    }
}
