using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BrileRio;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>Runs the host on a client in a fresh game folder, then more frames, and turns a setting on and off.</summary>
static class Client
{
    /// <summary>A fresh game folder named name, its config file starting with cfg when given.</summary>
    public static string Game(string name, string cfg = null)
    {
        // c is the BepInEx config folder inside the game folder, where the plugin's config file
        // goes.
        string d = Path.Combine(Path.GetTempPath(), "brilerio-tests", name), c = Path.Combine(d, "BepInEx", "config");
        // A folder left by an earlier run of the same name is removed first, so each run starts
        // from defaults rather than from old config or files.
        if (Directory.Exists(d)) Directory.Delete(d, true);
        // Without cfg no folder is created here, and only the path is returned.
        if (cfg == null) return d;
        Directory.CreateDirectory(c);
        File.WriteAllText(Path.Combine(c, "welnelix.brilerio.cfg"), cfg);
        return d;
    }
    /// <summary>
    /// Game is called without cfg, so the folder is always wiped. The extra arguments follow the
    /// fixed ones, e.g. Run("overlay", 660, "--press", "F10@2") passes --dir &lt;folder&gt;
    /// --frames 660 --press F10@2, and the host's log lines come back.
    /// </summary>
    public static List<string> Run(string name, int frames = 120, params string[] more) =>
        Host.Run(new[] { "--dir", Game(name), "--frames", frames.ToString() }.Concat(more).ToArray());
    /// <summary>Frames a millisecond apart at least, so the builder threads keep up as they do between real frames.</summary>
    public static void Frames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) { StandInLoop.Frame(dt); System.Threading.Thread.Sleep(1); } }
    /// <summary>
    /// FindObjectsSortMode.None leaves the order unspecified, so callers that need an order sort
    /// the result themselves, as Of does.
    /// </summary>
    public static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    /// <summary>The component of each of the world's objects named prefab, nearest the origin first.</summary>
    public static T[] Of<T>(string prefab) where T : Component =>
        All<ZNetView>().Where(v => v.name == prefab).OrderBy(v => v.transform.position.magnitude).Select(v => v.GetComponent<T>()).ToArray();
    /// <summary>Turns entry on, runs frames and checks; turns it off, runs frames and checks again.</summary>
    public static void Toggle(ConfigEntry<bool> entry, Action on, Action off, int frames = 120, float dt = 1f / 60f)
    {
        // The entry's Value is set directly and the features are expected to pick the change up
        // during the frames that follow, before each check runs.
        entry.Value = true;
        Frames(frames, dt);
        on();
        // The off check runs after its own frames, so it sees what the feature put back rather
        // than the state while it was on.
        entry.Value = false;
        Frames(frames, dt);
        off();
    }
    /// <summary>Places a network object of prefab at p; the scene makes it in the next frames.</summary>
    public static ZDO Place(string prefab, Vector3 p) => ZDOMan.instance.CreateNewZDO(p, ZNetScene.Hash(prefab));
}

/// <summary>The client-side jobs of issue 8: the overlay, combined meshes, and each throttle and limit.</summary>
public class ClientTests
{
    [Fact]
    public void OverlayOpensOnTheKeyBuildsDrawsAndLogsEveryTenSeconds()
    {
        // The run is 660 frames with F10 pressed through the --press argument, and exactly two
        // overlay log lines must appear over that span.
        var log = Client.Run("overlay", 660, "--press", "F10@2");
        Assert.Equal(2, log.Count(l => l.Contains("Overlay: BrileRio")));
        // The drawn overlay text must carry the world's counts: 64 pieces, and 3 lights of which 2
        // cast shadows.
        Assert.Contains(StandInLoop.Drawn, t => t.Contains("Pieces 64") && t.Contains("Lights 3 (2 with shadows)"));
        // A second F10 press closes the overlay, and two frames later nothing is drawn.
        StandInLoop.Press(KeyCode.F10);
        Client.Frames(2);
        Assert.Empty(StandInLoop.Drawn);
    }

