/*
 * Tests the native helper library and the jobs that use it, through full host runs in folders made
 * by Client.Game. Host.Run is called directly with the same folder when a test needs a second run
 * over the same files, since Run would wipe it. Status and results are read from the returned log,
 * from ManualLogSource.Lines (cleared first so that only later lines count), or from static fields
 * on Native, Combiner and the game classes. Several checks compare the native path with the game's
 * own code run on the same data.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using BrileRio;
using SoftReferenceableAssets;
using StandIn;
using UnityEngine;
using Xunit;
using static Client;

/// <summary>The native helper library (libbravilor_performance.so) and the jobs that run through it.</summary>
public class NativeTests
{
    /// <summary>
    /// Last throws when no run has logged a loaded line, and otherwise picks the latest one.
    /// </summary>
    static string Loaded(List<string> log) => log.Last(l => l.Contains(" loaded. Native library: "));

    [Fact]
    public void ReadyWhenThereAndGameCodeWhenMissingOrOfAnotherAbi()
    {
        string game = Game("native");
        var log = Host.Run("--dir", game, "--frames", "1");
        Assert.Contains(log, l => l.Contains("[native] native helper ready"));
        Assert.Contains("Native library: ready (ABI 9", Loaded(log));

        // The flag runs the host without the library, which must fall back to game code and leave
        // Native.Ready false.
        log = Host.Run("--dir", game, "--frames", "1", "--no-libbravilor_performance.so");
        Assert.EndsWith("Native library: missing (libbravilor_performance.so), game code used", Loaded(log));
        Assert.False(Native.Ready);

        // Another library under its name: it has no rr_abi_version, so it reads as ABI 0.
        string other = Directory.CreateDirectory(Path.Combine(game, "other")).FullName;
        // A managed assembly copied under the library's file name.
        File.Copy(Path.Combine(game, "BepInEx", "plugins", "BrileRio", "BravilorUpscaler.dll"), Path.Combine(other, "libbravilor_performance.so"));
        // Native.Load is called on the folder directly, outside any host run.
        Native.Load(other);
        Assert.Equal("ABI 0, this mod needs 9: game code used", Native.Status);
        Assert.False(Native.Ready);
    }

    [Fact]
    public void HybridAwarenessPinsTheMainThreadOnlyOnAHybridCpuAndOnlyWhenOn()
    {
        // The current thread's allowed CPU list, read from Linux's /proc.
        static string Allowed() => File.ReadAllLines("/proc/thread-self/status").First(l => l.StartsWith("Cpus_allowed_list"));
        // The machine counts as hybrid only when sysfs lists both performance (cpu_core) and
        // efficiency (cpu_atom) cores.
        bool hybrid = File.Exists("/sys/devices/cpu_core/cpus") && File.Exists("/sys/devices/cpu_atom/cpus");
        string game = Game("hybrid"), before = Allowed();
        var log = Host.Run("--dir", game, "--frames", "1");
        Assert.True(Native.Hybrid.Value);
        Assert.Equal(hybrid, Native.PerfCores > 0);
        Assert.Equal(hybrid, Loaded(log).Contains("hybrid CPU:"));
        Assert.Contains(log, l => l.Contains("hybrid pinning " + (hybrid ? "on" : "off")));
        // The thread's allowed CPU list changes only on a hybrid machine.
        Assert.Equal(hybrid, Allowed() != before);

        Native.Hybrid.Value = false;
        // Same folder without wiping, so this second run starts with pinning switched off.
        log = Host.Run("--dir", game, "--frames", "1");
        Assert.Contains(log, l => l.Contains("hybrid pinning off"));
        Assert.False(Native.PinCurrent(Native.CoreKind.Performance));
    }

    [Fact]
    public void CombinedAreasAreMergedNativelyAndMatchUnitysMerge()
    {
        Host.Run("--dir", Game("combine"), "--frames", "1");
        // Clearing the lines first means only what is logged from here on is checked.
        ManualLogSource.ClearLines();
        Plugin.CombineMeshes.Value = true;
        Frames(120);
        Assert.True(Combiner.Areas > 0);
        Plugin.CombineMeshes.Value = false;
        // Switching off must have logged a summary with at least one area merged natively and none
        // by Unity.
        Assert.Contains(ManualLogSource.Lines, l => Regex.IsMatch(l, "Combined meshes: [1-9][0-9]* area builds merged by BrileRio, 0 by Unity"));

        // Shadow mode: Unity merges each area and the native job merges it again for the comparison.
        RustMeshes.Shadow.Value = true;
        Plugin.CombineMeshes.Value = true;
        Frames(120);
        Plugin.CombineMeshes.Value = false;
        Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("MISMATCH"));
        // At least one merged mesh was compared, and none differed.
        Assert.Contains(ManualLogSource.Lines, l => Regex.IsMatch(l, @"\(combined meshes\): [1-9][0-9]* merged meshes compared, 0 differed"));
    }

    [Fact]
    public void AutoLodGivesADetailedPrefabLevelsWithFewerTriangles()
    {
        // Built once a session: the tests' earlier worlds have had theirs.
        typeof(AutoLod).GetField("done", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        var log = Host.Run("--dir", Game("lod"), "--frames", "1");
        Assert.Contains(log, l => l.Contains("simpler far-away models"));
        var group = ZNetScene.instance.m_prefabs.Single(p => p.name == "mod_statue").GetComponent<LODGroup>();
        // Triangles per level: submesh 0's index count divided by 3, summed over that level's
        // renderers.
        var tris = group.GetLODs().Select(l => l.renderers.Sum(r => r.GetComponent<MeshFilter>().sharedMesh.GetIndexCount(0) / 3)).ToArray();
        Assert.Equal(3, tris.Length);
        // Exactly three levels, each with strictly fewer triangles than the last, and the last
        // still has some.
        Assert.True(tris[0] > tris[1] && tris[1] > tris[2] && tris[2] > 0, string.Join(" > ", tris));
    }

    [Fact]
    public void SavedTerrainEditsReplayNativelyAsTheGameDoes()
    {
        string game = Game("terrain");
        // A first short run in the folder, which the next runs reuse without wiping.
        Host.Run("--dir", game, "--frames", "1");
        TerrainEditShadow.On.Value = true;
        var log = Host.Run("--dir", game, "--frames", "120");
        ManualLogSource.ClearLines();
        // Unloading the world logs the comparison summary: two tiles compared, with no mismatches.
        StandInWorld.Unload();
        Assert.Contains(ManualLogSource.Lines, l => l.Contains("tiles seen, 2 compared, 0 with mismatches."));

        TerrainEditShadow.On.Value = false;
        log = Host.Run("--dir", game, "--frames", "120");
        // With the comparison off, the edits must replay natively and never fall back.
        Assert.DoesNotContain(log, l => l.Contains("fell back"));
        // Cell (10, 12) of the tile at the origin: raised 1.5 and lowered 0.5, each with a quarter more smoothing, painted green last.
        var tile = Heightmap.FindHeightmap(Vector3.zero);
        // The heights are stored row by row, 33 to a row, so cell (10, 12) is index 12 * 33 + 10 =
        // 406, and it must sit 1 + 0.25 above the generated ground.
        Assert.Equal(WorldGenerator.instance.GetHeight(-12, -8) + (1f + .25f), tile.m_heights[12 * 33 + 10]);
        var px = tile.m_paintMask.GetPixels32()[12 * tile.m_paintMask.width + 10];
        // The paint mask pixel at row 12, column 10 must be pure green with full alpha.
        Assert.Equal((0, 255, 0, 255), (px.r, px.g, px.b, px.a));
    }

    [Fact]
    public void PredictivePreloadStartsTheSoonestArrivalsFirst()
    {
        Host.Run("--dir", Game("predict"), "--frames", "1");
        var player = Player.m_localPlayer.transform;
        // Each frame moves the player 20/60 m east, which is 20 m/s at 60 frames a second.
        void Walk(int frames) { for (int i = 0; i < frames; i++) { player.position += new Vector3(20f / 60, 0, 0); Frames(1); } }
        Walk(60);   // heading east at 20 m/s; the first batch (the world's three places) is loaded

        // Thirteen new places, one more than a tick starts: eleven close by, one far ahead, one nearer but behind.
        var places = ZoneSystem.instance.m_locationInstances;
        // Registers a place at zone (50 + i, 50) whose prefab is a soft reference held in the
        // bundle under id 500 + i.
        SoftReference<GameObject> Add(int i, float x, float z)
        {
            var go = new GameObject("place" + i);
            var prefab = Bundle.Add(500 + (uint)i, go);
            places[new Vector2s(50 + i, 50)] = new ZoneSystem.LocationInstance
            {
                m_location = new ZoneSystem.ZoneLocation { m_prefabName = go.name, m_prefab = prefab },
                m_position = new Vector3(x, 0, z),
            };
            return prefab;
        }
        // Behind at x = -260 and ahead at x = 400, while the eleven close ones sit at x = 0 with z
        // from 20 to 120.
        var behind = Add(0, -260, 0);
        var ahead = Add(1, 400, 0);
        for (int i = 2; i < 13; i++) Add(i, 0, 10 * i);

        // Walks at most 40 more frames until the place ahead loads.
        for (int i = 0; i < 40 && !ahead.IsLoaded; i++) Walk(1);
        Assert.True(ahead.IsLoaded);
        // The place behind must still be unloaded at that point.
        Assert.False(behind.IsLoaded);
        Walk(40);
        // It loads within the following 40 frames.
        Assert.True(behind.IsLoaded);
    }

    [Fact]
    public void LagCompensationDropsAHitItsJudgeCallsADodge()
    {
        Host.Run("--dir", Game("lag"), "--frames", "120");
        var player = Player.m_localPlayer;
        // The ZDO of the first live Greyling.
        var greyling = Character.GetAllCharacters().First(c => c && c.name == "Greyling").m_nview.GetZDO();
        greyling.SetOwner(StandInWorld.PeerA);   // a creature another player runs
        HitData Hit() => new HitData { m_damage = 10, m_point = player.transform.position + Vector3.up, m_hitType = HitData.HitType.EnemyHit, m_attacker = greyling.m_uid };

        // The dodge lasts 12 frames and ends 8 frames, about 0.13 s, before the hit. A rewind of
        // 0.04 + 0.04 + 0.1 = 0.18 s lands inside it.
        player.m_dodging = true;
        Frames(12);
        player.m_dodging = false;
        Frames(8);
        // Rewound by the round trip (40 ms each way) plus 0.1 s: the player was still dodging then.
        player.Damage(Hit());
        // The hit is dropped by the mod before the game sees it: no hit, no dodge counted by the
        // game, and health stays at 100.
        Assert.Equal((0, 0, 100f), (player.m_hits, player.m_dodged, player.m_health));

        // After 60 more frames, the rewound time falls well after the dodge.
        Frames(60);
        player.Damage(Hit());
        // This time the hit lands and takes 10 health.
        Assert.Equal((1, 90f), (player.m_hits, player.m_health));
    }
}
