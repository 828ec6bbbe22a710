// Stands in for the maker's core library (BravilorCore): its theme colours and fonts, and tooltips added to the game's own settings tabs.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace BravilorCore
{
    public static class RhTheme
    {
        public static Color Text = new Color(0.93f, 0.90f, 0.84f);
        public static Color Muted = new Color(0.66f, 0.64f, 0.60f);
        public static Color Gold = new Color(0.95f, 0.76f, 0.36f);
        public static Color Panel = new Color(0.10f, 0.09f, 0.08f, 0.92f);
        /// <summary>Null until the game's fonts are loaded.</summary>
        public static TMP_FontAsset HeadingFont, BodyFont;
    }

    public static class RhVanillaTab
    {
        /// <summary>Tooltips added, by the object they show on.</summary>
        public static readonly Dictionary<GameObject, (string Title, string Text)> Tooltips = new Dictionary<GameObject, (string, string)>();
        public static void AddTooltip(GameObject target, string title, string text) => Tooltips[target] = (title, text);
    }
}
