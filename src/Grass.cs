/*
 * Applies two settings. A grass density factor is written into the clutter system just before its
 * LateUpdate. A foliage factor is multiplied into the global LOD bias by this component's Update
 * every half second. Both keep the game's own value, so they can put it back when their option is
 * turned off.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Two knobs. Grass density scales ClutterSystem.m_amountScale and rebuilds the cached ground
// cover when it changes. Foliage distance multiplies QualitySettings.lodBias, so bushes, plants,
// trees and rocks keep their detail further away.
public class Grass : MonoBehaviour
{
	public static ConfigEntry<bool> On;
	public static ConfigEntry<int> Density;
	public static ConfigEntry<float> FoliageDistance;

	/// <summary>
	/// gameBias is the game's lodBias without our factor, ourBias is the value last written (-1
	/// when none), and next is the unscaled time of the next check.
	/// </summary>
	private float gameBias = -1f, ourBias = -1f, next;

	// The game's own lodBias is captured and our factor reapplied after every change the game makes.

	public static void Init(ConfigFile c, Harmony h)
	{
		On = c.Bind("Grass", "Override grass", false, "Use the grass density below.");
		Density = c.Bind("Grass", "Grass density (%)", 60,
			new ConfigDescription("Amount of grass and ground clutter.", new AcceptableValueRange<int>(10, 150)));
		FoliageDistance = c.Bind("Grass", "Foliage distance", 1.5f,
			new ConfigDescription(
				"Bushes, plants, trees and rocks keep their full detail and stay drawn this many times further than the game's own distance (1 = vanilla).",
				new AcceptableValueRange<float>(1f, 3f)));
		try
		{
			// Priority.Last makes this prefix run after other prefixes on LateUpdate.
			var prefix = new HarmonyMethod(typeof(Grass), nameof(BeforeClutter)) { priority = Priority.Last };
			h.Patch(AccessTools.Method(typeof(ClutterSystem), "LateUpdate"), prefix: prefix);
		}
		catch (System.Exception e) { Plugin.Log.LogWarning("Grass override unavailable, the game's grass is used: " + e.Message); }
	}

	/// <summary>
	/// The density factor last written, -1 before the first pass. owner and savedAmount record
	/// which clutter system was changed and its own m_amountScale.
	/// </summary>
	private static float wantAmount = -1f;
	private static ClutterSystem owner;
	private static float savedAmount;

	private static void BeforeClutter(ClutterSystem __instance)
	{
		// A different clutter system instance starts over, so its own scale is captured afresh.
		if (owner != __instance) { owner = null; wantAmount = -1f; }
		if (!On.Value)
		{
			if (owner == null) return;
			__instance.m_amountScale = savedAmount;
			owner = null;
			wantAmount = -1f;
			// Rebuild the cached ground cover so the game's own density shows at once.
			__instance.ClearAll();
			return;
		}
		if (owner == null) { owner = __instance; savedAmount = __instance.m_amountScale; }
		// For example, a game scale of 1.0 at 60% gives 0.6.
		float want = savedAmount * Density.Value / 100f;
		bool changed = !Mathf.Approximately(want, wantAmount);
		__instance.m_amountScale = want;
		// Rebuild the cached ground cover when the density changes; the first pass skips it when
		// the density matches the game's own.
		if (!changed) return;
		// first is true only on the pass right after capture; at 100% the factor equals the game's
		// own, so no rebuild is needed then.
		bool first = wantAmount < 0f;
		wantAmount = want;
		if (!first || !Mathf.Approximately(want, savedAmount)) __instance.ClearAll();
	}

	private void Update()
	{
		if (Time.unscaledTime < next) return;
		next = Time.unscaledTime + 0.5f;
		Foliage();
	}

	private void Foliage()
	{
		float current = QualitySettings.lodBias;
		// If lodBias no longer equals what was written, the game set it, and that becomes the new
		// base. For example, a game bias of 2.0 with factor 1.5 writes 3.0.
		if (ourBias < 0f || !Mathf.Approximately(current, ourBias)) gameBias = current;
		float f = Mathf.Clamp(FoliageDistance.Value, 1f, 3f);
		float want = gameBias * f;
		// A factor of about 1 puts the game's bias back only if ours is still in place, then stops
		// tracking.
		if (f <= 1.001f)
		{
			if (ourBias >= 0f && Mathf.Approximately(current, ourBias)) QualitySettings.lodBias = gameBias;
			ourBias = -1f;
			return;
		}
		if (!Mathf.Approximately(current, want)) QualitySettings.lodBias = want;
		ourBias = want;
	}

	private void OnDestroy()
	{
		// Put back the game's bias if ours is still in place.
		if (ourBias >= 0f && Mathf.Approximately(QualitySettings.lodBias, ourBias)) QualitySettings.lodBias = gameBias;
	}
}
