/*
 * Adds reduced-detail levels to prefabs once, from a prefix on ZoneSystem.Start. Build picks
 * prefabs with no LODGroup that are not items, characters or skinned, keeps their readable
 * all-triangle meshes, and takes the prefab when those reach MinTriangles. Each distinct mesh's
 * positions and indices go to the native library in pinned buffers as one job, polled until
 * finished. The returned index lists are written into copies of the original meshes, and Apply
 * attaches them as child renderers in a new LODGroup on the prefab. Static counters total the
 * results for one log line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using BravilorCore;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BrileRio
{
    /// Other mods' additions - planters, benches, lighting, decoration packs -
    /// often come with no simpler far-away model, so Valheim draws every copy as
    /// the same full-detail mesh at any distance. This gives each such object
    /// lower levels, reduced by the native library when the world starts.
    internal static class AutoLod
    {
        /// <summary>
        /// Checked in WorldStart before the done flag is set.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Compared with the prefab's triangle total over its accepted renderers: two renderers of
        /// 900 triangles (1800) qualify, a single one of 1200 does not.
        /// </summary>
        private const int MinTriangles = 1500;
        private const float MaxError = 0.02f;
        /// <summary>
        /// One reduced level per entry, passed to the native job; made and the LODGroup get one
        /// level per entry beyond the original.
        /// </summary>
        private static readonly float[] Ratios = new[] { 0.5f, 0.2f };
        /// <summary>
        /// Screen-height fractions where each level gives way to the next: the original is drawn
        /// above 30 % of screen height, the first reduced level down to 12 %, the second down to 1
        /// %, and below that the object is culled.
        /// </summary>
        private static readonly float[] Heights = new[] { 0.3f, 0.12f, 0.01f };

        public static void Init(ConfigFile c, Harmony h)
        {
            Enabled = c.Bind("Graphics", "Automatic LODs", true,
                "Objects without simpler far-away models (mostly from other mods: planters, props, " +
                "decorations) get them automatically when the world starts, so distant copies draw far fewer " +
                "triangles. Visual only. Takes effect from the next world load.");

            // A failed patch only logs, so the rest of the mod still loads without automatic LODs.
            try
            {
                // Not Player.OnSpawned - that runs for every player that joins.
                // The world starting happens once.
                h.Patch(AccessTools.Method(typeof(ZoneSystem), "Start"),
                    prefix: new HarmonyMethod(typeof(AutoLod), nameof(WorldStart)) { priority = Priority.Last });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Automatic LODs: couldn't hook the world start: " + e.Message);
            }
        }

        /// <summary>
        /// A prefab picked for reduction and the renderers whose meshes passed the readable and
        /// triangle checks.
        /// </summary>
        private sealed class Target
        {
            public GameObject Prefab;
            public List<MeshRenderer> Renderers = new List<MeshRenderer>();
        }

        /// <summary>
        /// Set before building, so a failed or skipped build is not retried later in the session.
        /// </summary>
        private static bool done;
        /// <summary>
        /// Accumulated by Apply and only read for the summary log.
        /// </summary>
        private static int prefabsDone, meshesDone;
        private static long trisBefore, trisLod2;

        private static void WorldStart()
        {
            if (done || !Enabled.Value || !Native.Ready || NearPlayers.IsServerOnly || ZNetScene.instance == null)
            {
                return;
            }
            done = true;
            var step = RhLoading.Begin("Building lower-detail models", 1f);
            // step.End sits in finally, so the step closes even when Build throws or returns
            // early.
            try
            {
                Build(step);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Automatic LODs: " + e);
            }
            finally
            {
                step.End();
            }
        }

        private static unsafe void Build(RhLoading.Step step)
        {
            var timer = Stopwatch.StartNew();

            // Pass one: find what needs it and gather the meshes, on the thread
            // that owns the game's objects.
            var targets = new List<Target>();
            var meshIndex = new Dictionary<Mesh, int>();
            var meshes = new List<Mesh>();

            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                // A prefab with a LODGroup anywhere below it, even on an inactive child, is left
                // as it is.
                if (p == null || p.GetComponentInChildren<LODGroup>(true) != null)
                {
                    continue;
                }
                // Items and characters are left alone, as is anything skinned.
                if (p.GetComponent<ItemDrop>() != null || p.GetComponent<Character>() != null ||
                    p.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                {
                    continue;
                }

                var target = new Target { Prefab = p };
                long tris = 0;
                foreach (MeshRenderer r in p.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter f = r.GetComponent<MeshFilter>();
                    Mesh m = f != null ? f.sharedMesh : null;
                    // Reading vertices and indices later needs a readable mesh, so other meshes
                    // are skipped and not counted.
                    if (m == null || !m.isReadable)
                    {
                        continue;
                    }
                    bool ok = true;
                    // A mesh with any submesh of lines or points is dropped whole.
                    for (int s = 0; s < m.subMeshCount; s++)
                    {
                        if (m.GetTopology(s) != MeshTopology.Triangles)
                        {
                            ok = false;
                        }
                    }
                    if (!ok)
                    {
                        continue;
                    }
                    for (int s = 0; s < m.subMeshCount; s++)
                    {
                        // Index count over three is the triangle count of a triangle submesh.
                        tris += m.GetIndexCount(s) / 3;
                    }
                    target.Renderers.Add(r);
                }
                if (tris < MinTriangles || target.Renderers.Count == 0)
                {
                    continue;
                }

                targets.Add(target);
                foreach (MeshRenderer r in target.Renderers)
                {
                    Mesh m = r.GetComponent<MeshFilter>().sharedMesh;
                    // A mesh shared by several renderers or prefabs is reduced once; its position
                    // in meshes is the index used for jobMeshes, triCounts and made.
                    if (!meshIndex.ContainsKey(m))
                    {
                        meshIndex[m] = meshes.Count;
                        meshes.Add(m);
                    }
                }
            }

            if (meshes.Count == 0)
            {
                Plugin.Log.LogInfo("Automatic LODs: nothing needed them.");
                return;
            }

            // The native code is handed pinned copies of the buffers; they stay
            // pinned while the job is started.
            var pinned = new List<GCHandle>();
            var jobMeshes = new Native.RrLodMesh[meshes.Count];
            var triCounts = new int[meshes.Count][];
            ulong job = 0;
            try
            {
                for (int i = 0; i < meshes.Count; i++)
                {
                    Mesh m = meshes[i];
                    Vector3[] verts = m.vertices;
                    // Flattened as x, y, z triples: vertex 2 fills slots 6, 7 and 8.
                    var positions = new float[verts.Length * 3];
                    for (int v = 0; v < verts.Length; v++)
                    {
                        positions[v * 3] = verts[v].x;
                        positions[v * 3 + 1] = verts[v].y;
                        positions[v * 3 + 2] = verts[v].z;
                    }
                    var indices = new List<int>();
                    triCounts[i] = new int[m.subMeshCount];
                    for (int s = 0; s < m.subMeshCount; s++)
                    {
                        int[] idx = m.GetIndices(s);
                        // Stores index counts, three per triangle, telling the native side where
                        // each submesh's run in the shared buffer ends.
                        triCounts[i][s] = idx.Length;
                        indices.AddRange(idx);
                    }
                    // One shared buffer for every submesh, so neighbours that
                    // the hardware splits at the seam are seen as one surface.
                    var flat = new uint[indices.Count];
                    for (int k = 0; k < indices.Count; k++)
                    {
                        flat[k] = (uint)indices[k];
                    }

                    // Each buffer gets its own handle, kept in pinned so the finally block frees
                    // all of them, including those made before an exception.
                    GCHandle hp = GCHandle.Alloc(positions, GCHandleType.Pinned);
                    GCHandle hi = GCHandle.Alloc(flat, GCHandleType.Pinned);
                    GCHandle hs = GCHandle.Alloc(triCounts[i], GCHandleType.Pinned);
                    pinned.Add(hp); pinned.Add(hi); pinned.Add(hs);
                    jobMeshes[i] = new Native.RrLodMesh
                    {
                        Positions = (float*)hp.AddrOfPinnedObject().ToPointer(),
                        NVerts = verts.Length,
                        Indices = (uint*)hi.AddrOfPinnedObject().ToPointer(),
                        SubCounts = (int*)hs.AddrOfPinnedObject().ToPointer(),
                        NSub = m.subMeshCount,
                    };
                }

                fixed (Native.RrLodMesh* ptr = jobMeshes)
                fixed (float* ratios = Ratios)
                {
                    // A non-zero result ends the build with a warning and no prefab changed.
                    if (Native.LodStart(ptr, jobMeshes.Length, ratios, Ratios.Length, MaxError, &job) != 0)
                    {
                        Plugin.Log.LogWarning("Automatic LODs: the native library refused the job.");
                        return;
                    }
                }
            }
            finally
            {
                foreach (GCHandle h in pinned)
                {
                    h.Free();
                }
            }

            try
            {
                // Wait for the native job, but not forever.
                var limit = Stopwatch.StartNew();
                // LodPoll returning int.MaxValue is what this loop takes as finished; the calling
                // thread sleeps 5 ms between polls, so the world start waits for the job.
                while (Native.LodPoll(job) != int.MaxValue)
                {
                    // On timeout nothing is applied; the finally block below still frees the job.
                    if (limit.Elapsed.TotalSeconds > 60)
                    {
                        Plugin.Log.LogWarning("Automatic LODs: still working after 60 s, skipped.");
                        return;
                    }
                    System.Threading.Thread.Sleep(5);
                }

                // Build the meshes - Unity objects - on the thread that owns
                // them.
                var made = new Mesh[meshes.Count, Ratios.Length];
                for (int i = 0; i < meshes.Count; i++)
                {
                    Mesh orig = meshes[i];
                    long src = 0;
                    for (int s = 0; s < orig.subMeshCount; s++)
                    {
                        // Counted in indices, the same unit LodResult returns, so the 85 % test
                        // compares like with like.
                        src += orig.GetIndexCount(s);
                    }
                    // prev becomes the size of the last level kept, so each level must beat the
                    // one before: from 6000 indices, a 3000-index first level is kept (under 5100)
                    // and a 2700-index second one is dropped (over 2550), leaving made[i, 1] null.
                    long prev = src;

                    for (int k = 0; k < Ratios.Length; k++)
                    {
                        var counts = new int[orig.subMeshCount];
                        int total;
                        fixed (int* cp = counts)
                        {
                            // Called without a data buffer, it is used here for the per-submesh
                            // counts and the total, which size the buffer for the second call.
                            total = Native.LodResult(job, i, k, cp, counts.Length, null, 0);
                        }
                        // A level that saves less than 15 % is not worth another
                        // mesh to upload, store and keep resident.
                        if (total <= 0 || total > prev * 0.85)
                        {
                            continue;
                        }
                        var data = new uint[total];
                        fixed (int* cp = counts)
                        fixed (uint* dp = data)
                        {
                            Native.LodResult(job, i, k, cp, counts.Length, dp, total);
                        }

                        // The copy keeps the original's vertices and submesh count; only its index
                        // lists are replaced.
                        var lod = UnityEngine.Object.Instantiate(orig);
                        lod.name = orig.name + "_rrlod" + (k + 1);
                        int pos = 0;
                        // pos walks the returned buffer submesh by submesh using counts; the last
                        // SetIndices argument skips recalculating bounds, so each level keeps the
                        // original's bounds.
                        for (int s = 0; s < counts.Length; s++)
                        {
                            var part = new int[counts[s]];
                            for (int j = 0; j < part.Length; j++)
                            {
                                part[j] = (int)data[pos + j];
                            }
                            pos += counts[s];
                            // The original's submesh layout is what its
                            // materials line up with, so it is kept.
                            lod.SetIndices(part, MeshTopology.Triangles, s, false);
                        }
                        // Passing false leaves the mesh data readable after upload.
                        lod.UploadMeshData(false);
                        made[i, k] = lod;
                        prev = total;
                        meshesDone++;
                    }
                }

                foreach (Target t in targets)
                {
                    Apply(t, meshIndex, made);
                }
                Plugin.Log.LogInfo(string.Format(
                    "Automatic LODs: {0} objects got simpler far-away models ({1} meshes, {2:N0} -> {3:N0} triangles " +
                    "at the farthest level) in {4:0.0} s.",
                    prefabsDone, meshesDone, trisBefore, trisLod2, timer.Elapsed.TotalSeconds));
            }
            finally
            {
                // Runs after the timeout return and after success alike.
                Native.LodFree(job);
            }
        }

        private static void Apply(Target t, Dictionary<Mesh, int> meshIndex, Mesh[,] lods)
        {
            // extra is the number of reduced levels, two with the current ratios; levels[0] holds
            // the originals.
            int extra = lods.GetLength(1);
            var levels = new List<Renderer>[extra + 1];
            for (int l = 0; l <= extra; l++)
            {
                levels[l] = new List<Renderer>();
            }

            bool any = false;
            long src = 0, kept = 0;
            foreach (MeshRenderer r in t.Renderers)
            {
                Mesh orig = r.GetComponent<MeshFilter>().sharedMesh;
                int oTris = 0;
                for (int s = 0; s < orig.subMeshCount; s++)
                {
                    oTris += (int)orig.GetIndexCount(s) / 3;
                }
                src += oTris;

                // Level 0 is the original, left exactly as the artist set it.
                levels[0].Add(r);

                // last is what a level falls back to: if made[i, 0] exists but made[i, 1] does
                // not, the third level lists the first reduced child again.
                Renderer last = r;
                int keptTris = oTris;
                for (int l = 0; l < extra; l++)
                {
                    Mesh m = lods[meshIndex[orig], l];
                    if (m != null)
                    {
                        // Same layer as the source, so cameras and lights that filter by layer
                        // treat it alike.
                        var go = new GameObject("RR_LOD" + (l + 1)) { layer = r.gameObject.layer };
                        // Directly under the renderer, so its placement and
                        // scale carry over.
                        go.transform.SetParent(r.transform, false);
                        var filter = go.AddComponent<MeshFilter>();
                        filter.sharedMesh = m;
                        var ren = go.AddComponent<MeshRenderer>();
                        // The materials array is copied in order, matching the submesh layout the
                        // reduced mesh keeps.
                        ren.sharedMaterials = r.sharedMaterials;
                        ren.shadowCastingMode = r.shadowCastingMode;
                        ren.receiveShadows = r.receiveShadows;
                        ren.lightProbeUsage = r.lightProbeUsage;
                        ren.reflectionProbeUsage = r.reflectionProbeUsage;
                        ren.motionVectorGenerationMode = r.motionVectorGenerationMode;
                        ren.allowOcclusionWhenDynamic = r.allowOcclusionWhenDynamic;
                        ren.sortingLayerID = r.sortingLayerID;
                        ren.sortingOrder = r.sortingOrder;
                        ren.enabled = r.enabled;
                        last = ren;
                        // keptTris ends as the triangles of the farthest mesh made for this
                        // renderer, or the original's when none was made; it feeds the trisLod2
                        // total.
                        keptTris = 0;
                        for (int s = 0; s < m.subMeshCount; s++)
                        {
                            keptTris += (int)m.GetIndexCount(s) / 3;
                        }
                        any = true;
                    }
                    // Every level gets an entry; where no reduced mesh was made,
                    // the previous level's renderer stands in.
                    levels[l + 1].Add(last);
                }
                kept += keptTris;
            }
            // If no renderer got a reduced mesh, the prefab gets no LODGroup and is not counted.
            if (!any)
            {
                return;
            }

            // Added to the prefab itself, so copies instantiated from it afterwards carry the
            // group.
            var group = t.Prefab.AddComponent<LODGroup>();
            var lodsArray = new LOD[extra + 1];
            for (int l = 0; l <= extra; l++)
            {
                // Math.Min reuses the last height for any level past the end of Heights.
                lodsArray[l] = new LOD(Heights[Math.Min(l, Heights.Length - 1)], levels[l].ToArray());
            }
            group.SetLODs(lodsArray);
            // Recalculated after the levels are set so the group's size covers the renderers it
            // now lists.
            group.RecalculateBounds();

            prefabsDone++;
            trisBefore += src;
            trisLod2 += kept;
        }
    }
}
