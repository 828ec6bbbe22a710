/*
 * Replaces vanilla's terrain-builder loop with a pool of threads running vanilla's per-tile build.
 * Init binds the settings and the per-tile method, then prefixes BuildThread so that, when it's
 * on, Run takes over vanilla's thread. Run starts Count-1 helper threads and works alongside them.
 * Each thread claims an unclaimed tile under the builder's lock, builds or fills it outside the
 * lock, then moves it from the queue to the ready list under the lock. Run returns once the stop
 * flag is seen and all helpers have joined.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace BrileRio
{
    /// <summary>
    /// Terrain building with vanilla's own code on as many CPU threads as the user asks for, instead of one.
    /// The threads share the builder's queue, claim distinct tiles and build each exactly as vanilla would.
    /// The queue and the ready list are only touched under the builder's own lock.
    /// </summary>
    internal static class ParallelTerrain
    {
        public static ConfigEntry<bool> On;
        public static ConfigEntry<int> Threads;
        /// <summary>
        /// Null when binding or patching failed; BuildThreadPrefix then defers to vanilla.
        /// </summary>
        static Action<HeightmapBuilder, HeightmapBuilder.HMBuildData> build;   // null: fall back to vanilla

        /// <summary>Vanilla's per-tile build (HeightmapBuilder.Build); null when it couldn't be bound.</summary>
        internal static Action<HeightmapBuilder, HeightmapBuilder.HMBuildData> Build => build;

        public static void Init(ConfigFile c, Harmony h)
        {
            On = c.Bind("Terrain", "Build terrain on several threads", true, "Builds new terrain with the game's own code on several CPU threads instead of one, so areas are ready sooner and the game waits less when you arrive somewhere. The terrain is exactly the same. Takes effect when a world loads.");
            Threads = c.Bind("Terrain", "Terrain threads", 0, new ConfigDescription("How many threads build terrain. 0 = automatic (half your CPU threads, at most 8).", new AcceptableValueRange<int>(0, 32)));
            try
            {
                var m = AccessTools.Method(typeof(HeightmapBuilder), "Build");
                // Open-instance delegate: the first argument is the builder the method runs on.
                build = (Action<HeightmapBuilder, HeightmapBuilder.HMBuildData>)Delegate.CreateDelegate(
                    typeof(Action<HeightmapBuilder, HeightmapBuilder.HMBuildData>), m);
                // The prefix is patched only after the delegate binds. If either step throws,
                // build is null and vanilla keeps running.
                h.Patch(AccessTools.Method(typeof(HeightmapBuilder), "BuildThread"),
                    prefix: new HarmonyMethod(typeof(ParallelTerrain), nameof(BuildThreadPrefix)));
            }
            catch (Exception e)
            {
                build = null;   // vanilla builds; nothing else changed
                Plugin.Log.LogWarning("Parallel terrain unavailable, the game's builder is used: " + e.Message);
            }
        }

        /// <summary>
        /// 0 means automatic: 16 CPU threads gives 8, 24 gives min(8, 12) = 8, and 2 gives max(2,
        /// 1) = 2.
        /// </summary>
        public static int Count => Threads.Value > 0 ? Threads.Value : Math.Max(2, Math.Min(8, Environment.ProcessorCount / 2));

        /// <summary>
        /// Ref accessors to the builder's private queue, ready list, lock object and stop flag.
        /// </summary>
        static readonly AccessTools.FieldRef<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>> ToBuild = AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_toBuild");
        static readonly AccessTools.FieldRef<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>> Ready = AccessTools.FieldRefAccess<HeightmapBuilder, List<HeightmapBuilder.HMBuildData>>("m_ready");
        static readonly AccessTools.FieldRef<HeightmapBuilder, object> Lock = AccessTools.FieldRefAccess<HeightmapBuilder, object>("m_lock");
        static readonly AccessTools.FieldRef<HeightmapBuilder, bool> Stop = AccessTools.FieldRefAccess<HeightmapBuilder, bool>("m_stop");

        static bool BuildThreadPrefix(HeightmapBuilder __instance)
        {
            // true lets vanilla's BuildThread run unchanged.
            if (!On.Value || build == null || !Plugin.Enabled.Value) return true;
            try
            {
                Run(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError("Parallel terrain stopped: " + e); }
            // The original loop is skipped even after Run threw; the error is only logged.
            return false;
        }

        static void Run(HeightmapBuilder b)
        {
            var gate = Lock(b);
            int threads = Count;
            // Which entries some thread is building right now (HMBuildData has no flag field). A thread that
            // finds every queued tile taken waits instead of quitting.
            var taken = new HashSet<HeightmapBuilder.HMBuildData>();
            // With 8 threads, 24 ready entries are kept, and the oldest are dropped from the front
            // first.
            int keep = 16 + threads;   // ready entries kept: 16 plus one per thread
            Plugin.Log.LogInfo("Terrain builds on " + threads + " threads.");

            void Thread()
            {
                // Prefer the performance cores where the processor has them.
                Native.PinCurrent(Native.CoreKind.Performance);
                for (;;)
                {
                    HeightmapBuilder.HMBuildData d = null;
                    lock (gate)
                    {
                        // The stop flag is read under the lock before each claim, so a thread that
                        // is building finishes its tile before it sees the flag.
                        if (Stop(b)) break;
                        foreach (var x in ToBuild(b))
                            if (!taken.Contains(x)) { d = x; taken.Add(x); break; }
                    }
                    // The queue is empty or every tile is taken: poll again after 2 ms.
                    if (d == null) { System.Threading.Thread.Sleep(2); continue; }
                    try
                    { if (!TerrainStream.TryFill(b, d)) build(b, d); }   // filled from the stream if it can be, else built here
                    catch (Exception e)
                    {
                        // The tile stays queued and is retried.
                        Plugin.Log.LogWarning("Terrain tile failed on a helper thread, retrying on the next pass: " + e.Message);
                        // The tile is released so any thread can claim it on a later pass.
                        lock (gate) taken.Remove(d);
                        System.Threading.Thread.Sleep(10);
                        continue;
                    }
                    lock (gate)
                    {
                        taken.Remove(d);
                        // A tile leaves the queue only after it is built, so while it's building,
                        // the taken set is what keeps other threads off it.
                        ToBuild(b).Remove(d);
                        var ready = Ready(b);
                        ready.Add(d);
                        while (ready.Count > keep) ready.RemoveAt(0);
                    }
                }
            }

            // This thread works too; the helpers are joined before it returns.
            var pool = new System.Collections.Generic.List<System.Threading.Thread>();
            // Count 4 starts helpers 1 to 3, and the calling thread is the fourth.
            for (int i = 1; i < threads; i++)
            {
                var t = new System.Threading.Thread(Thread) { IsBackground = true, Name = "Runeheim terrain " + i };
                t.Start(); pool.Add(t);
            }
            // The calling thread runs the same loop, then waits for every helper, so BuildThread
            // returns only after all of them have stopped.
            Thread();
            foreach (var t in pool) t.Join();
        }
    }
}
