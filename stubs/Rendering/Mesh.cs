// Stand-in for UnityEngine.Mesh: keeps vertices, normals, uvs, colours and the index lists of its submeshes;
// recalculates bounds and normals for real.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed partial class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        Vector4[] tangs = new Vector4[0];
        Color[] cols = new Color[0];
        readonly Vector4[][] uvSets = new Vector4[8][];
        List<int[]> subs = new List<int[]> { new int[0] };
        List<MeshTopology> tops = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { for (int i = 0; i < 8; i++) uvSets[i] = new Vector4[0]; }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => verts.Length;
        /// <summary>
        /// isReadable is fixed at true in this stub, whereas Unity reports false once
        /// UploadMeshData(true) has released the CPU-side copy of the mesh data.
        /// </summary>
        public bool isReadable => true;

        public int subMeshCount
        {
            get => subs.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (subs.Count < value) { subs.Add(new int[0]); tops.Add(MeshTopology.Triangles); }
                if (subs.Count > value) { subs.RemoveRange(value, subs.Count - value); tops.RemoveRange(value, tops.Count - value); }
            }
        }

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                if (indexFormat == IndexFormat.UInt16 && value != null && value.Length > 65535)
                { Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with a 16 bit index format."); return; }
                verts = value != null ? (Vector3[])value.Clone() : new Vector3[0];
                if (subs.Any(s => s.Length > 0)) RecalculateBounds();
            }
        }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = Checked(value); }
        public Vector4[] tangents { get => (Vector4[])tangs.Clone(); set => tangs = Checked(value); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = Checked(value); }
        public Color32[] colors32 { get => cols.Select(c => (Color32)c).ToArray(); set => cols = Checked(value?.Select(c => (Color)c).ToArray()); }
        public Vector2[] uv { get => Uv2D(0); set => SetUv(0, value); }
        public Vector2[] uv2 { get => Uv2D(1); set => SetUv(1, value); }
        public Vector2[] uv3 { get => Uv2D(2); set => SetUv(2, value); }
        public Vector2[] uv4 { get => Uv2D(3); set => SetUv(3, value); }

        // Per-vertex arrays must match the vertex count (or be empty), as Unity asks.
        T[] Checked<T>(T[] value)
        {
            if (value == null || value.Length == 0) return new T[0];
            if (value.Length != verts.Length) { Debug.LogError("Mesh: the number of values (" + value.Length + ") does not match the number of vertices (" + verts.Length + ")."); return new T[0]; }
            return (T[])value.Clone();
        }

        Vector2[] Uv2D(int channel) => uvSets[channel].Select(v => new Vector2(v.x, v.y)).ToArray();
        void SetUv(int channel, Vector2[] value) => uvSets[channel] = Checked(value?.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray());

        public int[] triangles
        {
            get => subs.Where((s, i) => tops[i] == MeshTopology.Triangles).SelectMany(s => s).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices?.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors?.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector2[] uvs) => SetUv(channel, uvs);
        public void SetUVs(int channel, List<Vector3> uvs) => uvSets[channel] = Checked(uvs?.Select(v => new Vector4(v.x, v.y, v.z, 0f)).ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => uvSets[channel] = Checked(uvs?.ToArray());
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(verts); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(norms); }
        public void GetUVs(int channel, List<Vector2> into) { into.Clear(); into.AddRange(Uv2D(channel)); }

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (triangles != null && triangles.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetIndices(indices?.ToArray(), topology, submesh, true);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            indices ??= new int[0];
            foreach (int i in indices)
                if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + verts.Length); return; }
            subs[submesh] = (int[])indices.Clone();
            tops[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => tops[Sub(submesh)] == MeshTopology.Triangles ? (int[])subs[submesh].Clone() : new int[0];
        public int[] GetIndices(int submesh) => (int[])subs[Sub(submesh)].Clone();
        public uint GetIndexCount(int submesh) => (uint)subs[Sub(submesh)].Length;
        public MeshTopology GetTopology(int submesh) => tops[Sub(submesh)];
        int Sub(int submesh)
        {
            if (submesh < 0 || submesh >= subs.Count) throw new IndexOutOfRangeException("Specified submesh (" + submesh + ") is out of range. Must be greater or equal to 0 and less than subMeshCount (" + subs.Count + ").");
            return submesh;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            for (int s = 0; s < subs.Count; s++)
            {
                if (tops[s] != MeshTopology.Triangles) continue;
                int[] t = subs[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
                }
            }
            for (int i = 0; i < sum.Length; i++) sum[i] = sum[i].normalized;
            norms = sum;
        }

        /// <summary>
        /// Fills tangents with zero vectors, one per vertex, while Unity computes real tangents
        /// from the normals and the first UV set.
        /// </summary>
        public void RecalculateTangents() => tangs = new Vector4[verts.Length];

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored here, so every array is reset the same way; Unity uses it to
        /// decide whether the vertex attribute layout survives the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tangs = new Vector4[0]; cols = new Color[0];
            for (int i = 0; i < 8; i++) uvSets[i] = new Vector4[0];
            subs = new List<int[]> { new int[0] }; tops = new List<MeshTopology> { MeshTopology.Triangles };
            bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void MarkDynamic() { }
        public void MarkModified() { }
        /// <summary>
        /// Optimize has an empty body in this stub, so vertex and index order stay as set, unlike
        /// Unity, which may reorder them for the GPU.
        /// </summary>
        public void Optimize() { }
        /// <summary>
        /// markNoLongerReadable is ignored, so the arrays stay readable and isReadable stays true;
        /// Unity frees the CPU copy and stops reads when it is true.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        // Copies every array from another mesh (used by MeshFilter.mesh and BakeMesh).
        internal void CopyFrom(Mesh other)
        {
            indexFormat = other.indexFormat;
            verts = (Vector3[])other.verts.Clone(); norms = (Vector3[])other.norms.Clone();
            tangs = (Vector4[])other.tangs.Clone(); cols = (Color[])other.cols.Clone();
            for (int i = 0; i < 8; i++) uvSets[i] = (Vector4[])other.uvSets[i].Clone();
            subs = other.subs.Select(s => (int[])s.Clone()).ToList(); tops = new List<MeshTopology>(other.tops);
            bounds = other.bounds;
        }
    }
}
