// Stand-in for the game's world load: the game's scene objects (network, zones, terrain builder,
// dungeon database, HUD, lights, grass, updaters, camera), the prefabs of a small world, and its
// network objects: a village of pieces (a few standing on each other), creatures (one a boss), ships, floating barrels, crops,
// smelters, fires, item drops, locations with dungeon rooms. A client has a local player; a
// dedicated server has two connected player peers that the host moves.
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

namespace StandIn
{
    public static class StandInWorld
    {
        public const long ServerId = 1, ClientId = 2, PeerA = 3, PeerB = 4;
        public static GameObject Root;
        static readonly List<GameObject> prefabs = new List<GameObject>();

        static Mesh Cube(float s)
        {
            var m = new Mesh { name = "cube" };
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) == 0 ? -s : s, (i & 2) == 0 ? 0 : 2 * s, (i & 4) == 0 ? -s : s));
            m.vertices = v.ToArray();
            m.SetIndices(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, MeshTopology.Triangles, 0);
            return m;
        }

        /// <summary>A detailed model: a wavy n×n grid of quads of side s, two triangles each.</summary>
        static Mesh Grid(int n, float s)
        {
            var m = new Mesh { name = "grid" };
            var v = new List<Vector3>(); var idx = new List<int>();
            for (int j = 0; j <= n; j++) for (int i = 0; i <= n; i++) v.Add(new Vector3(i * s, s * Mathf.Sin(i * .4f) * Mathf.Cos(j * .4f), j * s));
            for (int j = 0; j < n; j++) for (int i = 0; i < n; i++) { int a = j * (n + 1) + i; idx.AddRange(new[] { a, a + n + 1, a + 1, a + 1, a + n + 1, a + n + 2 }); }
            m.vertices = v.ToArray();
            m.SetIndices(idx.ToArray(), MeshTopology.Triangles, 0);
            return m;
        }

        /// <summary>An inactive prefab named name with the components of kinds, a mesh when size is above 0.</summary>
        static GameObject Prefab(string name, float size, params System.Type[] kinds)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (size > 0)
            {
                go.AddComponent<MeshFilter>().sharedMesh = Cube(size);
                go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Custom/Piece")) };
            }
            go.AddComponent<ZNetView>();
            foreach (var k in kinds) go.AddComponent(k);
            prefabs.Add(go);
            return go;
        }

        static void Place(string prefab, Vector3 at, ZDO.ObjectType type = ZDO.ObjectType.Default)
        {
            var z = ZDOMan.instance.CreateNewZDO(at, ZNetScene.Hash(prefab));
            z.Type = type;
        }

        public static void Load(bool server)
        {
            prefabs.Clear();
            Bundle.Clear();
            DungeonGenerator.m_placedRooms.Clear();
            ZNet.Dedicated = server;
            new ZDOMan(server ? ServerId : ClientId);
            new ZRoutedRpc();
            new WorldGenerator(1234);
            HeightmapBuilder.instance?.Dispose();
            new HeightmapBuilder();
            ZoneSystem.SavedEdits.Clear();
            ZoneSystem.SavedEdits[new Vector2s(0, 0)] = tc => { tc.Edit(32, new Vector2Int(10, 12), 3, 1.5f, new Color(1, 0, 0, 1)); tc.Edit(32, new Vector2Int(12, 12), 2, -0.5f, new Color(0, 1, 0, 1)); };
            ZoneSystem.SavedEdits[new Vector2s(1, 0)] = tc => tc.Edit(32, new Vector2Int(30, 2), 4, 2f, new Color(0, 0, 1, 1));

            var piece = Prefab("wood_wall", 1f, typeof(Piece), typeof(WearNTear));
            Prefab("wood_pole", 0.2f, typeof(Piece), typeof(WearNTear));
            Prefab("Greyling", 0.5f, typeof(Character), typeof(BaseAI), typeof(Animator));
            Prefab("Eikthyr", 2f, typeof(Character), typeof(BaseAI)).GetComponent<Character>().m_boss = true;
            Prefab("Karve", 3f, typeof(Rigidbody), typeof(Ship), typeof(Cloth));
            Prefab("barrel", 0.5f, typeof(Rigidbody), typeof(Floating));
            Prefab("sapling_carrot", 0.2f, typeof(Plant), typeof(Pickable));
            Prefab("smelter", 1f, typeof(Smelter));
            // Another mod's decoration: detailed, with no far-away models of its own.
            Prefab("mod_statue", 1f, typeof(Piece)).GetComponent<MeshFilter>().sharedMesh = Grid(28, .1f);
            var fire = Prefab("fire_pit", 1f, typeof(Fireplace), typeof(ParticleSystem), typeof(Light), typeof(LightLod));
            fire.GetComponent<Light>().shadows = LightShadows.Soft;
            var wood = Prefab("Wood", 0.2f, typeof(ItemDrop)).GetComponent<ItemDrop>();
            wood.m_itemData.m_shared.m_maxStackSize = 50;
            wood.m_itemData.m_stack = 10;
            var smoke = new GameObject("smoke_puff"); smoke.SetActive(false); smoke.AddComponent<ParticleSystem>(); smoke.AddComponent<Smoke>();
            fire.GetComponent<Fireplace>().m_smokeEffects.m_effectPrefabs = new[] { smoke };
            var player = Prefab("Player", 0.5f, typeof(Player));

            Root = new GameObject("_GameMain");
            Root.SetActive(false);
            Root.AddComponent<ZNet>();
            Root.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            var zs = Root.AddComponent<ZoneSystem>();
            var db = Root.AddComponent<DungeonDB>();
            for (uint i = 0; i < 3; i++)
            {
                var location = new GameObject("Crypt" + i); location.SetActive(false);
                var gen = location.AddComponent<DungeonGenerator>();
                var room = new GameObject("crypt_room" + i); room.SetActive(false);
                room.AddComponent<Room>().m_size = new Vector3Int(8, 6, 8);
                var r = Bundle.Add(100 + i, room);
                gen.m_rooms.Add(r);
                db.AddRoom(new DungeonDB.RoomData { m_prefab = r });
                zs.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = location.name, m_prefab = Bundle.Add(10 + i, location) });
            }
            Root.AddComponent<Game>();
            Root.AddComponent<MonoUpdaters>();
            Root.AddComponent<WearNTearUpdater>().m_ashlandsWearTexture = new Texture2D(4, 4);
            if (!server)
            {
                var hud = Root.AddComponent<Hud>();
                hud.m_loadingScreen = new GameObject("LoadingScreen").AddComponent<CanvasGroup>();
                hud.m_loadingScreen.alpha = 0f;
                hud.m_loadingScreen.gameObject.SetActive(false);
                var sun = new GameObject("Sun").AddComponent<Light>();
                Root.AddComponent<EnvMan>().m_dirLight = sun;
                Root.AddComponent<ClutterSystem>();
                var cam = new GameObject("Main Camera") { tag = "MainCamera" };
                cam.AddComponent<Camera>();
                cam.AddComponent<UpscaledFrameBuffer>();
                cam.transform.position = new Vector3(0, 2, -5);
            }

            // The world's objects: a village around the spawn point, creatures near and far.
            for (int i = 0; i < 30; i++) Place(i % 3 == 0 ? "wood_pole" : "wood_wall", new Vector3(10 + 2 * (i % 6), 0, 10 + 2 * (i / 6)), ZDO.ObjectType.Solid);
            for (int i = 0; i < 30; i++) Place(i % 3 == 0 ? "wood_pole" : "wood_wall", new Vector3(-90 + 2 * (i % 6), 0, 60 + 2 * (i / 6)), ZDO.ObjectType.Solid);
            // Walls standing on each other: each holds up the next, with less support the higher it stands.
            for (int i = 0; i < 4; i++) Place("wood_wall", new Vector3(24, 2 * i, 10), ZDO.ObjectType.Solid);
            for (int i = 0; i < 6; i++) Place("Greyling", new Vector3(5 + i, 0, -5));
            for (int i = 0; i < 6; i++) Place("Greyling", new Vector3(100 + i, 0, 90));
            Place("Eikthyr", new Vector3(110, 0, 100));
            Place("Karve", new Vector3(-20, 0, -20)); Place("Karve", new Vector3(120, 0, -120));
            Place("barrel", new Vector3(-22, 0, -18)); Place("barrel", new Vector3(125, 0, -110));
            for (int i = 0; i < 4; i++) { Place("sapling_carrot", new Vector3(20 + i, 0, 0)); Place("sapling_carrot", new Vector3(110 + i, 0, 40)); }
            Place("smelter", new Vector3(15, 0, 5)); Place("smelter", new Vector3(115, 0, 60));
            Place("fire_pit", new Vector3(12, 0, 4)); Place("fire_pit", new Vector3(118, 0, 70));
            for (int i = 0; i < 4; i++) Place("Wood", new Vector3(3 + 0.5f * i, 0, 3));

            Root.SetActive(true);
            if (server)
            {
                ZNet.instance.AddPeer(new ZNetPeer(PeerA, new Vector3(0, 0, 0)));
                ZNet.instance.AddPeer(new ZNetPeer(PeerB, new Vector3(100, 0, 80)));
            }
            else
            {
                var p = Object.Instantiate(player);
                p.name = "Player";
                p.SetActive(true);
                Player.m_localPlayer = p.GetComponent<Player>();
                ZNet.instance.SetReferencePosition(p.transform.position);
            }
        }

        /// <summary>Ends the world as leaving it does: the network and the builder thread go.</summary>
        public static void Unload()
        {
            HeightmapBuilder.instance?.Dispose();
            if (Root != null) Object.DestroyImmediate(Root);
        }
    }
}
