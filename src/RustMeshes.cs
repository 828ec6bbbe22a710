/*
 * Turns the native side's combined-mesh jobs into Unity meshes and, in shadow mode, checks them
 * against Unity's own merge. A job handle is polled with Poll, read one group at a time with
 * Collect and released with Free, while Supports decides up front whether a source mesh fits the
 * fixed attribute layout. Compare keeps a running tally of checked groups and mismatches that
 * Summary reports and resets. The per-mesh support cache is shared state that ForgetAll empties
 * whenever the native library reloads.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrileRio;

/// Combined building meshes, built natively on worker threads instead of Unity's
/// combine.
internal static class RustMeshes
{
    /// <summary>
    /// Both entries are null until Init binds them, so Usable and any read of Shadow need Init to
    /// have run first.
    /// </summary>
    public static ConfigEntry<bool> On, Shadow;

    public static void Init(ConfigFile c)
    {
        On = c.Bind("Native systems", "Combined meshes", true,
            "Builds combined building meshes on worker threads in BrileRio's native code, " +
            "so changing a big base doesn't stall the game while an area is re-merged. Looks the same; " +
            "off uses Unity's merge.");
        Shadow = c.Bind("Shadow mode", "Combined meshes", false,
            "Correctness check: builds every combined area both ways, compares them, and logs only " +
            "differences (plus a count when the world closes). The game shows Unity's.");
    }

    /// The native path is on and the library is there. Shadow mode keeps Unity's
    /// mesh, so it only runs the native job as well, for checking.
    public static bool Usable => On.Value && Plugin.Enabled.Value && Native.Ready;

    // The format the native attributes mean: position and normal xyz floats,
    // tangent xyzw floats, colour xyzw floats, the two UV channels xy floats.
    // A mesh with anything else (another attribute, another dimension, a
    // non-triangle submesh) builds exactly as today. The check is cached per mesh.
    static readonly Dictionary<Mesh, int> registered = new Dictionary<Mesh, int>();
    static readonly Dictionary<Mesh, bool> supported = new Dictionary<Mesh, bool>();

    /// <summary>
    /// The static constructor runs on first use of the class, so the reload hook is in place before
    /// any support result is cached.
    /// </summary>
    static RustMeshes() { Native.Reloaded += ForgetAll; }

    /// The same test Collect applies before copying, for a mesh before its
    /// normals exist: readable, the fixed attribute set, triangle topology.
    public static bool Supports(Mesh m)
    {
        if (m == null) return false;
        // Results are cached per Mesh instance, false included, so a rejected mesh is not
        // inspected again until ForgetAll clears the cache.
        if (supported.TryGetValue(m, out var known)) return known;

        bool ok = m.isReadable;
        if (ok)
        {
            // Any attribute outside the six listed, or a listed one with another dimension,
            // rejects the mesh; for example a TexCoord2 stream or a three-component UV0 both fail.
            foreach (var a in m.GetVertexAttributes())
            {
                ok &= a.attribute switch
                {
                    VertexAttribute.Position => a.dimension == 3,
                    VertexAttribute.Normal => a.dimension == 3,
                    VertexAttribute.Tangent => a.dimension == 4,
                    VertexAttribute.Color => a.dimension == 4,
                    VertexAttribute.TexCoord0 => a.dimension == 2,
                    VertexAttribute.TexCoord1 => a.dimension == 2,
                    _ => false,
                };
                if (!ok) break;
            }
        }
        if (ok)
        {
            // Every submesh must be triangles; a single line or quad submesh rejects the whole
            // mesh.
            for (int i = 0; i < m.subMeshCount; i++)
                if (m.GetTopology(i) != MeshTopology.Triangles) { ok = false; break; }
        }
        supported[m] = ok;
        return ok;
    }

    /// Starts one native job over the lists (list i is group i): each source mesh is
    /// registered once, each instance goes over with its submesh and transform. 0: not started.
    public static unsafe ulong Start(List<List<CombineInstance>> lists)
    {
        var inst = new Native.RrInstance[lists.Sum(l => l.Count)];
        int k = 0;
        for (int g = 0; g < lists.Count; g++)
            foreach (var ci in lists[g])
            {
                if (!registered.TryGetValue(ci.mesh, out int id) && (id = Register(ci.mesh)) < 0) return 0;
                inst[k].mesh = id;
                inst[k].submesh = ci.subMeshIndex;
                inst[k].group = g;
                // Matrix4x4's indexer is column-major, the order the native side reads.
                for (int i = 0; i < 16; i++) inst[k].m[i] = ci.transform[i];
                k++;
            }
        ulong h = 0;
        fixed (Native.RrInstance* p = inst)
            return Native.MeshCombineStart(p, inst.Length, lists.Count, &h) == 0 ? h : 0;
    }

    /// Copies a mesh's streams to the native side under the next id; -1 when it refuses it.
    static unsafe int Register(Mesh m)
    {
        int id = registered.Count + 1, vc = m.vertexCount;
        var counts = new int[m.subMeshCount];
        var idx = new List<int>();
        for (int s = 0; s < counts.Length; s++) { var part = m.GetIndices(s); counts[s] = part.Length; idx.AddRange(part); }
        Vector3[] v = m.vertices, n = m.normals.Length == vc ? m.normals : null;
        Vector4[] t = m.tangents.Length == vc ? m.tangents : null;
        Color[] c = m.colors.Length == vc ? m.colors : null;
        Vector2[] u = m.uv.Length == vc ? m.uv : null, u2 = m.uv2.Length == vc ? m.uv2 : null;
        int[] ia = idx.ToArray();
        int err;
        fixed (Vector3* pv = v, pn = n)
        fixed (Vector4* pt = t)
        fixed (Color* pc = c)
        fixed (Vector2* pu = u, pu2 = u2)
        fixed (int* pcount = counts, pi = ia)
            err = Native.MeshRegister(id, vc, (float*)pv, (float*)pn, (float*)pt, (float*)pc, (float*)pu, (float*)pu2,
                counts.Length, pcount, (uint*)pi);
        if (err != 0) return -1;
        registered[m] = id;
        return id;
    }

    /// 1 done, 0 still queued / working, -1 failed.
    public static int Poll(ulong h) => Native.MeshCombinePoll(h);

    public static void Free(ulong h) { if (h != 0) Native.MeshCombineFree(h); }

    /// Builds the combined mesh from the native parts: one 32-bit index
    /// triangle submesh with whichever streams the native side reports.
    public static unsafe Mesh Collect(ulong h, int group, string name)
    {
        int vc, ic;
        uint present;
        // Any nonzero status returns null before anything is allocated.
        if (Native.MeshCombineInfo(h, group, &vc, &ic, &present) != 0)
            return null;

        var v = new Vector3[vc];
        // Bits of present pick the optional streams: 1 normals, 2 tangents, 4 colours, 8 UV0, 16
        // UV1. For example present = 9 allocates normals and UV0 only and leaves the other three
        // null.
        var n = (present & 1) != 0 ? new Vector3[vc] : null;
        var t = (present & 2) != 0 ? new Vector4[vc] : null;
        var col = (present & 4) != 0 ? new Color[vc] : null;
        var uv = (present & 8) != 0 ? new Vector2[vc] : null;
        var uv2 = (present & 16) != 0 ? new Vector2[vc] : null;
        var idx = new int[ic];

        int err;
        // Fixing a null or empty array gives a null pointer, so a stream that is absent reaches
        // the native copy as null.
        fixed (Vector3* pv = v, pn = n)
        fixed (Vector4* pt = t)
        fixed (Color* pc = col)
        fixed (Vector2* pu = uv, pu2 = uv2)
        fixed (int* pi = idx)
            err = Native.MeshCombineCopy(h, group, (float*)pv, (float*)pn, (float*)pt,
                (float*)pc, (float*)pu, (float*)pu2, (uint*)pi);
        if (err != 0) return null;

        // The 32-bit index format is set before the indices go in, so a group with more than
        // 65,535 vertices still indexes correctly.
        var m = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
        m.SetVertices(v);
        if (n != null) m.SetNormals(n);
        if (t != null) m.SetTangents(t);
        if (col != null) m.SetColors(col);
        if (uv != null) m.SetUVs(0, uv);
        if (uv2 != null) m.SetUVs(1, uv2);
        // One submesh, bounds recalculated by SetIndices.
        m.SetIndices(idx, MeshTopology.Triangles, 0, true);
        return m;
    }

    /// Shadow mode: both meshes of the same group, compared for the record.
    static int shadowGroups, shadowMismatches;

    /// <summary>
    /// A missing native mesh counts as a mismatch. The checks run in a fixed order and stop at the
    /// first difference, so each log line names only the first one found.
    /// </summary>
    public static void Compare(Mesh unity, Mesh ours, string where)
    {
        shadowGroups++;
        string diff = null;
        if (ours == null) diff = "native mesh missing";
        else if (unity.vertexCount != ours.vertexCount)
            diff = $"vertex count {ours.vertexCount} vs {unity.vertexCount}";
        else
        {
            // Only submesh 0 is compared, and its indices must match exactly, position by
            // position.
            var ui = unity.GetIndices(0);
            var oi = ours.GetIndices(0);
            if (ui.Length != oi.Length)
                diff = $"index count {oi.Length} vs {ui.Length}";
            else
                for (int i = 0; i < ui.Length; i++)
                    if (ui[i] != oi[i]) { diff = $"index {i}: {oi[i]} vs {ui[i]}"; break; }
            // Positions allow a distance of 1e-4 and normals and tangents 1e-3, UVs must be
            // exactly equal, and colours use their own bound. Unity returns an empty array for a
            // missing channel, so a channel present on only one side shows up as a count
            // difference.
            diff ??= Close(unity.vertices, ours.vertices, 1e-4f, "position")
                ?? Close(unity.normals, ours.normals, 1e-3f, "normal")
                ?? Close4(unity.tangents, ours.tangents, 1e-3f, "tangent")
                ?? Same(unity.uv, ours.uv, "uv0")
                ?? Same(unity.uv2, ours.uv2, "uv1")
                ?? SameC(unity.colors, ours.colors);
        }
        // The counter goes up for every mismatch, even past 20, so Summary's total stays exact
        // while the log holds at most 20 warnings between summaries.
        if (diff != null && ++shadowMismatches <= 20)
            Plugin.Log.LogWarning($"Shadow (combined meshes) MISMATCH in {where}: {diff}");
    }

    static string Close(Vector3[] a, Vector3[] b, float tol, string what)
    {
        if (a.Length != b.Length) return $"{what} count {b.Length} vs {a.Length}";
        // The squared distance is tested against the squared tolerance, which avoids a square
        // root. With tol 1e-4 the limit is 1e-8, so an offset of 0.0002 on one axis (4e-8) is
        // reported.
        for (int i = 0; i < a.Length; i++)
            if ((a[i] - b[i]).sqrMagnitude > tol * tol)
                return $"{what} {i}: {b[i]:F5} vs {a[i]:F5}";
        return null;
    }

    static string Close4(Vector4[] a, Vector4[] b, float tol, string what)
    {
        if (a.Length != b.Length) return $"{what} count {b.Length} vs {a.Length}";
        for (int i = 0; i < a.Length; i++)
            if ((a[i] - b[i]).sqrMagnitude > tol * tol)
                return $"{what} {i}: {b[i]:F4} vs {a[i]:F4}";
        return null;
    }

    static string Same(Vector2[] a, Vector2[] b, string what)
    {
        if (a.Length != b.Length) return $"{what} count {b.Length} vs {a.Length}";
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i]) return $"{what} {i}: {b[i]} vs {a[i]}";
        return null;
    }

    static string SameC(Color[] a, Color[] b)
    {
        if (a.Length != b.Length) return $"colour count {b.Length} vs {a.Length}";
        // 1e-6 bounds the squared RGBA distance, which means a distance of 0.001 across the four
        // channels.
        for (int i = 0; i < a.Length; i++)
            if (((Vector4)a[i] - (Vector4)b[i]).sqrMagnitude > 1e-6f)
                return $"colour {i}: {b[i]} vs {a[i]}";
        return null;
    }

    public static void Summary()
    {
        // Nothing is logged when nothing was compared. After a report both counters restart at
        // zero, for the next world.
        if (shadowGroups == 0) return;
        Plugin.Log.LogInfo($"Shadow (combined meshes): {shadowGroups} merged meshes compared, {shadowMismatches} differed.");
        shadowGroups = shadowMismatches = 0;
    }

    /// Runs when the native library is reloaded: nothing pending or in hand
    /// survives that, so the ids this class handed out are all dead.
    public static void ForgetAll()
    {
        registered.Clear();
        supported.Clear();
        // An exception from the native call is ignored, so the two caches are still cleared.
        try { if (Native.Ready) Native.MeshForgetAll(); }
        catch { /* an old core has no such entry point */ }
    }
}
