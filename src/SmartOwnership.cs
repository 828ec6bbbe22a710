/*
 * Two Harmony prefixes change how ownership of shared objects moves between players. On clients,
 * the game's active-area check for another player's session is answered from that player's
 * position, so an object stays with its owner while that player remains near it. On a dedicated
 * server, the per-peer release pass is replaced. The peer's persistent objects outside its zone's
 * active area are released, those inside may go to a clearly better-connected peer, and unowned or
 * abandoned ones go to the best-connected peer in range. A time stamp per hand-over holds recent
 * moves in place, and the server prefix returns to the game's code on any exception.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Vanilla hands ZDO ownership between players by distance, with no hysteresis. When two people are
// near each other, the creatures and objects both can reach may flip between them over and over.
// This mod's ownership pass does two things, switchable in BepInEx.cfg:
//
//  1) Hysteresis (clients): an object owned by another player is left with that player while it is
//     still inside that player's active area.
//
//  2) Latency awareness (dedicated servers with the mod): when an object in a shared area has to be
//     given to someone, the server picks the player with the best reported connection in whose area
//     it lies, and moves an object away from its owner only on a clear win. If nobody reports a
//     latency figure, everyone counts as equal.
internal static class SmartOwnership
{
    public static ConfigEntry<bool> On;

    private const string RttKey = "rr_rtt";        // round trip reported on the player's own ZDO
    private const int UnknownRtt = 120;            // unreported: assume ordinary, don't move on it
    private const float HoldSeconds = 20f;         // after giving an object away, don't take it back
    /// <summary>
    /// An owner is moved only when another peer's figure is lower by more than this: own 150
    /// against a best of 100 moves (100+40&lt;150), while own 150 against 115 does not.
    /// </summary>
    private const int ClearlyBetterMs = 40;
    private const int WorthMovingMs = 80;          // never move someone who is already fine

    public static bool ClientOn => On != null && On.Value && ZNet.instance != null && !ZNet.instance.IsServer();
    // The server pass runs on dedicated servers only, never on a host that is also a player.
    private static bool ServerOn => On != null && On.Value && ZNet.instance != null && ZNet.instance.IsDedicated();

    // Objects given away from here are not candidates for being moved again for a while.
    private static readonly Dictionary<ZDOID, float> changedAt = new Dictionary<ZDOID, float>();
    private static readonly List<ZDO> found = new List<ZDO>();
    /// <summary>
    /// Calls the game's own active-area check for a given peer; with the patch installed, OwnerNear
    /// runs first but returns true at once on a dedicated server, where ClientOn is false.
    /// </summary>
    private static readonly Func<ZDOMan, Vector3, long, bool> InPeerArea =
        AccessTools.MethodDelegate<Func<ZDOMan, Vector3, long, bool>>(
            AccessTools.Method(typeof(ZDOMan), "IsInPeerActiveArea"));

    public static void Init(ConfigFile c, HarmonyLib.Harmony h)
    {
        On = c.Bind("Server simulation", "Smarter ownership", true,
            "With several players together: creatures and objects near two players no longer flip between " +
            "them every few seconds, and on a dedicated server with this mod, objects in shared areas go to " +
            "the player with the best connection. Works best when everyone has the mod.");
        try
        {
            // Lower-than-normal priority lets other prefixes on the release pass run before this
            // one.
            var low = new HarmonyMethod(typeof(SmartOwnership), nameof(ServerPass)) { priority = Priority.LowerThanNormal };
            h.Patch(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"), prefix: low);
            h.Patch(AccessTools.Method(typeof(ZDOMan), "IsInPeerActiveArea"), prefix: new HarmonyMethod(typeof(SmartOwnership), nameof(OwnerNear)));
        }
        catch (Exception e) { Plugin.Log.LogWarning("Smarter ownership: couldn't hook ownership: " + e.Message); }
    }

    // ---- 1: hysteresis, on the ownership check itself -------------------------------------------

    // If the owner is another player we can see, the answer is whether the point lies in that
    // player's active area. Our own session, the server and unknown owners go through vanilla.
    private static bool OwnerNear(Vector3 point, long uid, ref bool __result)
    {
        if (!ClientOn || uid == ZDOMan.GetSessionID()) return true;
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server != null && server.m_uid == uid) return true;
        foreach (Player p in Player.GetAllPlayers())
        {
            if (p == null || p == Player.m_localPlayer) continue;
            var nv = p.GetComponent<ZNetView>();
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // The player whose character ZDO has this owner id is taken as the owner.
            if (z == null || z.GetOwner() != uid) continue;
            // That player's position stands in for the owner's reference point, and returning
            // false skips the vanilla check, so distance to other players plays no part.
            __result = ZNetScene.InActiveArea(point, p.transform.position);
            return false;
        }
        return true;
    }

    // ---- 2: choosing the target, server side ----------------------------------------------------

    // Replaces the release pass for a peer: objects it owns outside its area are released, objects
    // inside are moved to a clearly better-connected peer, and shared objects without a present owner
    // go to the best-connected peer whose area holds them.
    private static bool ServerPass(Vector3 refPosition, long uid)
    {
        if (!ServerOn || uid == ZDOMan.GetSessionID()) return true;
        try
        {
            ZDOMan man = ZDOMan.instance;
            Vector2s zone = ZoneSystem.GetZone(refPosition);
            SimulationDistance s = ZNet.instance.GetSyncedSimulationDistance();
            found.Clear();
            man.FindSectorObjects(zone,
                new SimulationDistance(s.NearSimulationDistance, 0, s.IsClassic),   // the pass covers ALL "near" objects
                found, null);
            float now = Time.time;
            foreach (ZDO zdo in found)
            {
                // Non-persistent objects are skipped and keep whatever owner they have.
                if (zdo == null || !zdo.Persistent) continue;
                Vector3 pos = zdo.GetPosition();
                // Shared here means inside the active area around this peer's zone, not that
                // another player is near.
                bool shared = ZNetScene.InActiveArea(pos, zone);
                long owner = zdo.GetOwner();
                if (owner == uid)
                {
                    // outside this peer's area: release it
                    if (!shared) { zdo.SetOwner(0); continue; }
                    // An object handed over less than HoldSeconds ago stays put: given away at 100
                    // s, it is reconsidered from 120 s on.
                    if (changedAt.TryGetValue(zdo.m_uid, out float at) && now - at < HoldSeconds) continue;
                    long better = Best(pos, uid, out int bestRtt);
                    int ownRtt = Rtt(uid);
                    // Three conditions must hold: a different peer in range, an owner above 80 ms,
                    // and a lead of more than 40 ms. E.g. own 130 and best 85 gives 85+40=125<130,
                    // so it moves; an owner at 70 never moves.
                    if (better != uid && ownRtt > WorthMovingMs && bestRtt + ClearlyBetterMs < ownRtt)
                        Give(zdo, better, now);
                }
                else if (shared && (owner == 0 || !InPeerArea(man, pos, owner)))
                {
                    // no owner, or the owner is no longer near it
                    Give(zdo, Best(pos, uid, out _), now);
                }
            }
            // Entries are dropped only in bulk once the table passes 50,000, and Prune keeps just
            // those still inside the hold window.
            if (changedAt.Count > 50000) Prune(now);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Smarter ownership: " + e.Message);
            return true;    // vanilla handles the pass if anything above failed
        }
        return false;       // everything was done here
    }

    private static void Give(ZDO zdo, long to, float now)
    {
        zdo.SetOwner(to);
        changedAt[zdo.m_uid] = now;
    }

    // The best-connected ready peer whose active area contains the point; on a tie the fallback
    // (or the earlier peer) is kept.
    private static long Best(Vector3 pos, long fallback, out int bestRtt)
    {
        long best = fallback;
        bestRtt = Rtt(fallback);
        foreach (ZNetPeer p in ZNet.instance.GetPeers())
        {
            if (p == null || !p.IsReady() || p.m_uid == best || !ZNetScene.InActiveArea(pos, p.GetRefPos())) continue;
            int r = Rtt(p.m_uid);
            if (r < bestRtt) { best = p.m_uid; bestRtt = r; }
        }
        return best;
    }

    // What the peer reports about itself: its own ZDO carries a round trip figure. Absent or
    // negative means "doesn't know", which isn't evidence against that peer.
    private static int Rtt(long uid)
    {
        ZNetPeer p = ZNet.instance.GetPeer(uid);
        // With UnknownRtt at 120 and WorthMovingMs at 80, an owner that reports nothing can still
        // be moved, but only to a peer reporting under 80 ms.
        if (p == null || p.m_characterID.IsNone()) return UnknownRtt;
        ZDO me = ZDOMan.instance.GetZDO(p.m_characterID);
        int r = me != null ? me.GetInt(RttKey, -1) : -1;
        return r >= 0 ? r : UnknownRtt;
    }

    private static readonly List<ZDOID> stale = new List<ZDOID>();

    private static void Prune(float now)
    {
        stale.Clear();
        // Old entries are collected first and removed afterwards, since a dictionary can't be
        // changed while it is being enumerated.
        foreach (KeyValuePair<ZDOID, float> kv in changedAt)
            if (now - kv.Value <= HoldSeconds) continue;
            else stale.Add(kv.Key);
        foreach (ZDOID id in stale) changedAt.Remove(id);
    }
}
