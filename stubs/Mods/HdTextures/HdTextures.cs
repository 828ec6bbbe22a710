// Stands in for Badger's HD mods: HD Valheim Textures (a bundle file of DXT5 textures that replace
// the game's, loaded all at once by its own coroutine when the game copies its item database, here
// when the plug-in starts, with a notice on screen meanwhile); HD Terrain (terrain tile images put
// into texture arrays; it holds its own load back for BrileRio through an AppDomain slot); and
// Badger's sky, whose cube map is decoded on a worker thread once the game runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using Unity.Collections;
using NS_HDValheimTextures.BundleTools;
using UnityEngine;

namespace NS_HDValheimTextures
{
    [BepInPlugin("Badgers.HDValheimTextures", "HD Valheim Textures", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            string bundle = Path.Combine(Path.GetDirectoryName(Info.Location), "HDValheimTextures.bundle");
            // Installed with the mod: a few textures of different sizes.
            if (!File.Exists(bundle)) BundleStream.Write(bundle, new[] { ("wood", 256, 256, false), ("stone", 128, 128, false), ("wood_n", 256, 128, true), ("leaf", 64, 64, false) });
            HarmonyPatches.Mod = new Mod { TextureReplacer = new TextureReplacer { m_MainBundlePath = bundle, m_OverrideBundlePath = "" } };
            BadgersValheimSkies.ValheimSkies.m_SkyBox = new BadgersValheimSkies.ValheimSkies.SkyBox();
        }
        void OnEnable() => ValheimHDTerrain.Mod.Setup(Path.GetDirectoryName(Info.Location));
        void Start()
        {
            BadgersValheimSkies.ValheimSkies.m_SkyBox.Decode();
            StartCoroutine(HarmonyPatches.ObjectDB_CopyOtherDB.LoadTextures());
        }
    }

    public class Mod
    {
        public TextureReplacer TextureReplacer;
        public Hud Hud = new Hud();
    }

    /// <summary>The "loading HD textures" notice.</summary>
    public class Hud
    {
        public bool Shown;
        public void EnableHud() => Shown = true;
        public void DisableHud() => Shown = false;
    }

    public static class HarmonyPatches
    {
        public static Mod Mod;
        public static void Unload() => Mod.TextureReplacer.m_Textures.Clear();

        public static class ObjectDB_CopyOtherDB
        {
            public static int ArmorPasses, MenuPasses;

            /// <summary>Its own loader: every texture of both bundles in one go.</summary>
            public static IEnumerator LoadTextures()
            {
                var r = Mod.TextureReplacer;
                Mod.Hud.EnableHud();
                r.GetCustomTextures();
                int replaced = 0;
                foreach (var (label, path) in new[] { ("main", r.m_MainBundlePath), ("material override", r.m_OverrideBundlePath) })
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                    using (var bundle = new BundleStream(path, FileAccess.Read))
                    {
                        if (!bundle.IsValid) { Unload(); Mod.Hud.DisableHud(); yield break; }
                        foreach (var item in bundle.ReadDirectory()) r.LoadBundleTexture(item, bundle, ref replaced, TextureReplacer.TextureType.DDS, label);
                    }
                }
                r.LoadCustomTextures(ref replaced);
                ReplaceObjectDBArmorTextures();
                ReplaceMenuSceneTextures();
                Mod.Hud.DisableHud();
            }
            public static void ReplaceObjectDBArmorTextures() => ArmorPasses++;
            public static void ReplaceMenuSceneTextures() => MenuPasses++;
        }
    }

    public class TextureReplacer
    {
        public enum TextureType { DDS, PNG }
        public string m_MainBundlePath, m_OverrideBundlePath;
        public Dictionary<string, Texture2D> m_Textures = new Dictionary<string, Texture2D>();
        /// <summary>Loose texture files a player put beside the mod; none here.</summary>
        readonly List<string> custom = new List<string>();

        public void GetCustomTextures() => custom.Clear();
        public void LoadBundleTexture(CBDirectoryItem item, BundleStream bundle, ref int replaced, TextureType type, string label)
        {
            var tex = new Texture2D(item.Width, item.Height, TextureFormat.DXT5, true, item.Linear) { name = item.Name };
            var data = tex.GetRawTextureData<byte>();
            NativeArray<byte>.Copy(bundle.Read(item), 0, data, 0, data.Length);
            tex.Apply(false, true);
            m_Textures[item.Name] = tex;
            replaced++;
        }
        public void LoadCustomTextures(ref int replaced) => replaced += custom.Count;
    }
}

namespace NS_HDValheimTextures.BundleTools
{
    public class CBDirectoryItem
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Linear { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
    }

    /// <summary>The bundle file: "HDVT", a count, each texture's name, size, linear flag, offset and length, then the DXT5 level chains.</summary>
    public class BundleStream : IDisposable
    {
        readonly FileStream fs;
        readonly BinaryReader reader;
        public bool IsValid { get; }

        public BundleStream(string path, FileAccess access)
        {
            fs = new FileStream(path, FileMode.Open, access, FileShare.Read);
            reader = new BinaryReader(fs);
            IsValid = fs.Length >= 8 && new string(reader.ReadChars(4)) == "HDVT";
        }

