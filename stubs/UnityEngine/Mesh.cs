// Stands in for the engine's Mesh, MeshFilter and mesh combining: vertex streams and submeshes kept as plain arrays.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public int dimension;
        public VertexAttributeDescriptor(VertexAttribute attribute, int dimension) { this.attribute = attribute; this.dimension = dimension; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh hands back the same shared Mesh here. In Unity, the first read gives the
        /// filter its own copy of the shared mesh, so edits to it leave other users of that mesh
        /// untouched.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    /// <summary>A mesh: vertex streams (a missing one reads as an empty array) and submeshes of indices.</summary>
    public class Mesh : Object
    {
        Vector3[] pos = new Vector3[0], nrm = new Vector3[0];
        Vector4[] tan = new Vector4[0];
        Color[] col = new Color[0];
        Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        List<(int[] idx, MeshTopology top)> subs = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };

        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => pos.Length;

        /// <summary>
        /// A mesh that is not readable reads as an empty array here with no message, while Unity
        /// also logs an error for the access.
        /// </summary>
        static T[] Read<T>(Mesh m, T[] a) => m.isReadable ? (T[])a.Clone() : new T[0];
        public Vector3[] vertices { get => Read(this, pos); set { pos = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => Read(this, nrm); set => nrm = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => Read(this, tan); set => tan = (Vector4[])value.Clone(); }
        public Color[] colors { get => Read(this, col); set => col = (Color[])value.Clone(); }
        public Vector2[] uv { get => Read(this, uv0); set => uv0 = (Vector2[])value.Clone(); }
        public Vector2[] uv2 { get => Read(this, uv1); set => uv1 = (Vector2[])value.Clone(); }
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetTangents(Vector4[] v) => tangents = v;
        public void SetColors(Color[] v) => colors = v;
        /// <summary>
        /// Only channels 0 and 1 exist here and any other channel throws, unlike Unity, which
        /// accepts UV channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) uv = v; else if (channel == 1) uv2 = v; else throw new ArgumentException("uv channel " + channel); }

        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add((new int[0], MeshTopology.Triangles)); }
        }
        public MeshTopology GetTopology(int s) => subs[s].top;
        public uint GetIndexCount(int s) => (uint)subs[s].idx.Length;
        public int[] GetIndices(int s) => isReadable ? (int[])subs[s].idx.Clone() : new int[0];
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            foreach (var i in indices)
                if (i < 0 || i >= pos.Length) throw new ArgumentException($"Mesh '{name}': index {i} out of range of {pos.Length} vertices");
            if (submesh >= subs.Count) subMeshCount = submesh + 1;
            subs[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (pos.Length == 0) { bounds = default; return; }
            var b = new Bounds(pos[0], Vector3.zero);
            foreach (var p in pos) b.Encapsulate(p);
            bounds = b;
        }
        /// <summary>After upload with markNoLongerReadable the data can no longer be read back.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public VertexAttributeDescriptor[] GetVertexAttributes()
        {
            var r = new List<VertexAttributeDescriptor> { new VertexAttributeDescriptor(VertexAttribute.Position, 3) };
            if (nrm.Length > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.Normal, 3));
            if (tan.Length > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.Tangent, 4));
            if (col.Length > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.Color, 4));
            if (uv0.Length > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord0, 2));
            if (uv1.Length > 0) r.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord1, 2));
            return r.ToArray();
        }

        /// <summary>
        /// Appends every instance's whole vertex streams (positions through its matrix, normals through the
        /// inverse transpose and normalised, tangent directions through the matrix and normalised), and the
        /// chosen submesh's indices offset by the vertices before it: one submesh in all, or one per instance.
        /// A stream that some instances lack is filled with zeros for them; it is kept when any instance has it.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var ms = combine.Select(c => c.mesh).ToArray();
            if (ms.Any(m => m == null || !m.isReadable)) throw new ArgumentException("CombineMeshes: a mesh is missing or not readable");
            int n = ms.Sum(m => m.pos.Length);
            bool hn = ms.Any(m => m.nrm.Length > 0), ht = ms.Any(m => m.tan.Length > 0), hc = ms.Any(m => m.col.Length > 0),
                 hu = ms.Any(m => m.uv0.Length > 0), hu2 = ms.Any(m => m.uv1.Length > 0);
            var p = new Vector3[n]; var nr = new Vector3[hn ? n : 0]; var tg = new Vector4[ht ? n : 0];
            var cl = new Color[hc ? n : 0]; var u = new Vector2[hu ? n : 0]; var u2 = new Vector2[hu2 ? n : 0];
            var all = new List<int>();
            var parts = new List<(int[], MeshTopology)>();
            int at = 0;
            foreach (var c in combine)
            {
                var m = c.mesh;
                var mx = useMatrices ? c.transform : Matrix4x4.identity;
                var inv = mx.inverse;
                for (int i = 0; i < m.pos.Length; i++)
                {
                    p[at + i] = mx.MultiplyPoint3x4(m.pos[i]);
                    if (i < m.nrm.Length)
                    {
                        var v = m.nrm[i];
                        nr[at + i] = new Vector3(inv.m00 * v.x + inv.m10 * v.y + inv.m20 * v.z,
                                                 inv.m01 * v.x + inv.m11 * v.y + inv.m21 * v.z,
                                                 inv.m02 * v.x + inv.m12 * v.y + inv.m22 * v.z).normalized;
                    }
                    if (i < m.tan.Length)
                    {
                        var t = m.tan[i];
                        var d = mx.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tg[at + i] = new Vector4(d.x, d.y, d.z, t.w);
                    }
                    if (i < m.col.Length) cl[at + i] = m.col[i];
                    if (i < m.uv0.Length) u[at + i] = m.uv0[i];
                    if (i < m.uv1.Length) u2[at + i] = m.uv1[i];
                }
                var sub = m.subs[c.subMeshIndex];
                var idx = sub.idx.Select(i => i + at).ToArray();
                if (mergeSubMeshes) all.AddRange(idx); else parts.Add((idx, sub.top));
                at += m.pos.Length;
            }
            if (indexFormat == IndexFormat.UInt16 && n > 65535) throw new ArgumentException($"CombineMeshes: {n} vertices need 32-bit indices");
            pos = p; nrm = nr; tan = tg; col = cl; uv0 = u; uv1 = u2;
            subs = mergeSubMeshes ? new List<(int[], MeshTopology)> { (all.ToArray(), MeshTopology.Triangles) } : parts;
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var m = (Mesh)base.CloneObject();
            m.subs = new List<(int[], MeshTopology)>(subs);
            return m;
        }
    }
}
