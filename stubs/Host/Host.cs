// Stand-in for the game's executable and the plug-in loader: lays out a game folder with the plug-in
// beside its native files, starts it as the loader does, loads a small world through the stand-in game,
// runs frames (pressing the keys asked for) and prints the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    /// <summary>The loader finds the plug-in's upscaler library in the plug-in's own folder.</summary>
    static class BrileRioNative
    {
        static string dir;
        public static void Resolve(string pluginDir)
        {
            if (dir == null)
                System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(typeof(BrileRio.Plugin).Assembly, (name, asm, path) =>
                {
                    string f = Path.Combine(dir, name + ".dll");
                    return File.Exists(f) ? System.Runtime.InteropServices.NativeLibrary.Load(f) : IntPtr.Zero;
                });
            dir = pluginDir;
        }
    }

    public static class Host
    {
        /// <summary>The plug-in's GameObject of the last run, kept so tests can look at its components.</summary>
        public static GameObject Manager;
        static readonly ManualLogSource Pages = new ManualLogSource("Pages");

        /// <summary>Loads the stand-in plug-ins of an assembly beside the host, as the loader does.</summary>
        static void LoadMods(string file)
        {
            var asm = System.Reflection.Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, file));
            var load = typeof(Chainloader).GetMethod(nameof(Chainloader.Load));
            foreach (var t in asm.GetTypes().Where(t => t.IsDefined(typeof(BepInPlugin), false)))
                load.MakeGenericMethod(t).Invoke(null, new object[] { Manager, asm.Location });
        }

        /// <summary>Each run is a new start of the game: the plug-in's once-a-process look-ups of other mods start over.</summary>
        static void FreshLookups()
        {
            foreach (var name in new[] { "BrileRio.WiresShadowsCompat", "BrileRio.WeatherOverhaulCompat" })
                foreach (var f in typeof(BrileRio.Plugin).Assembly.GetType(name).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }

        public static int Main(string[] args)
        {
            Run(args);
            StandInWorld.Unload();
            UnityEngine.Object.DestroyImmediate(Manager);
            return 0;
        }

        /// <summary>
        /// Options: --server (dedicated server, no graphics device), --frames N (default 120),
        /// --dir DIR (game folder, default ./game), --press KEY@FRAME (repeatable), --no-FILE (leaves a
        /// native library out of the plug-in folder), --mods (loads the stand-ins of Wire's Shadows, the trader add-on, the
        /// weather mod and the far-lands mod first), --hd (loads the stand-in of Badger's HD textures, HD terrain and sky; once loaded it stays findable by type name), --pages (lists the settings pages' rows with their
        /// values and active state after the frames). The plug-in stays loaded until the next run; returns the log lines.
        /// </summary>
        public static List<string> Run(params string[] args)
        {
            string Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
            bool server = args.Contains("--server");
            int frames = int.Parse(Opt("--frames") ?? "120");
            string game = Path.GetFullPath(Opt("--dir") ?? "game");
            var presses = args.Select((a, i) => a == "--press" ? args[i + 1].Split('@') : null).Where(p => p != null)
                .ToLookup(p => int.Parse(p[1]), p => Enum.Parse<KeyCode>(p[0]));

            // The loader's part: folders, the plug-in copied beside its native files, its PluginInfo.
            string plugins = Path.Combine(game, "BepInEx", "plugins", "BrileRio");
            Directory.CreateDirectory(plugins);
            // Copied under another name and moved into place, so a library a run before loaded stays intact.
            void Put(string from, string f) { File.Copy(from, Path.Combine(plugins, f + ".new"), true); File.Move(Path.Combine(plugins, f + ".new"), Path.Combine(plugins, f), true); }
            Put(Path.Combine(AppContext.BaseDirectory, "BrileRio.dll"), "BrileRio.dll");
            foreach (var f in new[] { "libbravilor_performance.so", "BravilorUpscaler.dll" })
                if (!args.Contains("--no-" + f)) Put(Path.Combine(AppContext.BaseDirectory, "natives", f), f);
                else File.Delete(Path.Combine(plugins, f));
            Paths.GameRootPath = game;
            BrileRioNative.Resolve(plugins);
            Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            StandInWorld.Unload();
            if (Manager != null) UnityEngine.Object.DestroyImmediate(Manager);
            StandInLoop.Reset();
            StandInLoop.Server = server;
            Chainloader.PluginInfos.Clear();
            var lines = new List<string>();
            Action<string> keep = l => { lock (lines) lines.Add(l); };
            ManualLogSource.Written += keep;
            try
            {
                Manager = new GameObject("BepInEx_Manager");
                // The other mods load first, as BrileRio's soft dependencies.
                if (args.Contains("--mods")) LoadMods("Mods.dll");
                if (args.Contains("--hd")) LoadMods("HdTextures.dll");
                FreshLookups();
                Chainloader.Load<BrileRio.Plugin>(Manager, Path.Combine(plugins, "BrileRio.dll"));

                // The game's part: the world, then the frames.
                StandInWorld.Load(server);
                for (int i = 1; i <= frames; i++)
                {
                    foreach (var key in presses[i]) StandInLoop.Press(key);
                    StandInLoop.Frame(1f / 60f);
                    // A frame takes real time: the game's threads (terrain building) get theirs between frames.
                    System.Threading.Thread.Sleep(1);
                }
                if (args.Contains("--pages"))
                    foreach (var page in BravilorCore.RhSettings.Pages)
                        foreach (var l in page.Describe().TrimEnd('\n').Split('\n')) Pages.LogInfo(l);
            }
            finally
            {
                ManualLogSource.Written -= keep;
            }
            return lines;
        }
    }
}
