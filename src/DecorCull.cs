/*
 * Hides the renderers of small building pieces (decor) beyond a set distance from the main camera
 * and shows them again once the camera is back in range. Checks run twice a second over every
 * piece. Only renderers that were drawn when hidden are remembered and given back, so renderers
 * switched off elsewhere (a combined area) are left alone. Turning it off or leaving the world
 * shows everything it hid.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// A draw distance for small pieces: rugs, banners, shelves, mugs and other decor stop drawing far
/// away, where they are a few pixels but still cost a draw call each.
/// </summary>
public class DecorCull : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    public static ConfigEntry<float> Distance;
    /// <summary>Pieces hidden after the last check, for the overlay.</summary>
    public static int HiddenCount;

    /// <summary>Whether each piece counts as small, worked out once per piece.</summary>
    static readonly Dictionary<WearNTear, bool> small = new();
    readonly Dictionary<WearNTear, List<Renderer>> hidden = new();
    float checkAt;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Piece draw distance", "Hide distant small pieces", false,
            "Small pieces (rugs, shelves and what's on them, banners, decor) stop drawing beyond the distance below. They stay out of combined meshes while this is on.");
        Distance = c.Bind("Piece draw distance", "Distance", 60f,
            new ConfigDescription("Meters from the camera beyond which small pieces are not drawn.", new AcceptableValueRange<float>(15f, 200f)));
    }

    /// <summary>
    /// True while this is on for a small piece: walk-through pieces (rugs, banners) up to 4 m on
    /// their longest side, solid ones under 1 m, so beams and walls never count.
    /// </summary>
    public static bool Small(WearNTear w)
    {
        if (!On.Value || w == null) return false;
        if (small.TryGetValue(w, out bool s)) return s;
        var rs = w.GetComponentsInChildren<Renderer>(true);
        if (rs.Length > 0)
        {
            var b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            float side = Mathf.Max(b.size.x, b.size.y, b.size.z);
            s = side < (w.gameObject.layer == LayerMask.NameToLayer("piece_nonsolid") ? 4f : 1f);
        }
        return small[w] = s;
    }

    void Update()
    {
        if (Time.unscaledTime < checkAt) return;
        checkAt = Time.unscaledTime + 0.5f;
        var cam = Camera.main;
        if (!On.Value || cam == null || Player.m_localPlayer == null)
        {
            if (hidden.Count > 0) ShowAll();
            return;
        }
        var pos = cam.transform.position;
        float farSq = Distance.Value * Distance.Value;
        foreach (var w in WearNTear.GetAllInstances())
        {
            if (w == null || !Small(w)) continue;
            bool far = (w.transform.position - pos).sqrMagnitude > farSq;
            if (far == hidden.ContainsKey(w)) continue;
            if (far)
            {
                var list = new List<Renderer>();
                foreach (var r in w.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { r.enabled = false; list.Add(r); }
                hidden[w] = list;
            }
            else Show(w);
        }
        // Removed pieces compare equal to null while still being keys.
        List<WearNTear> gone = null;
        foreach (var w in small.Keys) if (w == null) (gone ??= new()).Add(w);
        if (gone != null) foreach (var w in gone) { small.Remove(w); hidden.Remove(w); }
        HiddenCount = hidden.Count;
    }

    void Show(WearNTear w)
    {
        foreach (var r in hidden[w]) if (r != null) r.enabled = true;
        hidden.Remove(w);
    }

    void ShowAll()
    {
        foreach (var w in new List<WearNTear>(hidden.Keys)) Show(w);
        HiddenCount = 0;
    }

    void OnDisable() => ShowAll();
}
