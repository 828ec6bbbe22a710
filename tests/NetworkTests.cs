using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using BrileRio;
using StandIn;
using UnityEngine;
using Xunit;
using static Client;

/// <summary>The multiplayer jobs: a dedicated server with peers 3 and 4, a client of a server.</summary>
public class NetworkTests
{
    static ZDO At(Vector3 p) => ZDOMan.instance.All.First(z => z.GetPosition() == p);

    [Fact]
    public void ServerSimulatesAroundEveryPlayerAndAnnouncesIt()
    {
        int before = ManualLogSource.Lines.Length;
        Host.Run("--server", "--dir", Game("serversim", "[Server simulation]\nEnabled = true\n"), "--frames", "1");
        foreach (var z in ZDOMan.instance.All) z.SetOwner(0);   // as loaded from the save: nobody's
        Frames(400);
        Assert.Contains(ManualLogSource.Lines.Skip(before), l => l.Contains("Server simulation: ") && l.Contains("2 player(s)"));
        Assert.Contains(ZRoutedRpc.instance.Sent, s => s.name == "RR_ServerSim" && (bool)s.arg);
        // Creatures by peer 3 (origin) and by peer 4 (100, 0, 80) are loaded and run by the server.
        foreach (var p in new[] { new Vector3(5, 0, -5), new Vector3(100, 0, 90) })
        {
            Assert.Equal(StandInWorld.ServerId, At(p).GetOwner());
            Assert.NotNull(ZNetScene.instance.FindInstance(At(p)));
        }
        Assert.True(ServerSim.TakenCreatures >= 12);
    }

    [Fact]
    public void SmartOwnershipAnswersFromThePlayerAndHandsToTheBestConnection()
    {
        // Client: another player's session counts as near where that player stands.
        Host.Run("--dir", Game("owner-client"), "--frames", "2");
        var other = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"));
        other.transform.position = new Vector3(300, 0, 300);
        other.SetActive(true);
        other.GetComponent<ZNetView>().GetZDO().SetOwner(7);
        Assert.True(ZDOMan.instance.IsInPeerActiveArea(new Vector3(310, 0, 290), 7));
        Assert.False(ZDOMan.instance.IsInPeerActiveArea(new Vector3(0, 0, 0), 7));

        // Server: peer 3 (200 ms) holds a creature peer 4 (30 ms) also has in range; the release pass moves it.
        Host.Run("--server", "--dir", Game("owner-server"), "--frames", "1");
        foreach (var (uid, rtt) in new[] { (StandInWorld.PeerA, 200), (StandInWorld.PeerB, 30) })
        {
            var character = ZDOMan.instance.CreateNewZDO(new Vector3(5000, 0, 5000), 0);
            character.Set("rr_rtt", rtt);
            ZNet.instance.GetPeer(uid).m_characterID = character.m_uid;
        }
        At(new Vector3(5, 0, -5)).SetOwner(StandInWorld.PeerA);
        Frames(130);
        Assert.Equal(StandInWorld.PeerB, At(new Vector3(5, 0, -5)).GetOwner());
    }

