// Stands in for Wire's Shadows, a plug-in that hides building pieces from view while they keep
// casting shadows, and redraws light shadows near changed pieces: its Occlusion slots and its shadow cache.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace WiresShadows
{
    [BepInPlugin("wire.valheim.shadows", "Wire's Shadows", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> Enabled;
        void Awake() => Enabled = Config.Bind("1 - General", "Enabled", true, "Hide pieces nobody can see; light shadows only where pieces changed.");
    }

    public static class Occlusion
    {
        public class Slot { public Renderer[] Renderers; }
        static readonly HashSet<int> s_hidden = new HashSet<int>();
        static Slot[] s_slots = new Slot[64];

        /// <summary>Hides a piece's renderers (they only cast shadows now) in a free slot; returns the slot.</summary>
        public static int Hide(params Renderer[] renderers)
        {
            int id = System.Array.FindIndex(s_slots, s => s == null);
            s_slots[id] = new Slot { Renderers = renderers };
            foreach (var r in renderers) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            s_hidden.Add(id);
            return id;
        }

        /// <summary>Shows every hidden piece again.</summary>
        public static void ShowAll()
        {
            foreach (var id in s_hidden)
                foreach (var r in s_slots[id].Renderers) if (r) r.shadowCastingMode = ShadowCastingMode.On;
            s_hidden.Clear();
            s_slots = new Slot[64];
        }
    }

    public static class ShadowCache
    {
        /// <summary>Spots whose light shadows are redrawn.</summary>
        public static readonly List<Vector3> Dirty = new List<Vector3>();
        public static void PieceChanged(Vector3 at, Object piece) => Dirty.Add(at);
    }
}