    [Fact]
    public void CombinerMergesAreasShowsRealPiecesNearAHammerAndLeavesSmallPiecesOut()
    {
        // The world is built with defaults first, and the features are switched on afterwards.
        Client.Run("combine");
        // The wall renderers are collected before combining, nearest the origin first, so later
        // checks can match them by position.
        var walls = Client.Of<MeshRenderer>("wood_wall");
        DecorCull.On.Value = true;
        Plugin.CombineMeshes.Value = true;
        Client.Frames(120);
        // With DecorCull also on, 44 pieces are expected in combined meshes and 20 left out as
        // small pieces.
        Assert.Equal(44, Combiner.CombinedPieces);
        Assert.Equal(20, Combiner.Skipped["small piece (draw distance)"]);
        // Once the combined meshes draw the walls, the walls' own renderers must all be off.
        Assert.All(walls, r => Assert.False(r.enabled));
        // A right-hand item whose shared data has build pieces stands in for holding a hammer.
        Player.m_localPlayer.m_rightItem = new ItemDrop.ItemData { m_shared = { m_buildPieces = new object() } };
        Client.Frames(60);
        // Near the hammer, only the walls on the positive-x side turn their own renderers back on,
        // so each renderer's enabled flag must equal the test x > 0 for its position.
        Assert.Equal(walls.Select(r => r.transform.position.x > 0), walls.Select(r => r.enabled));
        Plugin.CombineMeshes.Value = false;
        // Switching the setting off restores every wall renderer at once, without any frame in
        // between, and leaves no areas.
        Assert.All(walls, r => Assert.True(r.enabled));
        Assert.Equal(0, Combiner.Areas);

        // A far wall whose LOD group draws only a see-through renderer keeps its LOD group on.
        var glass = walls.Last();
        var lod = glass.gameObject.AddComponent<LODGroup>();
        lod.SetLODs(new[] { new LOD(.1f, new Renderer[] { glass }) });
        glass.sharedMaterials = new[] { new Material(Shader.Find("Custom/Piece")) { name = "glass" } };
        Plugin.CombineMeshes.Value = true;
        Client.Frames(120);
        // Areas > 0 shows that combining ran again. The see-through wall must still have both its
        // LOD group and its renderer enabled.
        Assert.True(Combiner.Areas > 0);
        Assert.True(lod.enabled && glass.enabled);
    }

    [Fact]
    public void CombinedAreasSwitchOffAndOnWithThePiecesTheFarLandsModHides()
    {
        // One frame with --mods is enough to build the world. The areas come from the frames that
        // follow.
        Client.Run("farlands", 1, "--mods");
        Plugin.CombineMeshes.Value = true;
        Client.Frames(120);
        // Off reads forceRenderingOff from each renderer under the area object "RP_Area x,z".
        // Distinct().Single() throws unless all of that area's renderers agree, so an area must
        // switch as a whole.
        bool Off(string area) => Client.All<MeshRenderer>().Where(r => r.transform.parent?.name == "RP_Area " + area).Select(r => r.forceRenderingOff).Distinct().Single();
        Assert.Equal((false, true), (Off("0,0"), Off("-3,1")));
        // Moving the player to (-85, 0, 64) makes the two areas swap: the origin area is hidden
        // and the area at -3,1 draws.
        Player.m_localPlayer.transform.position = new Vector3(-85, 0, 64);
        Client.Frames(30);
        Assert.Equal((true, false), (Off("0,0"), Off("-3,1")));
    }

    [Fact]
    public void LightLimiterWritesTheGameBudgetsAndPutsThemBack()
    {
        Client.Run("lights");
        // With a budget of one light, the game's light and shadow limits are both written as 1.
        LightLimiter.MaxLights.Value = 1;
        var lights = Client.Of<Light>("fire_pit");
        Client.Toggle(LightLimiter.On,
            () => { Assert.Equal((1, 1), (LightLod.m_lightLimit, LightLod.m_shadowLimit)); Assert.Equal(new[] { true, false }, lights.Select(l => l.enabled)); },
            () => { Assert.Equal((-1, -1), (LightLod.m_lightLimit, LightLod.m_shadowLimit)); Assert.All(lights, l => Assert.True(l.enabled)); });
    }

