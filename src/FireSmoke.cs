/*
 * Three fire and smoke savings, checked by one component. Smoke limit: while there are more smoke
 * puffs than allowed, the ones farthest from the camera are removed, five times a second. Puffs
 * ignoring each other: the physics layer of the puffs stops colliding with itself, so they still
 * hit roofs and walls. Fewer fire particles: every two seconds the particle systems of fires,
 * torches and braziers emit the set share of their own rate, which is given back when turned off.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Caps the game's smoke puffs, lets them pass through each other, and thins fire particles.
/// </summary>
public class FireSmoke : MonoBehaviour
{
    public static ConfigEntry<bool> LimitSmoke, SmokeIgnoreEachOther, FewerParticles;
    public static ConfigEntry<int> MaxSmoke, ParticlePercent;

    /// <summary>Each fire particle system's own rate, kept while its rate is scaled here.</summary>
    readonly Dictionary<ParticleSystem, float> rates = new();
    /// <summary>The smoke layer whose self-collision is switched off, or -1.</summary>
    int ignored = -1;
    float smokeAt, fireAt;

    public static void Init(ConfigFile c)
    {
        LimitSmoke = c.Bind("Fire and smoke", "Limit smoke", false,
            "Caps the number of smoke puffs; the most distant go first.");
        MaxSmoke = c.Bind("Fire and smoke", "Max smoke puffs", 40,
            new ConfigDescription("Most smoke puffs at once (the game allows 100).", new AcceptableValueRange<int>(5, 100)));
        SmokeIgnoreEachOther = c.Bind("Fire and smoke", "Smoke puffs ignore each other", false,
            "Smoke puffs stop pushing each other around. They still collide with roofs and walls.");
        FewerParticles = c.Bind("Fire and smoke", "Fewer fire particles", false,
            "Fireplaces, torches and braziers give off fewer flames, sparks and embers.");
        ParticlePercent = c.Bind("Fire and smoke", "Fire particles (%)", 50,
            new ConfigDescription("Share of fire particles kept.", new AcceptableValueRange<int>(10, 100)));
    }

    void Update()
    {
        float t = Time.unscaledTime;
        if (t >= smokeAt)
        {
            smokeAt = t + 0.2f;
            Puffs();
        }
        if (t >= fireAt)
        {
            fireAt = t + 2f;
            Fires();
        }
    }

    void Puffs()
    {
        bool over = LimitSmoke.Value && Smoke.GetTotalSmoke() > MaxSmoke.Value;
        if (!over && SmokeIgnoreEachOther.Value == ignored >= 0) return;
        var all = Object.FindObjectsByType<Smoke>(FindObjectsSortMode.None);
        if (SmokeIgnoreEachOther.Value != ignored >= 0)
        {
            if (ignored >= 0) { Physics.IgnoreLayerCollision(ignored, ignored, false); ignored = -1; }
            // The layer is taken from a live puff, so it waits until there is smoke.
            else if (all.Length > 0) Physics.IgnoreLayerCollision(ignored = all[0].gameObject.layer, ignored, true);
        }
        var cam = Camera.main;
        if (!over || cam == null) return;
        var pos = cam.transform.position;
        var d = new float[all.Length];
        for (int i = 0; i < all.Length; i++) d[i] = (all[i].transform.position - pos).sqrMagnitude;
        // Nearest first, so the puffs past the cap at the end are the farthest.
        System.Array.Sort(d, all);
        for (int i = MaxSmoke.Value; i < all.Length; i++) Object.Destroy(all[i].gameObject);
    }

    void Fires()
    {
        if (!FewerParticles.Value)
        {
            if (rates.Count > 0) Restore();
            return;
        }
        float share = ParticlePercent.Value / 100f;
        foreach (var f in Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            foreach (var ps in f.GetComponentsInChildren<ParticleSystem>(true))
            {
                var em = ps.emission;
                if (!rates.TryGetValue(ps, out float own)) rates[ps] = own = em.rateOverTimeMultiplier;
                em.rateOverTimeMultiplier = own * share;
            }
        // Systems of fires that are gone drop out.
        List<ParticleSystem> gone = null;
        foreach (var ps in rates.Keys) if (ps == null) (gone ??= new()).Add(ps);
        if (gone != null) foreach (var ps in gone) rates.Remove(ps);
    }

    void Restore()
    {
        foreach (var kv in rates)
            if (kv.Key != null) { var em = kv.Key.emission; em.rateOverTimeMultiplier = kv.Value; }
        rates.Clear();
    }

    void OnDisable()
    {
        Restore();
        if (ignored >= 0) { Physics.IgnoreLayerCollision(ignored, ignored, false); ignored = -1; }
    }
}
