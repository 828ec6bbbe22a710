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
        /// native library out of the plug-in folder). The plug-in stays loaded until the next run; returns the log lines.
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
                Chainloader.Load<BrileRio.Plugin>(Manager, Path.Combine(plugins, "BrileRio.dll"));

                // The game's part: the world, then the frames.
                StandInWorld.Load(server);
                for (int i = 1; i <= frames; i++)
                {
                    foreach (var key in presses[i]) StandInLoop.Press(key);
                    StandInLoop.Frame(1f / 60f);
                }
            }
            finally
            {
                ManualLogSource.Written -= keep;
            }
            return lines;
        }
    }
}
