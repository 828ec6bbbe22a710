// Stands in for the weather mod (Weather Overhaul): which of sky, clouds and fog it draws, and its own textures.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace WeatherOverhaul
{
    [Flags] public enum Draws { None = 0, Sky = 1, Clouds = 2, Fog = 4 }

    public static class Ownership
    {
        /// <summary>What it draws now; the game draws the rest.</summary>
        public static Draws Current { get; set; } = Draws.Sky | Draws.Clouds | Draws.Fog;
    }

    [BepInPlugin("ru.ivest.weatheroverhaul", "Weather Overhaul", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        class Shaders { internal readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>(); }
        readonly Shaders _shaders = new Shaders();
        public Texture Texture(string name) => _shaders._textures[name];
        void Awake()
        {
            foreach (var name in new[] { "clouds", "fog_noise" }) _shaders._textures[name] = new Texture2D(64, 64) { name = name };
        }
    }
}
