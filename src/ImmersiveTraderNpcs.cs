/*
 * Replaces the trader add-on's whole-scene searches for its trader component with a list kept
 * here. Init runs only when that add-on is loaded and rewrites each of its methods that calls
 * FindObjectsByType for the trader type, so that they call Find. Find builds the list once per
 * network scene through Seed, which attaches Tracker to trader prefabs and to traders already
 * present. Each Tracker then adds and removes its trader as it wakes and is destroyed. Any failure
 * sets broken, after which Find uses the scene search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrileRio;

// ImmersiveTrader finds its traders by searching the whole scene with FindObjectsByType, a managed
// search over every object. Its calls are redirected to Find, which returns a kept list of the
// traders: prefabs holding a trader get a Tracker component, and each tracked instance adds itself
// to the list on Awake and removes itself on destroy.
internal static class ImmersiveTraderNpcs
{
    /// <summary>
    /// Plugin id looked up in the loader's list; when it is absent, nothing is patched.
    /// </summary>
    private const string ItGuid = "p0kahontazz.immersivetrader";

    private static Type tNpc;
    /// <summary>
    /// The network scene the list was built for; a different instance makes Seed rebuild it.
    /// </summary>
    private static ZNetScene seededFor;
    private static bool broken;
    private static MethodInfo theirFind, ourFind;
    /// <summary>
    /// Trader components currently known, shared by Seed, Find and every Tracker.
    /// </summary>
    private static readonly HashSet<Component> live = new HashSet<Component>();
    /// <summary>
    /// Scratch list refilled by each Find call before its contents are copied into the result
    /// array.
    /// </summary>
    private static readonly List<Object> buf = new List<Object>();

    public static void Init(Harmony h)
    {
        if (!Chainloader.PluginInfos.ContainsKey(ItGuid)) return;

        try
        {
            tNpc = AccessTools.TypeByName("ImmersiveTrader.Components.TraderNpc");
            if (tNpc == null) return;

            // Picks the generic overload that takes only a sort mode and closes it over the trader
            // type, giving the exact method their code calls.
            var unityFind = typeof(Object).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .First(m => m.Name == nameof(Object.FindObjectsByType) && m.IsGenericMethodDefinition &&
                            m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(FindObjectsSortMode))
                .MakeGenericMethod(tNpc);
            // Find closed over the same type has the same signature, so it can replace the call
            // without changing the stack.
            ourFind = AccessTools.Method(typeof(ImmersiveTraderNpcs), nameof(Find)).MakeGenericMethod(tNpc);
            theirFind = unityFind;

            var patched = 0;
            // Every method in their assembly that makes the call.
            foreach (var t in AccessTools.TypeByName("ImmersiveTrader.Plugin")?.Assembly.GetTypes() ?? Array.Empty<Type>())
            foreach (var m in AccessTools.GetDeclaredMethods(t))
            {
                // Methods without a body can't be read or patched.
                if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                IEnumerable<CodeInstruction> code;
                // Methods whose instructions can't be read are skipped.
                try { code = PatchProcessor.GetOriginalInstructions(m); } catch { continue; }
                // Only methods that actually call the search get the transpiler.
                if (!code.Any(ci => ci.Calls(unityFind))) continue;
                h.Patch(m, transpiler: new HarmonyMethod(typeof(ImmersiveTraderNpcs), nameof(Swap)));
                patched++;
            }
            if (patched > 0)
                Plugin.Log.LogInfo($"ImmersiveTrader: {patched} trader look-ups use a kept list instead of searching the whole scene.");
        }
        catch (Exception e)
        {
            broken = true;
            Plugin.Log.LogWarning($"ImmersiveTrader look-ups left as they are: {e.Message}");
        }
    }

    private static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> code)
    {
        foreach (var c in code)
        {
            // The matching call now targets Find; all other instructions pass through unchanged.
            if (c.Calls(theirFind)) { c.opcode = OpCodes.Call; c.operand = ourFind; }
            yield return c;
        }
    }

    // Returns false when there is no network scene yet or seeding failed, and the search goes on as it was.
    private static bool Seed()
    {
        var zns = ZNetScene.instance;
        if (zns == null) return false;
        if (seededFor == zns) return true;
        try
        {
            // The list is rebuilt from scratch for the new scene.
            live.Clear();
            // Adding Tracker to each trader prefab means every later copy made from it carries one
            // and registers itself.
            foreach (var prefab in zns.m_prefabs)
                if (prefab != null && prefab.GetComponent(tNpc) != null && prefab.GetComponent<Tracker>() == null) prefab.AddComponent<Tracker>();
            // Traders already in the scene, including inactive ones, are then taken in directly.
            foreach (var o in Object.FindObjectsByType(tNpc, FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var c = o as Component;
                if (c == null || !c.gameObject.scene.IsValid()) continue; // prefab assets are not in a scene
                if (c.GetComponent<Tracker>() == null) c.gameObject.AddComponent<Tracker>();
                live.Add(c);
            }
            // Set only after both passes succeed.
            seededFor = zns;
            return true;
        }
        catch (Exception e)
        {
            broken = true;
            Plugin.Log.LogWarning($"ImmersiveTrader look-ups back to the scene search: {e.Message}");
            return false;
        }
    }

    // A fresh array each time, as the search returned, in instance id order.
    public static T[] Find<T>(FindObjectsSortMode sort) where T : Object
    {
        // Falls back to the original search, so callers get results either way.
        if (broken || !Seed()) return Object.FindObjectsByType<T>(sort);
        buf.Clear();
        // Destroyed components compare equal to null in Unity and are dropped, and, as the search
        // leaves them out, so are those on inactive objects; only those assignable to T are returned.
        foreach (var c in live) if (c != null && c.gameObject.activeInHierarchy && typeof(T).IsAssignableFrom(c.GetType())) buf.Add(c);
        var result = new T[buf.Count];
        for (int i = 0; i < buf.Count; i++) result[i] = (T)buf[i];
        Array.Sort(result, (x, y) => x.GetInstanceID().CompareTo(y.GetInstanceID()));
        return result;
    }

    internal sealed class Tracker : MonoBehaviour
    {
        private Component npc;

        private void Awake()
        {
            if (tNpc == null || !gameObject.scene.IsValid()) return; // the prefab's own Awake
            npc = GetComponent(tNpc);
            if (npc != null) live.Add(npc);
        }

        private void OnDestroy() { if (npc != null) live.Remove(npc); }
    }
}
