/*
 * The upscaler component. Init binds the Upscaler settings, on servers too, so the config file has
 * them everywhere; the component itself is added on clients only. Every frame counts toward the
 * real frame rate; twice a second of unscaled time Tick picks the backend (the chosen one, else
 * Auto's pick), explains in Status why none can run, sizes the 3D view from the quality ratio and
 * dynamic resolution, writes that height into the game's frame buffer once AdaptiveRes has handed
 * it back, biases the textures' mip levels by the same ratio and works out frame generation.
 * Settings reach the native side through UpscalerNative's latched setters, so a value is only sent
 * when it changes. While active, LateUpdate issues the native events once a frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio.Upscaler
{
    /// <summary>Picks and drives the native upscaler and frame generation, and holds the state the
    /// Upscaler page, AdaptiveRes and the FPS counter show.</summary>
    public class Upscale : MonoBehaviour
    {
        public enum Backend { Off, Auto, FSR, DLSS, XeSS }
        public enum Quality { Native, Quality, Balanced, Performance, UltraPerformance }
        public enum DlssModelChoice { Auto, Transformer2, Transformer, CNN }
        public enum FrameGenMode { Off, AMD, NVIDIA2x, NVIDIA3x, NVIDIA4x, NVIDIA6x, NVIDIADynamic }

        const int VendorNvidia = 0x10DE, VendorIntel = 0x8086;

        public static ConfigEntry<Backend> Mode;
        public static ConfigEntry<Quality> Level;
        public static ConfigEntry<DlssModelChoice> DlssModel;
        public static ConfigEntry<float> Sharpness;
        public static ConfigEntry<FrameGenMode> FgType;
        public static ConfigEntry<int> FgTarget;
        public static ConfigEntry<bool> DynamicOn;
        public static ConfigEntry<int> TargetFps;
        public static ConfigEntry<int> Lowest;

        /// <summary>The backend rendering the 3D view now; Off until one runs in the world.</summary>
        public static Backend Running;
        public static bool Active, FrameGenRunning, OnDx12;
        /// <summary>Why no backend can run here; empty when one can.</summary>
        public static string Status = "";
        /// <summary>Set while another backend stands in for the chosen one.</summary>
        public static string Fallback = "";
        public static string FrameGenStatus = "";
        public static int RenderW, RenderH;
        /// <summary>Frames a second the game itself renders, from unscaled frame times.</summary>
        public static float RealFps;
        /// <summary>Frames the NVIDIA driver shows per rendered frame; 0 while it isn't generating.</summary>
        public static int NvidiaShown;

        /// <summary>The game's 3D view height, the number AdaptiveRes also moves; null when absent.</summary>
        static readonly FieldInfo fHeight = AccessTools.TypeByName("UpscaledFrameBuffer") is Type t
            ? AccessTools.Field(t, "m_targetResolutionVertical") : null;

        int frames;
        float since, scale = 1f;
        bool applied, fgTried, fgReady;
        uint saved;
        /// <summary>Each texture's own mip bias while this one is added to it, so it can be put back.</summary>
        readonly Dictionary<Texture, float> biased = new Dictionary<Texture, float>();

        public static void Init(ConfigFile c)
        {
            const string s = "Upscaler";
            Mode = c.Bind(s, "Upscaler", Backend.Auto,
                "What renders the 3D view: Off (vanilla), Auto (the best for this graphics card), FSR, DLSS or XeSS.");
            Level = c.Bind(s, "Quality mode", Quality.Quality,
                "How much smaller the 3D view renders before it is upscaled: Native, Quality, Balanced, Performance, UltraPerformance.");
            DlssModel = c.Bind(s, "DLSS model", DlssModelChoice.Auto, "Which DLSS model rebuilds the picture.");
            Sharpness = c.Bind(s, "Sharpening", 0f, new ConfigDescription("Extra sharpening after FSR (%).",
                new AcceptableValueRange<float>(0f, 100f)));
            FgType = c.Bind(s, "Frame generation", FrameGenMode.Off,
                "Frames made between the real ones. NVIDIA modes take effect after a restart.");
            FgTarget = c.Bind(s, "Dynamic target FPS", 120, new ConfigDescription(
                "NVIDIA Dynamic: the frame rate the multiplier aims for.", new AcceptableValueRange<int>(60, 480)));
            DynamicOn = c.Bind(s, "Dynamic resolution", false,
                "The 3D view renders a little smaller while the frame rate is below the target (not with DLSS).");
            TargetFps = c.Bind(s, "Target FPS", 60, new ConfigDescription(
                "The frame rate dynamic resolution aims for.", new AcceptableValueRange<int>(30, 240)));
            Lowest = c.Bind(s, "Lowest resolution (%)", 50, new ConfigDescription(
                "The smallest dynamic resolution goes, as a share of the quality mode's size.",
                new AcceptableValueRange<int>(25, 100)));
        }

        /// <summary>How many times smaller each side of the 3D view renders at this level.</summary>
        public static float Ratio(Quality q) => q switch
        {
            Quality.Quality => 1.5f,
            Quality.Balanced => 1.7f,
            Quality.Performance => 2f,
            Quality.UltraPerformance => 3f,
            _ => 1f,
        };

        public static bool IsNvidia(FrameGenMode m) => m >= FrameGenMode.NVIDIA2x;

        static int Multiplier(FrameGenMode m) => m switch
        {
            FrameGenMode.NVIDIA2x => 2,
            FrameGenMode.NVIDIA3x => 3,
            FrameGenMode.NVIDIA4x => 4,
            FrameGenMode.NVIDIA6x => 6,
            _ => 0,
        };

        /// <summary>Which frame generation modes this machine offers.</summary>
        public static class FgCaps
        {
            public static bool Allowed(FrameGenMode m)
            {
                if (!IsNvidia(m)) return true;
                if (SystemInfo.graphicsDeviceVendorID != VendorNvidia) return false;
                int state = UpscalerNative.SlStatus(out _, out int max, out int dynamic, out _, out _, out _);
                // Before NVIDIA frame generation has started (state 0) its limits aren't known yet.
                return state == 0 || (m == FrameGenMode.NVIDIADynamic ? dynamic != 0 : Multiplier(m) <= max);
            }
        }

        static bool Usable(Backend b) => b switch
        {
            Backend.FSR => OnDx12 && UpscalerNative.FsrReady,
            Backend.DLSS => SystemInfo.graphicsDeviceVendorID == VendorNvidia && UpscalerNative.DlssFile
                && UpscalerNative.DlssState != 0,
            Backend.XeSS => OnDx12 ? UpscalerNative.Xess12Ready
                : UpscalerNative.Xess11Ready && SystemInfo.graphicsDeviceVendorID == VendorIntel,
            _ => false,
        };

        /// <summary>Auto's pick: DLSS on NVIDIA, XeSS on Intel, FSR elsewhere, else whatever runs.</summary>
        static Backend Best() =>
            Usable(Backend.DLSS) ? Backend.DLSS
            : SystemInfo.graphicsDeviceVendorID == VendorIntel && Usable(Backend.XeSS) ? Backend.XeSS
            : Usable(Backend.FSR) ? Backend.FSR
            : Usable(Backend.XeSS) ? Backend.XeSS : Backend.Off;

        static string Why()
        {
            if (!UpscalerNative.Loaded) return "The upscaler plug-in isn't loaded: " + UpscalerNative.Why;
            UpscalerNative.Status(out _, out bool d3d12);
            if (!d3d12 && !UpscalerNative.HasD3D11)
                return $"No Direct3D 11 or 12 device reached the upscaler plug-in (the game renders with {SystemInfo.graphicsDeviceType}).";
            if (!OnDx12)
                return "On DirectX 11 only DLSS (NVIDIA RTX) and XeSS (Intel Arc) run, and this card has neither: add -force-d3d12 to Valheim's launch options in Steam.";
            return "The upscaler plug-in reports no upscaler this graphics card supports.";
        }

        void Update()
        {
            frames++;
            since += Time.unscaledDeltaTime;
            if (FrameGenRunning && IsNvidia(FgType.Value)) UpscalerNative.SlSimStart((uint)Time.frameCount);
            if (since >= 0.5f) Tick();
        }

        void LateUpdate()
        {
            if (FrameGenRunning && IsNvidia(FgType.Value)) UpscalerNative.SlSimEnd((uint)Time.frameCount);
            if (!Active) return;
            GL.IssuePluginEvent(UpscalerNative.EventFunc, UpscalerNative.EventUpscale);
            if (FrameGenRunning && FgType.Value == FrameGenMode.AMD)
                GL.IssuePluginEvent(UpscalerNative.EventFunc, UpscalerNative.EventFgPrep);
        }

        void Tick()
        {
            RealFps = frames / since;
            frames = 0;
            since = 0f;
            OnDx12 = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12;
            var mode = Mode.Value;
            var pick = mode == Backend.Off ? Backend.Off : mode != Backend.Auto && Usable(mode) ? mode : Best();
            Status = mode != Backend.Off && pick == Backend.Off ? Why() : "";
            Fallback = mode != Backend.Auto && pick != Backend.Off && pick != mode ? $"{mode} can't run here" : "";
            bool was = Active;
            Active = pick != Backend.Off && Player.m_localPlayer != null && Camera.main != null;
            Running = Active ? pick : Backend.Off;
            if (was && !Active) GL.IssuePluginEvent(UpscalerNative.EventFunc, UpscalerNative.EventRelease);

            // Dynamic resolution, not with DLSS: 5% steps toward the target frame rate, never below
            // Lowest of the quality mode's size.
            bool dynamic = Active && DynamicOn.Value && Running != Backend.DLSS;
            float target = TargetFps.Value;
            scale = !dynamic ? 1f
                : RealFps < target * 0.9f ? Mathf.Max(Lowest.Value / 100f, scale - 0.05f)
                : RealFps >= target * 0.98f ? Mathf.Min(1f, scale + 0.05f) : scale;
            float f = scale / Ratio(Level.Value);
            RenderW = Active ? Mathf.RoundToInt(Screen.width * f) : 0;
            RenderH = Active ? Mathf.RoundToInt(Screen.height * f) : 0;
            // The game's height is taken over only once AdaptiveRes has handed it back (its scale at 1, or -1 when
            // it has no counters), so the height saved here is the game's own.
            if (fHeight != null && Active && (AdaptiveRes.Scale >= 0.999f || AdaptiveRes.Scale < 0f))
            {
                if (!applied) saved = (uint)fHeight.GetValue(null);
                applied = true;
                fHeight.SetValue(null, (uint)RenderH);
            }
            else if (applied)
            {
                fHeight.SetValue(null, saved);
                applied = false;
            }
            // Textures sharpen by the render ratio: 1.5 smaller gives a bias of log2(1 / 1.5) = -0.58.
            MipBias(Active && f < 1f ? (float)Math.Log(f, 2) : 0f);
            UpscalerNative.DlssPreset((int)DlssModel.Value);
            UpscalerNative.SlDynRes(dynamic, RenderW, RenderH);
            FrameGen();
        }

        /// <summary>Adds bias to the mip bias of every loaded texture but the weather mod's own while it draws sky,
        /// clouds or fog; 0 puts every texture's own bias back.</summary>
        void MipBias(float bias)
        {
            if (bias == 0f)
            {
                foreach (var kv in biased) if (kv.Key) kv.Key.mipMapBias = kv.Value;
                biased.Clear();
                return;
            }
            bool air = WeatherOverhaulCompat.DrawsAir;
            foreach (var t in Resources.FindObjectsOfTypeAll<Texture>())
            {
                if (air && WeatherOverhaulCompat.IsOwnTexture(t))
                {
                    if (biased.Remove(t, out float was)) t.mipMapBias = was;
                    continue;
                }
                if (!biased.TryGetValue(t, out float own)) biased[t] = own = t.mipMapBias;
                t.mipMapBias = own + bias;
            }
        }

        void FrameGen()
        {
            var m = FgType.Value;
            bool nv = IsNvidia(m);
            // Mode 0 off or AMD, 1 a fixed multiplier, 2 NVIDIA Dynamic with its target.
            bool dyn = m == FrameGenMode.NVIDIADynamic;
            UpscalerNative.SlOptions(nv ? (dyn ? 2 : 1) : 0, Multiplier(m), dyn ? FgTarget.Value : 0f);
            int state = UpscalerNative.SlStatus(out _, out _, out _, out int presented, out _, out _);
            // AMD frame generation hooks the present the first time it is needed.
            if (m == FrameGenMode.AMD && Active && OnDx12 && !fgTried)
            {
                fgTried = true;
                fgReady = UpscalerNative.FgInstall();
            }
            bool ready = nv ? state > 0 : m == FrameGenMode.AMD && fgReady;
            bool slow = RealFps < 50f, paused = slow || !Application.isFocused;
            FrameGenRunning = Active && OnDx12 && ready && !paused;
            UpscalerNative.SlBypass(nv && !FrameGenRunning);
            NvidiaShown = FrameGenRunning && nv ? presented : 0;
            FrameGenStatus = m == FrameGenMode.Off || !Active ? ""
                : !OnDx12 ? "Needs DirectX 12: add -force-d3d12 to Valheim's launch options in Steam."
                : !ready ? "This graphics card or driver can't run frame generation here."
                : slow ? "Paused: below 50 real FPS."
                : paused ? "Paused while Valheim isn't the active window."
                : $"Running: {(nv ? presented : 2)} frames shown per real one.";
        }
    }
}
