/*
 * Once a second, writes the configured distance into the sun light's per-layer shadow cull array
 * for the two building layers. It zeroes those two entries again on a light that was swapped out,
 * when the option is off, or when the component is destroyed.
 */
using UnityEngine;

namespace BrileRio;

// Limits how far building pieces cast the sun's shadows, using the directional light's per-layer
// shadow cull distances for the "piece" and "piece_nonsolid" layers. The overall shadow distance
// is handled by ShadowBudget.
//
// Checked once a second. When the sun light is swapped or the option is turned off, the layers set
// here are cleared again on the old light.
public class ShadowCull : MonoBehaviour
{
    private float next;
    private Light applied;
    private static int[] layers;

    private void Update()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 1f;
        Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
        if (applied != null && applied != sun) Clear(applied);   // the sun light was swapped
        if (sun == null) { applied = null; return; }
        if (!Plugin.ShadowCullOn.Value) { if (applied != null) Clear(applied); applied = null; return; }
        if (layers == null)
            layers = new[] { LayerMask.NameToLayer("piece"), LayerMask.NameToLayer("piece_nonsolid") };
        // The array is edited and then assigned back to the light; a missing or wrongly sized one
        // becomes 32 zeros, one per Unity layer.
        float[] d = sun.layerShadowCullDistances;
        if (d == null || d.Length != 32) d = new float[32];
        bool changed = false;
        foreach (int l in layers)
        {
            // A layer name that doesn't exist gives -1 and is skipped.
            if (l < 0 || Mathf.Approximately(d[l], Plugin.ShadowDistance.Value)) continue;
            d[l] = Plugin.ShadowDistance.Value;
            changed = true;
        }
        // Writing back also happens for a newly seen light even when its array already matched.
        if (changed || applied != sun)
        {
            sun.layerShadowCullDistances = d;
            applied = sun;
        }
    }

    // Other layers may be set by someone else — clear only ours.
    private static void Clear(Light l)
    {
        if (l == null || layers == null) return;
        float[] d = l.layerShadowCullDistances;
        if (d == null || d.Length != 32) return;
        foreach (int i in layers) if (i >= 0) d[i] = 0f;
        l.layerShadowCullDistances = d;
    }

    private void OnDestroy()
    {
        if (applied != null) Clear(applied);
    }
}
