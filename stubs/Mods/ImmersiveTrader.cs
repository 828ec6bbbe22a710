// Stands in for the trader add-on (ImmersiveTrader): trader characters it finds by searching the scene.
using BepInEx;
using UnityEngine;

namespace ImmersiveTrader
{
    [BepInPlugin("p0kahontazz.immersivetrader", "Immersive Trader", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>Every trader in the world, by a search of the whole scene.</summary>
        public static Components.TraderNpc[] Traders() => Object.FindObjectsByType<Components.TraderNpc>(FindObjectsSortMode.None);
    }
}

namespace ImmersiveTrader.Components
{
    public class TraderNpc : MonoBehaviour { }
}