    [Fact]
    public void ServerStreamsTheGroundAndTheClientChecksAndUsesIt()
    {
        // Server: peer 3 asks for the 25 tiles around the origin (16 a request at most); the server builds and sends them.
        Host.Run("--server", "--dir", Game("stream-server"), "--frames", "1");
        for (int from = -2; from <= 2; from += 3)
        {
            var ask = new ZPackage();
            ask.Write(5 * (from < 0 ? 3 : 2));
            for (int y = from; y <= System.Math.Min(2, from + 2); y++)
                for (int x = -2; x <= 2; x++) { var c = ZoneSystem.GetZonePos(new Vector2s(x, y)); ask.Write(c.x); ask.Write(c.z); ask.Write(32); ask.Write(2f); }
            ZRoutedRpc.instance.Deliver(StandInWorld.PeerA, "RR_TileReq", ask);
        }
        var sent = ZRoutedRpc.instance.Sent;
        for (int i = 0; i < 600 && sent.Count(s => s.name == "RR_Tile") < 25; i++) Frames(1);
        var tiles = sent.Where(s => s.name == "RR_Tile").ToList();
        Assert.Equal(25, tiles.Count);
        Assert.All(tiles, t => Assert.Equal(StandInWorld.PeerA, t.target));

        // Client: the tiles arrive; the first 12 are built here too and compared, the rest are used as they are.
        Host.Run("--dir", Game("stream-client"), "--frames", "1");
        int before = ManualLogSource.Lines.Length;
        foreach (var t in tiles) ZRoutedRpc.instance.Deliver(StandInWorld.ServerId, "RR_Tile", t.arg);
        Frames(120);
        Assert.True(ZoneSystem.instance.IsActiveAreaLoaded());
        Assert.Contains(ManualLogSource.Lines.Skip(before), l => l.Contains("the server's ground matches this PC's (12 tiles checked); using it."));
        // 12 built here for the check (a pair of builder threads may both take the last one), the rest used as sent.
        Assert.InRange(HeightmapBuilder.BuiltBy.Values.Sum(), 12, 14);
    }

    [Fact]
    public void LagCompensationKeepsAHistoryAndOffersThePing()
    {
        Host.Run("--dir", Game("lag"), "--frames", "30");
        var player = Player.m_localPlayer.GetComponent<ZNetView>().GetZDO();
        // Offered every 2 s; the stand-in clock starts at 0 each run while the plug-in's next-offer time carries over.
        for (int i = 0; i < 6000 && player.GetInt("rr_rtt", -1) < 0; i++) StandInLoop.Frame(1f / 60f);
        Assert.Equal(ZNet.Ping, player.GetInt("rr_rtt", -1));
        // The samples pushed put the player at the origin a moment ago: a hit 50 m away is out of reach.
        var tuning = new Native.LagTuning { MaxRewind = 0.5f, Jitter = 0.05f, JitterFrac = 0.25f, Height = 1.9f, Radius = 0.5f, ReachSlack = 1.2f };
        Assert.Equal(0, Native.LagJudge(Time.unscaledTimeAsDouble, 0.2f, new Vector3(50, 0, 0), tuning, out var far));
        Assert.Equal(1, far.Ghost);
        Assert.Equal(0, Native.LagJudge(Time.unscaledTimeAsDouble, 0.2f, Player.m_localPlayer.transform.position, tuning, out var near));
        Assert.Equal(0, near.Ghost);
    }

    [Fact]
    public void SettledPiecesSkipTheirSupportRunAndShadowModeChecksThem()
    {
        foreach (bool shadow in new[] { false, true })
        {
            Host.Run("--dir", Game("support", shadow ? "[Shadow mode]\nSettled pieces = true\n" : "[Native systems]\nSkip settled pieces = true\n"), "--frames", "60");
            var pieces = WearNTear.GetAllInstances().Where(w => w).ToList();
            // The world's pieces stand on the ground or on each other.
            Assert.Equal(new[] { 40f, 60f, 80f, 100f }, pieces.Select(w => HarmonyLib.Traverse.Create(w).Field<float>("m_support").Value).Distinct().OrderBy(s => s));
            int ran = pieces.Sum(w => w.m_supportUpdates);
            int before = ManualLogSource.Lines.Length;
            StandInWorld.Unload();
            var summary = ManualLogSource.Lines.Skip(before).LastOrDefault(l => l.Contains("Shadow (settled pieces): ") || l.Contains("Skip settled pieces: ")) ?? "";
            if (shadow)
                Assert.Matches($@"Shadow \(settled pieces\): {ran} support runs, [1-9]\d* would have been skipped, 0 of those differed", summary);
            else
            {
                // Its "ran" counts every call, skipped or not; the game's own code ran for the rest.
                var m = Regex.Match(summary, @"Skip settled pieces: (\d+) support runs skipped, (\d+) ran");
                Assert.True(int.Parse(m.Groups[1].Value) > 0);
                Assert.Equal(int.Parse(m.Groups[2].Value) - int.Parse(m.Groups[1].Value), ran);
            }
        }
    }
}