        public List<CBDirectoryItem> ReadDirectory()
        {
            fs.Position = 4;
            var items = new List<CBDirectoryItem>();
            for (int n = reader.ReadInt32(), i = 0; i < n; i++)
                items.Add(new CBDirectoryItem { Name = reader.ReadString(), Width = reader.ReadInt32(), Height = reader.ReadInt32(), Linear = reader.ReadBoolean(), Offset = reader.ReadInt64(), Length = reader.ReadInt64() });
            return items;
        }

        public byte[] Read(CBDirectoryItem item) { fs.Position = item.Offset; return reader.ReadBytes((int)item.Length); }
        public void Dispose() => fs.Dispose();

        /// <summary>DXT5 bytes of a w x h texture with all its smaller levels.</summary>
        static long Chain(int w, int h)
        {
            long total = 0;
            for (; ; w = Math.Max(1, w / 2), h = Math.Max(1, h / 2)) { total += (long)Math.Max(1, (w + 3) / 4) * Math.Max(1, (h + 3) / 4) * 16; if (w <= 1 && h <= 1) return total; }
        }

        public static void Write(string path, IEnumerable<(string name, int w, int h, bool linear)> textures)
        {
            var list = new List<(string name, int w, int h, bool linear)>(textures);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write("HDVT".ToCharArray());
                w.Write(list.Count);
                long offset = 4 + 4;
                foreach (var t in list) offset += 1 + t.name.Length + 4 + 4 + 1 + 8 + 8;
                foreach (var t in list) { w.Write(t.name); w.Write(t.w); w.Write(t.h); w.Write(t.linear); w.Write(offset); w.Write(Chain(t.w, t.h)); offset += Chain(t.w, t.h); }
                foreach (var t in list) for (long i = 0; i < Chain(t.w, t.h); i++) w.Write((byte)((i * 7 + t.name.Length) % 251));
            }
        }
    }
}

namespace BadgersValheimSkies
{
    public static class ValheimSkies
    {
        public static SkyBox m_SkyBox;

        /// <summary>The sky's cube map, decoded from its panoramas on a worker thread.</summary>
        public class SkyBox
        {
            volatile bool ready;
            public bool CubeMapReady => ready;
            /// <summary>Decodes the panoramas on a worker thread (a tenth of a second here).</summary>
            public void Decode() => new Thread(() => { Thread.Sleep(100); ready = true; }) { IsBackground = true }.Start();
        }
    }
}

namespace ValheimHDTerrain
{
    public static class Mod
    {
        public static string TerrainTiles, TerrainTilesLod;
        public static int ArraySize = 5;
        public static Texture2DArray DiffuseArray, NormalArray, DiffuseArrayLod, NormalArrayLod;
        public static bool ReplaceTextures = true;
        public static Shader TerrainShader;
        public static Texture WaterCaustics;

        /// <summary>Its tiles (installed with it) and, with BrileRio present, its own load held back for BrileRio to do.</summary>
        public static void Setup(string dir)
        {
            TerrainTiles = Path.Combine(dir, "terrain"); TerrainTilesLod = Path.Combine(dir, "terrain_lod");
            foreach (var (folder, px) in new[] { (TerrainTiles, 32), (TerrainTilesLod, 16) })
            {
                Directory.CreateDirectory(folder);
                for (int i = 0; i < ArraySize; i++)
                    foreach (var name in new[] { $"terraintile{i}.png", $"terraintilen{i}.png" })
                        if (!File.Exists(Path.Combine(folder, name)))
                            using (var w = new BinaryWriter(File.Create(Path.Combine(folder, name))))
                            { w.Write(px); for (int k = 0; k < px * px * 4; k++) w.Write((byte)(k * (i + 3) % 256)); }
            }
            if (File.Exists(Path.Combine(Paths.PluginPath, "BrileRio", "BrileRio.dll"))) AppDomain.CurrentDomain.SetData("Bravilor.HDTerrainHeld", "held");
            else CreateTerrainArrays();
        }

        /// <summary>A tile image: its side, then RGBA bytes.</summary>
        public static Texture2D LoadTexture(string path, bool linear, bool mips)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                int px = r.ReadInt32();
                var bytes = r.ReadBytes(px * px * 4);
                var px32 = new Color32[px * px];
                for (int i = 0; i < px32.Length; i++) px32[i] = new Color32(bytes[4 * i], bytes[4 * i + 1], bytes[4 * i + 2], bytes[4 * i + 3]);
                var tex = new Texture2D(px, px, TextureFormat.RGBA32, mips, linear) { name = Path.GetFileNameWithoutExtension(path) };
                tex.SetPixels32(px32);
                tex.Apply(mips, false);
                return tex;
            }
        }

        public static Texture2DArray CreateTextureArray(int px, int size, bool linear, bool mips) => new Texture2DArray(px, px, size, TextureFormat.RGBA32, mips, linear);

        /// <summary>Its own load: every tile in one go.</summary>
        public static void CreateTerrainArrays()
        {
            DiffuseArray = CreateTextureArray(32, ArraySize, false, true);
            NormalArray = CreateTextureArray(32, ArraySize, true, true);
            for (int i = 0; i < ArraySize; i++)
            {
                var d = LoadTexture(Path.Combine(TerrainTiles, $"terraintile{i}.png"), false, true);
                var n = LoadTexture(Path.Combine(TerrainTiles, $"terraintilen{i}.png"), true, true);
                for (int m = 0; m < d.mipmapCount; m++) { Graphics.CopyTexture(d, 0, m, DiffuseArray, i, m); Graphics.CopyTexture(n, 0, m, NormalArray, i, m); }
            }
        }
    }
}
