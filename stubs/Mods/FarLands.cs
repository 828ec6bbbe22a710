// Stands in for the far-lands mod, which draws distant building pieces itself: only its part of switching the real
// pieces' renderers off beyond a distance from the player and on again nearer.
using BepInEx;
using UnityEngine;

namespace FarLands
{
    [BepInPlugin("ru.ivest.farlands", "Far Lands", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Pieces farther than this from the player are drawn by the mod instead.</summary>
        public const float Distance = 80f;

        void Update()
        {
            if (Player.m_localPlayer == null) return;
            var at = Player.m_localPlayer.transform.position;
            foreach (var piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
            {
                bool far = Vector3.Distance(piece.transform.position, at) > Distance;
                foreach (var r in piece.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = far;
            }
        }
    }
}
