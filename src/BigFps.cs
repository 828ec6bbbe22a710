/*
 * Counts frames in Update over half-second windows, turns them into a rate that includes
 * frame-generator output and the upscaler's shown-frame factor, and builds two text lines. OnGUI
 * then draws those lines on a dark panel scaled to the screen height. The two methods share only
 * the cached strings and the shown value. That value stays negative until a first window
 * completes, so nothing is drawn before then or while the option is off.
 */
using BepInEx.Configuration;
using BrileRio.Upscaler;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// An optional large frame-rate counter, drawn through IMGUI. OFF BY DEFAULT.
///
/// Frames are counted over half-second windows. Frames the frame generator produced in
/// the same window are added to the count, and the result is scaled by the driver's
/// shown-frame factor when that is above one. A second line says what renders the 3D view.
/// </summary>
public class BigFps : MonoBehaviour
{
    public static ConfigEntry<bool> On;

    private int frames;
    private float since;
    private int genSeen = -1;
    private float shown = -1f;
    private string fpsText = "";
    private string modeText = "";
    private GUIStyle big, small;
    private Texture2D panel;

    public static void Init(ConfigFile c) => On = c.Bind("Overlay", "Big FPS counter", false,
        "A large frame-rate number in the top-left corner, with what renders the 3D view underneath.");

    private void Update()
    {
        // Resetting here means that after the counter is turned back on, the first window counts
        // no generated frames and the panel waits for a fresh reading.
        if (!On.Value) { shown = -1f; genSeen = -1; return; }
        frames++;
        since += Time.unscaledDeltaTime;
        if (since < 0.5f) return;
        UpscalerNative.FgCounters(out _, out _, out var genNow, out _);
        // The generated count is the difference of a running counter, and 0 is used on the first
        // window (genSeen -1) or if the counter went backwards. Example: 45 rendered and 45
        // generated frames over 0.5 s give 180; a shown factor of 2 makes it 360.
        var generated = genSeen >= 0 && genNow >= genSeen ? genNow - genSeen : 0;
        genSeen = genNow;
        shown = (frames + generated) / since;
        frames = 0;
        since = 0f;
        if (Upscale.NvidiaShown > 1)
            shown *= Upscale.NvidiaShown;
        fpsText = $"{shown:0} FPS";

        var b = Upscale.Running;
        var qual = Upscale.Level.Value == Upscale.Quality.UltraPerformance ? "Ultra Performance"
                 : Upscale.Level.Value == Upscale.Quality.Native ? (b == Upscale.Backend.DLSS ? "DLAA" : "Native AA")
                 : Upscale.Level.Value.ToString();
        modeText = Upscale.Active && b != Upscale.Backend.Off
            ? ((Upscale.Level.Value == Upscale.Quality.Native && b == Upscale.Backend.DLSS ? "DLAA" : $"{b} · {qual}")
               + (Upscale.FrameGenRunning ? " + frame generation" : ""))
            : "Vanilla rendering";
    }

    private void OnGUI()
    {
        if (!On.Value || shown < 0f) return;
        // Stay off while the game's own loading screen is up.
        var ls = Hud.instance != null ? Hud.instance.m_loadingScreen : null;
        if (ls != null && ls.gameObject.activeInHierarchy && ls.alpha > 0.01f) return;

        // Styles are built on the first draw because GUI.skin can only be read inside OnGUI; the
        // one-pixel texture is stretched into the panel background.
        if (big == null)
        {
            panel = new Texture2D(1, 1); panel.SetPixel(0, 0, new Color(0.05f, 0.05f, 0.07f, 0.82f)); panel.Apply();
            big = new GUIStyle(GUI.skin.label)
                { fontSize = 64, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft, wordWrap = false };
            big.normal.textColor = new Color(0.97f, 0.86f, 0.55f);
            small = new GUIStyle(GUI.skin.label)
                { fontSize = 22, alignment = TextAnchor.UpperLeft, wordWrap = false };
            small.normal.textColor = new Color(0.92f, 0.92f, 0.92f);
        }
        // Scale with the screen height, from 1080p up.
        float scale = Mathf.Max(1f, Screen.height / 1080f);
        // The previous matrix is kept and restored at the end so that IMGUI drawing elsewhere
        // isn't scaled. At 2160 lines the factor is 2, and below 1080 it stays 1, so the text
        // never shrinks.
        var prev = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        var fpsSize = big.CalcSize(new GUIContent(fpsText));
        var modeSize = small.CalcSize(new GUIContent(modeText));
        // The panel adds 18 units of padding on each side of the wider line; the second line is
        // pulled up 4 units so the two sit closer.
        float w = Mathf.Max(fpsSize.x, modeSize.x) + 36f;
        float h = fpsSize.y + modeSize.y + 22f;
        const float left = 24f;
        const float top = 120f;
        GUI.DrawTexture(new Rect(left, top, w, h), panel);
        GUI.Label(new Rect(left + 18f, top + 8f, fpsSize.x, fpsSize.y), fpsText, big);
        GUI.Label(new Rect(left + 18f, top + 8f + fpsSize.y - 4f, modeSize.x, modeSize.y), modeText, small);
        GUI.matrix = prev;
    }
}