    [Fact]
    public void ShadowBudgetAndShadowCullLimitShadowsAndPutThemBack()
    {
        Client.Run("shadows");
        // The shadow distance is 80 while on and goes back to 150 when off.
        Client.Toggle(ShadowBudget.On, () => Assert.Equal(80f, QualitySettings.shadowDistance), () => Assert.Equal(150f, QualitySettings.shadowDistance));
        float[] Cull() => EnvMan.instance.m_dirLight.layerShadowCullDistances;
        // Layer 0 keeps 0, which Unity treats as the light's normal shadow distance, while layers
        // 8 and 9 get 60. Off sets every layer back to 0.
        Client.Toggle(Plugin.ShadowCullOn, () => Assert.Equal((0f, 60f, 60f), (Cull()[0], Cull()[8], Cull()[9])), () => Assert.All(Cull(), d => Assert.Equal(0f, d)));
    }

    [Fact]
    public void MipStreamingStreamsWithinTheBudgetAndPutsTheSettingsBack()
    {
        Client.Run("mips");
        // Runs 180 frames per side. On gives streaming with a budget of 2048, and off puts back
        // inactive streaming with a budget of 512.
        Client.Toggle(MipStreaming.On,
            () => Assert.Equal((true, 2048f), (QualitySettings.streamingMipmapsActive, QualitySettings.streamingMipmapsMemoryBudget)),
            () => Assert.Equal((false, 512f), (QualitySettings.streamingMipmapsActive, QualitySettings.streamingMipmapsMemoryBudget)), 180);
    }

    [Fact]
    public void GrassScalesClutterAndFoliageScalesTheLodBias()
    {
        Client.Run("grass");
        var clutter = ClutterSystem.instance;
        // The LOD bias is already 1.5 after the run, before anything here changes it.
        Assert.Equal(1.5f, QualitySettings.lodBias);
        // m_placed is the current count of placed clutter, 60 while on and 100 again when off.
        // m_clears goes up by one with each switch, 1 and then 2.
        Client.Toggle(Grass.On, () => Assert.Equal((60, 1), (clutter.m_placed, clutter.m_clears)), () => Assert.Equal((100, 2), (clutter.m_placed, clutter.m_clears)));
        // Setting the foliage distance to 1 brings the LOD bias to 1 within 40 frames.
        Grass.FoliageDistance.Value = 1f;
        Client.Frames(40);
        Assert.Equal(1f, QualitySettings.lodBias);
    }

    [Fact]
    public void PhysicsCapShortensCatchUpAfterASlowFrame()
    {
        Client.Run("physics");
        // While on, one 0.5 s frame moves Time.time by only 0.1 s. Off puts Time.maximumDeltaTime
        // back to 1/3.
        Client.Toggle(PhysicsCap.On, () => { float t = Time.time; Client.Frames(1, 0.5f); Assert.Equal(0.1f, Time.time - t, 4); },
            () => Assert.Equal(1f / 3f, Time.maximumDeltaTime));
    }

    [Fact]
    public void ClothCullPausesFarClothAndAnimThrottleSlowsFarAnimators()
    {
        Client.Run("cloth");
        var sails = Client.Of<Cloth>("Karve");
        // Of the two ship sails, the nearer keeps simulating and the farther is paused.
        Client.Toggle(ClothCull.On, () => Assert.Equal(new[] { true, false }, sails.Select(c => c.enabled)), () => Assert.All(sails, c => Assert.True(c.enabled)));
        var anims = Client.Of<Animator>("Greyling");
        Client.Toggle(AnimThrottle.On, () =>
        {
            // The six animators past the nearest six are throttled.
            Assert.Equal(6, AnimThrottle.Throttled);
            // Animators with x below 50 stay enabled and the far ones are switched off.
            Assert.Equal(anims.Select(a => a.transform.position.x < 50), anims.Select(a => a.enabled));
            // The switched-off animators are stepped by hand, and over 120 frames of 1/60 s they
            // must add up to nearly the 2 s that passed.
            Assert.All(anims.Skip(6), a => Assert.InRange(a.stepped, 1.9f, 2f));
        }, () => Assert.All(anims, a => Assert.True(a.enabled)));
    }

