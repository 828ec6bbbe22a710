using System.Linq;
using BrileRio;
using UnityEngine;
using Xunit;

/// <summary>The own classes of issue 5 in the host on a client, each turned on and off live.</summary>
public class EffectTests
{
    [Fact]
    public void EffectFilterHidesSmokeAndTheChosenDust()
    {
        Client.Run("effects");
        // Smoke must exist before hiding, so that a count of zero later comes from the filter.
        Assert.True(Smoke.GetTotalSmoke() > 0);
        EffectFilter.HideSmoke.Value = EffectFilter.HideBuildDust.Value = true;
        // 600 frames give the puffs already present time to go.
        Client.Frames(600);
        Assert.Equal(0, Smoke.GetTotalSmoke());
        GameObject Vfx(string name) { var g = new GameObject(name); g.AddComponent<ParticleSystem>(); return g; }
        var made = new EffectList { m_effectPrefabs = new[] { Vfx("vfx_Place_wood_wall"), Vfx("vfx_tree_hit") } }.Create(Vector3.zero, Quaternion.identity);
        // Only the chosen dust is hidden: the wall placement effect does not play, while the tree
        // hit effect still plays.
        Assert.Equal(new[] { false, true }, made.Select(g => g.GetComponent<ParticleSystem>().isPlaying));
        EffectFilter.HideSmoke.Value = false;
        Client.Frames(60);
        // Smoke returns within 60 frames of turning HideSmoke off.
        Assert.True(Smoke.GetTotalSmoke() > 0);
    }

    [Fact]
    public void DecorCullHidesFarSmallPiecesAndShowsThemAgain()
    {
        Client.Run("decor");
        var pieces = Client.Of<MeshRenderer>("wood_pole").Concat(Client.Of<MeshRenderer>("wood_wall")).ToArray();
        Client.Toggle(DecorCull.On, () =>
        {
            // Ten pieces are hidden.
            Assert.Equal(10, DecorCull.HiddenCount);
            // Walls always stay on, and poles stay on only where x > 0, so the hidden ones are the
            // poles on the other side.
            Assert.Equal(pieces.Select(r => r.name == "wood_wall" || r.transform.position.x > 0), pieces.Select(r => r.enabled));
        }, () => Assert.All(pieces, r => Assert.True(r.enabled)), 40);
    }

    [Fact]
    public void FireSmokeCapsPuffsFarthestFirstAndThinsFireParticles()
    {
        Client.Run("smoke");
        FireSmoke.MaxSmoke.Value = 5;
        FireSmoke.SmokeIgnoreEachOther.Value = FireSmoke.FewerParticles.Value = true;
        var fires = Client.Of<ParticleSystem>("fire_pit");
        Client.Toggle(FireSmoke.LimitSmoke, () =>
        {
            var puffs = Client.All<Smoke>();
            // With a cap of 5, up to two puffs over the cap are allowed, and at least one must
            // remain.
            Assert.InRange(puffs.Length, 1, 5 + 2);
            // At most one puff past x = 50 may remain, so the farthest puffs are the ones removed
            // first.
            Assert.True(puffs.Count(p => p.transform.position.x > 50) <= 1);
            // The puffs' layer must ignore collisions with itself while SmokeIgnoreEachOther is
            // on.
            Assert.True(Physics.GetIgnoreLayerCollision(puffs[0].gameObject.layer, puffs[0].gameObject.layer));
            Assert.All(fires, f => Assert.Equal(5f, f.emission.rateOverTimeMultiplier));
            // These are turned off inside the on check, so the off check also shows that they undo
            // their changes.
            FireSmoke.SmokeIgnoreEachOther.Value = FireSmoke.FewerParticles.Value = false;
        }, () =>
        {
            // With the cap off, more than 30 puffs build up over 600 frames.
            Assert.True(Smoke.GetTotalSmoke() > 30);
            Assert.False(Physics.GetIgnoreLayerCollision(0, 0));
            Assert.All(fires, f => Assert.Equal(10f, f.emission.rateOverTimeMultiplier));
        }, 600);
    }

    [Fact]
    public void DropMergePoursNewDropsIntoNearbyStacksUpToTheStackSize()
    {
        Client.Run("drops");
        int[] Stacks() => Client.Of<ItemDrop>("Wood").Select(d => d.m_itemData.m_stack).OrderByDescending(n => n).ToArray();
        DropMerge.On.Value = true;
        Client.Place("Wood", new Vector3(3.5f, 0, 3.5f)).Set("stack", 45);
        Client.Frames(3);
        // The new 45 fill one nearby stack to 50 and pour the rest into another. The totals show
        // it: 85 after merging, minus the new 45, leaves 40 that were already lying there, and the
        // new drop itself is gone.
        Assert.Equal(new[] { 50, 15, 10, 10 }, Stacks());
        DropMerge.On.Value = false;
        Client.Place("Wood", new Vector3(3.5f, 0, 3.5f));
        Client.Frames(3);
        // With merging off, the new drop stays on its own as a fifth stack of 10.
        Assert.Equal(new[] { 50, 15, 10, 10, 10 }, Stacks());
    }

    [Fact]
    public void DungeonCheckSkipsExactTestsForRoomsClearlyApartWithTheSameDungeon()
    {
        Client.Run("dungeon", 3);
        var location = ZoneSystem.instance.m_locations[0].m_prefab;
        location.Load();
        var gen = location.Asset.GetComponent<DungeonGenerator>();
        (string rooms, int tests) Make()
        {
            // The static count is reset before each generation, so each result holds only that
            // run's exact tests.
            DungeonGenerator.m_exactTests = 0;
            gen.Generate(7, 12);
            return (string.Join(" ", DungeonGenerator.m_placedRooms.Select(r => r.transform.position)), DungeonGenerator.m_exactTests);
        }
        var game = Make();
        DungeonCheck.On.Value = true;
        var fast = Make();
        // The same arguments must place the same rooms with or without the check.
        Assert.Equal(game.rooms, fast.rooms);
        // The check must save some exact tests, yet still run at least one.
        Assert.InRange(fast.tests, 1, game.tests - 1);
    }
}
