/*
 * Every two real seconds, switches on Unity's mipmap streaming for all cameras with the configured
 * memory budget. It saves the quality settings it found first and writes them back when turned
 * off. The count of streaming textures is logged once per switch-on, after the local player
 * exists.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace BrileRio
{
  // Keeps full-resolution texture detail only for the textures currently in view, within a memory
  // budget - for cards with little video memory. Only textures that support streaming take part;
  // switching it off puts the previous settings back.
  public class MipStreaming : MonoBehaviour
  {
    public static ConfigEntry<bool> On;
    public static ConfigEntry<int> BudgetMb;

    bool applied;
    bool savedActive, savedAll;
    float savedBudget;
    float next;
    bool reported;

    public static void Init(ConfigFile c)
    {
      On       = c.Bind("Rendering", "Texture streaming", false,
                        "Video memory holds only the texture detail you can see (for graphics cards short on memory). Works on the game's textures that support it.");
      BudgetMb = c.Bind("Rendering", "Texture memory budget (MB)", 2048,
                        new ConfigDescription("Video memory textures may use while streaming.", new AcceptableValueRange<int>(512, 8192)));
    }

    void Update()
    {
      if (Time.unscaledTime < next) return;
      // Unscaled time keeps the two-second pace even when the time scale is zero.
      next = Time.unscaledTime + 2f;

      if (!On.Value)
      {
        // Nothing was changed, so there is nothing to restore.
        if (!applied) return;
        QualitySettings.streamingMipmapsActive = savedActive;
        QualitySettings.streamingMipmapsAddAllCameras = savedAll;
        QualitySettings.streamingMipmapsMemoryBudget = savedBudget;
        // Clearing reported makes the next switch-on log its count again.
        applied = false; reported = false;
        return;
      }

      if (!applied)
      {
        // These are saved only on first application, so the values restored are the ones from
        // before streaming was taken over.
        savedActive = QualitySettings.streamingMipmapsActive;
        savedAll = QualitySettings.streamingMipmapsAddAllCameras;
        savedBudget = QualitySettings.streamingMipmapsMemoryBudget;
        applied = true;
      }
      QualitySettings.streamingMipmapsAddAllCameras = true;
      if (!QualitySettings.streamingMipmapsActive) QualitySettings.streamingMipmapsActive = true;
      // The budget is written only when it differs, so the same value isn't set again every two
      // seconds.
      if (!Mathf.Approximately(QualitySettings.streamingMipmapsMemoryBudget, BudgetMb.Value))
        QualitySettings.streamingMipmapsMemoryBudget = BudgetMb.Value;
      if (!reported && Player.m_localPlayer != null)
      {
        reported = true;
        Plugin.Log.LogInfo("Texture streaming on: " + Texture.streamingTextureCount + " textures stream (of those loaded), budget " + BudgetMb.Value + " MB.");
      }
    }
  }
}