    [Fact]
    public void BigFpsCountsTheFrameRateWhileOn()
    {
        Client.Run("bigfps");
        // Sixty frames of 1/30 s each must produce a drawn "30 FPS" while on, and none once it is
        // off.
        Client.Toggle(BigFps.On, () => Assert.Contains("30 FPS", StandInLoop.Drawn), () => Assert.DoesNotContain("30 FPS", StandInLoop.Drawn), 60, 1f / 30f);
    }

    [Fact]
    public void AiThrottleUpdatesFarCalmCreaturesLessOftenWithTheirTime()
    {
        Client.Run("ai");
        // Six near Greylings, six far ones and then Eikthyr, in that order.
        var ais = Client.Of<BaseAI>("Greyling").Concat(Client.Of<BaseAI>("Eikthyr")).ToArray();
        int[] Updates() => ais.Select(a => a.m_updates).ToArray();
        var before = Updates();
        Client.Toggle(AiThrottle.On, () =>
        {
            var n = Updates().Select((u, i) => u - before[i]).ToArray();
            // Over 120 frames the near Greylings update every frame, the far ones 30 times (once
            // in four frames), and Eikthyr every frame.
            Assert.Equal(Enumerable.Repeat(120, 6).Concat(Enumerable.Repeat(30, 6)).Append(120), n);
            // Throttled creatures still get the time that passed, so none lags the nearest one's
            // m_updatedTime by more than 0.08 s.
            Assert.All(ais, a => Assert.InRange(ais[0].m_updatedTime - a.m_updatedTime, 0f, 0.08f));
            // The baseline is reset here, so the off check counts only the frames after switching
            // off, where every creature makes 120 updates.
            before = Updates();
        }, () => Assert.All(Updates().Select((u, i) => u - before[i]), n => Assert.Equal(120, n)));
    }

    [Fact]
    public void PathBudgetRationsPathSearchesPerFrame()
    {
        Client.Run("paths");
        PathBudget.PerFrame.Value = 1;
        int most = 0, deferred = 0;
        int Searches() => Client.All<BaseAI>().Sum(a => a.m_pathSearches);
        // Watch steps 360 single frames and keeps the largest number of path searches in any one
        // frame, and the largest deferred count seen.
        void Watch() { most = 0; for (int i = 0; i < 360; i++) { int s = Searches(); Client.Frames(1); most = Math.Max(most, Searches() - s); deferred = Math.Max(deferred, PathBudget.Deferred); } }
        Watch();
        // Without the budget, at least one frame has four or more searches.
        Assert.True(most >= 4);
        PathBudget.On.Value = true;
        Watch();
        // With one search a frame, the busiest frame may hold 1 or 2, and some searches must have
        // waited.
        Assert.InRange(most, 1, 2);
        Assert.True(deferred > 0);
    }

    [Fact]
    public void IdlePhysicsRestsFarStillShipsAndFloatingThings()
    {
        Client.Run("idle");
        var ships = Client.Of<Ship>("Karve");
        var barrels = Client.Of<Floating>("barrel");
        int[] Steps() => ships.Select(s => s.m_steps).Concat(barrels.Select(b => b.m_steps)).ToArray();
        // Switched on and given two frames before the baseline, so the far objects are already
        // resting when counting starts.
        IdlePhysics.On.Value = true;
        Client.Frames(2);
        var before = Steps();
        Client.Toggle(IdlePhysics.On, () =>
        {
            // Ships and then barrels, nearest first: the near ship and near barrel step all 120
            // frames, the far ones not at all, and two objects rest.
            Assert.Equal(new[] { 120, 0, 120, 0 }, Steps().Select((s, i) => s - before[i]));
            Assert.Equal(2, IdlePhysics.Resting);
            before = Steps();
        }, () => Assert.All(Steps().Select((s, i) => s - before[i]), n => Assert.Equal(120, n)));
    }

