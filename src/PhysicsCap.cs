/*
 * Binds an on switch and a cap, then caps Unity's Time.maximumDeltaTime from Update while the
 * switch is on. The value in place before the cap is saved and written back once the switch turns
 * off.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Limits how much physics catch-up Unity runs after a slow frame (Unity's default is
/// 0.333 s of game time). Lowering the cap trades a little in-game time passing during
/// a freeze for shorter stutters. Only matters below roughly 10 fps.
/// </summary>
public class PhysicsCap : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Cap;

    /// <summary>
    /// -1 marks that no pre-cap value is currently saved.
    /// </summary>
    private float original = -1f;

    /// <summary>
    /// Must run before the component's first Update, which reads On, and before
    /// PerfSettings.Register so its row finds this entry.
    /// </summary>
    public static void Init(ConfigFile c)
    {
        On = c.Bind("Physics", "Cap physics catch-up", false,
            "After a slow frame the game runs fewer catch-up physics steps at once, so one " +
            "hitch doesn't snowball into several. Only matters below about 10 fps.");
        Cap = c.Bind("Physics", "Longest catch-up (seconds)", 0.1f,
            new ConfigDescription("Most game time one frame may catch up (Unity's default is 0.333 s).",
                new AcceptableValueRange<float>(0.05f, 0.333f)));
    }

    private void Update()
    {
        if (On.Value)
        {
            // Saved only on the first frame after switching on, so the value restored later is the
            // pre-cap one, not the cap.
            if (original < 0f) original = Time.maximumDeltaTime;
            // Also picks up changes to Cap while on, without writing an equal value every frame.
            if (!Mathf.Approximately(Time.maximumDeltaTime, Cap.Value))
                Time.maximumDeltaTime = Cap.Value;
        }
        else if (original >= 0f)
        {
            Time.maximumDeltaTime = original;
            original = -1f;
        }
    }
}
