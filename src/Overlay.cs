/*
 * When toggled by the overlay key, rebuilds a rich-text status report once a second and draws it
 * in a sized dark box at the top left. It also writes the report, stripped of tags, to the log
 * every ten seconds. The report reads counters published by the other features and scans all
 * renderers and lights itself. While the overlay is closed, nothing is captured or built. Wear
 * timings arrive through NoteWear, which holds the worst value of each second for display.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio
{
  // Diagnostics on screen and in the log: frame rate (average, so the value is readable), CPU and GPU
  // time per frame, how many pieces exist, how many renderers exist and how many of those the cameras
  // can actually see, light count, the live dials and toggles, and how much smoke the fires are making
  // combined. None of it touches the game; the overlay key turns the board off again.
  public class Overlay : MonoBehaviour
  {
    bool open;
    readonly FrameTiming[] timings = new FrameTiming[1];
    /// <summary>
    /// Seed for the smoothed frame rate; the first readings drift from 60 toward the real rate.
    /// </summary>
    float fpsAvg = 60f;

    float countAt;
    float logAt;
    string text = "";

    // Wear updater cost. The worst of each second is shown, so a spike stays visible long enough
    // to read.
    public static double WearUpdaterMs;
    static double wearMax, wearShown;
    static float wearResetAt;
    public static void NoteWear(double ms)
    {
      // The worst value seen is published once more than a second has passed since the last
      // publish, then tracking starts over; the sample that triggers the publish is already
      // counted in it.
      if (ms > wearMax) wearMax = ms;
      if (Time.unscaledTime > wearResetAt) { wearShown = wearMax; wearMax = 0; wearResetAt = Time.unscaledTime + 1f; }
    }

    GUIStyle style;
    Texture2D panel;

    static Overlay instance;
    void Awake() { instance = this; }

    // Opens the overlay without the key.
    public static void ForceOpen() { if (instance != null) instance.open = true; }

    void Update()
    {
      // Setting logAt to 0 makes the first pass after opening log straight away.
      if (RuneheimCore.RhKeys.Fired(Plugin.OverlayKey)) { open = !open; logAt = 0f; }
      if (!open) return;

      // Timings have to be captured each frame for GetLatestTimings to have data, and this happens
      // only while the overlay is open.
      FrameTimingManager.CaptureFrameTimings();
      // Each frame moves the average 5% toward the current rate: at a 60 fps average, one 30 fps
      // frame gives 58.5. The floor on delta time avoids dividing by zero.
      fpsAvg = Mathf.Lerp(fpsAvg, 1f / Mathf.Max(0.0001f, Time.unscaledDeltaTime), 0.05f);

      if (Time.unscaledTime >= countAt)
      {
        countAt = Time.unscaledTime + 1f;
        text = Build();
      }
      if (Time.unscaledTime >= logAt)
      {
        logAt = Time.unscaledTime + 10f;
        // The non-greedy pattern strips each rich-text tag such as <b> separately, and line breaks
        // become separators so each log entry stays on one line.
        Plugin.Log.LogInfo("Overlay: " + Regex.Replace(text, "<.*?>", "").Replace("\r", "").Replace("\n", " | "));
      }
    }

    string Build()
    {
      var r = new StringBuilder();
      // Frame time is derived from the average: 50 fps shows 20.0 ms.
      r.AppendLine("<b>BrileRio</b>   " + fpsAvg.ToString("0") + " fps   " + (1000f / fpsAvg).ToString("0.0") + " ms");
      // The CPU/GPU line appears only when a timing came back with a CPU time; a GPU time of zero
      // is shown as n/a.
      if (FrameTimingManager.GetLatestTimings(1, timings) > 0 && timings[0].cpuFrameTime > 0)
        r.AppendLine("CPU " + timings[0].cpuFrameTime.ToString("0.0") + " ms   GPU " + (timings[0].gpuFrameTime > 0 ? timings[0].gpuFrameTime.ToString("0.0") + " ms" : "n/a"));

      var instances = WearNTear.GetAllInstances();
      int cast = 0, visible = 0, renderers = 0;
      foreach (var rend in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
      {
        if (!rend.enabled) continue;
        renderers++;
        if (!rend.isVisible) continue;
        visible++;
        if (rend.shadowCastingMode != ShadowCastingMode.Off) cast++;
      }
      int lights = 0, shadowed = 0;
      foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
      {
        if (!l.enabled || !l.isActiveAndEnabled) continue;
        lights++;
        if (l.shadows != LightShadows.None) shadowed++;
      }
      r.AppendLine("Pieces " + instances.Count + "   renderers " + renderers + " (visible " + visible + ", casting shadows " + cast + ")");
      r.AppendLine("Lights " + lights + " (" + shadowed + " with shadows)   piece shadows " + (Plugin.ShadowCullOn.Value ? "to " + Plugin.ShadowDistance.Value.ToString("0") + " m" : "vanilla") + "   wear cycle " + (Plugin.WearCycle.Value > 0 ? Plugin.WearCycle.Value.ToString("0") + " s" : "vanilla"));
      r.AppendLine("Wear updater " + WearUpdaterMs.ToString("0.00") + " ms (worst this second " + wearShown.ToString("0.00") + ")   smoothing " + WearSmoothing.LastFrameMs.ToString("0.00") + " ms (worst " + WearSmoothing.ShownMax.ToString("0.00") + ")" + (Plugin.SmoothWear.Value ? "" : "   [smoothing off]"));
      if (Plugin.CombineMeshes.Value)
      {
        r.AppendLine("Combined: " + Combiner.CombinedPieces + " pieces in " + Combiner.Areas + " areas, " + Combiner.Meshes + " meshes replace " + Combiner.HiddenRenderers + " renderers   rebuilds " + Combiner.Rebuilds);
        if (Combiner.Skipped.Count > 0)
        {
          r.AppendLine("Not combined (most first):");
          int shown = 0;
          // Only the eight largest skip counts are listed, biggest first.
          foreach (var s in Combiner.Skipped.OrderByDescending(x => x.Value))
          {
            if (shown++ >= 8) break;
            r.AppendLine("   " + s.Value.ToString().PadLeft(6) + "  " + s.Key);
          }
        }
      }
      else r.AppendLine("Combined meshes: off");

      var extra = new System.Collections.Generic.List<string>();
      if (LightLimiter.On.Value) extra.Add(LightLimiter.ShadowsLimited ? "lights " + LightLimiter.MaxLights.Value + "/" + LightLimiter.MaxShadows.Value + " shadows" : "lights " + LightLimiter.MaxLights.Value);
      if (DecorCull.On.Value) extra.Add("small pieces hidden " + DecorCull.HiddenCount);
      if (FireSmoke.LimitSmoke.Value) extra.Add("smoke " + Smoke.GetTotalSmoke() + "/" + FireSmoke.MaxSmoke.Value);
      if (AiThrottle.On.Value) extra.Add("AI throttled " + AiThrottle.Throttled);
      if (AnimThrottle.On.Value) extra.Add("animations throttled " + AnimThrottle.Throttled);
      if (IdlePhysics.On.Value) extra.Add("resting " + IdlePhysics.Resting);
      if (SpreadLoading.On.Value && SpreadLoading.Waiting > 0) extra.Add("loading " + SpreadLoading.Waiting);
      if (ClothCull.On.Value) extra.Add("cloth paused " + ClothCull.Paused);
      // The features line is left out when nothing was added to it.
      if (extra.Count > 0) r.AppendLine(string.Join("   ", extra));
      string serverLine = ServerSim.ClientLine();
      if (serverLine != null) r.AppendLine(serverLine);
      r.Append("<size=11>" + Plugin.OverlayKey.Value + " closes</size>");
      return r.ToString();
    }

    void OnGUI()
    {
      if (!open || string.IsNullOrEmpty(text)) return;
      // The style is built once, inside OnGUI, because GUI.skin can only be read during GUI calls.
      if (style == null)
      {
        panel = new Texture2D(1, 1);
        panel.SetPixel(0, 0, new Color(0.06f, 0.06f, 0.08f, 1f));
        panel.Apply();
        style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, richText = true, fontSize = 13, padding = new RectOffset(10, 10, 8, 8), wordWrap = false };
        style.normal.textColor = new Color(0.92f, 0.92f, 0.92f);
        style.normal.background = panel;
      }
      // The box is sized to the text on every draw; word wrap is off, so CalcSize measures each
      // line at full width.
      Vector2 s = style.CalcSize(new GUIContent(text));
      GUI.Box(new Rect(12, 12, s.x, s.y), text, style);
    }
  }
}
