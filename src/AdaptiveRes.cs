/*
 * Runs as a component whose Update, twice a second, reads the engine's GPU and CPU frame times and
 * moves a scale factor in 0.05 steps between the Lowest floor and 1. The factor is applied by
 * writing a vertical pixel count into a static field found by reflection, read and written through
 * Target. saved holds the game's own value and set the value last written, so Update and Restore
 * can tell a change by the game from this component's own write.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using BrileRio.Upscaler;
using UnityEngine;

namespace BrileRio
{
    /// <summary>Adaptive 3D resolution, off by default. Every half second it reads the engine's frame-timing
    /// counters: when the graphics card, not the processor, keeps the frame rate below the target, the game's
    /// vertical rendering resolution is lowered in small steps (never below the configured floor); with
    /// headroom it is raised again. The interface is drawn after the 3D view and stays sharp. Leaves the game
    /// alone entirely while an upscaler is on: this and the upscaler are alternatives.</summary>
    public class AdaptiveRes : MonoBehaviour
    {
        /// <summary>Measures the graphics card's time each half second and shrinks or grows
        /// the 3D rendering resolution toward the target: where GPU-bound.</summary>
        public static ConfigEntry<bool> On;

        /// <summary>The frame rate it aims for (30..144).</summary>
        public static ConfigEntry<int> TargetFps;

        /// <summary>The lowest resolution it will use, as a share of the game's own (50..95): the floor
        /// between game speed and sharpness it never crosses.</summary>
        public static ConfigEntry<int> Lowest;

        /// <summary>1 when off or an upscaler handles the job, below 1 scaled, -1 without frame-timing counters:
        /// what display shows.</summary>
        public static float Scale = 1f;

        /// <summary>
        /// Resolved once by name; null when the type or field is absent, in which case Update only
        /// restores and never scales.
        /// </summary>
        private static readonly FieldInfo fTarget = AccessTools.TypeByName("UpscaledFrameBuffer") is Type bufferType
            ? AccessTools.Field(bufferType, "m_targetResolutionVertical")
            : null;

        private readonly FrameTiming[] timings = new FrameTiming[1];

        private bool applied;
        private uint saved;
        private uint set;
        private float next;

        /// <summary>
        /// Reads uint.MaxValue when the field is missing or reading fails, so that value means
        /// unknown; failed writes are ignored.
        /// </summary>
        private static uint Target
        {
            get
            {
                try
                {
                    return fTarget != null ? (uint)fTarget.GetValue(null) : uint.MaxValue;
                }
                catch
                {
                    return uint.MaxValue;
                }
            }

            set
            {
                try
                {
                    fTarget?.SetValue(null, value);
                }
                catch
                {
                }
            }
        }

        public static void Init(ConfigFile c)
        {
            On = c.Bind("Adaptive resolution", "Lower resolution when the GPU is slow", false,
                "When the graphics card can't keep up, the 3D view renders slightly lower until it can (the "
                + "interface stays sharp). Only when the graphics card, not the processor, is the bottleneck.");
            TargetFps = c.Bind("Adaptive resolution", "Target FPS", 60,
                new ConfigDescription("Frame rate it aims for.", new AcceptableValueRange<int>(30, 144)));
            Lowest = c.Bind("Adaptive resolution", "Lowest (%)", 75,
                new ConfigDescription("Lowest resolution it may use, as a share of the game's own.",
                    new AcceptableValueRange<int>(50, 95)));
        }

        private void Update()
        {
            // Unscaled time keeps the half-second cadence running when game time is slowed or
            // stopped.
            if (Time.unscaledTime < next)
            {
                return;
            }

            next = Time.unscaledTime + 0.5f;
            if (!On.Value || Upscale.Active || Player.m_localPlayer == null || fTarget == null)
            {
                Restore();
                Scale = 1f;
                return;
            }

            FrameTimingManager.CaptureFrameTimings();
            if (!FrameTimingManager.IsFeatureEnabled() || FrameTimingManager.GetLatestTimings(1, timings) < 1
                || timings[0].gpuFrameTime <= 0)
            {
                Restore();
                Scale = -1f; // no counters: say so rather than pretend
                return;
            }

            // Example at 60 FPS: the budget is 16.67 ms; a GPU time above 17.5 ms, with CPU time
            // at most 1.11 times the GPU time, lowers the scale by 0.05; a GPU time under 13.33 ms
            // raises it by 0.05; anything between holds.
            double gpu = timings[0].gpuFrameTime;
            double cpu = timings[0].cpuFrameTime;
            double budget = 1000.0 / TargetFps.Value;
            // A -1 left from a pass without counters restarts from full resolution.
            float s = Scale <= 0f ? 1f : Scale;
            float floor = Lowest.Value / 100f;
            if (gpu > budget * 1.05 && gpu >= cpu * 0.9) // GPU-bound: lower, but not when the CPU is the limit
            {
                s = Mathf.Max(floor, s - 0.05f);
            }
            else if (gpu < budget * 0.8) // headroom: sharper, within the same limit
            {
                s = Mathf.Min(1f, s + 0.05f);
            }

            if (!Mathf.Approximately(s, Scale) && WeatherOverhaulCompat.DrawsClouds)
            {
                next = Time.unscaledTime + 3f; // the sky depends on this size: let the change land before moving it
            }

            Scale = s;

            // The game owns this number. When it changed since our last write, that's the new base:
            // ours won't fight it.
            if (!applied || Target != set)
            {
                saved = Target;
            }

            // With an unknown saved value the window height is the base, otherwise the smaller of
            // the two. Example: saved 1440, window 1440, scale 0.95 gives 1368 rows; 0.5 gives
            // 720, and no scale goes under 240.
            uint baseHeight = saved == uint.MaxValue ? (uint)Screen.height : Math.Min(saved, (uint)Screen.height);
            // At full scale the saved value is written back exactly rather than a rounded product.
            uint want = s >= 0.999f ? saved
                                    : (uint)Mathf.Max(240, Mathf.RoundToInt(baseHeight * s));
            applied = true;
            if (Target != want)
            {
                Target = want;
            }

            set = want;
        }

        private void Restore()
        {
            // Nothing to undo unless Update has written a value since the last restore.
            if (!applied)
            {
                return;
            }

            if (Target == set) // only if the game hasn't changed its mind since: fighting the setting is worse
            {
                Target = saved;
            }

            applied = false;
        }

        /// <summary>
        /// Returns the game's value when the component is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Restore();
        }
    }
}
