/*
 * Pauses Cloth components beyond a set distance from the main camera by disabling them, and
 * re-enables them once the camera is back within a radius five meters smaller. Update rescans the
 * scene for cloth every five seconds and checks distances every half second. The paused set
 * remembers which cloths this code disabled, so only those are re-enabled here; the skip set
 * caches cloths under an armor stand. Turning the option off, leaving the world or disabling the
 * component re-enables every paused cloth.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Stops simulating cloth that's far from the camera — capes, banners, curtains and sails
/// hold their last pose until you come closer again.
/// </summary>
public class ClothCull : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;

    private readonly List<Cloth> cloths = new();
    private readonly HashSet<Cloth> paused = new();
    private readonly HashSet<Cloth> skip = new();
    private float findAt, checkAt;
    /// <summary>
    /// Count of cloths paused after the last check, for readers elsewhere.
    /// </summary>
    public static int Paused;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Cloth", "Pause distant cloth", false,
            "Banners, curtains, sails and capes too far away to see moving stop simulating until you come closer.");
        Distance = c.Bind("Cloth", "Distance", 60f,
            new ConfigDescription("Meters from the camera beyond which cloth pauses.", new AcceptableValueRange<float>(30f, 200f)));
    }

    private void Update()
    {
        if (!On.Value || Player.m_localPlayer == null)
        {
            // Off, or no world: let every paused cloth run again.
            if (paused.Count > 0) ResumeAll();
            return;
        }
        float t = Time.unscaledTime;
        if (t >= findAt)
        {
            findAt = t + 5f;
            cloths.Clear();
            cloths.AddRange(Object.FindObjectsByType<Cloth>(FindObjectsSortMode.None));
            // Dropped scenes leave dead references behind.
            paused.RemoveWhere(x => x == null);
            skip.RemoveWhere(x => x == null);
            // Paused cloths stay on the list, so they can still be resumed.
            foreach (var c in paused) if (!cloths.Contains(c)) cloths.Add(c);
        }
        if (t < checkAt) return;
        checkAt = t + 0.5f;
        var cam = Camera.main;
        if (cam == null) return;
        var pos = cam.transform.position;
        var far = Distance.Value;
        float resume = far - 5f;   // hysteresis, so one sitting nearly still at the rim doesn't flutter
        // Squared distances avoid a square root per cloth: at the default 60 m, cloth pauses
        // beyond 3600 and resumes under 55 m, which is 3025.
        float farSq = far * far, resumeSq = resume * resume;
        foreach (var c in cloths)
        {
            if (c == null || skip.Contains(c)) continue;
            bool held = paused.Contains(c);
            // Cloth that's disabled by something else is left alone, and cloth on an armor stand is never paused.
            if (!held && !c.enabled) continue;
            // The parent lookup runs once per cloth, since the result is cached in skip.
            if (!held && c.GetComponentInParent<ArmorStand>() != null) { skip.Add(c); continue; }
            float d = (c.transform.position - pos).sqrMagnitude;
            // A held cloth between the two radii stays paused.
            if (!held && c.enabled && d > farSq)
            {
                c.enabled = false;
                paused.Add(c);
            }
            else if (held && d < resumeSq)
            {
                c.enabled = true;
                paused.Remove(c);
            }
            else if (held && c.enabled)
            {
                // Something else re-enabled a cloth that is still out of range: pause it again.
                c.enabled = false;
            }
        }
        Paused = paused.Count;
    }

    private void ResumeAll()
    {
        // Destroyed cloths are skipped, but they are still cleared from the set.
        foreach (var c in paused) if (c != null) c.enabled = true;
        paused.Clear();
        Paused = 0;
    }

    private void OnDisable() => ResumeAll();
}
