/*
 * Skips the fixed-tick physics update of ships and floating objects that are beyond Distance and
 * nearly still, putting their rigidbodies to sleep instead. Both Harmony prefixes share Idle for
 * the distance and motion test, and Note for a per-frame count of rested bodies published in
 * Resting. Ships must also have no passengers, be owned by this client, sit nearly upright and lie
 * outside the Ashlands. The Ashlands check is redone at most every five seconds per ship.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

public static class IdlePhysics
{
	/// <summary>
	/// Cached Ashlands test for one ship; CheckAt is the game time of the next recheck.
	/// </summary>
	private class Biome
    {
	    public float CheckAt;
	    public bool Ash;
    }
	public static ConfigEntry<bool> On;
	// Beyond this distance from you, idle ships and floating things rest.
	public static ConfigEntry<float> Distance;
	/// <summary>
	/// Number of bodies rested in the most recent earlier frame in which any were rested.
	/// </summary>
	public static int Resting;

	private static int restingCount, countFrame;

	public static void Init(ConfigFile c)
	{
		On = c.Bind("Physics", "Rest idle distant ships", false, "Empty, still ships and floating logs or items far from you stop simulating the waves until you come closer.");
		Distance = c.Bind("Physics", "Distance", 60f, new ConfigDescription("Meters from you beyond which idle ships and floating things rest.", new AcceptableValueRange<float>(30f, 200f)));
	}

	private static bool Idle(Rigidbody body, Transform t)
	{
		// When NearPlayers.Any is false, nothing rests.
		if (body == null || !NearPlayers.Any) return false;
		float d = Distance.Value;
		// Squared distances avoid a square root: at 60 m the limit is 3600.
		if (NearPlayers.SqrDistance(t.position) < d * d) return false;
		if (body.isKinematic) return false;
		// A squared value under 0.04 means under 0.2 m/s and under 0.2 rad/s.
		return body.IsSleeping() || body.linearVelocity.sqrMagnitude < 0.04f && body.angularVelocity.sqrMagnitude < 0.04f;
	}

	private static void Note()
	{
		// The first call in a new frame publishes the previous tally and starts a new one.
		if (countFrame != Time.frameCount) { Resting = restingCount; restingCount = 0; countFrame = Time.frameCount; }
		restingCount++;
	}

    private static readonly AccessTools.FieldRef<Ship, Rigidbody> ShipBody = AccessTools.FieldRefAccess<Ship, Rigidbody>("m_body");
    private static readonly AccessTools.FieldRef<Ship, ZNetView> ShipView = AccessTools.FieldRefAccess<Ship, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Ship, System.Collections.Generic.List<Player>> ShipPlayers = AccessTools.FieldRefAccess<Ship, System.Collections.Generic.List<Player>>("m_players");
    private static readonly AccessTools.FieldRef<Floating, Rigidbody> FloatBody = AccessTools.FieldRefAccess<Floating, Rigidbody>("m_body");
    /// <summary>
    /// Weak keys, so an entry goes away with its ship.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Ship, Biome> biomes = new();

    [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
    private static class RestShip
    {
	    private static bool Prefix(Ship __instance)
	    {
		    if (!On.Value) return true;
		    try
		    {
			    var nv = ShipView(__instance);
			    // Ships not owned here, or without a valid network view, run the normal update.
			    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return true;
			    var passengers = ShipPlayers(__instance);
			    if (passengers != null && passengers.Count > 0) return true;
			    // An up.y below 0.8 means tilted more than about 37 degrees, so a heeled or
			    // capsized ship keeps simulating.
			    if (__instance.transform.up.y < 0.8f) return true;
			    var body = ShipBody(__instance);
			    if (!Idle(body, __instance.transform)) return true;
			    var biome = biomes.GetOrCreateValue(__instance);
			    if (Time.time >= biome.CheckAt)
			    {
				    biome.CheckAt = Time.time + 5f;
				    biome.Ash = Heightmap.FindBiome(__instance.transform.position) == Heightmap.Biome.AshLands;
			    }
			    if (biome.Ash) return true;
			    // Returning false skips the game's own fixed update for this tick.
			    body.Sleep();
			    Note();
			    return false;
		    }
		    catch { return true; }
	    }
    }

    [HarmonyPatch(typeof(Floating), nameof(Floating.CustomFixedUpdate))]
    private static class RestFloating
    {
	    private static bool Prefix(Floating __instance)
	    {
		    if (!On.Value) return true;
		    try
		    {
			    var body = FloatBody(__instance);
			    if (!Idle(body, __instance.transform)) return true;
			    body.Sleep();
			    Note();
			    return false;
		    }
		    catch { return true; }
	    }
    }
}
