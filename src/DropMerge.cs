/*
 * Merges item drops as they start: a new drop of a stackable item pours its stack into drops of
 * the same item and quality lying within 2.5 m that have room, up to the item's stack size, and is
 * removed once empty. Both drops must be owned here, so only one machine changes them. Every drop
 * that is kept is remembered, so later drops can merge into it.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BrileRio
{
  public static class DropMerge
  {
    public static ConfigEntry<bool> On;

    static readonly List<ItemDrop> drops = new List<ItemDrop>();

    public static void Init(ConfigFile c)
    {
      On = c.Bind("Item drops", "Merge nearby drops", false,
                  "Stacks of the same item lying within 2.5 m of each other merge into one drop, up to the item's stack size.");
    }

    static bool Owned(ItemDrop d)
    {
      var nv = d.GetComponent<ZNetView>();
      return nv != null && nv.IsValid() && nv.IsOwner();
    }

    [HarmonyPatch(typeof(ItemDrop), "Start")]
    static class Drops
    {
      static void Postfix(ItemDrop __instance)
      {
        drops.RemoveAll(d => d == null);
        bool merged = false;
        try { merged = On.Value && Merge(__instance); } catch { }
        if (!merged) drops.Add(__instance);
      }
    }

    // True when the drop was used up and removed.
    static bool Merge(ItemDrop d)
    {
      var item = d.m_itemData;
      int max = item.m_shared.m_maxStackSize;
      if (max <= 1 || !Owned(d)) return false;
      string name = Utils.GetPrefabName(d.gameObject);
      var pos = d.transform.position;
      bool moved = false;
      foreach (var o in drops)
      {
        var oi = o.m_itemData;
        if (o == d || oi.m_stack >= max || oi.m_quality != item.m_quality
            || (o.transform.position - pos).sqrMagnitude > 2.5f * 2.5f
            || Utils.GetPrefabName(o.gameObject) != name || !Owned(o)) continue;
        int n = Mathf.Min(max - oi.m_stack, item.m_stack);
        oi.m_stack += n;
        item.m_stack -= n;
        o.Save();
        moved = true;
        if (item.m_stack <= 0)
        {
          ZNetScene.instance.Destroy(d.gameObject);
          return true;
        }
      }
      if (moved) d.Save();
      return false;
    }
  }
}
