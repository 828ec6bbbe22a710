/*
 * Ties this mod's settings to the game's graphics preset selector through reflection and Harmony
 * postfixes. Init finds the selector's members and patches its open, preset-change, back and ok
 * handlers. Opened starts a session. Changed maps the chosen game preset to one of four tiers, and
 * Apply writes that tier's values while keeping each entry's earlier value in before. Back writes
 * those kept values back, and Ok drops them. The applying flag, shared by Apply, Back and ByHand,
 * keeps the mod's own writes from being taken as hand edits.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// Follows the game's graphics preset selector (Valheim.SettingsGui.GraphicsSettings). Picking a
// preset moves this mod's settings to the matching tier and remembers what each was before. Back
// puts those values back, and Ok keeps them. When the player moves one of the tier's settings by
// hand, the game's preset is marked as modified, the same way the game marks it for its own options.
// If this game version lacks the preset selector, the presets stay off.
public static class GfxPresets
{
	/// <summary>
	/// Set once by Init; Apply searches its bound entries by section and key.
	/// </summary>
	private static ConfigFile cfg;
	private static Type gsType;
	private static System.Reflection.MethodInfo getCurrentPreset, updateStepper, getConfig;
	private static System.Reflection.FieldInfo presetId, presetModified;
	/// <summary>
	/// The settings tab last seen by Opened or Changed; ByHand acts only while it is active and
	/// enabled.
	/// </summary>
	private static MonoBehaviour tab;
	/// <summary>
	/// Each entry's value from before its first tier write in this session, or null when there is
	/// nothing to put back. Only the first value per entry is kept, so after several preset picks
	/// in a row Back still restores the value from before the first pick.
	/// </summary>
	private static Dictionary<ConfigEntryBase, object> before;
	/// <summary>
	/// True while Apply or Back write entries, so the SettingChanged handler ignores those writes.
	/// </summary>
	private static bool applying;

	public static void Init(ConfigFile c, Harmony h)
	{
		cfg = c;
		try
		{
			gsType = AccessTools.TypeByName("Valheim.SettingsGui.GraphicsSettings");
			if (gsType == null) return;
			getCurrentPreset = AccessTools.Method(gsType, "GetCurrentPreset");
			updateStepper = AccessTools.Method(gsType, "UpdateModeStepperInfo");
			presetId = AccessTools.Field(gsType, "m_currentPresetID");
			presetModified = AccessTools.Field(gsType, "m_currentPresetModified");
			var mgr = AccessTools.TypeByName("GraphicsSettingsManager");
			getConfig = mgr != null ? AccessTools.Method(mgr, "GetCurrentGraphicsModeConfiguration") : null;
			// These three are needed to read the selected preset. updateStepper and presetModified
			// may be missing, which only stops ByHand from marking the preset.
			if (getCurrentPreset == null || presetId == null || getConfig == null)
			{
				Plugin.Log.LogWarning("Graphics presets: this game version's preset selector wasn't found; presets stay off.");
				return;
			}
			// Postfixes run after the game's own handler, so Changed reads the preset the game has
			// just selected.
			h.Patch(AccessTools.Method(gsType, "Initialize"), postfix: new HarmonyMethod(typeof(GfxPresets), "Opened"));
			h.Patch(AccessTools.Method(gsType, "ChangePreset"), postfix: new HarmonyMethod(typeof(GfxPresets), "Changed"));
			h.Patch(AccessTools.Method(gsType, "OnBack"), postfix: new HarmonyMethod(typeof(GfxPresets), "Back"));
			h.Patch(AccessTools.Method(gsType, "OnOkAsync"), postfix: new HarmonyMethod(typeof(GfxPresets), "Ok"));
			// Fires for every entry in this config file; ByHand narrows it to the tier's entries.
			c.SettingChanged += (s, e) =>
			{
				ByHand(e.ChangedSetting);
            };
		}
		catch (Exception e) { Plugin.Log.LogWarning("Graphics presets: " + e.Message); }
	}

	/// <summary>
	/// Display names indexed by tier 0 to 3, used in the log line of Changed.
	/// </summary>
	public static readonly string[] Names = { "Low", "Medium", "High", "Very High" };

	// This mod's settings for each tier.
	private static Dictionary<string, object> Values(int tier)
    {
	    // Every tier returns the same keys and only the values differ. For example, tier 1 gives
	    // quality mode Balanced, foliage distance 1.25 and 16 max lights, while tier 3 gives
	    // Native, 2.0 and turns Limit lights off. Keys use the Section|Key form that Key builds.
	    bool isLow = tier == 0, isMedium = tier == 1, isHigh = tier == 2, isVeryHigh = tier == 3;
		return new Dictionary<string, object>()
		{
		   // Performance options - on at every tier.
		   ["Combined meshes|Enabled"] = true,
		   ["Native systems|Skip settled pieces"] = true,
		   ["Wear updates|Smooth the once-a-second pass"] = true,
		   ["Spread loading|Spread object loading"] = true,
		   ["Item drops|Merge nearby drops"] = true,
		   ["Crops and machines|Fewer checks far away"] = true,
		   ["Physics|Rest idle distant ships"] = true,
		   ["Physics|Cap physics catch-up"] = true,
		   ["Cloth|Pause distant cloth"] = true,
		   ["World|Faster dungeon generation"] = true,
		   ["Creature AI|Pathfinding budget"] = true,
		   ["Rendering|GPU instancing for world objects"] = true,
		   ["Graphics|Automatic LODs"] = true,
		   ["Fire and smoke|Smoke puffs ignore each other"] = true,

		   // Upscaling.
		   ["Upscaler|Upscaler"] = "Auto",
		   ["Upscaler|Quality mode"] = isLow ? "Performance" : isMedium ? "Balanced" : isHigh ? "Quality" : "Native",
		   ["Upscaler|Dynamic resolution"] = isLow,
		   ["Upscaler|Target FPS"] = 60,
		   ["Upscaler|Lowest resolution (%)"] = 50,


		   // Grass and detail.
		   ["Grass|Foliage distance"] = isLow ? 1.0f : isMedium ? 1.25f : isHigh ? 1.5f : 2.0f,
		   ["Grass|Override grass"] = isLow,
		   ["Grass|Grass density (%)"] = isLow ? 60 : 100,

		   // Shadows.
		   ["Shadows|Cap shadow distance"] = isLow || isMedium,
		   ["Shadows|Shadow distance cap"] = isLow ? 60f : 100f,
		   ["Shadows|Cull distant piece shadows"] = !isVeryHigh,
		   ["Shadows|Piece shadow distance"] = isLow ? 50f : isMedium ? 80f : 120f,

		   // Draw distance.
		   ["Piece draw distance|Hide distant small pieces"] = isLow || isMedium,
		   ["Piece draw distance|Distance"] = isLow ? 40f : 60f,

		   // Lights.
		   ["Lights|Limit lights"] = !isVeryHigh,
		   ["Lights|Max lights"] = isLow ? 8 : isMedium ? 16 : 24,
		   ["Lights|Max light shadows"] = isLow ? 1 : isMedium ? 2 : 4,


		   ["Fire and smoke|Limit smoke"] = isLow || isMedium,
		   ["Fire and smoke|Max smoke puffs"] = isLow ? 40 : 60,

		   ["Fire and smoke|Fewer fire particles"] = isLow || isMedium,
		   ["Fire and smoke|Fire particles (%)"] = isLow ? 50 : 75,

		   // Distant creature AI and animations, throttled on every tier but the highest.
		   ["Creature AI|Throttle distant creature AI"] = !isVeryHigh,
		   ["Creature AI|Distance"] = isLow ? 40f : isMedium ? 60f : 80f,
		   ["Animations|Throttle distant animations"] = !isVeryHigh,
		   ["Animations|Distance"] = isLow ? 40f : isMedium ? 60f : 80f,
		};
	}

	/// <summary>
	/// Builds the same Section|Key form as the tier table, so ByHand can look an entry up in it.
	/// </summary>
	private static string Key(ConfigEntryBase e)
	{
		return e.Definition.Section + "|" + e.Definition.Key;
	}

	private static void Apply(int tier)
    {
		applying = true;
		try
        {
			foreach (var kv in Values(tier))
            {
				var parts = kv.Key.Split('|');
				ConfigEntryBase entry = null;
				// Linear scan over every bound definition; a table key with no bound entry is
				// ignored.
				foreach (var d in cfg.Keys) if (d.Section == parts[0] && d.Key == parts[1]) { entry = cfg[d]; break; }
				if (entry == null) continue;
				if (before == null) before = new Dictionary<ConfigEntryBase, object>();
				if (!before.ContainsKey(entry)) before[entry] = entry.BoxedValue;
				object v = kv.Value;
				// Enum entries are parsed from their name string. Other values are converted to
				// the entry's type with the invariant culture, so an int literal such as 60 also
				// fits a float entry.
				if (entry.SettingType.IsEnum && v is string s) v = Enum.Parse(entry.SettingType, s);
				else v = Convert.ChangeType(v, entry.SettingType, System.Globalization.CultureInfo.InvariantCulture);
				// Equal values are not rewritten.
				if (!Equals(entry.BoxedValue, v)) entry.BoxedValue = v;
			}
		}
		finally { applying = false; }
	}

	/// <summary>
	/// Opening the tab starts a new session, so values kept in an earlier one are never restored by
	/// this session's Back.
	/// </summary>
	private static void Opened(MonoBehaviour __instance)
    {
		tab = __instance;
		before = null;
	}

	private static void Ok() { before = null; }

	/// <summary>
	/// Writes every kept value back under the applying guard, then ends the session; a second Back
	/// does nothing because before is null.
	/// </summary>
	private static void Back()
    {
		if (before == null) return;
		applying = true;
		try { foreach (var kv in before) kv.Key.BoxedValue = kv.Value; }
		finally { applying = false; before = null; }
	}

	private static void Changed(MonoBehaviour __instance)
    {
		try
        {
			tab = __instance;
			var manager = GraphicsSettingsManagerInstance();
			// Reads the active graphics mode configuration from the game's manager and asks the
			// tab for the current preset; with no current preset, nothing is applied.
			var active = getConfig.Invoke(manager, new object[] { false });
			var cur = getCurrentPreset.Invoke(__instance, new[] { active });
			if (cur == null) return;
			var presets = AccessTools.Property(active.GetType(), "Presets")?.GetValue(active);
			// With no Presets property, the game is taken to have four presets.
			int count = presets != null ? (int)AccessTools.Property(presets.GetType(), "Count").GetValue(presets) : 4;
			int index = (int)AccessTools.Method(active.GetType(), "GetPresetIndexByID").Invoke(active, new[] { presetId.GetValue(__instance) });
			var type = AccessTools.Field(cur.GetType(), "m_type")?.GetValue(cur);
			var nameId = type != null ? AccessTools.Property(type.GetType(), "NameTextId")?.GetValue(type) as string : null;
			// Lowercases the preset's name id and drops underscores and spaces before matching.
			string lower = (nameId ?? "").ToLowerInvariant().Replace("_", "").Replace(" ", "");
			int tier;
			// Order matters: veryhigh is tested before the plain high ending, since it also ends
			// in high. A name that matches none falls back to the preset's place in the list,
			// scaled to 0..3. With 5 presets, index 1 gives 0.75, rounded to tier 1, and index 2
			// gives 1.5, rounded to tier 2. A list of one gives tier 2.
			if (lower.Contains("verylow") || lower.EndsWith("low")) tier = 0;
			else if (lower.Contains("medium") || lower.Contains("normal")) tier = 1;
			else if (lower.Contains("veryhigh") || lower.Contains("ultra") || lower.Contains("max")) tier = 3;
			else if (lower.EndsWith("high")) tier = 2;
			else tier = count <= 1 ? 2 : Mathf.Clamp(Mathf.RoundToInt(index * 3f / (count - 1)), 0, 3);
			Apply(tier);
			Plugin.Log.LogInfo($"Graphics presets: game preset {index + 1} of {count} ({nameId}) -> Bravilor tier {Names[tier]}.");
		}
		catch (Exception e) { Plugin.Log.LogWarning("Graphics presets: " + e.Message); }
	}

	private static object GraphicsSettingsManagerInstance()
    {
		var mgr = AccessTools.TypeByName("GraphicsSettingsManager");
		return AccessTools.Property(mgr, "Instance")?.GetValue(null);
	}

	// The game marks its preset as modified whenever you move one of its options. Mirror that for
	// the tier's options moved by hand, so Ok keeps our value for them rather than snapping back
	// to the tier.
	private static void ByHand(ConfigEntryBase e)
    {
		// Skips the mod's own writes and any change made while the tab is not showing.
		if (applying || tab == null || !tab.isActiveAndEnabled || presetModified == null) return;
		// All tiers share the same keys, so tier 0's table serves as the list of preset-managed
		// entries.
		if (!Values(0).ContainsKey(Key(e))) return;
		try
        {
			var manager = GraphicsSettingsManagerInstance();
			var active = getConfig.Invoke(manager, new object[] { false });
			if (getCurrentPreset.Invoke(tab, new[] { active }) == null) return;
			// Sets the game's modified flag on the tab and refreshes its preset stepper so the
			// change shows; any exception here is swallowed.
			presetModified.SetValue(tab, true);
			updateStepper?.Invoke(tab, null);
		}
		catch { }
	}
}
