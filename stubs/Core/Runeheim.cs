// Stands in for the maker's core library under its older name (RuneheimCore): translations, server-synced files, keys; pages and loading forward to BravilorCore.
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace RuneheimCore
{
    public static class RhSettings
    {
        public static List<BravilorCore.RhSettings.Page> Pages => BravilorCore.RhSettings.Pages;
        public static BravilorCore.RhSettings.Page AddPage(string id, string title, string tab, int order) => BravilorCore.RhSettings.AddPage(id, title, tab, order);
    }

    public static class RhLoading
    {
        public class Step : BravilorCore.RhLoading.Step { internal Step(string label, float weight) : base(label, weight) { } }
        public static Step Begin(string label, float weight) => BravilorCore.RhLoading.Add(new Step(label, weight));
    }

    public static class RhKeys
    {
        /// <summary>The shortcut's key went down this frame with its modifiers held.</summary>
        public static bool Fired(ConfigEntry<KeyboardShortcut> key) => key != null && key.Value.IsDown();
    }

    public static class RhLoc
    {
        /// <summary>Translation folders added, and the files found in them.</summary>
        public static readonly List<string> Folders = new List<string>();
        public static readonly List<string> Files = new List<string>();
        public static void AddFolder(string path)
        {
            if (Folders.Contains(path)) return;
            Folders.Add(path);
            if (Directory.Exists(path)) Files.AddRange(Directory.GetFiles(path));
        }
    }

    public static class RhServer
    {
        /// <summary>Config files whose settings a server sends to its clients.</summary>
        public static readonly List<ConfigFile> Watched = new List<ConfigFile>();
        public static void Watch(ConfigFile cfg) { if (!Watched.Contains(cfg)) Watched.Add(cfg); }
    }
}
