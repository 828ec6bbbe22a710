/*
 * Starts the plug-in through Host.Run on a client and on a server, then checks its log lines and
 * the config file in the folder that Game returns. Each test starts the same folder more than
 * once. The file written by one start is what the next start reads back. Parallel test runs are
 * turned off for the whole assembly, because the tests share static state such as Plugin.Instance,
 * Host.Manager and ManualLogSource.Lines.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BrileRio;
using StandIn;
using Xunit;
using static Client;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The start job: the host loads the plug-in as the loader does, on a client and on a server.</summary>
public class StartTests
{
    static string Cfg(string game) => Path.Combine(game, "BepInEx", "config", "welnelix.brilerio.cfg");

    [Fact]
    public void StartsOnClientAndServerWithEverySettingInTheConfigFile()
    {
        string game = Game("start");
        var log = Host.Run("--dir", game, "--frames", "3");
        // The last line containing "loaded" must be the plug-in's start line, so a later log line
        // that also contains "loaded" would fail this check.
        Assert.Contains("BrileRio 0.13.11 loaded. Native library: ready (ABI 9", log.Last(l => l.Contains("loaded")));
        Assert.Contains(log, l => l.Contains("Upscaler plugin: loaded"));
        string text = File.ReadAllText(Cfg(game));
        // Every section and key the plug-in registers must be written to the file. A key is
        // matched right after a newline and before " = ", so it has to start its own line.
        foreach (ConfigDefinition def in Plugin.Instance.Config.Keys)
            Assert.Contains("[" + def.Section + "]", text);
        Assert.All(Plugin.Instance.Config.Keys, def => Assert.Contains("\n" + def.Key + " = ", text));

        // The same folder is started as a server. The plug-in still loads, but the upscaler logs
        // nothing and adds no component to Host.Manager.
        log = Host.Run("--dir", game, "--frames", "3", "--server");
        Assert.Contains(log, l => l.Contains("BrileRio 0.13.11 loaded"));
        Assert.DoesNotContain(log, l => l.Contains("Upscaler plugin"));
        Assert.Null(Host.Manager.GetComponent<BrileRio.Upscaler.Upscale>());
    }

    [Fact]
    public void ChangedValueIsReadBackOnTheNextStart()
    {
        string game = Game("readback");
        Host.Run("--dir", game, "--frames", "1");
        string cfg = Cfg(game);
        // Only the exact text "Terrain threads = 0" is replaced, so this depends on the first
        // start having written that value.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Terrain threads = 0", "Terrain threads = 3"));
        Host.Run("--dir", game, "--frames", "1");
        // The entry is looked up by section and key and then cast to ConfigEntry<int>. An entry of
        // another type would throw here.
        Assert.Equal(3, ((ConfigEntry<int>)Plugin.Instance.Config[new ConfigDefinition("Terrain", "Terrain threads")]).Value);
    }

    [Fact]
    public void EarlierSettingsAreCarriedOverOnceAndOldFilesRetired()
    {
        string game = Game("carry");
        string config = Path.Combine(game, "BepInEx", "config"), plugins = Path.Combine(game, "BepInEx", "plugins", "BrileRio");
        Directory.CreateDirectory(config);
        Directory.CreateDirectory(plugins);
        // This older file name holds one setting, plus an internal flag that says nothing has been
        // carried over yet.
        File.WriteAllText(Path.Combine(config, "welnelix.runeheimrust.cfg"), "[Terrain]\nTerrain threads = 5\n[Internal]\nEarlier settings carried over = false\n");
        File.WriteAllText(Path.Combine(plugins, "RuneheimRust.dll"), "old");

        var log = Host.Run("--dir", game, "--frames", "1");
        Assert.Contains(log, l => l.Contains("Carried over 1 settings"));
        Assert.Contains("Terrain threads = 5", File.ReadAllText(Cfg(game)));
        // The older plug-in file is renamed with a .old suffix, not deleted.
        Assert.True(File.Exists(Path.Combine(plugins, "RuneheimRust.dll.old")));
        Assert.False(File.Exists(Path.Combine(plugins, "RuneheimRust.dll")));

        // Changing the value after the carry-over shows that the next start keeps the file's value
        // and does not copy from the older config again.
        File.WriteAllText(Cfg(game), File.ReadAllText(Cfg(game)).Replace("Terrain threads = 5", "Terrain threads = 2"));
        log = Host.Run("--dir", game, "--frames", "1");
        Assert.DoesNotContain(log, l => l.Contains("Carried over"));
        Assert.Contains("Terrain threads = 2", File.ReadAllText(Cfg(game)));
    }
}
