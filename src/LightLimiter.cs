/*
 * Once per real second, writes the configured light and shadow budgets into the game's LightLod
 * limits and remembers the values that were there before. It restores them when the limiter is
 * switched off or destroyed. The shadow budget stands down while Wire's Shadows handles light
 * shadows, and the light budget carries on. A saved value is taken again whenever something else
 * has changed that limit since the last pass.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace BrileRio
{
  // Point lights are the biggest cost in any base full of torches, braziers and fires. The game has
  // its own budgets for how many of them light up and cast shadows - this sets those budgets, and
  // puts the game's own values back when it is switched off. Fires and torches keep their flame
  // and sound either way.
  public class LightLimiter : MonoBehaviour
  {
    public static ConfigEntry<bool> On;
    public static ConfigEntry<int> MaxLights, MaxShadows;

    /// <summary>
    /// saidWire keeps the Wire's Shadows notice to one log line for the life of this component.
    /// </summary>
    bool lightsApplied, shadowsApplied, saidWire;
    int savedLights, savedShadows, setLights, setShadows;
    float next;

    public static void Init(ConfigFile c)
    {
      On           = c.Bind("Lights", "Limit lights", false,
                            "Only the nearest lights light up and cast shadows (fires and torches keep their flame). Usually the biggest cost in a base full of torches.");
      MaxLights    = c.Bind("Lights", "Max lights", 12,
                            new ConfigDescription("How many of the nearest point lights shine.", new AcceptableValueRange<int>(1, 64)));
      MaxShadows   = c.Bind("Lights", "Max light shadows", 2,
                            new ConfigDescription("How many of the nearest point lights cast shadows. Not used while Wire's Shadows is enabled (it handles placed light shadows).", new AcceptableValueRange<int>(0, 16)));
    }

    // With Wire's Shadows installed it owns shadow distance for placed lights, so Max light shadows
    // stops applying (Max lights still does - Wire doesn't touch that).
    public static bool ShadowsLimited => On.Value && !WiresShadowsCompat.HandlesLightShadows;

    void Update()
    {
      if (Time.unscaledTime < next) return;
      next = Time.unscaledTime + 1f;
      bool wire = WiresShadowsCompat.HandlesLightShadows;
      if (wire && On.Value && !saidWire)
      {
        saidWire = true;
        Plugin.Log.LogInfo("Light limiter: Wire's Shadows handles placed light shadows; Max light shadows steps aside, Max lights stays.");
      }

      if (On.Value)
      {
        // A new baseline is taken on first use, or when the limit no longer matches what was set
        // here because something else changed it, so switching off restores that newer value.
        if (!lightsApplied || LightLod.m_lightLimit != setLights) savedLights = LightLod.m_lightLimit;
        lightsApplied = true;
        LightLod.m_lightLimit = setLights = MaxLights.Value;
      }
      else if (lightsApplied)
      {
        // The saved value goes back only if the limit still holds what was set here; a change made
        // elsewhere is left as it is.
        if (LightLod.m_lightLimit == setLights) LightLod.m_lightLimit = savedLights;
        lightsApplied = false;
      }

      if (On.Value && !wire)
      {
        if (!shadowsApplied || LightLod.m_shadowLimit != setShadows) savedShadows = LightLod.m_shadowLimit;
        shadowsApplied = true;
        // Shadows never exceed lit lights: Max light shadows 16 with Max lights 4 sets 4.
        LightLod.m_shadowLimit = setShadows = Mathf.Min(MaxShadows.Value, MaxLights.Value);
      }
      else if (shadowsApplied)
      {
        if (LightLod.m_shadowLimit == setShadows) LightLod.m_shadowLimit = savedShadows;
        shadowsApplied = false;
      }
    }

    void OnDestroy()
    {
      // Unlike Update, this restores without checking whether the limits were changed elsewhere.
      if (lightsApplied) LightLod.m_lightLimit = savedLights;
      if (shadowsApplied) LightLod.m_shadowLimit = savedShadows;
    }
  }
}
