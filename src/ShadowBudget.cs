/*
 * Once a second, lowers the sun's shadow distance to the configured cap when the cap is below the
 * current value. It restores the remembered value when the cap is switched off or the component is
 * destroyed.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

// Caps how far the sun casts shadows (QualitySettings.shadowDistance). Every shadow-casting object
// inside that distance is drawn again into the shadow map, so a shorter distance means less work per
// frame. Checked once a second. Never raises the distance; turning it off restores the value that was
// there before the cap.
public class ShadowBudget : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;

    private bool applied;
    private float saved;
    private float set;
    private float next;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Shadows", "Cap shadow distance", false,
            "The sun casts shadows only up to the distance below (the game's shadow quality may reach much further). " +
            "Never raises the game's own distance.");
        Distance = c.Bind("Shadows", "Shadow distance cap", 80f,
            new ConfigDescription("Meters from the camera the sun's shadows reach while capped.",
                new AcceptableValueRange<float>(30f, 200f)));
    }

    private void Update()
    {
        // Unscaled time keeps the one-second interval independent of the game's time scale.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        if (!On.Value)
        {
            if (!applied) return;
            if (Mathf.Approximately(QualitySettings.shadowDistance, set))
                QualitySettings.shadowDistance = saved;   // only undo our own value, not someone else's
            applied = false;
            return;
        }
        // A current value that differs from the one written here was set elsewhere, and it becomes
        // the new baseline: e.g. it reads 150 while 80 was written, so 150 is saved and 80 is
        // applied again.
        if (!applied || !Mathf.Approximately(QualitySettings.shadowDistance, set)) saved = QualitySettings.shadowDistance;
        applied = true;
        // Min keeps the cap from raising anything: a saved 50 with a cap of 80 stays 50.
        set = Mathf.Min(saved, Distance.Value);
        if (!Mathf.Approximately(QualitySettings.shadowDistance, set)) QualitySettings.shadowDistance = set;
    }

    private void OnDestroy()
    {
        if (applied) QualitySettings.shadowDistance = saved;
    }
}
