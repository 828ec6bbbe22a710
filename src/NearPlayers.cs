/*
 * Gives the squared distance from a position to the nearest player. Players are the local player,
 * plus the reference position of every ready peer on a dedicated server. The list is rebuilt at
 * most once per frame and shared by every caller.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio
{
  // Every self-throttling feature here needs to know where players are: you, plus on a dedicated
  // server every other connected player too (so someone else's area is not treated as far away).
  // One scan per frame, shared by everything.
  static class NearPlayers
  {
    // Server-only runs have no graphics device (SystemInfo type Null) - several Unity rendering calls
    // need one.
    public static bool IsServerOnly => SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    static readonly List<Vector3> points = new List<Vector3>();
    static int frame = -1;

    static List<Vector3> Points
    {
      get
      {
        // Later calls in the same frame reuse the list built by the first call.
        if (frame == Time.frameCount) return points;
        frame = Time.frameCount;
        points.Clear();
        if (Player.m_localPlayer != null) points.Add(Player.m_localPlayer.transform.position);
        var zn = ZNet.instance;
        if (zn != null && zn.IsDedicated())
          foreach (var peer in zn.GetPeers())
            if (peer != null && peer.IsReady()) points.Add(peer.GetRefPos());
        return points;
      }
    }

    public static bool Any => Points.Count > 0;

    public static float SqrDistance(Vector3 pos)
    {
      // With no players this stays float.MaxValue, so callers check Any first.
      float best = float.MaxValue;
      foreach (var p in Points) { float d = (p - pos).sqrMagnitude; if (d < best) best = d; }
      return best;
    }
  }
}
