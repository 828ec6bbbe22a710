/*
 * Speeds up dungeon generation. Before the game tests a candidate room exactly against the rooms
 * already placed, the room's bounding sphere is compared with theirs: when it is clear of all of
 * them, the boxes cannot overlap either, so the answer "no collision" is given without the exact
 * test. Anything near another room goes through the game's own test, so the same dungeon comes out.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
  public static class DungeonCheck
  {
    public static ConfigEntry<bool> On;

    public static void Init(ConfigFile c)
    {
      On = c.Bind("World", "Faster dungeon generation", false,
                  "Rooms clearly apart skip the exact overlap test when a dungeon is first made. The same dungeon comes out.");
    }

    // Half the room box's diagonal: the sphere around its centre holds the box however it turns.
    static float Radius(Room r) => new Vector3(r.m_size.x, r.m_size.y, r.m_size.z).magnitude * .5f;

    [HarmonyPatch(typeof(DungeonGenerator), "TestCollision")]
    static class Overlap
    {
      static bool Prefix(Room room, Vector3 pos, ref bool __result)
      {
        if (!On.Value) return true;
        try
        {
          float r = Radius(room);
          foreach (var p in DungeonGenerator.m_placedRooms)
          {
            float reach = r + Radius(p);
            if ((p.transform.position - pos).sqrMagnitude <= reach * reach) return true;
          }
          __result = false;
          return false;
        }
        catch { return true; }
      }
    }
  }
}
