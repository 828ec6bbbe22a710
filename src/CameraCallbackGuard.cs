/*
 * Installs Harmony prefixes on three Camera methods that fire the static camera events. Each
 * prefix reads its event's delegate. When the delegate has two or more handlers, the prefix calls
 * them itself with one try per handler and returns false so the original doesn't run. Each event
 * keeps its own cached copy of the invocation list, rebuilt only when the delegate changes. A
 * shared set records which failing handlers have already been named in the mod's log.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

/// <summary>
/// Keeps one failing Camera.onPreCull/onPreRender/onPostRender callback from silencing the rest.
///
/// When a camera event has more than one handler, the handlers are called here one by one, each
/// inside its own try, and the original call is skipped. A handler that throws is still logged,
/// and named once in this mod's log.
/// </summary>
internal static class CameraCallbackGuard
{
    public static void Init(Harmony h)
    {
        Patch(h, "FireOnPreCull", nameof(PreCull));
        Patch(h, "FireOnPreRender", nameof(PreRender));
        Patch(h, "FireOnPostRender", nameof(PostRender));
    }

    /// <summary>
    /// A missing method or a failed patch only logs a warning, leaving that event unguarded while
    /// the others may still be patched.
    /// </summary>
    private static void Patch(Harmony h, string method, string prefix)
    {
        try
        {
            var m = AccessTools.Method(typeof(Camera), method, new[] { typeof(Camera) });
            if (m == null)
            {
                Plugin.Log.LogWarning($"Camera callback guard: Camera.{method} not found; not guarded.");
                return;
            }
            h.Patch(m, prefix: new HarmonyMethod(typeof(CameraCallbackGuard), prefix));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Camera callback guard: Camera.{method} not guarded ({e.GetType().Name}: {e.Message}).");
        }
    }

    private static readonly EventCache cull = new EventCache(), pre = new EventCache(), post = new EventCache();

    private static bool PreCull(Camera cam) => Run(Camera.onPreCull, cam, cull);
    private static bool PreRender(Camera cam) => Run(Camera.onPreRender, cam, pre);
    private static bool PostRender(Camera cam) => Run(Camera.onPostRender, cam, post);

    /// <summary>
    /// Cache for one event: src is the delegate that the array was split from.
    /// </summary>
    private sealed class EventCache
    {
        public Delegate src;
        public Camera.CameraCallback[] calls = new Camera.CameraCallback[0];
    }

    /// <summary>The original runs only when this returns true, so nothing is ever called twice.</summary>
    private static bool Run(Camera.CameraCallback d, Camera cam, EventCache l)
    {
        if (d == null) return true; // nothing to call: the original handles it
        if (d != l.src) // rebuilt only when the event's list changes
        {
            var inv = d.GetInvocationList();
            var calls = new Camera.CameraCallback[inv.Length];
            for (int i = 0; i < inv.Length; i++) calls[i] = (Camera.CameraCallback)inv[i];
            l.calls = calls; l.src = d;
        }
        var cs = l.calls;
        if (cs.Length <= 1) return true; // one callback: calling it here instead of there can only change where one uncaught exception lands
        for (int i = 0; i < cs.Length; i++)
        {
            // A thrown exception is logged but doesn't stop the loop, so handler 3 of 3 still runs
            // after handler 2 fails.
            try { cs[i](cam); }
            catch (Exception e)
            {
                Debug.LogException(e); // still reported in Unity's log
                var who = cs[i].Method.DeclaringType?.FullName + "." + cs[i].Method.Name;
                // The key is the declaring type plus the method name, so all handlers from the
                // same method share one warning.
                if (told.Add(who))
                    Plugin.Log.LogWarning($"Camera callback guard: {who} fails every frame; the other mods' camera steps keep running after it.");
            }
        }
        return false;
    }

    private static readonly HashSet<string> told = new HashSet<string>();
}