    [Fact]
    public void MachineChecksCheckFarCropsSmeltersAndFiresLessOften()
    {
        Client.Run("machines");
        var smelters = Client.Of<Smelter>("smelter");
        var fires = Client.Of<Fireplace>("fire_pit");
        var crops = Client.Of<Plant>("sapling_carrot");
        // The two smelters and two fires, plus the nearest crop and the eighth-nearest one.
        int[] Counts() => new[] { smelters[0].m_updates, smelters[1].m_updates, fires[0].m_checks, fires[1].m_checks, crops[0].m_checks, crops[7].m_checks };
        var before = Counts();
        Client.Toggle(MachineChecks.On, () =>
        {
            // With 300 frames of 0.1 s, the near machines act every frame and the far ones 75
            // times (once in four). The nearest crop is checked 3 times and the far one once.
            Assert.Equal(new[] { 300, 75, 300, 75, 3, 1 }, Counts().Select((c, i) => c - before[i]));
            before = Counts();
        }, () => Assert.Equal(new[] { 300, 300, 300, 300 }, Counts().Take(4).Select((c, i) => c - before[i])), 300, 0.1f);
    }

    [Fact]
    public void SpreadLoadingRemovesAFewObjectsAGoAndWearSmoothingSpreadsTheWearPass()
    {
        Client.Run("spread");
        SpreadLoading.On.Value = true;
        SpreadLoading.MaxRemoved.Value = 20;
        // Go moves both the player and the network reference point and then steps one frame.
        void Go(Vector3 p) { Player.m_localPlayer.transform.position = p; ZNet.instance.SetReferencePosition(p); Client.Frames(1); }
        Go(new Vector3(1000, 0, 1000));
        // Moving far away removes only 20 of the 98 objects in that frame.
        Assert.Equal(98 - 20, Client.All<ZNetView>().Length);
        Client.Frames(10);
        Go(Vector3.zero);
        // One frame after returning to the origin, 1 + 10 objects exist and 87 are still waiting.
        Assert.Equal((1 + 10, 87), (Client.All<ZNetView>().Length, SpreadLoading.Waiting));

        int passes = WearNTearUpdater.BigPasses;
        // While smoothing is on no big wear pass happens at all, and switching it off brings two
        // within 120 frames.
        Client.Toggle(Plugin.SmoothWear, () => Assert.Equal(passes, WearNTearUpdater.BigPasses), () => Assert.Equal(passes + 2, WearNTearUpdater.BigPasses));
    }

    [Fact]
    public void InstancingSwitchesOnForNewWorldObjectsAndBackOff()
    {
        Client.Run("instancing");
        // Mat reads the shared material of the first, nearest, renderer of that prefab.
        Material Mat(string prefab) => Client.Of<MeshRenderer>(prefab)[0].sharedMaterial;
        int had = Instancing.Count;
        Instancing.On.Value = true;
        Client.Place("smelter", new Vector3(4, 0, 0));
        Client.Place("wood_wall", new Vector3(6, 0, 0));
        Client.Frames(3);
        // Only the new smelter's material gets instancing, the wall's does not, and the count
        // rises by exactly one.
        Assert.Equal((true, false, 1), (Mat("smelter").enableInstancing, Mat("wood_wall").enableInstancing, Instancing.Count - had));
        Instancing.On.Value = false;
        // Switching off clears instancing at once, with no frame in between.
        Assert.False(Mat("smelter").enableInstancing);
    }
}
