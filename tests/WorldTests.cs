/*
 * Checks terrain building, replay of saved terrain edits, preloading, the settings pages, graphics
 * presets and compatibility with other plug-ins, by starting the host and stepping frames. Most
 * tests note ManualLogSource.Lines.Length before an action and search only the lines after it,
 * because the log keeps growing across every run in the process. Src reads a plug-in source file,
 * so the page test can pull the rows PerfSettings asks for out of its text with regular
 * expressions. The test that adds another Harmony owner's prefixes removes them in a finally
 * block, so later starts load an unpatched scene.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using BrileRio;
using StandIn;
using UnityEngine.Rendering;
using Xunit;
using static Client;

/// <summary>Terrain, loading, settings pages, presets and the other mods' compat, through the host.</summary>
public class WorldTests
{
    static string Src(string file)
    {
        // Starts at the test output folder and climbs to the first ancestor that holds a src
        // folder. With no such ancestor, Parent reaches null and the loop throws
        // NullReferenceException.
        var d = new DirectoryInfo(System.AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "src"))) d = d.Parent;
        return File.ReadAllText(Path.Combine(d.FullName, "src", file));
    }

    [Fact]
    public void SettingsPagesListEveryRowWithItsEntry()
    {
        // The --pages flag makes the host print the page listings into the returned log, which the
        // last two asserts search.
        var log = Host.Run("--dir", Game("pages"), "--frames", "2", "--pages");
        var cfg = Plugin.Instance.Config;
        var perf = BravilorCore.RhSettings.Find("rh_performance");
        // Each row PerfSettings asks for (section, key, title) is on the page with that entry; each gate finds its toggle.
        string src = Src("PerfSettings.cs");
        // Captures the three quoted arguments of each Toggle( or Slider( call: section, key and
        // title, in that order. g[3] is then the label, and g[1] and g[2] form the definition.
        // Calls whose first three arguments are not plain string literals are not matched.
        var asked = Regex.Matches(src, @"(?:Toggle|Slider)\(""([^""]+)"", ""([^""]+)"", ""([^""]+)""").Select(m => m.Groups).ToList();
        // Requiring more than 40 matches keeps the loop below from passing on an empty match list
        // if the pattern stops matching.
        Assert.True(asked.Count > 40);
        foreach (var g in asked)
            Assert.Contains(perf.Rows, r => r.Label == g[3].Value && Equals(r.Entry?.Definition, new ConfigDefinition(g[1].Value, g[2].Value)));
        // Each Active(section, key) gate in the source must name a key the plug-in registered.
        // m.Value is passed as the failure message.
        foreach (Match m in Regex.Matches(src, @"Active\(""([^""]+)"", ""([^""]+)""\)"))
            Assert.True(cfg.ContainsKey(new ConfigDefinition(m.Groups[1].Value, m.Groups[2].Value)), m.Value);
        // The performance page also carries Preload's KeepLoaded entry, not only the rows found in
        // PerfSettings.
        Assert.Contains(perf.Rows, r => r.Entry == Preload.KeepLoaded);
        // The upscaler page's rows are its Upscale entries; the listing shows values and gates.
        var up = BravilorCore.RhSettings.Find("rr_upscaler");
        // Each upscaler row with an entry must hold the same ConfigEntry object that the config
        // returns for that definition, not a copy.
        Assert.All(up.Rows.Where(r => r.Entry != null), r => Assert.Same(r.Entry, cfg[r.Entry.Definition]));
        Assert.Contains(log, l => l.Contains("Toggle \"Build terrain on several threads\" [Terrain.Build terrain on several threads] = on"));
        // That slider's listing line ends with "(inactive)" because its gate is off when the page
        // is listed.
        Assert.Contains(log, l => l.Contains("Slider \"Time per go\"") && l.EndsWith("(inactive)"));
    }

    [Fact]
    public void ParallelTerrainBuildsEachTileOnceOnThePool()
    {
        int before = ManualLogSource.Lines.Length;
        Host.Run("--dir", Game("terrain", "[Terrain]\nTerrain threads = 3\n"), "--frames", "1");
        Frames(120);
        Assert.Contains(ManualLogSource.Lines.Skip(before), l => l.EndsWith("Terrain builds on 3 threads."));
        Assert.True(ZoneSystem.instance.IsActiveAreaLoaded());
        // The counts of every builder must add up to 25, the tiles of the loaded area.
        Assert.Equal(25, HeightmapBuilder.BuiltBy.Values.Sum());
        // At least one tile was built by a builder whose name starts with "Runeheim terrain".
        Assert.Contains(HeightmapBuilder.BuiltBy.Keys, k => k.StartsWith("Runeheim terrain"));

        before = ManualLogSource.Lines.Length;
        Host.Run("--dir", Game("terrain-off", "[Terrain]\nBuild terrain on several threads = false\n"), "--frames", "1");
        Frames(120);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(before), l => l.Contains("Terrain builds"));
        // With the option off, the single builder "Heightmap builder" builds all 25 tiles and no
        // other builder appears.
        Assert.Equal(25, HeightmapBuilder.BuiltBy["Heightmap builder"]);
        Assert.Single(HeightmapBuilder.BuiltBy);
    }

    [Fact]
    public void SavedTerrainEditsReplayWhenTheAreaLoadsWithOrWithoutTheNativeLibrary()
    {
        foreach (bool native in new[] { true, false })
        {
            // Terrain edits shadow mode is on in both passes. With the native library, the unload
            // summary reports tiles seen and compared; without it, all 25 are reported as skipped.
            string game = Game("edits", "[Shadow mode]\nTerrain edits = true\n");
            // The second pass adds a flag after which the native library is not ready, so the
            // edits are replayed without it.
            Host.Run(native ? new[] { "--dir", game, "--frames", "1" } : new[] { "--dir", game, "--frames", "1", "--no-libbravilor_performance.so" });
            Frames(60);
            // Zone (0, 0) was raised by 1.5 around point (10, 12) of its 33 x 33 grid, (7, 12) by that edit alone (level delta plus a quarter of it smoothed).
            var hm = Heightmap.FindHeightmap(UnityEngine.Vector3.zero);
            // The grid index is row * 33 + column, so 12 * 33 + 7 is column 7, row 12. The world
            // position is -32 plus 2 per step, giving (-18, -8). The expected value is the
            // generated height plus 1.5 plus 0.375, compared to 4 decimal places.
            Assert.Equal(WorldGenerator.instance.GetHeight(-32 + 14, -32 + 24) + 1.5f + 0.375f, hm.m_heights[12 * 33 + 7], 4);
            // The edit also paints that vertex pure red in the paint mask.
            Assert.Equal(new UnityEngine.Color32(255, 0, 0, 255), hm.m_paintMask.GetPixels32()[12 * 33 + 7]);
            int before = ManualLogSource.Lines.Length;
            StandInWorld.Unload();
            Assert.Contains(ManualLogSource.Lines.Skip(before), l => native
                ? Regex.IsMatch(l, @"Shadow \(terrain edits\): 25 tiles seen, 2 compared, 0 with mismatches")
                : l.Contains("Skipped: native library not ready 25."));
        }
    }

    [Fact]
    public void PreloadLoadsPlacesAheadOrKeepsThemAllAndStartsOverNextWorld()
    {
        // Automatic: predictive, places near and ahead loaded while the world runs, let go when it closes.
        var log = Host.Run("--dir", Game("predictive"), "--frames", "30");
        Assert.Contains("[Info:Loading] Preloading nearby places: 100%", log);
        int before = ManualLogSource.Lines.Length;
        StandInWorld.Unload();
        // The pattern requires a count of at least 1, so a preload that loaded nothing ahead
        // fails.
        Assert.Contains(ManualLogSource.Lines.Skip(before), l => Regex.IsMatch(l, @"Predictive preload: [1-9]\d* places loaded ahead"));

        // Mode On keeps locations and dungeons loaded. The same folder is started twice, as two
        // worlds in a row.
        string game = Game("preload", "[Loading]\nPreload locations and dungeons (mode) = On\n");
        for (int world = 0; world < 2; world++)
        {
            log = Host.Run("--dir", game, "--frames", "30");
            Assert.Contains("[Info:Loading] Preloading locations and dungeons: 100%", log);
            // Three locations and three dungeon rooms held; the shader warm-up comes again once ZNet.OnDestroy has cleared the world's state.
            Assert.Contains(log, l => l.StartsWith("[Info:BrileRio] Preload: 6 locations and dungeon rooms kept loaded") && l.Contains("shaders warmed"));
            // The count is 6 again in the second world, so nothing kept from the first world is
            // counted twice.
            Assert.Equal(6, SoftReferenceableAssets.Bundle.Loaded);
        }
    }

    /// <summary>Another plug-in's prefix on the scene's steps that always throws.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static void Broken() => throw new System.InvalidOperationException("another mod's bug");

    [Fact]
    public void AThrowingScenePatchOfAnotherModIsLoggedOnceAndTheWorldLoads()
    {
        // A separate Harmony owner id lets UnpatchAll in the finally block remove only these two
        // prefixes.
        var other = new HarmonyLib.Harmony("other.mod");
        foreach (var step in new[] { "Awake", "Update" })
            other.Patch(HarmonyLib.AccessTools.Method(typeof(ZNetScene), step), prefix: new HarmonyLib.HarmonyMethod(typeof(WorldTests), nameof(Broken)));
        try
        {
            var log = Host.Run("--dir", Game("guard"), "--frames", "30");
            // Broken throws on every Awake and Update call, yet its failure must be logged exactly
            // one time.
            Assert.Single(log, l => l.Contains("World objects guard: WorldTests.Broken failed (shown once)"));
            // Two methods carry the prefix, but the message must report 1.
            Assert.Contains(log, l => l.Contains("World objects guard: 1 other mods' ZNetScene steps now run in a catch"));
            // At least one world object has a scene instance, so the scene finished loading
            // despite the throwing prefixes.
            Assert.Contains(ZDOMan.instance.All, z => ZNetScene.instance.FindInstance(z) != null);
        }
        finally { other.UnpatchAll("other.mod"); }
    }

    [Fact]
    public void AThrowingCameraHandlerNoLongerStopsTheOthers()
    {
        var log = Host.Run("--dir", Game("camera"), "--frames", "1");
        int calls = 0;
        // Delegates run in the order they were added, so the throwing handler runs first. calls
        // reaching 3 after three frames shows the second handler still ran every frame.
        UnityEngine.Camera.onPreCull += c => throw new System.Exception("another mod's bug");
        UnityEngine.Camera.onPreCull += c => calls++;
        int before = ManualLogSource.Lines.Length;
        Frames(3);
        Assert.Equal(3, calls);
        // The repeated failure is logged once, and the message names WorldTests, where the
        // throwing lambda is declared.
        Assert.Single(ManualLogSource.Lines.Skip(before), l => l.Contains("Camera callback guard: WorldTests") && l.Contains("fails every frame"));
    }

    [Fact]
    public void GamePresetsMoveTheTiersBackRestoresOkKeeps()
    {
        var log = Host.Run("--dir", Game("gfx"), "--frames", "1");
        var tab = new UnityEngine.GameObject("Graphics").AddComponent<Valheim.SettingsGui.GraphicsSettings>();
        tab.Initialize();
        int lights = LightLimiter.MaxLights.Value;
        // After ChangePreset(-2), the log must report game preset 1 of 4 mapped to tier Low. The
        // tuple below checks that tier's lights, grass density and upscaler level.
        tab.ChangePreset(-2);
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("Graphics presets: game preset 1 of 4 ($settings_preset_low) -> Bravilor tier Low."));
        Assert.Equal((8, 60, BrileRio.Upscaler.Upscale.Quality.Performance), (LightLimiter.MaxLights.Value, Grass.Density.Value, BrileRio.Upscaler.Upscale.Level.Value));
        LightLimiter.MaxLights.Value = 10;   // by hand: the game's preset shows as modified
        Assert.Equal("$settings_preset_custom", tab.PresetText);
        // Back without OK restores the light limit that was read before the preset change.
        tab.OnBack();
        Assert.Equal(lights, LightLimiter.MaxLights.Value);

        tab.ChangePreset(3);
        // With OK applied before Back, the preset's values are kept: 24 lights with the limiter
        // off.
        tab.OnOkAsync();
        tab.OnBack();
        Assert.Equal((24, false), (LightLimiter.MaxLights.Value, LightLimiter.On.Value));
    }

    [Fact]
    public void LowSpecPresetWritesItsValuesAndSwitchesItselfOff()
    {
        var log = Host.Run("--dir", Game("lowspec"), "--frames", "1");
        // Setting LowSpec writes its values and resets the flag to false inside the same
        // assignment, with no frame stepped.
        Preset.LowSpec.Value = true;
        Assert.False(Preset.LowSpec.Value);
        Assert.True(Plugin.CombineMeshes.Value && LightLimiter.On.Value && AiThrottle.On.Value && DungeonCheck.On.Value);
        Assert.Equal((8f, 12, 80f), (Plugin.WearCycle.Value, LightLimiter.MaxLights.Value, ShadowBudget.Distance.Value));
    }

    [Fact]
    public void TraderWeatherAndShadowModsAreUsedWhenPresentAndTheGamesAnswerStandsWithout()
    {
        foreach (bool present in new[] { false, true })
        {
            // The first pass starts without the other plug-ins, the second with them through
            // --mods.
            var log = Host.Run(present ? new[] { "--dir", Game("mods"), "--frames", "1", "--mods" } : new[] { "--dir", Game("mods"), "--frames", "1" });
            // The kept list holds the traders in the scene at the first search (and later ones made from trader prefabs):
            // a trader added by hand afterwards shows only in the scene search.
            new UnityEngine.GameObject("Haldor").AddComponent<ImmersiveTrader.Components.TraderNpc>();
            Assert.Single(ImmersiveTrader.Plugin.Traders());
            var later = new UnityEngine.GameObject("Hildir");
            later.AddComponent<ImmersiveTrader.Components.TraderNpc>();
            // With the trader mod present, the kept list still holds only Haldor; the scene search
            // used without it finds both traders.
            Assert.Equal(present ? 1 : 2, ImmersiveTrader.Plugin.Traders().Length);
            Assert.Equal(present, log.Contains("[Info:BrileRio] ImmersiveTrader: 1 trader look-ups use a kept list instead of searching the whole scene."));

            // Its flags are read at most every half second.
            WeatherOverhaul.Ownership.Current = WeatherOverhaul.Draws.Sky;
            // 31 frames are stepped after each change so the half-second reread has happened
            // before the flags are checked.
            Frames(31);
            // Sky alone sets no cloud flag; DrawsAir follows it only when the weather mod is
            // present.
            Assert.False(WeatherOverhaulCompat.DrawsClouds);
            Assert.Equal(present, WeatherOverhaulCompat.DrawsAir);
            WeatherOverhaul.Ownership.Current = WeatherOverhaul.Draws.Clouds | WeatherOverhaul.Draws.Fog;
            Frames(31);
            Assert.Equal(present, WeatherOverhaulCompat.DrawsClouds);
            var weather = Host.Manager.GetComponent<WeatherOverhaul.Plugin>();
            // The && stops early, so IsOwnTexture is called only when the weather mod is loaded.
            Assert.Equal(present, present && WeatherOverhaulCompat.IsOwnTexture(weather.Texture("clouds")));

            // Wire's Shadows: a piece it hides counts as casting shadows; handed back, it is asked to show it again.
            var wall = new UnityEngine.GameObject("wall").AddComponent<UnityEngine.MeshRenderer>();
            WiresShadows.Occlusion.Hide(wall);
            Assert.Equal(present, WiresShadowsCompat.Hides(wall));
            WiresShadowsCompat.HandedBack(wall);
            WiresShadowsCompat.HandBackDone();
            // After the hand-back, the renderer ends at On when the shadow mod is present and at
            // ShadowsOnly without it.
            Assert.Equal(present ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly, wall.shadowCastingMode);
        }
    }

    [Fact]
    public void HdTexturesTerrainAndSkyLoadUnderTheLoadingBarWithTheHdModsAndNothingChangesWithout()
    {
        // Once loaded, the HD mod's assembly stays findable by type name: absent first, then present.
        var device = UnityEngine.SystemInfo.graphicsDeviceType;
        // Direct3D 12 is set for both starts and restored in the finally block.
        UnityEngine.SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D12;
        try
        {
            var log = Host.Run("--dir", Game("hd"), "--frames", "30");
            // Without --hd, nothing about HD textures, HD terrain or sky loading may be logged.
            Assert.DoesNotContain(log, l => l.Contains("HD Valheim Textures") || l.Contains("HD Terrain") || l.Contains("Loading the sky"));
            Assert.False(BrileRio.Upscaler.HdTexturesDx12.Present);

            log = Host.Run("--dir", Game("hd"), "--frames", "30", "--hd", "--pages");
            Assert.Contains("[Info:BrileRio] HD Valheim Textures on DirectX 12: its textures load over several frames.", log);
            Assert.Contains(log, l => l.StartsWith("[Info:BrileRio] HD Valheim Textures (DirectX 12): loaded 4 replacement textures (0 one size down"));
            Assert.Contains(log, l => l.StartsWith("[Info:Loading] Loading HD textures: done"));
            Assert.Contains(log, l => l.StartsWith("[Info:BrileRio] HD Terrain: 5 terrain tiles loaded in"));
            // The bar waits for the sky's worker thread.
            Assert.Contains("[Info:Loading] Loading the sky: started", log);
            int before = ManualLogSource.Lines.Length;
            // Steps one frame at a time, up to 1000 frames, until the sky's worker thread logs
            // done. Only lines written after before are searched.
            for (int i = 0; i < 1000 && !ManualLogSource.Lines.Skip(before).Any(l => l.StartsWith("[Info:Loading] Loading the sky: done")); i++) Frames(1);
            Assert.Contains(ManualLogSource.Lines.Skip(before), l => l.StartsWith("[Info:Loading] Loading the sky: done"));
            Assert.Contains(log, l => l.Contains("Choice \"HD texture size\" [Loading.HD texture size] = Automatic"));
            var mod = HarmonyLib.AccessTools.TypeByName("NS_HDValheimTextures.HarmonyPatches");
            // Reads the HD mod's texture dictionary through three nested fields looked up by name.
            // A renamed field fails here.
            var replacer = HarmonyLib.Traverse.Create(mod).Field("Mod").Field("TextureReplacer").Field("m_Textures").GetValue<System.Collections.IDictionary>();
            Assert.Equal(4, replacer.Count);
            // Colour textures are sampled as sRGB, a normal map marked linear as linear data.
            Assert.Equal((true, false), (((UnityEngine.Texture)replacer["wood"]).isDataSRGB, ((UnityEngine.Texture)replacer["wood_n"]).isDataSRGB));
        }
        finally { UnityEngine.SystemInfo.graphicsDeviceType = device; }
    }
}
