// Stand-in for the Unity engine's mesh types (UnityEngine is not served by any registry and is not
// rebuilt here): mesh data is stored, copied and combined for real on the CPU.
using System.Collections.Generic;

namespace UnityEngine {
    public struct BoneWeight {
    }

    public struct CombineInstance {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class Mesh : Object {
        // Clear sets every channel empty; bind poses are kept.
        Vector3[] _vertices;
        Vector3[] _normals;
        Vector4[] _tangents;
        Color[] _colors;
        BoneWeight[] _boneWeights;
        Matrix4x4[] _bindposes = new Matrix4x4[0];
        // Four UV channels, each kept with all four components.
        List<Vector4>[] uvs = new List<Vector4>[4];
        List<int[]> subMeshes;

        public Mesh() {
            Clear();
        }

        /// <summary>
        /// This stub keeps only a flag: the getters below still return the data after
        /// UploadMeshData(true). Unity instead refuses to read the arrays of a non-readable mesh at
        /// runtime and reports an error.
        /// </summary>
        public bool isReadable { get; private set; } = true;

        public int vertexCount { get { return _vertices.Length; } }

        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return (Vector3[])_normals.Clone(); } set { _normals = (Vector3[])value.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])_tangents.Clone(); } set { _tangents = (Vector4[])value.Clone(); } }
        public Color[] colors { get { return (Color[])_colors.Clone(); } set { _colors = (Color[])value.Clone(); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])_boneWeights.Clone(); } set { _boneWeights = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get { return (Matrix4x4[])_bindposes.Clone(); } set { _bindposes = (Matrix4x4[])value.Clone(); } }

        public Vector2[] uv { get { return GetUV(0); } set { SetUV(0, value); } }
        public Vector2[] uv2 { get { return GetUV(1); } set { SetUV(1, value); } }
        public Vector2[] uv3 { get { return GetUV(2); } set { SetUV(2, value); } }
        public Vector2[] uv4 { get { return GetUV(3); } set { SetUV(3, value); } }

        Vector2[] GetUV(int channel) { return uvs[channel].ConvertAll(v => (Vector2)v).ToArray(); }
        void SetUV(int channel, Vector2[] value) { uvs[channel] = new List<Vector2>(value).ConvertAll(v => (Vector4)v); }

        public void GetUVs(int channel, List<Vector4> result) {
            result.Clear();
            result.AddRange(uvs[channel]);
        }

        public void SetUVs(int channel, List<Vector4> value) { uvs[channel] = new List<Vector4>(value); }

        // Growing adds empty submeshes; shrinking drops the last ones.
        public int subMeshCount {
            get { return subMeshes.Count; }
            set {
                while(subMeshes.Count < value)
                    subMeshes.Add(new int[0]);
                if(subMeshes.Count > value)
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) { return (int[])subMeshes[submesh].Clone(); }
        /// <summary>
        /// Indices are not checked against the vertex count here, and a submesh index past
        /// subMeshCount throws. Unity rejects both cases with a logged error.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh) { subMeshes[submesh] = (int[])triangles.Clone(); }

        // Reading gives the triangles of every submesh; writing leaves one submesh.
        public int[] triangles {
            get {
                List<int> _all = new List<int>();
                foreach(int[] _s in subMeshes)
                    _all.AddRange(_s);
                return _all.ToArray();
            }
            set { subMeshes = new List<int[]> { (int[])value.Clone() }; }
        }

        public void Clear() {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _tangents = new Vector4[0];
            _colors = new Color[0];
            _boneWeights = new BoneWeight[0];
            for(int i = 0; i < uvs.Length; i++)
                uvs[i] = new List<Vector4>();
            subMeshes = new List<int[]> { new int[0] };
        }

        // Each vertex gets the normalised sum of the unit normals of the faces that use it.
        public void RecalculateNormals() {
            Vector3[] _sum = new Vector3[_vertices.Length];
            foreach(int[] _s in subMeshes) {
                for(int i = 0; i + 2 < _s.Length; i += 3) {
                    Vector3 _face = Vector3.Cross(_vertices[_s[i + 1]] - _vertices[_s[i]], _vertices[_s[i + 2]] - _vertices[_s[i]]).normalized;
                    _sum[_s[i]] += _face;
                    _sum[_s[i + 1]] += _face;
                    _sum[_s[i + 2]] += _face;
                }
            }
            for(int i = 0; i < _sum.Length; i++)
                _sum[i] = _sum[i].normalized;
            _normals = _sum;
        }

        // Bounds are not kept: nothing here reads them.
        public void RecalculateBounds() {
        }

        // After this the mesh data can no longer be read back.
        public void UploadMeshData(bool markNoLongerReadable) {
            if(markNoLongerReadable)
                isReadable = false;
        }

        // Appends every non-null mesh, moved by its matrix when useMatrices is set. A channel is kept
        // only when it ends up with one entry per vertex.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) {
            List<Vector3> _v = new List<Vector3>();
            List<Vector3> _n = new List<Vector3>();
            List<Vector4> _t = new List<Vector4>();
            List<Color> _c = new List<Color>();
            List<Vector4>[] _uv = { new List<Vector4>(), new List<Vector4>(), new List<Vector4>(), new List<Vector4>() };
            List<int[]> _subs = new List<int[]>();

            foreach(CombineInstance _ci in combine) {
                Mesh _m = _ci.mesh;
                if(_m == null)
                    continue;
                int _offset = _v.Count;
                foreach(Vector3 _p in _m._vertices)
                    _v.Add(useMatrices ? _ci.transform.MultiplyPoint3x4(_p) : _p);
                foreach(Vector3 _p in _m._normals)
                    _n.Add(useMatrices ? _ci.transform.MultiplyVector(_p).normalized : _p);
                foreach(Vector4 _p in _m._tangents) {
                    Vector4 _tan = useMatrices ? (Vector4)_ci.transform.MultiplyVector(_p).normalized : _p;
                    _tan.w = _p.w;
                    _t.Add(_tan);
                }
                _c.AddRange(_m._colors);
                for(int i = 0; i < _uv.Length; i++)
                    _uv[i].AddRange(_m.uvs[i]);
                // Every submesh of each mesh is appended here, while Unity takes only the submesh
                // that each CombineInstance names by its subMeshIndex, which is 0 by default.
                foreach(int[] _s in _m.subMeshes)
                    _subs.Add(System.Array.ConvertAll(_s, i => i + _offset));
            }

            Clear();
            _vertices = _v.ToArray();
            _normals = _n.Count == _v.Count ? _n.ToArray() : new Vector3[0];
            _tangents = _t.Count == _v.Count ? _t.ToArray() : new Vector4[0];
            _colors = _c.Count == _v.Count ? _c.ToArray() : new Color[0];
            for(int i = 0; i < _uv.Length; i++)
                uvs[i] = _uv[i].Count == _v.Count ? _uv[i] : new List<Vector4>();

            if(mergeSubMeshes) {
                List<int> _all = new List<int>();
                foreach(int[] _s in _subs)
                    _all.AddRange(_s);
                _subs = new List<int[]> { _all.ToArray() };
            }
            subMeshes = _subs.Count > 0 ? _subs : new List<int[]> { new int[0] };
        }
    }

    public class MeshFilter : Component {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer {
    }

    public class SkinnedMeshRenderer : Renderer {
        public Mesh sharedMesh { get; set; }
    }
}
