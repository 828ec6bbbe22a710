/*
 * Keeps world loading going when ZNetScene's startup steps throw. Init gives ZNetScene.Awake an
 * early prefix and a finalizer, and the main menu's Start a postfix. Both hooks run WrapAll, which
 * finds other mods' prefixes on Awake, Update and CreateDestroyObjects and Awake's postfixes, then
 * patches each such method with a finalizer that logs its exception once and swallows it. The
 * wrapped and told sets persist across calls, so each patch method is wrapped once and each
 * failure is logged once. AwakeFinalizer swallows a failure of Awake itself and re-enables the
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BrileRio;

// World startup is a chain of steps with nothing catching an exception around
// it. ZNetScene.Awake creates the prefab of every world object; a single
// failure there stops the rest of Awake, leaves the scene disabled, and sits on
// the loading screen for ever - which reads as an infinite load, not an error.
//
// When on stock condition it changes nothing: every method runs through its
// wrapper, nothing throws, nothing differs.
internal static class SceneStartGuard
{
    /// <summary>
    /// Its Id marks this class's own patches, which Wrap skips.
    /// </summary>
    static Harmony harmony;
    static readonly HashSet<MethodInfo> wrapped = new HashSet<MethodInfo>();
    static readonly HashSet<MethodBase> told = new HashSet<MethodBase>();
    static bool toldAwake;

    public static void Init(Harmony h)
    {
        harmony = h;

        try
        {
            var m = AccessTools.Method(typeof(ZNetScene), "Awake");
            if (m == null)
                Plugin.Log.LogWarning("World objects guard: ZNetScene.Awake not found; not guarded.");
            else
                h.Patch(m, prefix: new HarmonyMethod(typeof(SceneStartGuard), nameof(WrapAll)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(SceneStartGuard), nameof(AwakeFinalizer)));

            // Also wrap at the main menu, so other mods' scene patches are
            // already guarded before the first world load.
            var s = AccessTools.Method(typeof(FejdStartup), "Start");
            if (s != null)
                h.Patch(s, postfix: new HarmonyMethod(typeof(SceneStartGuard), nameof(WrapAll)));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"World objects guard: not set up ({e.GetType().Name}: {e.Message}).");
        }
    }

    // Gives other mods' patches on the world's steps - prefixes and Awake's
    // postfixes - a finalizer each, once per patch.
    static void WrapAll()
    {
        var sw = Stopwatch.StartNew();
        // Only Awake passes true, so postfixes are wrapped there alone, while Update and
        // CreateDestroyObjects have only their prefixes wrapped.
        int n = Step("Awake", true) + Step("Update", false) +
            Step("CreateDestroyObjects", false);
        if (n > 0)
            Plugin.Log.LogInfo($"World objects guard: {n} other mods' ZNetScene steps now run in a catch ({sw.ElapsedMilliseconds} ms).");
    }

    static int Step(string step, bool postfixes)
    {
        var target = AccessTools.Method(typeof(ZNetScene), step);
        Patches p = target != null ? Harmony.GetPatchInfo(target) : null;
        // A missing step or one with no patches contributes 0.
        if (p == null) return 0;
        int n = 0;
        foreach (var t in p.Prefixes) n += Wrap(t);
        if (postfixes) foreach (var t in p.Postfixes) n += Wrap(t);
        return n;
    }

    static int Wrap(Patch p)
    {
        if (p.owner == harmony.Id) return 0;
        var m = p.PatchMethod;
        // A method enters wrapped before the return-type check and before patching, so one with
        // another return type, or one whose patching threw, is not tried again.
        if (m == null || !wrapped.Add(m)) return 0;
        try
        {
            // A finalizer must match its original's return type exactly.
            var name = m.ReturnType == typeof(bool) ? nameof(BoolFinalizer)
                : m.ReturnType == typeof(void) ? nameof(VoidFinalizer) : null;
            if (name == null) return 0;
            harmony.Patch(m, finalizer: new HarmonyMethod(typeof(SceneStartGuard), name));
            return 1;
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning($"World objects guard: {Name(m)} ({p.owner}) not wrapped ({e.GetType().Name}: {e.Message}).");
            return 0;
        }
    }

    // A failing patch is logged once and its exception swallowed.
    static Exception VoidFinalizer(MethodBase __originalMethod, Exception __exception)
    {
        if (__exception != null) Tell(__originalMethod, __exception);
        return null;
    }

    static Exception BoolFinalizer(MethodBase __originalMethod, Exception __exception, ref bool __result)
    {
        if (__exception == null) return null;
        Tell(__originalMethod, __exception);
        // Carry on with the rest of the world rather than stop it.
        __result = true;
        return null;
    }

    static void Tell(MethodBase m, Exception e)
    {
        // Logging is deduplicated per method, but a null method is logged on every failure.
        if (m != null && !told.Add(m)) return;
        Plugin.Log.LogError("World objects guard: " + (m != null ? Name(m) : "a ZNetScene patch")
            + " failed (shown once); the game's own step still runs so the world keeps loading. " + e);
    }

    static Exception AwakeFinalizer(ZNetScene __instance, Exception __exception)
    {
        // Returning null swallows Awake's exception, so loading continues after the logged error.
        if (__exception == null) return null;
        if (!toldAwake)
        {
            toldAwake = true;
            Plugin.Log.LogError("World objects guard: ZNetScene.Awake failed; kept the world loading. " + __exception);
        }
        // The scene may still be off when it threw.
        if (__instance != null && !__instance.enabled) __instance.enabled = true;
        return null;
    }

    static string Name(MethodBase m)
    {
        return (m.DeclaringType != null ? m.DeclaringType.FullName + "." : "") + m.Name;
    }
}
