/*
 * Tells the combiner whether the far-lands mod is loaded. That mod draws distant building pieces
 * itself, switching the real ones off far away, so combined areas follow it instead of culling
 * themselves by distance.
 */
using BepInEx.Bootstrap;

namespace BrileRio
{
  static class FarLandsCompat
  {
    public static bool OwnsFarPieces => Chainloader.PluginInfos.ContainsKey("ru.ivest.farlands");
  }
}
