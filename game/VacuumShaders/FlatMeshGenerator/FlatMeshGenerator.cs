/*
 * Converts a renderer's mesh, a hierarchy of meshes, or a Unity terrain into a faceted mesh. In
 * that mesh each triangle owns three vertices and its colour is baked into vertex colours, taken
 * from material tint, textures, source vertex colours or terrain splat layers. Each public entry
 * point stores its input in static fields and runs a check method. The check fills the static
 * report lists, prepares per-submesh flags and private texture copies, and turns off options the
 * input cannot support. A generator then reads that shared state, CopyMeshAsFlat un-shares the
 * vertices, and Cleanup resets every static field, so only one conversion can be in progress at a
 * time.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VacuumShaders.FlatMeshGenerator {
    public static class FlatMeshGenerator {

        /// <summary>
        /// Result of CanBeMeshesCombined: OK only when every check passes, otherwise the value of
        /// the first check that failed.
        /// </summary>
        public enum COMBINE_INFO {
            ParentIsNull,
            NoMeshData,
            SomeMeshesAreNull,
            VertexCountLimitExceeded,
            SkinnedMeshesCannotCombine,
            OK
        }

        /// <summary>
        /// Codes written to the build report. GenerateFlatMesh stops and returns null only on
        /// Renderer_Is_Not_Valid, Mesh_Is_Null, Vertex_Count_Limit_21666_Exceeded or
        /// Mesh_Is_Not_Readable. GenerateFlatTerrain also stops on TerrainToMesh_Is_Not_Active.
        /// Every other code is recorded as a warning, the feature it names is switched off, and a
        /// mesh is still produced.
        /// </summary>
        public enum CONVERTION_INFO {
            Ok,
            Renderer_Is_Not_Valid,
            Mesh_Is_Null,
            Vertex_Count_Limit_21666_Exceeded,
            Mesh_Is_Not_Readable,
            Mesh_Has_No_UV,
            Material_Is_Null,
            Difference_Between_Submesh_And_Material_Count,
            Material_Has_No_Variable_Color,
            Material_Has_No_Variable_Texture,
            Mesh_Texture_1_Is_Null,
            Mesh_Texture_1_Is_Not_Readable,
            Mesh_Texture_1_Has_No_Mipmaps,
            Mesh_Texture_2_Is_Null,
            Mesh_Texture_2_Is_Not_Readable,
            Mesh_Texture_2_Has_No_Mipmaps,
            Invalid_Vertex_Color,
            Invalid_Lightmap_Index,
            Mesh_uv2_Has_Problems,
            Invalid_Cubemap,
            Mesh_Has_No_Normals,

            TerrainToMesh_Is_Not_Active,
            Terrain_Is_Not_Valid,
            Terrain_Has_No_Textures,
            Terrain_Splatmap_Is_Null,
            Terrain_Splatmap_Is_Not_Readable,
            Terrain_Splatmap_Has_No_Mipmaps,

            Procedural_Material_Is_Not_Readable,
            Procedural_Material_Has_Unsupported_Format,

            Target_Device_Has_No_Support_Of_RenderTextures,
            Missing_Blur_Shader
        }

        /// <summary>
        /// Upper bound on the vertices of one generated mesh. Flattening gives every triangle index
        /// its own vertex, so the mesh checks compare this bound with index counts, not with the
        /// source vertex count. A source with 66,000 indices (22,000 triangles) is refused even if
        /// it shares them among far fewer vertices. The terrain check compares it with the
        /// per-chunk vertex count from the options.
        /// </summary>
        const int maxVertexCount = 65000;
        /// <summary>
        /// Colour written to faces that have nothing to bake. It is also used for every terrain
        /// vertex when the terrain has no splat layers.
        /// </summary>
        static Color defaultColor = Color.white;
        /// <summary>
        /// 2×2 white texture used in place of splat layers whose texture is missing.
        /// CreateDefaultTexture builds it on demand and Cleanup destroys it, so each terrain run
        /// creates it again.
        /// </summary>
        static Texture2D defaultWhiteTexture = null;


        public delegate void ProgressFunction(string _name, float _value);
        /// <summary>
        /// Optional progress sink, called with a label and a fraction below 1. Cleanup sets it to
        /// null at the end of every conversion, so a caller has to assign it again before each
        /// public call. With 4 renderers the combine path reports 0, 0.25, 0.5 and 0.75, and never
        /// 1.
        /// </summary>
        public static ProgressFunction callback;

        /// <summary>
        /// Input of the conversion in progress. The public entry points set these, the check and
        /// generation methods read them, and Cleanup clears them.
        /// </summary>
        static Renderer renderer;
        static Terrain terrain;
        static Mesh origMesh;

        /// <summary>
        /// One colour per material slot, read from the property named by colorName. GenerateFlat
        /// uses an entry only where that submesh's tintColor flag was set.
        /// </summary>
        static Color[] tintColors;

        /// <summary>
        /// Parallel to mainTextures_Scale and mainTextures_Offset, with one entry per material
        /// slot. A texture appears only at the first slot that uses it. Later slots with the same
        /// texture hold null and reach the shared entry through mainTexturesIDs, so each texture is
        /// prepared (mip level, blur) once.
        /// </summary>
        static Texture2D[] mainTextures;
        static Vector2[] mainTextures_Scale;
        static Vector2[] mainTextures_Offset;
        /// <summary>
        /// For each submesh, the index into the three main-texture arrays. Slots using textures A,
        /// B, A produce arrays [A, B, null] and IDs [0, 1, 0].
        /// </summary>
        static int[] mainTexturesIDs;

        /// <summary>
        /// Same layout and sharing rule as the main-texture arrays. An entry is filled only for
        /// submeshes whose main texture passed its checks.
        /// </summary>
        static Texture2D[] secondTextures;
        static Vector2[] secondTextures_Scale;
        static Vector2[] secondTextures_Offset;
        static int[] secondTexturesIDs;

        /// <summary>
        /// Per-submesh switches telling GenerateFlat whether to bake tint, main texture and second
        /// texture. All start disabled, and the checks enable only the features that validate for
        /// that submesh.
        /// </summary>
        static PerSubMeshData[] perSubMeshData;
        /// <summary>
        /// Helper GameObject holding the terrain's position, rotation and scale while the terrain
        /// sits at the origin. Cleanup destroys it.
        /// </summary>
        static Transform terrainOriginalTransform;
        /// <summary>
        /// Readable copies made by TryProceduralMaterial. Cleanup destroys every one of them and
        /// drops the list.
        /// </summary>
        static List<Texture2D> proceduralTextures;

        /// <summary>
        /// One entry per terrain splat layer, with that layer's tile size and offset for mapping
        /// terrain UVs into the layer texture. An empty array means every terrain vertex is
        /// coloured white.
        /// </summary>
        static Texture2D[] splatmaps;
        static Vector2[] splatmapSize;
        static Vector2[] splatmapOffset;


        /// <summary>
        /// Option objects built from the caller's data at the start of a run. The checks change
        /// their fields (clearing texture names, turning blur off, replacing vertex alpha modes) so
        /// the generators only see features that can work. flatMeshOptions becomes null when the
        /// renderer has no materials, and GenerateFlat then colours every face white.
        /// </summary>
        static FlatTerrainOptions flatTerrainOptions;
        static FlatMeshOptions flatMeshOptions;

        /// <summary>
        /// Report lists filled by the check methods: codes in buildInfo, readable messages in
        /// buildInfoFull. They do not pair one to one, because some messages, such as a material
        /// count mismatch, carry no code. The public methods copy them out before generating, since
        /// Cleanup sets both to null.
        /// </summary>
        static List<string> buildInfoFull;
        static List<CONVERTION_INFO> buildInfo;


        //////////////////////////////////
        public static COMBINE_INFO CanBeMeshesCombined(Transform _parent) {
            // Checks run in order and the first failure is returned. Inactive children count too,
            // and any skinned renderer blocks combining. The limit is compared with the sum of the
            // source index counts, which are the vertex counts of the flattened meshes.
            if(_parent == null)
                return COMBINE_INFO.ParentIsNull;

            if(_parent.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length > 0)
                return COMBINE_INFO.SkinnedMeshesCannotCombine;

            // GetComponentsInChildren also returns components on _parent itself, so a MeshFilter
            // on the parent is counted and checked like those on its children.
            MeshFilter[] _meshFilters = _parent.GetComponentsInChildren<MeshFilter>(true);

            if(_meshFilters == null || _meshFilters.Length == 0)
                return COMBINE_INFO.NoMeshData;

            for(int i = 0; i < _meshFilters.Length; i++) {
                if(_meshFilters[i].sharedMesh == null)
                    return COMBINE_INFO.SomeMeshesAreNull;
            }

            int _totalVertexCount = 0;
            for(int i = 0; i < _meshFilters.Length; i++) {
                _totalVertexCount += _meshFilters[i].sharedMesh.triangles.Length;
            }

            // Example: two children with 30,000 and 36,000 indices sum to 66,000. That is above
            // 65,000, so the result is VertexCountLimitExceeded even though each child alone would
            // pass.
            if(_totalVertexCount > maxVertexCount)
                return COMBINE_INFO.VertexCountLimitExceeded;

            return COMBINE_INFO.OK;
        }

        //////////////////////////////////
        public static Mesh GenerateFlatMesh(Renderer _renderer, out CONVERTION_INFO[] _buildInfo, out string[] _buildInfoFull, FlatMeshOptions _data){
            // Single-renderer entry point. It stores the renderer and options in the static
            // fields, runs CheckForMeshErrors, and copies the reports out at once, because
            // GenerateFlat ends with Cleanup, which sets the report lists to null. The check
            // returns either Ok or one of the four codes tested below, so null is returned exactly
            // when the check fails.
            renderer = _renderer;
            flatMeshOptions = new FlatMeshOptions(_data);

            CONVERTION_INFO _error = CheckForMeshErrors();

            _buildInfo = buildInfo.ToArray();
            _buildInfoFull = buildInfoFull.ToArray();

            // These four codes mean there is no readable mesh to flatten or it is too large.
            // Cleanup still runs so that no textures or state prepared so far remain for the next
            // call.
            if(_error == CONVERTION_INFO.Renderer_Is_Not_Valid || _error == CONVERTION_INFO.Mesh_Is_Null || _error == CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded ||
                _error == CONVERTION_INFO.Mesh_Is_Not_Readable)
            {
                Cleanup();
                return null;
            }

            // GenerateFlat receives origMesh, the shared mesh found by the check, and builds a new
            // mesh from it without modifying the source.
            return GenerateFlat(ref origMesh);
        }

        /////////////////////////////////////
        public static Mesh GenerateFlatMeshesAndThenCombine(Transform _parent, out CONVERTION_INFO[] _buildInfo, out string[] _buildInfoFull, FlatMeshOptions _data)
        {
            _buildInfo = null;
            _buildInfoFull = null;
            // The parent is moved to the origin with identity rotation and unit scale. Each
            // child's localToWorldMatrix, used when combining, then places the child relative to
            // the parent, so the combined mesh lies in the parent's local space. The saved values
            // are put back after CombineMeshes.
            Vector3 _tempPos = _parent.transform.position;
            Quaternion _tempRot = _parent.transform.rotation;
            Vector3 _tempScale = _parent.transform.localScale;

            _parent.transform.position = Vector3.zero;
            _parent.transform.rotation = Quaternion.identity;
            _parent.transform.localScale = Vector3.one;


            // Without the includeInactive argument only active renderers are gathered.
            // CanBeMeshesCombined, by contrast, counts inactive children as well.
            Renderer[] _renderers = _parent.GetComponentsInChildren<Renderer>();
            Mesh[] _meshes = new Mesh[_renderers.Length];

            List<CONVERTION_INFO> _mergedBuildInfo = new List<CONVERTION_INFO>();
            List<string> _mergedBuildInfoFull = new List<string>();

            // Name for the combined mesh: the first successfully generated part's name, or the
            // parent's name when no part succeeded.
            string _meshName = string.Empty;

            for(int i = 0; i < _renderers.Length; i++) {
                if(callback != null && _renderers[i] != null)
                    callback.Invoke(_renderers[i].name + " ", (float)i / _renderers.Length);

                // GenerateFlatMesh always ends in Cleanup, which sets callback to null. Saving it
                // here and restoring it after the call keeps progress reporting alive for the
                // remaining renderers, while the per-renderer conversion itself reports nothing.
                ProgressFunction _savedCallback = callback;
                callback = null;
                // Each call rebuilds and then discards the static report lists, so its results are
                // copied into _mergedBuildInfo and _mergedBuildInfoFull right after.
                _meshes[i] = GenerateFlatMesh(_renderers[i], out _buildInfo, out _buildInfoFull, _data);

                // Restored and merged before a failed renderer is skipped, so the later renderers
                // are still reported and the failure stays in the merged report.
                callback = _savedCallback;

                // The reports of every renderer are appended in renderer order. The final arrays
                // therefore hold one block of codes and one block of messages per renderer,
                // including those that failed.
                _mergedBuildInfo.AddRange(_buildInfo);
                _mergedBuildInfoFull.AddRange(_buildInfoFull);

                if(_meshes[i] == null)
                    continue;

                // Intermediate meshes stay hidden and unsaved; they are destroyed after combining.
                _meshes[i].hideFlags = HideFlags.HideAndDontSave;


                if(string.IsNullOrEmpty(_meshName))
                    _meshName = _meshes[i].name;

                // Each part is reduced to a single submesh before combining. Its colours are
                // already baked per vertex, so the part's material slots are no longer needed to
                // tell its faces apart.
                RemoveSubMeshes(ref _meshes[i]);
            }


            // CombineMeshes is called with mergeSubMeshes and useMatrices set, so all parts land
            // in one submesh and each part's vertices are moved by its renderer's matrix. A child
            // at local position (0, 2, 0) contributes vertices raised by 2 relative to the parent.
            Mesh _combinedMesh = new Mesh();
            _combinedMesh.name = string.IsNullOrEmpty(_meshName) ? CorrectName(_parent.name) : CorrectName(_meshName);

            CombineInstance[] _combine = new CombineInstance[_meshes.Length];
            for(int i = 0; i < _combine.Length; i++) {
                _combine[i].mesh = _meshes[i];
                _combine[i].transform = _renderers[i].transform.localToWorldMatrix;
            }

            _combinedMesh.CombineMeshes(_combine, true, true);

            _parent.transform.position = _tempPos;
            _parent.transform.rotation = _tempRot;
            _parent.transform.localScale = _tempScale;


            // Destroyed once the combined mesh holds the merged data.
            for(int i = 0; i < _meshes.Length; i++) {
                if(_meshes[i] != null) {
                    _meshes[i].Clear();
                    Object.DestroyImmediate(_meshes[i]);
                    _meshes[i] = null;
                }
            }

            // The out parameters were overwritten by each per-renderer call. They are replaced
            // here with the merged reports of all renderers.
            _buildInfo = _mergedBuildInfo.ToArray();
            _buildInfoFull = _mergedBuildInfoFull.ToArray();

            return _combinedMesh;
        }

        /////////////////////////////////////
        public static Mesh[] GenerateFlatTerrain(Terrain _terrain, out CONVERTION_INFO[] _buildInfo, out string[] _buildInfoFull, FlatTerrainOptions _data){
            // Terrain entry point. The terrain is moved to the origin with identity rotation and
            // unit scale, because the generators place vertices from 0 up to terrainData.size and
            // sample heights at those world positions. At the origin those positions are the
            // terrain's own local ones. The helper object stores the original transform for
            // restoring.
            terrainOriginalTransform = new GameObject("terrainOriginalTransform").transform;
            terrainOriginalTransform.position = _terrain.transform.position;
            terrainOriginalTransform.rotation = _terrain.transform.rotation;
            terrainOriginalTransform.localScale = _terrain.transform.localScale;

            terrain = _terrain;
            terrain.transform.position = Vector3.zero;
            terrain.transform.rotation = Quaternion.identity;
            terrain.transform.localScale = Vector3.one;


            flatTerrainOptions = new FlatTerrainOptions(_data);

            // The report lists are copied right after the check, because Cleanup at the end of
            // this method sets them to null.
            CONVERTION_INFO _error = CheckForTerrainErrors();

            _buildInfo = buildInfo.ToArray();
            _buildInfoFull = buildInfoFull.ToArray();

            // Apart from the mesh codes, an options object set to null stops the run here.
            if(_error == CONVERTION_INFO.Renderer_Is_Not_Valid || _error == CONVERTION_INFO.Mesh_Is_Null || _error == CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded ||
                _error == CONVERTION_INFO.Mesh_Is_Not_Readable || _error == CONVERTION_INFO.TerrainToMesh_Is_Not_Active)
            {
                Cleanup();
                return null;
            }


            Mesh[] _terrainMeshes = null;

            try {
                // A single chunk goes straight through GenerateTerrain. Otherwise
                // GenerateTerrainChunkGrid first builds every padded grid, and this loop then
                // colours, flattens and trims each one. Both loops run i outer and j inner, so
                // _count reaches the same index as in the grid method: with 2×3 chunks, chunk (1,
                // 0) is index 3.
                if(flatTerrainOptions.GetChunkCount() == 1) {
                    _terrainMeshes = new Mesh[] { GenerateTerrain() };
                }
                else {

                    GenerateTerrainChunkGrid(out _terrainMeshes);

                    int _count = -1;
                    for(int i = 0; i < flatTerrainOptions.chunkCountHorizontal; i++) {
                        for(int j = 0; j < flatTerrainOptions.chunkCountVertical; j++) {
                            float _chunkH_Width = terrain.terrainData.size.x / flatTerrainOptions.chunkCountHorizontal;
                            float _chunkH_Offset = i * _chunkH_Width;
                            float _chunkV_Length = terrain.terrainData.size.z / flatTerrainOptions.chunkCountVertical;
                            float _chunkV_Offset = j * _chunkV_Length;

                            // The fraction is taken before _count is incremented, so the first
                            // chunk reports 0 and the last reports (n − 1) / n.
                            if(callback != null)
                                callback.Invoke("Generating chunk [" + (_count + 1) + " of " + _terrainMeshes.Length + "]  ",
                                                                                        (1.0f + _count) / (flatTerrainOptions.chunkCountHorizontal * flatTerrainOptions.chunkCountVertical));

                            _count++;
                            GenerateTerrainFinalChunks(ref _terrainMeshes[_count], _count, _chunkH_Width, _chunkH_Offset, _chunkV_Length, _chunkV_Offset);
                        }
                    }
                }
            }
            catch(System.Exception _ex) {
                // The message list is replaced by this single message, while the code list keeps
                // the check results. The returned array may still hold chunks made before the
                // failure, or be null when the failure came before it was created.
                _buildInfoFull = new string[] { "Generating Flat Terrain: " + _ex.Message };
            }

            _terrain.transform.position = terrainOriginalTransform.position;
            _terrain.transform.rotation = terrainOriginalTransform.rotation;
            _terrain.transform.localScale = terrainOriginalTransform.localScale;

            // Cleanup destroys the helper transform object and any splat copies made for mipmaps
            // or blur.
            Cleanup();

            return _terrainMeshes;
        }




        //////////////////////////////////
        static CONVERTION_INFO CheckForMeshErrors(){
            // Runs fatal checks in a fixed order and returns at the first failure: renderer, mesh
            // component, mesh, MeshRenderer, readability, size. It then prepares material data and
            // records warnings that switch features off, and returns Ok once the fatal checks
            // pass, whatever warnings were recorded.
            buildInfo = new List<CONVERTION_INFO>();
            buildInfoFull = new List<string>();

            if(renderer == null) {
                buildInfo.Add(CONVERTION_INFO.Renderer_Is_Not_Valid);
                buildInfoFull.Add("Renderer is null.");
                return CONVERTION_INFO.Renderer_Is_Not_Valid;
            }

            // The components are looked up on the renderer's GameObject. When a MeshFilter is
            // present it takes precedence over a SkinnedMeshRenderer on the same object.
            MeshFilter _meshFilter = renderer.GetComponent<MeshFilter>();
            MeshRenderer _meshRenderer = renderer.GetComponent<MeshRenderer>();
            SkinnedMeshRenderer _skinnedMeshRenderer = renderer.GetComponent<SkinnedMeshRenderer>();

            if(_meshFilter == null && _skinnedMeshRenderer == null) {
                buildInfo.Add(CONVERTION_INFO.Renderer_Is_Not_Valid);
                buildInfoFull.Add("(" + renderer.name + ") has no component for mesh rendering.");
                return CONVERTION_INFO.Renderer_Is_Not_Valid;
            }

            if(_meshFilter != null) {
                origMesh = _meshFilter.sharedMesh;

                if(origMesh == null) {
                    buildInfo.Add(CONVERTION_INFO.Mesh_Is_Null);
                    buildInfoFull.Add("(" + renderer.name + ") has no mesh.");
                    return CONVERTION_INFO.Mesh_Is_Null;
                }

                // A MeshFilter alone is not enough, because the materials used later are read from
                // the MeshRenderer.
                if(_meshRenderer == null) {
                    buildInfo.Add(CONVERTION_INFO.Renderer_Is_Not_Valid);
                    buildInfoFull.Add("(" + renderer.name + ") has no MeshRenderer component");
                    return CONVERTION_INFO.Renderer_Is_Not_Valid;
                }
            }
            ///// SKINNED MESH RENDERER
            else if(_skinnedMeshRenderer != null) {
                // A skinned renderer's sharedMesh is its source mesh, so the flat copy is built
                // from that mesh and not from the renderer's current deformed pose.
                origMesh = _skinnedMeshRenderer.sharedMesh;

                if(origMesh == null) {
                    buildInfo.Add(CONVERTION_INFO.Mesh_Is_Null);
                    buildInfoFull.Add("(" + renderer.name + ") has no mesh");
                    return CONVERTION_INFO.Mesh_Is_Null;
                }
            }



            // Vertex, index and attribute arrays are read later, so a mesh without CPU-side data
            // stops the conversion here.
            if(origMesh.isReadable == false) {
                buildInfo.Add(CONVERTION_INFO.Mesh_Is_Not_Readable);
                buildInfoFull.Add("(" + renderer.name + ") mesh is not readable.");
                return CONVERTION_INFO.Mesh_Is_Not_Readable;
            }



            // The index count is compared with the limit because it will become the vertex count
            // after flattening.
            if(origMesh.triangles.Length > maxVertexCount) {
                buildInfo.Add(CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded);
                buildInfoFull.Add("(" + renderer.name + ") mesh can not be flattened bacause its vertex count will be more than 65,000");
                return CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded;
            }


            ////// setup per submesh
            Material[] _rendMaterials = null;

            // The renderer found earlier supplies the material list. Its length is then fitted to
            // the submesh count so that material index and submesh index coincide.
            if(_meshRenderer != null)
                _rendMaterials = _meshRenderer.sharedMaterials;
            else if(_skinnedMeshRenderer != null)
                _rendMaterials = _skinnedMeshRenderer.sharedMaterials;

            if(_rendMaterials == null || _rendMaterials.Length == 0) {
                buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                buildInfoFull.Add("(" + renderer.name + ") has no materials");

                // Without materials nothing can be sampled. Setting the options to null skips
                // every feature block below, and GenerateFlat then writes white for each face.
                flatMeshOptions = null;
            }
            else {
                // More materials than submeshes: the extras are dropped. Three materials on two
                // submeshes keep only the first two.
                if(_rendMaterials.Length > origMesh.subMeshCount) {
                    buildInfoFull.Add("(" + renderer.name + ") has more materials (" + _rendMaterials.Length + ") than subsets (" + origMesh.subMeshCount + "). Shrinked material array will be used.");
                    Material[] _temp = new Material[origMesh.subMeshCount];
                    for(int i = 0; i < origMesh.subMeshCount; i++) {
                        _temp[i] = _rendMaterials[i];
                    }
                    _rendMaterials = _temp;
                }
                else if(origMesh.subMeshCount > _rendMaterials.Length) {
                    buildInfoFull.Add("(" + renderer.name + ") has more submeshes (" + origMesh.subMeshCount + ") than shared materials (" + _rendMaterials.Length + ").");
                    Material[] _temp = new Material[origMesh.subMeshCount];
                    _rendMaterials.CopyTo(_temp, 0);

                    for(int i = _rendMaterials.Length; i < origMesh.subMeshCount; i++)
                        _temp[i] = _rendMaterials[_rendMaterials.Length - 1];

                    _rendMaterials = _temp;
                }

                // One entry per submesh. All flags start disabled, and each later block enables
                // only what validated.
                perSubMeshData = new PerSubMeshData[_rendMaterials.Length];
                for(int i = 0; i < _rendMaterials.Length; i++) {
                    perSubMeshData[i] = new PerSubMeshData();
                    perSubMeshData[i].DisableAll();
                }
            }


            if(flatMeshOptions != null) {
                if(string.IsNullOrEmpty(flatMeshOptions.colorName) == false) {
                    tintColors = new Color[_rendMaterials.Length];
                    for(int i = 0; i < tintColors.Length; i++) {
                        // A null slot keeps its tint flag disabled and leaves tintColors[i] at its
                        // default, which GenerateFlat ignores because the flag stays off.
                        if(_rendMaterials[i] == null) {
                            buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] is null. Tint color will not be baked.");
                        }
                        else if(_rendMaterials[i].HasProperty(flatMeshOptions.colorName)) {
                            perSubMeshData[i].tintColor = true;

                            tintColors[i] = _rendMaterials[i].GetColor(flatMeshOptions.colorName);
                        }
                        else {
                            perSubMeshData[i].tintColor = false;

                            buildInfo.Add(CONVERTION_INFO.Material_Has_No_Variable_Color);
                            buildInfoFull.Add("(" + renderer.name + ") material (" + _rendMaterials[i].name + ") has no color parameter with name \"" + flatMeshOptions.colorName + "\". Tint color will not be baked");
                        }
                    }
                }


                //// Invalid UV array
                if(string.IsNullOrEmpty(flatMeshOptions.texture_1_Name) == false) {
                    // UVs are needed to sample any texture. Clearing texture_1_Name here also
                    // cancels the second texture further down, since the second texture depends on
                    // the main one.
                    if(origMesh.uv == null || origMesh.uv.Length != origMesh.vertexCount) {
                        buildInfo.Add(CONVERTION_INFO.Mesh_Has_No_UV);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no UV. Main texture will not be baked.");
                        flatMeshOptions.texture_1_Name = string.Empty;
                    }
                }


                //// Main Texture
                if(string.IsNullOrEmpty(flatMeshOptions.texture_1_Name) == false) {
                    // Every material slot appends exactly one entry to each of the three lists,
                    // either a texture or a null placeholder. List index i therefore always
                    // belongs to slot i, which is what lets a first use record mainTexturesIDs[i]
                    // = i.
                    List<Texture2D> _mainTextures = new List<Texture2D>();
                    List<Vector2> _mainTexturesScales = new List<Vector2>();
                    List<Vector2> _mainTexturesOffsets = new List<Vector2>();

                    // Sized by submesh count, which equals the material count after the resize
                    // above.
                    mainTexturesIDs = new int[origMesh.subMeshCount];

                    for(int i = 0; i < _rendMaterials.Length; i++) {
                        if(_rendMaterials[i] == null) {
                            buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                            buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] is null. Main texture will not be baked.");
                            _mainTextures.Add(null);
                            _mainTexturesScales.Add(Vector2.zero);
                            _mainTexturesOffsets.Add(Vector2.zero);
                        }
                        else if(_rendMaterials[i].HasProperty(flatMeshOptions.texture_1_Name) == false) {
                            perSubMeshData[i].mainTexture = false;
                            buildInfo.Add(CONVERTION_INFO.Material_Has_No_Variable_Texture);
                            buildInfoFull.Add("(" + renderer.name + ") material (" + _rendMaterials[i].name + ") has no texture parameter with name \"" + flatMeshOptions.texture_1_Name + "\". Main texture will not be baked.");
                            _mainTextures.Add(null);
                            _mainTexturesScales.Add(Vector2.zero);
                            _mainTexturesOffsets.Add(Vector2.zero);
                        }
                        else {
                            //// Texture
                            Texture2D _tex = null;

                            ///// Try ordinary way
                            try {
                                // The cast throws for a texture that isn't a Texture2D. The catch
                                // leaves _tex null so the procedural path gets a try.
                                _tex = (Texture2D)_rendMaterials[i].GetTexture(flatMeshOptions.texture_1_Name);
                            }
                            catch {

                            }

                            /////// Try procedural material
                            if(_tex == null) {
                                // Only a ProceduralMaterial can yield a texture here. For any
                                // other material _tex stays null and the slot is reported as
                                // empty.
                                TryProceduralMaterial(_rendMaterials[i], flatMeshOptions.texture_1_Name, out _tex);
                            }


                            ///// At this point texture is still null, canbe : Procedural Material, or just missing
                            if(_tex == null) {
                                perSubMeshData[i].mainTexture = false;

                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Is_Null);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_1_Name + ") is empty. Main texture will not be baked.");
                                _mainTextures.Add(null);
                                _mainTexturesScales.Add(Vector2.zero);
                                _mainTexturesOffsets.Add(Vector2.zero);
                            }
                            else if(IsTextureReadable(_tex) == false) {
                                // IsTextureReadable probes with GetPixelBilinear. The GetPixel
                                // probe below is a second test, and either failure disables the
                                // main texture for this slot.
                                perSubMeshData[i].mainTexture = false;
                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Is_Not_Readable);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_1_Name + ") is not readable. Main texture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");
                                _mainTextures.Add(null);
                                _mainTexturesScales.Add(Vector2.zero);
                                _mainTexturesOffsets.Add(Vector2.zero);
                            }
                            else {
                                try {
                                    _tex.GetPixel(0, 0);
                                }
                                catch {
                                    perSubMeshData[i].mainTexture = false;
                                    buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Is_Not_Readable);
                                    buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_1_Name + ") is not readable. Main texture will not be baked.");
                                    _mainTextures.Add(null);
                                    _mainTexturesScales.Add(Vector2.zero);
                                    _mainTexturesOffsets.Add(Vector2.zero);

                                    // The placeholders were already appended, so skipping the rest
                                    // of the iteration keeps list index and slot index aligned.
                                    continue;
                                }


                                //// Texture is valid
                                perSubMeshData[i].mainTexture = true;


                                // Contains compares references, so two slots that point at the
                                // same texture asset share one prepared copy.
                                if(_mainTextures.Contains(_tex) == false) {
                                    _mainTextures.Add(_tex);
                                    _mainTexturesScales.Add(_rendMaterials[i].GetTextureScale(flatMeshOptions.texture_1_Name));
                                    _mainTexturesOffsets.Add(_rendMaterials[i].GetTextureOffset(flatMeshOptions.texture_1_Name));

                                    mainTexturesIDs[i] = i;
                                }
                                else {
                                    // IndexOf finds the first slot that added this texture. The
                                    // placeholder appended after it keeps the slot-to-index
                                    // alignment.
                                    mainTexturesIDs[i] = _mainTextures.IndexOf(_tex);

                                    _mainTextures.Add(null);
                                    _mainTexturesScales.Add(Vector2.zero);
                                    _mainTexturesOffsets.Add(Vector2.zero);
                                }
                            }
                        }
                    }


                    // Prepares each distinct texture once. Null entries are placeholders for
                    // skipped slots or repeats. Since list index equals slot index, the i in the
                    // messages is the material slot.
                    for(int i = 0; i < _mainTextures.Count; i++) {
                        if(_mainTextures[i] == null)
                            continue;

                        ////// Mipmap
                        if(flatMeshOptions.texture_1_useMipmap) {
                            if(_mainTextures[i].mipmapCount == 1) {
                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_1_Has_No_Mipmaps);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_1_Name + ") has no mipmaps. Main texture will be baked without mipmaps.");
                                // A private copy, as with mipmaps, so that blur and Cleanup leave the
                                // material's own texture alone.
                                _mainTextures[i] = Object.Instantiate(_mainTextures[i]);
                            }
                            else {
                                // Picks a mip level between 1 and the last one by the bias. A
                                // 1024-pixel texture with 11 levels and bias 0.5 gives Lerp(1, 10,
                                // 0.5) = 5.5, truncated to 5, and GetTextureByMipmap returns a
                                // 32×32 copy of that level.
                                int _mipLevel = (int)Mathf.Lerp(1, _mainTextures[i].mipmapCount - 1, flatMeshOptions.texture_1_mipmapBias);
                                _mainTextures[i] = GetTextureByMipmap(_mainTextures[i], _mipLevel);
                            }
                        }

                        /////// Advanced Blur
                        if(flatMeshOptions.texture_1_useBlur) {
                            // Blur support is checked per texture, but once switched off in the
                            // options it stays off for every remaining texture of this run.
                            if(SystemInfo.supportsRenderTextures == false) {
                                buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                                buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");
                                flatMeshOptions.texture_1_useBlur = false;
                            }
                            else if(Shader.Find("Hidden/VacuumShaders/Flat Mesh Generator/Blur") == null) {
                                buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                                buildInfoFull.Add("Shader 'Hidden/VacuumShaders/Flat Mesh Generator/Blur' is missing. Blur will be disabled");
                                flatMeshOptions.texture_1_useBlur = false;
                            }
                        }
                        if(flatMeshOptions.texture_1_useBlur) {
                            Texture2D _newTexture = null;
                            // BlurTexture creates _newTexture at the downsampled size.
                            BlurTexture(_mainTextures[i], flatMeshOptions.texture_1_blurAmount, flatMeshOptions.texture_1_blurDownSample, ref _newTexture);


                            // With mipmaps off the entry still points at the material's own
                            // texture, so the blurred pixels go into a new Texture2D instead of
                            // overwriting the asset. With mipmaps on the entry is already a
                            // private copy and is resized in place.
                            if(flatMeshOptions.texture_1_useMipmap == false)
                                _mainTextures[i] = new Texture2D(_newTexture.width, _newTexture.height);
                            else
                                _mainTextures[i].Resize(_newTexture.width, _newTexture.height);

                            _mainTextures[i].SetPixels(_newTexture.GetPixels());
                            _mainTextures[i].Apply();
                            _mainTextures[i].wrapMode = TextureWrapMode.Repeat;

                            // Only the intermediate result is destroyed. The blurred copy in the
                            // list is destroyed later by Cleanup, because blur or mipmap use marks
                            // the entries as private copies.
                            Object.DestroyImmediate(_newTexture);
                        }
                    }


                    mainTextures = _mainTextures.ToArray();
                    mainTextures_Scale = _mainTexturesScales.ToArray();
                    mainTextures_Offset = _mainTexturesOffsets.ToArray();
                }



                //// Second Texture
                if(string.IsNullOrEmpty(flatMeshOptions.texture_1_Name) && string.IsNullOrEmpty(flatMeshOptions.texture_2_Name) == false) {
                    // A second texture without a usable main texture is dropped with a message
                    // only, and no code is recorded.
                    buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") Main texture is not valid, Second texture will not be baked.");
                    flatMeshOptions.texture_2_Name = string.Empty;
                }


                if(flatMeshOptions == null || string.IsNullOrEmpty(flatMeshOptions.texture_1_Name))
                    flatMeshOptions.texture_2_Name = string.Empty;


                // Same procedure as the main texture, applied only to slots whose main texture
                // validated. The placeholders keep list index equal to slot index here too.
                if(string.IsNullOrEmpty(flatMeshOptions.texture_2_Name) == false) {
                    List<Texture2D> _secondTextures = new List<Texture2D>();
                    List<Vector2> _secondTexturesScales = new List<Vector2>();
                    List<Vector2> _secondTexturesOffsets = new List<Vector2>();

                    // Sized by submesh count, matching the material array after its resize.
                    secondTexturesIDs = new int[origMesh.subMeshCount];

                    for(int i = 0; i < _rendMaterials.Length; i++) {
                        // A slot whose main texture failed gets a placeholder and no second
                        // texture, since GenerateFlat reads the second texture only inside the
                        // main-texture branch.
                        if(perSubMeshData[i].mainTexture == false) {
                            perSubMeshData[i].secondTexture = false;
                            _secondTextures.Add(null);
                            _secondTexturesScales.Add(Vector2.zero);
                            _secondTexturesOffsets.Add(Vector2.zero);
                        }
                        else {
                            if(_rendMaterials[i] == null) {
                                buildInfo.Add(CONVERTION_INFO.Material_Is_Null);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] is null. Second texture will not be baked.");
                                _secondTextures.Add(null);
                                _secondTexturesScales.Add(Vector2.zero);
                                _secondTexturesOffsets.Add(Vector2.zero);
                            }
                            else if(_rendMaterials[i].HasProperty(flatMeshOptions.texture_2_Name) == false) {
                                perSubMeshData[i].secondTexture = false;
                                buildInfo.Add(CONVERTION_INFO.Material_Has_No_Variable_Texture);
                                buildInfoFull.Add("(" + renderer.name + ") material (" + _rendMaterials[i].name + ") has no texture parameter with name \"" + flatMeshOptions.texture_2_Name + "\". Second texture will not be baked.");
                                _secondTextures.Add(null);
                                _secondTexturesScales.Add(Vector2.zero);
                                _secondTexturesOffsets.Add(Vector2.zero);
                            }
                            else {
                                //// Texture
                                Texture2D _tex = null;


                                ///// Try ordinary way
                                try {
                                    // Same cast-and-catch fallback as the main texture: a
                                    // non-Texture2D leaves _tex null and the procedural path is
                                    // tried.
                                    _tex = (Texture2D)_rendMaterials[i].GetTexture(flatMeshOptions.texture_2_Name);
                                }
                                catch {

                                }


                                /////// Try procedural material
                                if(_tex == null) {
                                    TryProceduralMaterial(_rendMaterials[i], flatMeshOptions.texture_2_Name, out _tex);
                                }


                                ///// At this point texture is still null, canbe : Procedural Material, or just missing
                                if(_tex == null) {
                                    perSubMeshData[i].secondTexture = false;
                                    buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Is_Null);
                                    buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_2_Name + ") is empty. Second texture will not be baked.");
                                    _secondTextures.Add(null);
                                    _secondTexturesScales.Add(Vector2.zero);
                                    _secondTexturesOffsets.Add(Vector2.zero);
                                }
                                else if(IsTextureReadable(_tex) == false) {
                                    perSubMeshData[i].secondTexture = false;
                                    buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Is_Not_Readable);
                                    buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_2_Name + ") is not readable. Second texture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");
                                    _secondTextures.Add(null);
                                    _secondTexturesScales.Add(Vector2.zero);
                                    _secondTexturesOffsets.Add(Vector2.zero);
                                }
                                else {
                                    // Second readability probe after IsTextureReadable. A failure
                                    // here adds placeholders before continue, so alignment is
                                    // kept.
                                    try {
                                        _tex.GetPixel(0, 0);
                                    }
                                    catch {
                                        perSubMeshData[i].secondTexture = false;
                                        buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Is_Not_Readable);
                                        buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_2_Name + ") is not readable. Second texture will not be baked.");
                                        _secondTextures.Add(null);
                                        _secondTexturesScales.Add(Vector2.zero);
                                        _secondTexturesOffsets.Add(Vector2.zero);

                                        continue;
                                    }


                                    //// Texture is valid
                                    perSubMeshData[i].secondTexture = true;

                                    // Repeated textures share the first slot's entry through
                                    // secondTexturesIDs, as with the main texture.
                                    if(_secondTextures.Contains(_tex) == false) {
                                        _secondTextures.Add(_tex);
                                        _secondTexturesScales.Add(_rendMaterials[i].GetTextureScale(flatMeshOptions.texture_2_Name));
                                        _secondTexturesOffsets.Add(_rendMaterials[i].GetTextureOffset(flatMeshOptions.texture_2_Name));

                                        secondTexturesIDs[i] = i;
                                    }
                                    else {
                                        secondTexturesIDs[i] = _secondTextures.IndexOf(_tex);
                                        _secondTextures.Add(null);
                                        _secondTexturesScales.Add(Vector2.zero);
                                        _secondTexturesOffsets.Add(Vector2.zero);
                                    }
                                }
                            }
                        }
                    }




                    for(int i = 0; i < _secondTextures.Count; i++) {
                        if(_secondTextures[i] == null)
                            continue;


                        ////// Mipmap
                        if(flatMeshOptions.texture_2_useMipmap) {
                            // A texture without mip levels is cloned so that later blur and
                            // Cleanup work on a private copy and leave the material's asset alone.
                            if(_secondTextures[i].mipmapCount == 1) {
                                buildInfo.Add(CONVERTION_INFO.Mesh_Texture_2_Has_No_Mipmaps);
                                buildInfoFull.Add("(" + renderer.name + ") materials[" + i + "] texture parameter (" + flatMeshOptions.texture_2_Name + ") has no mipmaps. Second texture will be baked without mipmaps.");
                                _secondTextures[i] = Object.Instantiate(_secondTextures[i]);
                            }
                            else {
                                // Same level choice as the main texture: the bias interpolates
                                // between level 1 and the last level, and the result is truncated.
                                int _mipLevel = (int)Mathf.Lerp(1, _secondTextures[i].mipmapCount - 1, flatMeshOptions.texture_2_mipmapBias);
                                _secondTextures[i] = GetTextureByMipmap(_secondTextures[i], _mipLevel);
                            }
                        }


                        /////// Advanced Blur
                        if(flatMeshOptions.texture_2_useBlur) {
                            // Once switched off here, second-texture blur stays off for the rest
                            // of this run.
                            if(SystemInfo.supportsRenderTextures == false) {
                                buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                                buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");
                                flatMeshOptions.texture_2_useBlur = false;
                            }
                            else if(Shader.Find("Hidden/VacuumShaders/Flat Mesh Generator/Blur") == null) {
                                buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                                buildInfoFull.Add("Shader 'Hidden/VacuumShaders/Flat Mesh Generator/Blur' is missing. Blur will be disabled");
                                flatMeshOptions.texture_2_useBlur = false;
                            }
                        }
                        if(flatMeshOptions.texture_2_useBlur) {
                            Texture2D _newTexture = null;
                            BlurTexture(_secondTextures[i], flatMeshOptions.texture_2_blurAmount, flatMeshOptions.texture_2_blurDownSample, ref _newTexture);


                            // As with the main texture: a new texture when the entry may still be
                            // the asset, an in-place resize when it is already a private mip copy.
                            if(flatMeshOptions.texture_2_useMipmap == false)
                                _secondTextures[i] = new Texture2D(_newTexture.width, _newTexture.height);
                            else
                                _secondTextures[i].Resize(_newTexture.width, _newTexture.height);

                            _secondTextures[i].SetPixels(_newTexture.GetPixels());
                            _secondTextures[i].Apply();
                            _secondTextures[i].wrapMode = TextureWrapMode.Repeat;

                            Object.DestroyImmediate(_newTexture);
                        }
                    }


                    // These arrays are read by GenerateFlat through secondTexturesIDs and freed by
                    // Cleanup.
                    secondTextures = _secondTextures.ToArray();
                    secondTextures_Scale = _secondTexturesScales.ToArray();
                    secondTextures_Offset = _secondTexturesOffsets.ToArray();
                }

                /// VERTEX COLOR
                if(flatMeshOptions.includeVertexColor) {
                    // Vertex colours count only when there is one per vertex. A partial array is
                    // treated like a missing one.
                    if(origMesh.colors == null || origMesh.colors.Length != origMesh.vertexCount) {
                        buildInfo.Add(CONVERTION_INFO.Invalid_Vertex_Color);
                        buildInfoFull.Add("(" + renderer.name + ") mesh (" + origMesh.name + ") has no vertex color. Vertex color will not be baked.");
                        flatMeshOptions.includeVertexColor = false;

                        // Missing vertex colours are treated as white with alpha 1, the same as in
                        // GenerateFlat. VertexAlpha therefore becomes One and VertexAlphaInvert
                        // becomes Zero, which are the values those modes would produce.
                        if(flatMeshOptions.alpha == FlatMeshOptions.ALPHA.VertexAlpha) {
                            flatMeshOptions.alpha = FlatMeshOptions.ALPHA.One;
                        }
                        else if(flatMeshOptions.alpha == FlatMeshOptions.ALPHA.VertexAlphaInvert) {
                            flatMeshOptions.alpha = FlatMeshOptions.ALPHA.Zero;
                        }
                    }
                }

            }


            /// no errors
            if(buildInfo.Count == 0)
                buildInfo.Add(CONVERTION_INFO.Ok);


            // The success message is added only when no message at all was recorded. A run with
            // notes but no codes gets an Ok code and keeps its notes.
            if(buildInfoFull.Count == 0)
                buildInfoFull.Add("(" + renderer.name + ") successful conversation");


            // Reached with warnings recorded or not. The caller tells them apart only through the
            // report arrays.
            return CONVERTION_INFO.Ok;
        }


        //////////////////////////////////
        static CONVERTION_INFO CheckForTerrainErrors(){
            // Validates the terrain run and prepares the splat layers in the static arrays.
            // Missing or unreadable layer textures are reported but do not stop the run.
            buildInfo = new List<CONVERTION_INFO>();
            buildInfoFull = new List<string>();

            // A null options object is the only case reported as TerrainToMesh_Is_Not_Active.
            if(flatTerrainOptions == null) {
                buildInfo.Add(CONVERTION_INFO.TerrainToMesh_Is_Not_Active);
                buildInfoFull.Add("Terrain To Mesh converter is not active");
                return CONVERTION_INFO.TerrainToMesh_Is_Not_Active;
            }


            if(terrain == null) {
                buildInfo.Add(CONVERTION_INFO.Terrain_Is_Not_Valid);
                buildInfoFull.Add("Terrain is null");
                return CONVERTION_INFO.Terrain_Is_Not_Valid;
            }


            // The per-chunk counts come from the options. Only the vertex count is compared with
            // the 65,000 limit.
            int _vertexCountPerChunk = flatTerrainOptions.GetVertexCountPerChunk();
            int _triangleCountPerChunk = flatTerrainOptions.GetTriangleCountPerChunk();


            if(_vertexCountPerChunk > maxVertexCount) {
                buildInfo.Add(CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded);
                buildInfoFull.Add("(" + terrain.name + ") mesh can not be flattened bacause generated mesh vertex count will be more than 65,000");
                return CONVERTION_INFO.Vertex_Count_Limit_21666_Exceeded;
            }

            // A terrain without splat prototypes stops the layer preparation here.
            if(terrain.terrainData.splatPrototypes == null || terrain.terrainData.splatPrototypes.Length == 0) {
                buildInfo.Add(CONVERTION_INFO.Terrain_Has_No_Textures);
                buildInfoFull.Add("(" + terrain.name + ") has no splat textures. Terrain texture will not be baked.");
                // No layers to sum, so the conversion still runs and every vertex takes the default
                // colour.
                splatmaps = new Texture2D[0];
                return CONVERTION_INFO.Terrain_Splatmap_Is_Null;
            }


            // Each layer is only reported here. Null textures are replaced with the white texture
            // below, and the rest are used as they are.
            for(int i = 0; i < terrain.terrainData.splatPrototypes.Length; i++) {
                if(terrain.terrainData.splatPrototypes[i].texture == null) {
                    buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Is_Null);
                    buildInfoFull.Add("(" + terrain.name + ") splat texture [" + i + "] is null.");
                }
                else if(IsTextureReadable(terrain.terrainData.splatPrototypes[i].texture) == false) {
                    buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Is_Not_Readable);
                    buildInfoFull.Add("(" + terrain.name + ") splat texture (" + terrain.terrainData.splatPrototypes[i].texture.name + ") is not readable. Terrain texture will not be baked.\nThe texture must have the Read/Write Enabled flag set in the import settings.");
                }
                else {
                    try {
                        terrain.terrainData.splatPrototypes[i].texture.GetPixel(0, 0);
                    }
                    catch {
                        buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Is_Not_Readable);
                        buildInfoFull.Add("(" + terrain.name + ") splat texture (" + terrain.terrainData.splatPrototypes[i].texture.name + ") is not readalbe. Terrain texture will not be baked.");
                    }
                }
            }


            // Created before the loop because layers without a texture point at this shared white
            // texture.
            CreateDefaultTexture();

            splatmaps = new Texture2D[terrain.terrainData.splatPrototypes.Length];
            splatmapSize = new Vector2[terrain.terrainData.splatPrototypes.Length];
            splatmapOffset = new Vector2[terrain.terrainData.splatPrototypes.Length];

            // Every layer gets a texture, a tile size and a tile offset, so the colour loops in
            // the generators can index all three arrays by layer.
            for(int i = 0; i < splatmaps.Length; i++) {
                if(terrain.terrainData.splatPrototypes[i] == null || terrain.terrainData.splatPrototypes[i].texture == null) {
                    // The white texture is clamped with a tile size of one, so it returns white
                    // everywhere.
                    splatmaps[i] = defaultWhiteTexture;
                    splatmaps[i].wrapMode = TextureWrapMode.Clamp;
                    splatmapSize[i] = Vector2.one;
                    splatmapOffset[i] = Vector2.zero;
                }
                else {
                    // The layer's own wrap mode is kept, so a tiled layer repeats across the
                    // terrain.
                    splatmaps[i] = terrain.terrainData.splatPrototypes[i].texture;
                    splatmapSize[i] = terrain.terrainData.splatPrototypes[i].tileSize;
                    splatmapOffset[i] = terrain.terrainData.splatPrototypes[i].tileOffset;
                }
            }


            // Per-layer preparation, as for mesh textures: an optional mip-level copy, then an
            // optional blur.
            for(int i = 0; i < splatmaps.Length; i++) {
                ////// Mipmap
                if(flatTerrainOptions.useMipmap) {
                    // The white texture has no mip chain, so it is also cloned here when mipmaps
                    // are on.
                    if(splatmaps[i].mipmapCount == 1) {
                        buildInfo.Add(CONVERTION_INFO.Terrain_Splatmap_Has_No_Mipmaps);
                        buildInfoFull.Add("(" + terrain.name + ") splat texture (" + splatmaps[i].name + ") has no mipmaps. Terrain texture will be baked without mipmaps.");
                        splatmaps[i] = Object.Instantiate(splatmaps[i]);
                    }
                    else {
                        // Same choice as for mesh textures. For a 512-pixel layer with 10 levels
                        // and bias 0, Lerp gives 1, so a 256×256 copy is used.
                        int _mipLevel = (int)Mathf.Lerp(1, splatmaps[i].mipmapCount - 1, flatTerrainOptions.mipmapBias);
                        splatmaps[i] = GetTextureByMipmap(splatmaps[i], _mipLevel);
                    }
                }


                /////// Advanced Blur
                if(flatTerrainOptions.useBlur) {
                    if(SystemInfo.supportsRenderTextures == false) {
                        buildInfo.Add(CONVERTION_INFO.Target_Device_Has_No_Support_Of_RenderTextures);
                        buildInfoFull.Add("Target device does not support RenderTextures. Blur will be disabled");
                        flatTerrainOptions.useBlur = false;
                    }
                    else if(Shader.Find("Hidden/VacuumShaders/Flat Mesh Generator/Blur") == null) {
                        buildInfo.Add(CONVERTION_INFO.Missing_Blur_Shader);
                        buildInfoFull.Add("Shader 'Hidden/VacuumShaders/Flat Mesh Generator/Blur' is missing. Blur will be disabled");
                        flatTerrainOptions.useBlur = false;
                    }
                }
                if(flatTerrainOptions.useBlur) {
                    Texture2D _newTexture = null;
                    BlurTexture(splatmaps[i], flatTerrainOptions.blurAmount, flatTerrainOptions.blurDownSample, ref _newTexture);

                    // With mipmaps off the entry may be the terrain's own layer texture, so a new
                    // texture receives the blurred pixels. With mipmaps on the entry is already a
                    // private copy and is resized.
                    if(flatTerrainOptions.useMipmap == false)
                        splatmaps[i] = new Texture2D(_newTexture.width, _newTexture.height);
                    else
                        splatmaps[i].Resize(_newTexture.width, _newTexture.height);

                    splatmaps[i].SetPixels(_newTexture.GetPixels());
                    splatmaps[i].Apply();
                    splatmaps[i].wrapMode = TextureWrapMode.Repeat;

                    // Only the intermediate is destroyed. The blurred layer copy is destroyed by
                    // Cleanup because blur is on.
                    Object.DestroyImmediate(_newTexture);
                }
            }



            /// no errors
            if(buildInfo.Count == 0)
                buildInfo.Add(CONVERTION_INFO.Ok);


            // As with meshes, the success message appears only when no message was written. A run
            // can report Ok codes together with notes.
            if(buildInfoFull.Count == 0)
                buildInfoFull.Add("(" + terrain.name + ") successful conversation");


            return CONVERTION_INFO.Ok;
        }


        //////////////////////////////////
        static void CreateDefaultTexture() {
            // The comparison uses Unity's null check, so a texture destroyed by an earlier Cleanup
            // counts as null and is rebuilt.
            if(defaultWhiteTexture == null) {
                defaultWhiteTexture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                defaultWhiteTexture.hideFlags = HideFlags.HideAndDontSave;
                defaultWhiteTexture.SetPixel(0, 0, Color.white);
                defaultWhiteTexture.SetPixel(1, 0, Color.white);
                defaultWhiteTexture.SetPixel(0, 1, Color.white);
                defaultWhiteTexture.SetPixel(1, 1, Color.white);

                defaultWhiteTexture.Apply();
            }

        }


        ////////////////////////////////////////
        static void Cleanup() {
            // Resets every static field after a run. Textures are destroyed only when mipmap or
            // blur settings show they are private copies. Otherwise the arrays may refer to
            // material or terrain assets, and their entries are just set to null.
            callback = null;

            renderer = null;
            terrain = null;

            origMesh = null;

            if(mainTextures != null) {
                for(int i = mainTextures.Length - 1; i >= 0; i--) {
                    if(flatMeshOptions != null) {
                        if(flatMeshOptions.texture_1_useMipmap || flatMeshOptions.texture_1_useBlur) {
                            // The true argument allows DestroyImmediate to remove objects that are
                            // assets. Here the entries are copies made by mipmap or blur
                            // processing.
                            Texture2D.DestroyImmediate(mainTextures[i], true);
                            continue;
                        }
                    }

                    mainTextures[i] = null;
                }
            }


            if(secondTextures != null) {
                for(int i = secondTextures.Length - 1; i >= 0; i--) {
                    if(flatMeshOptions != null && string.IsNullOrEmpty(flatMeshOptions.texture_2_Name) == false) {
                        if(flatMeshOptions.texture_2_useMipmap || flatMeshOptions.texture_2_useBlur) {
                            Texture2D.DestroyImmediate(secondTextures[i], true);
                            continue;
                        }
                    }

                    secondTextures[i] = null;
                }
            }

            tintColors = null;
            perSubMeshData = null;


            // Splat copies are destroyed under the same rule: only when mipmap or blur processing
            // made private copies.
            if(splatmaps != null) {
                for(int i = splatmaps.Length - 1; i >= 0; i--) {
                    if(flatTerrainOptions != null) {
                        if(flatTerrainOptions.useMipmap || flatTerrainOptions.useBlur) {
                            Texture2D.DestroyImmediate(splatmaps[i]);
                            continue;
                        }
                    }

                    splatmaps[i] = null;
                }
            }

            splatmapSize = null;
            splatmapOffset = null;

            // Procedural copies are always private, so every one is destroyed whatever the options
            // are.
            if(proceduralTextures != null && proceduralTextures.Count > 0) {
                for(int i = proceduralTextures.Count - 1; i >= 0; i--) {
                    Texture2D.DestroyImmediate(proceduralTextures[i]);
                }
                proceduralTextures = null;
            }


            if(terrainOriginalTransform != null)
                Object.DestroyImmediate(terrainOriginalTransform.gameObject);


            // The white texture is destroyed at the end of every run. CreateDefaultTexture builds
            // a fresh one on the next terrain run.
            if(defaultWhiteTexture != null)
                Object.DestroyImmediate(defaultWhiteTexture);

            buildInfo = null;
            buildInfoFull = null;
            flatTerrainOptions = null;

            flatMeshOptions = null;
            flatTerrainOptions = null;
        }



        //////////////////////////////////
        static Mesh GenerateFlat(ref Mesh _originalMesh){
            // Builds the flat copy and then bakes one colour per face corner. The colour of a
            // corner is the product of vertex colour, tint and texture result, each factor applied
            // only when enabled. Vertex (1,1,1,1), tint (1,0.5,0.5,1) and texel (0.8,0.8,0.8,1)
            // give (0.8,0.4,0.4,1).
            Mesh _nMesh = CopyMeshAsFlat(ref _originalMesh);
            // The name is read before Cleanup runs. _originalMesh refers to the static origMesh by
            // ref, and Cleanup sets that field to null.
            _nMesh.name = CorrectName(_originalMesh.name);

            // UVs and colours come from the flat mesh, so the indices _i1 to _i3 below address its
            // per-corner vertices.
            Vector2[] _UV = _nMesh.uv;
            Color[] _VCol = _nMesh.colors;
            // Without vertex colours the mesh counts as white, also where only their alpha is
            // read.
            if(_VCol.Length == 0)
                _VCol = System.Array.ConvertAll(new Color[_nMesh.vertexCount], c => Color.white);

            // Three colours are added per triangle, walking submeshes in the same order
            // CopyMeshAsFlat emitted vertices. Entry k therefore belongs to flat vertex k.
            List<Color> _color = new List<Color>();

            for(int _subMeshID = 0; _subMeshID < _nMesh.subMeshCount; _subMeshID++) {
                int[] _indices = _nMesh.GetTriangles(_subMeshID);

                for(int i = 0; i < _indices.Length; i += 3) {
                    int _i1 = _indices[i];
                    int _i2 = _indices[i + 1];
                    int _i3 = _indices[i + 2];

                    // Nothing to bake for this submesh, or no materials at all: white keeps the face
                    // neutral.
                    if(flatMeshOptions == null || (perSubMeshData[_subMeshID].tintColor == false && perSubMeshData[_subMeshID].mainTexture == false && flatMeshOptions.includeVertexColor == false)) {
                        _color.Add(defaultColor);
                        _color.Add(defaultColor);
                        _color.Add(defaultColor);
                    }
                    else {
                        // Starting from white makes each enabled factor a plain multiplication. A
                        // disabled factor leaves the channel unchanged.
                        Color[] _finalColor = new Color[] { Color.white, Color.white, Color.white };

                        /// Vertex Color
                        if(flatMeshOptions != null) {
                            if(flatMeshOptions.includeVertexColor) {
                                _finalColor[0] *= _VCol[_i1];
                                _finalColor[1] *= _VCol[_i2];
                                _finalColor[2] *= _VCol[_i3];
                            }
                        }
                        /// Variable Tint Color
                        if(flatMeshOptions != null) {
                            if(string.IsNullOrEmpty(flatMeshOptions.colorName) == false && perSubMeshData[_subMeshID].tintColor) {
                                _finalColor[0] *= tintColors[_subMeshID];
                                _finalColor[1] *= tintColors[_subMeshID];
                                _finalColor[2] *= tintColors[_subMeshID];
                            }
                        }
                        /// Main Texture
                        if(flatMeshOptions != null) {
                            if(perSubMeshData[_subMeshID].mainTexture) {
                                // The main texture's alpha values are captured before the second
                                // texture is blended in. The alpha-based blend and alpha modes
                                // therefore use the main texture's own alpha, not the blended one.
                                float _alpha1 = 0;
                                float _alpha2 = 0;
                                float _alpha3 = 0;

                                // First Texture
                                Vector2 _uv1 = Vector2.Scale(mainTextures_Scale[mainTexturesIDs[_subMeshID]], _UV[_i1]) + mainTextures_Offset[mainTexturesIDs[_subMeshID]];
                                // The material's tiling and offset are applied to each corner UV.
                                // UV (0.5, 0.5) with tiling (2, 2) and offset (0.1, 0) becomes
                                // (1.1, 1.0). GetPixelBilinear then handles values outside 0..1
                                // according to the texture's wrap mode.
                                Vector2 _uv2 = Vector2.Scale(mainTextures_Scale[mainTexturesIDs[_subMeshID]], _UV[_i2]) + mainTextures_Offset[mainTexturesIDs[_subMeshID]];
                                Vector2 _uv3 = Vector2.Scale(mainTextures_Scale[mainTexturesIDs[_subMeshID]], _UV[_i3]) + mainTextures_Offset[mainTexturesIDs[_subMeshID]];

                                Color _tex1;
                                Color _tex2;
                                Color _tex3;
                                // Both sampling types return one colour for all three corners,
                                // which keeps the face a single flat colour.
                                GetSampledTexture(flatMeshOptions.samplingType, mainTextures[mainTexturesIDs[_subMeshID]], _uv1, _uv2, _uv3, out _tex1, out _tex2, out _tex3);

                                _alpha1 = _tex1.a;
                                _alpha2 = _tex2.a;
                                _alpha3 = _tex3.a;

                                /// Second Texture                                
                                Color _tex1_2 = Color.clear;
                                Color _tex2_2 = Color.clear;
                                Color _tex3_2 = Color.clear;

                                float _alpha12 = 0;
                                float _alpha22 = 0;
                                float _alpha32 = 0;

                                // The option name is checked as well as the flag, so a second
                                // texture cleared by the checks is never sampled.
                                if(string.IsNullOrEmpty(flatMeshOptions.texture_2_Name) == false && perSubMeshData[_subMeshID].secondTexture) {
                                    Vector2 _uv12 = Vector2.Scale(secondTextures_Scale[secondTexturesIDs[_subMeshID]], _UV[_i1]) + secondTextures_Offset[secondTexturesIDs[_subMeshID]];
                                    Vector2 _uv22 = Vector2.Scale(secondTextures_Scale[secondTexturesIDs[_subMeshID]], _UV[_i2]) + secondTextures_Offset[secondTexturesIDs[_subMeshID]];
                                    Vector2 _uv32 = Vector2.Scale(secondTextures_Scale[secondTexturesIDs[_subMeshID]], _UV[_i3]) + secondTextures_Offset[secondTexturesIDs[_subMeshID]];

                                    GetSampledTexture(flatMeshOptions.samplingType, secondTextures[secondTexturesIDs[_subMeshID]], _uv12, _uv22, _uv32, out _tex1_2, out _tex2_2, out _tex3_2);
                                    _alpha12 = _tex1_2.a;
                                    _alpha22 = _tex2_2.a;
                                    _alpha32 = _tex3_2.a;


                                    // The colours are combined with no clamping. Add can push
                                    // channels above 1, for example 0.7 + 0.6 = 1.3.
                                    switch(flatMeshOptions.texture_2_blendType) {
                                        case FlatMeshOptions.BLEND_TYPE.Add:
                                            _tex1 += _tex1_2;
                                            _tex2 += _tex2_2;
                                            _tex3 += _tex3_2;
                                            break;

                                        case FlatMeshOptions.BLEND_TYPE.Multiply:
                                            _tex1 *= _tex1_2;
                                            _tex2 *= _tex2_2;
                                            _tex3 *= _tex3_2;
                                            break;

                                        // Decal draws the second texture over the main one by the
                                        // second texture's own alpha: alpha 1 shows the second
                                        // texture, alpha 0 the main one.
                                        case FlatMeshOptions.BLEND_TYPE.Decal:
                                            _tex1 = Color.Lerp(_tex1, _tex1_2, _tex1_2.a);
                                            _tex2 = Color.Lerp(_tex2, _tex2_2, _tex2_2.a);
                                            _tex3 = Color.Lerp(_tex3, _tex3_2, _tex3_2.a);
                                            break;

                                        // Detail multiplies by twice the second colour, so a 0.5
                                        // grey leaves the main colour unchanged (0.6 × 1.0 = 0.6),
                                        // and lighter or darker values brighten or darken it.
                                        case FlatMeshOptions.BLEND_TYPE.Detail:
                                            _tex1 *= _tex1_2 * 2.0f;
                                            _tex2 *= _tex2_2 * 2.0f;
                                            _tex3 *= _tex3_2 * 2.0f;
                                            break;

                                        // Lerps from the second colour to the main one by the main
                                        // alpha captured earlier. Main alpha 1 keeps the main
                                        // colour and 0 shows the second.
                                        case FlatMeshOptions.BLEND_TYPE.MainTextureAlpha:
                                            _tex1 = Color.Lerp(_tex1_2, _tex1, _alpha1);
                                            _tex2 = Color.Lerp(_tex2_2, _tex2, _alpha2);
                                            _tex3 = Color.Lerp(_tex3_2, _tex3, _alpha3);
                                            break;

                                        case FlatMeshOptions.BLEND_TYPE.MainTextureAlphaInvert:
                                            _tex1 = Color.Lerp(_tex1, _tex1_2, _alpha1);
                                            _tex2 = Color.Lerp(_tex2, _tex2_2, _alpha2);
                                            _tex3 = Color.Lerp(_tex3, _tex3_2, _alpha3);
                                            break;

                                        case FlatMeshOptions.BLEND_TYPE.SecondTextureAlpha:
                                            _tex1 = Color.Lerp(_tex1, _tex1_2, _alpha12);
                                            _tex2 = Color.Lerp(_tex2, _tex2_2, _alpha22);
                                            _tex3 = Color.Lerp(_tex3, _tex3_2, _alpha32);
                                            break;

                                        case FlatMeshOptions.BLEND_TYPE.SecondTextureAlphaInvert:
                                            _tex1 = Color.Lerp(_tex1_2, _tex1, _alpha12);
                                            _tex2 = Color.Lerp(_tex2_2, _tex2, _alpha22);
                                            _tex3 = Color.Lerp(_tex3_2, _tex3, _alpha32);
                                            break;

                                        // The vertex alpha comes from _VCol, which is all white
                                        // when the mesh has no colours. The lerp then shows only
                                        // the second texture.
                                        case FlatMeshOptions.BLEND_TYPE.VertexColorAlpha:
                                            _tex1 = Color.Lerp(_tex1, _tex1_2, _VCol[_i1].a);
                                            _tex2 = Color.Lerp(_tex2, _tex2_2, _VCol[_i2].a);
                                            _tex3 = Color.Lerp(_tex3, _tex3_2, _VCol[_i3].a);
                                            break;

                                        case FlatMeshOptions.BLEND_TYPE.VertexColorAlphaInvert:
                                            _tex1 = Color.Lerp(_tex1_2, _tex1, _VCol[_i1].a);
                                            _tex2 = Color.Lerp(_tex2_2, _tex2, _VCol[_i2].a);
                                            _tex3 = Color.Lerp(_tex3_2, _tex3, _VCol[_i3].a);
                                            break;
                                    }
                                }


                                /// Alpha
                                bool _useSecTex = string.IsNullOrEmpty(flatMeshOptions.texture_2_Name) == false;

                                // Only the alpha channel is overwritten here, after the colour
                                // blend. Modes that read the second texture fall back to 0 where
                                // this submesh has none, except BlendMultiply, which uses 1 and so
                                // keeps the current alpha.
                                switch(flatMeshOptions.alpha) {
                                    case FlatMeshOptions.ALPHA.One:
                                        _tex1.a = _tex2.a = _tex3.a = 1.0f;
                                        break;

                                    case FlatMeshOptions.ALPHA.Zero:
                                        _tex1.a = _tex2.a = _tex3.a = 0.0f;
                                        break;

                                    case FlatMeshOptions.ALPHA.MainTextureAlpha:
                                        _tex1.a = _alpha1;
                                        _tex2.a = _alpha2;
                                        _tex3.a = _alpha3;
                                        break;

                                    case FlatMeshOptions.ALPHA.MainTextureAlphaInvert:
                                        _tex1.a = 1 - _alpha1;
                                        _tex2.a = 1 - _alpha2;
                                        _tex3.a = 1 - _alpha3;
                                        break;

                                    case FlatMeshOptions.ALPHA.SeconTextureAlpha:
                                        _tex1.a = _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha12 : 0.0f;
                                        _tex2.a = _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha22 : 0.0f;
                                        _tex3.a = _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha32 : 0.0f;
                                        break;

                                    case FlatMeshOptions.ALPHA.SeconTextureAlphaInvert:
                                        _tex1.a = _useSecTex && perSubMeshData[_subMeshID].secondTexture ? 1 - _alpha12 : 0.0f;
                                        _tex2.a = _useSecTex && perSubMeshData[_subMeshID].secondTexture ? 1 - _alpha22 : 0.0f;
                                        _tex3.a = _useSecTex && perSubMeshData[_subMeshID].secondTexture ? 1 - _alpha32 : 0.0f;
                                        break;

                                    case FlatMeshOptions.ALPHA.BlendAdd:
                                        _tex1.a += _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha12 : 0.0f;
                                        _tex2.a += _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha22 : 0.0f;
                                        _tex3.a += _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha32 : 0.0f;
                                        break;

                                    case FlatMeshOptions.ALPHA.BlendMultiply:
                                        _tex1.a *= _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha12 : 1.0f;
                                        _tex2.a *= _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha22 : 1.0f;
                                        _tex3.a *= _useSecTex && perSubMeshData[_subMeshID].secondTexture ? _alpha32 : 1.0f;
                                        break;

                                    // Without a second texture this case leaves the alpha produced
                                    // by the blend step untouched.
                                    case FlatMeshOptions.ALPHA.BlendDecal:
                                        if(_useSecTex && perSubMeshData[_subMeshID].secondTexture) {
                                            _tex1.a = Mathf.Lerp(_alpha1, _alpha12, _alpha12);
                                            _tex2.a = Mathf.Lerp(_alpha2, _alpha22, _alpha22);
                                            _tex3.a = Mathf.Lerp(_alpha3, _alpha32, _alpha32);
                                        }
                                        break;

                                    case FlatMeshOptions.ALPHA.VertexAlpha:
                                        _tex1.a = _VCol[_i1].a;
                                        _tex2.a = _VCol[_i2].a;
                                        _tex3.a = _VCol[_i3].a;
                                        break;

                                    case FlatMeshOptions.ALPHA.VertexAlphaInvert:
                                        _tex1.a = 1 - _VCol[_i1].a;
                                        _tex2.a = 1 - _VCol[_i2].a;
                                        _tex3.a = 1 - _VCol[_i3].a;
                                        break;

                                }

                                // The texture result multiplies the colour built from vertex
                                // colour and tint, giving the corner's final colour.
                                _finalColor[0] *= _tex1;
                                _finalColor[1] *= _tex2;
                                _finalColor[2] *= _tex3;
                            }
                        }

                        _color.Add(_finalColor[0]);
                        _color.Add(_finalColor[1]);
                        _color.Add(_finalColor[2]);
                    }
                }
            }

            // In linear colour space the sRGB-valued colours are converted per channel, for
            // example 0.5 to about 0.214. Alpha is left as is.
            if(QualitySettings.activeColorSpace == ColorSpace.Linear) {
                for(int i = 0; i < _color.Count; i++) {
                    _color[i] = _color[i].linear;
                }
            }


            _nMesh.colors = _color.ToArray();


            // Merging submeshes is optional and skipped for meshes that already have one. Without
            // options there were no materials, so nothing is merged.
            if(flatMeshOptions != null && flatMeshOptions.mergeSubMaterials && _nMesh.subMeshCount > 1)
                RemoveSubMeshes(ref _nMesh);


            // Cleanup runs inside the generator, so the reports must already be copied out, as
            // GenerateFlatMesh does, and the progress callback is gone after this call.
            Cleanup();

            return _nMesh;
        }


        //////////////////////////////////
        static Mesh CopyMeshAsFlat(ref Mesh _mesh){
            // Returns a mesh in which every triangle has three vertices of its own. Vertices are
            // emitted submesh by submesh in triangle order, so each submesh's index list is a run
            // of consecutive numbers. A triangle (4, 7, 2) becomes vertices n, n+1 and n+2 holding
            // the attributes of 4, 7 and 2.
            Vector3[] _vertices = _mesh.vertices;
            Vector3[] _normals = _mesh.normals;
            Vector4[] _tangents = _mesh.tangents;
            // Four-component UV lists keep every component each channel holds, so the copies lose
            // nothing.
            List<Vector4> _UV = new List<Vector4>();            _mesh.GetUVs(0, _UV);
            List<Vector4> _UV2 = new List<Vector4>();           _mesh.GetUVs(1, _UV2);
            List<Vector4> _UV3 = new List<Vector4>();           _mesh.GetUVs(2, _UV3);
            List<Vector4> _UV4 = new List<Vector4>();           _mesh.GetUVs(3, _UV4);
            Color[] _colors = _mesh.colors;
            BoneWeight[] _boneWeights = _mesh.boneWeights;


            List<Vector3> _vertex = new List<Vector3>();
            List<List<int>> _indices = new List<List<int>>();
            List<Vector4> _uv = new List<Vector4>();
            List<Vector4> _uv2 = new List<Vector4>();
            List<Vector4> _uv3 = new List<Vector4>();
            List<Vector4> _uv4 = new List<Vector4>();
            List<Vector3> _normal = new List<Vector3>();
            List<Vector4> _tangent = new List<Vector4>();
            List<Color> _color = new List<Color>();
            List<BoneWeight> _boneWeight = new List<BoneWeight>();


            // An attribute is copied only when its array has exactly one entry per source vertex.
            // A shorter or missing array is left out of the new mesh entirely.
            bool _isValidUV = true;
            bool _isValidUV2 = true;
            bool _isValidUV3 = true;
            bool _isValidUV4 = true;
            bool _isValidNormal = true;
            bool _isValidTangent = true;
            bool _isValidColor = true;
            bool _isValidBoneWeight = true;

            if(_mesh.uv == null || _mesh.uv.Length != _mesh.vertexCount)
                _isValidUV = false;

            if(_mesh.uv2 == null || _mesh.uv2.Length != _mesh.vertexCount)
                _isValidUV2 = false;

            if(_mesh.uv3 == null || _mesh.uv3.Length != _mesh.vertexCount)
                _isValidUV3 = false;

            if(_mesh.uv4 == null || _mesh.uv4.Length != _mesh.vertexCount)
                _isValidUV4 = false;

            if(_mesh.normals == null || _mesh.normals.Length != _mesh.vertexCount)
                _isValidNormal = false;

            if(_mesh.tangents == null || _mesh.tangents.Length != _mesh.vertexCount)
                _isValidTangent = false;

            if(_mesh.colors == null || _mesh.colors.Length != _mesh.vertexCount)
                _isValidColor = false;

            if(_mesh.boneWeights == null || _mesh.boneWeights.Length != _mesh.vertexCount)
                _isValidBoneWeight = false;


            int _vertexIndex = 0;

            for(int i = 0; i < _mesh.subMeshCount; i++) {
                int[] _indicesOldStyle = _mesh.GetTriangles(i);
                _indices.Add(new List<int>());

                for(int j = 0; j < _indicesOldStyle.Length; j += 3) {
                    int _i1 = _indicesOldStyle[j];
                    int _i2 = _indicesOldStyle[j + 1];
                    int _i3 = _indicesOldStyle[j + 2];

                    // The new indices grow across submeshes. A first submesh of 2 triangles takes
                    // 0..5, and the next submesh starts at 6.
                    _indices[_indices.Count - 1].Add(_vertexIndex++);
                    _indices[_indices.Count - 1].Add(_vertexIndex++);
                    _indices[_indices.Count - 1].Add(_vertexIndex++);

                    _vertex.Add(_vertices[_i1]);
                    _vertex.Add(_vertices[_i2]);
                    _vertex.Add(_vertices[_i3]);

                    if(_isValidUV) {
                        _uv.Add(_UV[_i1]);
                        _uv.Add(_UV[_i2]);
                        _uv.Add(_UV[_i3]);
                    }

                    if(_isValidUV2) {
                        _uv2.Add(_UV2[_i1]);
                        _uv2.Add(_UV2[_i2]);
                        _uv2.Add(_UV2[_i3]);
                    }

                    if(_isValidUV3) {
                        _uv3.Add(_UV3[_i1]);
                        _uv3.Add(_UV3[_i2]);
                        _uv3.Add(_UV3[_i3]);
                    }

                    if(_isValidUV4) {
                        _uv4.Add(_UV4[_i1]);
                        _uv4.Add(_UV4[_i2]);
                        _uv4.Add(_UV4[_i3]);
                    }

                    if(_isValidNormal) {
                        // The three corner normals are averaged and shared by the face, which
                        // gives faceted shading. Normals (0,1,0), (1,0,0) and (0,1,0) average to
                        // (0.333, 0.667, 0) and normalize to about (0.447, 0.894, 0). A sum of
                        // zero normalizes to the zero vector.
                        Vector3 _normal3d = (_normals[_i1] + _normals[_i2] + _normals[_i3]) / 3.0f;
                        _normal3d = _normal3d.normalized;

                        _normal.Add(_normal3d);
                        _normal.Add(_normal3d);
                        _normal.Add(_normal3d);
                    }

                    // Tangents are copied per corner unchanged and are not averaged like the
                    // normals.
                    if(_isValidTangent) {
                        _tangent.Add(_tangents[_i1]);
                        _tangent.Add(_tangents[_i2]);
                        _tangent.Add(_tangents[_i3]);
                    }


                    if(_isValidColor) {
                        _color.Add(_colors[_i1]);
                        _color.Add(_colors[_i2]);
                        _color.Add(_colors[_i3]);
                    }


                    if(_isValidBoneWeight) {
                        _boneWeight.Add(_boneWeights[_i1]);
                        _boneWeight.Add(_boneWeights[_i2]);
                        _boneWeight.Add(_boneWeights[_i3]);
                    }
                }
            }


            // subMeshCount is set before SetTriangles, which addresses submeshes by index.
            // Vertices are assigned before any triangles because Unity checks indices against the
            // vertex count.
            Mesh _nMesh = new Mesh();
            _nMesh.subMeshCount = _mesh.subMeshCount;
            // The flat mesh is hidden and not saved with the scene. A caller keeping it as an
            // asset has to change these flags.
            _nMesh.hideFlags = HideFlags.HideAndDontSave;

            _nMesh.vertices = _vertex.ToArray();
            for(int i = 0; i < _indices.Count; i++) {
                _nMesh.SetTriangles(_indices[i].ToArray(), i);
            }

            if(_isValidUV)
                _nMesh.SetUVs(0, new List<Vector4>(_uv));
            if(_isValidUV2)
                _nMesh.SetUVs(1, new List<Vector4>(_uv2));
            if(_isValidUV3)
                _nMesh.SetUVs(2, new List<Vector4>(_uv3));
            if(_isValidUV4)
                _nMesh.SetUVs(3, new List<Vector4>(_uv4));

            if(_isValidNormal)
                _nMesh.normals = _normal.ToArray();
            if(_isValidTangent)
                _nMesh.tangents = _tangent.ToArray();
            if(_isValidColor)
                _nMesh.colors = _color.ToArray();
            // Bind poses are copied together with the bone weights, so a flat copy of a skinned
            // mesh still matches the source skeleton.
            if(_isValidBoneWeight) {
                _nMesh.boneWeights = _boneWeight.ToArray();
                _nMesh.bindposes = _mesh.bindposes;
            }

            return _nMesh;
        }

        //////////////////////////////////
        static void RemoveSubMeshes(ref Mesh _mesh) {
            // Concatenates every submesh's index list in submesh order into one list. Submeshes of
            // 6 and 3 indices become one submesh of 9. Vertices are not touched.
            List<int> _indices = new List<int>();

            for(int i = 0; i < _mesh.subMeshCount; i++)
                _indices.AddRange(_mesh.GetTriangles(i));


            _mesh.subMeshCount = 1;
            _mesh.triangles = _indices.ToArray();
        }



        //////////////////////////////////
        static void GenerateTerrainChunkGrid(out Mesh[] terrainMeshes){
            // Builds one shared-vertex height grid per chunk, extended by one cell on every side.
            // That padding ring lets RecalculateNormals see the faces just beyond the chunk's
            // border. The ring is cut away later in GenerateTerrainFinalChunks.
            terrainMeshes = new Mesh[flatTerrainOptions.chunkCountHorizontal * flatTerrainOptions.chunkCountVertical];
            TerrainData _terrainData = terrain.terrainData;

            // Cells are one fewer than vertices per side. Counts below 2 are raised so that every
            // chunk has at least one cell.
            int _cellCountVertical = flatTerrainOptions.vertexCountVertical - 1;
            int _cellCountHorizontal = flatTerrainOptions.vertexCountHorizontal - 1;


            if(_cellCountVertical < 1)
                _cellCountVertical = 1;
            if(_cellCountHorizontal < 1)
                _cellCountHorizontal = 1;

            int _count = -1;

            for(int i = 0; i < flatTerrainOptions.chunkCountHorizontal; i++) {
                for(int j = 0; j < flatTerrainOptions.chunkCountVertical; j++) {
                    // A terrain 1000 units wide split into 2 chunks gives chunk widths of 500,
                    // with offsets 0 and 500.
                    float _chunkH_Width = terrain.terrainData.size.x / flatTerrainOptions.chunkCountHorizontal;
                    float _chunkH_Offset = i * _chunkH_Width;
                    float _chunkV_Length = terrain.terrainData.size.z / flatTerrainOptions.chunkCountVertical;
                    float _chunkV_Offset = j * _chunkV_Length;

                    if(callback != null)
                        callback.Invoke("Generating chunk [" + (_count + 1) + " of " + terrainMeshes.Length + "]  ",
                                                                                    (1.0f + _count) / (flatTerrainOptions.chunkCountHorizontal * flatTerrainOptions.chunkCountVertical));


                    // With 5 vertices per side (4 cells) on a 500-wide chunk each cell is 125
                    // wide. The padded row then runs from −125 to 625 for the first chunk.
                    float _squareX = _chunkH_Width / _cellCountHorizontal;
                    float _squareZ = _chunkV_Length / _cellCountVertical;


                    // Two extra vertices per side form the padding ring. 4 cells give 5 + 2 = 7
                    // vertices per row.
                    int _vertexCountVertical = _cellCountVertical + 1 + 2;
                    int _vertexCountHorizontal = _cellCountHorizontal + 1 + 2;

                    List<Vector3> _terrainVertices = new List<Vector3>(_vertexCountHorizontal * _vertexCountVertical);
                    List<int> _terrainTriangles = new List<int>((_cellCountVertical + 2) * (_cellCountHorizontal + 2) * 2 * 3);
                    Vector2[] _terrainUVs = new Vector2[_vertexCountHorizontal * _vertexCountVertical];

                    int _vertexCount = -1;

                    for(int _z = 0; _z < _vertexCountVertical; _z++) {
                        for(int _x = 0; _x < _vertexCountHorizontal; _x++) {
                            // x = 0 lies one cell before the chunk's start, and the last x lies
                            // one cell past its end.
                            Vector3 _thisCoord = new Vector3(_chunkH_Offset + (_x * _squareX) - _squareX, 0, _chunkV_Offset + (_z * _squareZ) - _squareZ);
                            // SampleHeight takes a world position, which here equals the
                            // terrain-local one because the terrain was moved to the origin.
                            _thisCoord.y = terrain.SampleHeight(_thisCoord);


                            _vertexCount++;
                            _terrainVertices.Add(_thisCoord);
                            // UVs are clamped, so padding vertices past the terrain edge reuse the
                            // edge's UV: u = −125 / 1000 gives 0.
                            _terrainUVs[_vertexCount] = new Vector2(Mathf.Clamp01((_thisCoord.x / _terrainData.size.x)), Mathf.Clamp01((_thisCoord.z / _terrainData.size.z)));
                        }
                    }


                    int _rowStart = 0;
                    int _nextRowStart = 0;
                    _vertexCount = -1;
                    // Emits two triangles per cell over the padded (cells + 2) × (cells + 2) area.
                    // _rowStart is the start of the current vertex row and _nextRowStart the start
                    // of the next. With 5 vertices per row, cell (0, 0) gives (0, 5, 6) and (1, 0,
                    // 6).
                    for(int _z = 0; _z < (_cellCountVertical + 1) + 1; _z++) {
                        // Rows are vertex rows of the padded grid, which has
                        // _vertexCountHorizontal vertices per row.
                        _rowStart = _z * _vertexCountHorizontal;
                        _nextRowStart += _vertexCountHorizontal;

                        for(int _x = 0; _x < (_cellCountHorizontal + 1) + 1; _x++) {
                            _terrainTriangles.Add(_rowStart + _x);
                            _terrainTriangles.Add(_nextRowStart + _x);
                            _terrainTriangles.Add(_nextRowStart + _x + 1);
                            _terrainTriangles.Add(_rowStart + _x + 1);
                            _terrainTriangles.Add(_rowStart + _x);
                            _terrainTriangles.Add(_nextRowStart + _x + 1);

                            _vertexCount += 6;
                        }
                    }

                    // The chunk index grows in the same i-outer, j-inner order used by the
                    // colouring loop in GenerateFlatTerrain.
                    terrainMeshes[++_count] = new Mesh();
                    terrainMeshes[_count].name = CorrectName(terrain.gameObject.name) + string.Format("_x{0}_y{1}", i, j);
                    terrainMeshes[_count].vertices = _terrainVertices.ToArray();
                    terrainMeshes[_count].triangles = _terrainTriangles.ToArray();
                    terrainMeshes[_count].uv = _terrainUVs;
                    // Normals are computed on the padded grid, so a vertex on the chunk edge
                    // averages faces on both sides of it.
                    terrainMeshes[_count].RecalculateBounds();
                    terrainMeshes[_count].RecalculateNormals();


                    // Tangents come from the shared-vertex grid. CopyMeshAsFlat later copies them
                    // per corner.
                    Vector4[] _tangents = new Vector4[0];
                    GenerateTangents(terrainMeshes[_count].vertices, terrainMeshes[_count].triangles, terrainMeshes[_count].normals, terrainMeshes[_count].uv, out _tangents);
                    terrainMeshes[_count].tangents = _tangents;
                }
            }
        }

        //////////////////////////////////
        static void GenerateTerrainFinalChunks(ref Mesh _orgMesh, int _meshIndex, float _chunkH_Width, float _chunkH_StartOffset, float _chunkV_Length, float _chunkV_StartOffset){
            // Turns one padded chunk grid into the final chunk. It colours each grid vertex from
            // the splat layers, expands the colours to one per face corner, flattens the grid, and
            // removes the padding ring, renumbering the remaining triangles. The index arithmetic
            // assumes the grid was built by GenerateTerrainChunkGrid from the same options.
            TerrainData _terrainData = terrain.terrainData;
            // The grid holds vertexCount + 2 vertices per side, the two extra being the padding
            // ring.
            int _vertexCountVertical = flatTerrainOptions.vertexCountVertical + 2;
            int _vertexCountHorizontal = flatTerrainOptions.vertexCountHorizontal + 2;



            Vector2[] _UV = _orgMesh.uv;
            // One colour per padded-grid vertex, in the same order as the grid's vertices and UVs.
            Color[] _vertexColors = new Color[_vertexCountHorizontal * _vertexCountVertical];


            //// Vertex Colors
            int _ind = -1;

            if(flatTerrainOptions != null) {
                _ind = -1;
                for(int _z1 = 0; _z1 < _vertexCountVertical; _z1++) {
                    for(int _x1 = 0; _x1 < _vertexCountHorizontal; _x1++) {
                        //////// Texture
                        ///// Sample Terrain 
                        Vector2 _uv1 = _UV[++_ind] * 0.999f;

                        // The nearest alphamap texel is used. UV 0.5 on a 512-wide alphamap gives
                        // RoundToInt(0.4995 × 512) = 256. The clamp keeps the result inside the
                        // map.
                        int _xCoord1 = Mathf.Clamp(Mathf.RoundToInt(_uv1.x * _terrainData.alphamapWidth), 0, _terrainData.alphamapWidth - 1);
                        int _zCoord1 = Mathf.Clamp(Mathf.RoundToInt(_uv1.y * _terrainData.alphamapHeight), 0, _terrainData.alphamapHeight - 1);
                        // A one-texel read returns an array of shape [1, 1, layers], so each
                        // layer's weight sits at [0, 0, layer].
                        float[,,] _splatMap = _terrainData.GetAlphamaps(_xCoord1, _zCoord1, 1, 1);


                        Color _lerpTexture = Color.clear;

                        /// Lerp Splat Maps
                        for(int _mapIndex = 0; _mapIndex < splatmaps.Length; _mapIndex++) {
                            ////// Split Maps
                            float _alphaMap = _splatMap[0, 0, _mapIndex];
                            Vector2 _uvWithOffset = new Vector2(_uv1.x, _uv1.y);
                            // Converts terrain UV to the layer's tiling. A 500-unit terrain with a
                            // 15-unit tile maps u = 0.4995 to about 16.65, which is the 17th
                            // repeat.
                            _uvWithOffset.x = (_uvWithOffset.x * _terrainData.size.x) / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y = (_uvWithOffset.y * _terrainData.size.z) / splatmapSize[_mapIndex].y;

                            // The tile offset is divided by the tile size as well, so it shifts
                            // the pattern in tile units.
                            _uvWithOffset.x += splatmapOffset[_mapIndex].x / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y += splatmapOffset[_mapIndex].y / splatmapSize[_mapIndex].y;

                            // Weighted sum of the layer colours. Weights 0.7 grass and 0.3 rock
                            // give 0.7 × grass + 0.3 × rock.
                            _lerpTexture += (splatmaps[_mapIndex].GetPixelBilinear(_uvWithOffset.x, _uvWithOffset.y) * _alphaMap);
                        }


                        // Any alpha mode not handled here keeps the weighted alpha from the
                        // layers.
                        if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.TextureAlphaInvert) {
                            _lerpTexture.a = 1 - _lerpTexture.a;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.One) {
                            _lerpTexture.a = 1.0f;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.Zero) {
                            _lerpTexture.a = 0.0f;
                        }


                        _vertexColors[_ind] = _lerpTexture;
                    }
                }
            }



            //// Final Colors
            int[] _indices = _orgMesh.triangles;
            Vector2[] _UVnoChange = _orgMesh.uv;
            Color[] _colors2 = null;

            if(flatTerrainOptions != null) {
                /// per poly
                if(flatTerrainOptions.samplingType == FlatTerrainOptions.SAMPLING_TYPE.Hard) {
                    // Hard sampling takes one splat sample per triangle, at the average of the
                    // three corner UVs. The whole face then shares that colour.
                    _colors2 = new Color[_orgMesh.triangles.Length / 3];
                    _ind = -1;

                    for(int i = 0; i < _indices.Length; i += 3) {
                        int _i1 = _indices[i];
                        int _i2 = _indices[i + 1];
                        int _i3 = _indices[i + 2];

                        ///////// Texture
                        ///// Sample Terrain 
                        Vector2 _uv = (_UVnoChange[_i1] * 0.999f + _UVnoChange[_i2] * 0.999f + _UVnoChange[_i3] * 0.999f);
                        _uv /= 3.0f;

                        // Same nearest-texel lookup as the per-vertex pass, at the triangle's
                        // centroid UV.
                        int _xCoord = Mathf.Clamp(Mathf.RoundToInt(_uv.x * _terrainData.alphamapWidth), 0, _terrainData.alphamapWidth - 1);
                        int _zCoord = Mathf.Clamp(Mathf.RoundToInt(_uv.y * _terrainData.alphamapHeight), 0, _terrainData.alphamapHeight - 1);
                        float[,,] _splatMap = _terrainData.GetAlphamaps(_xCoord, _zCoord, 1, 1);


                        Color _lerpTexture = Color.clear;

                        /// Lerp Splat Maps
                        for(int _mapIndex = 0; _mapIndex < splatmaps.Length; _mapIndex++) {
                            ////// Split Maps
                            float _alphaMap = _splatMap[0, 0, _mapIndex];
                            Vector2 _uvWithOffset = new Vector2(_uv.x, _uv.y);
                            _uvWithOffset.x = (_uvWithOffset.x * _terrainData.size.x) / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y = (_uvWithOffset.y * _terrainData.size.z) / splatmapSize[_mapIndex].y;

                            _uvWithOffset.x += splatmapOffset[_mapIndex].x / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y += splatmapOffset[_mapIndex].y / splatmapSize[_mapIndex].y;

                            _lerpTexture += (splatmaps[_mapIndex].GetPixelBilinear(_uvWithOffset.x, _uvWithOffset.y) * _alphaMap);
                        }

                        if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.TextureAlphaInvert) {
                            _lerpTexture.a = 1 - _lerpTexture.a;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.One) {
                            _lerpTexture.a = 1.0f;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.Zero) {
                            _lerpTexture.a = 0.0f;
                        }

                        _colors2[++_ind] = _lerpTexture;
                    }
                }

                //// Per vertex
                Color[] _tempCol = new Color[_orgMesh.triangles.Length];
                // Expands to one colour per triangle corner in index order. That is also the
                // vertex order CopyMeshAsFlat produces for this single-submesh grid, so entry k
                // will belong to flat vertex k.
                _ind = -1;

                for(int i = 0; i < _indices.Length; i += 3) {
                    int i1 = _indices[i];
                    int i2 = _indices[i + 1];
                    int i3 = _indices[i + 2];

                    Color _col = Color.white;
                    Color _col2 = Color.white;
                    Color _col3 = Color.white;


                    switch(flatTerrainOptions.samplingType) {
                        case FlatTerrainOptions.SAMPLING_TYPE.Hard:
                            // i steps by 3, so i / 3 is the triangle number that indexes the
                            // per-triangle colours.
                            Color _dataColor = _colors2[i / 3];

                            _col3 = _dataColor;
                            _col2 = _dataColor;
                            _col = _dataColor;
                            break;

                        case FlatTerrainOptions.SAMPLING_TYPE.Smooth:
                            // Smooth averages the three corner colours, so neighbouring faces
                            // blend while each face stays a single colour.
                            Color _color = (_vertexColors[i1] + _vertexColors[i2] + _vertexColors[i3]) / 3.0f;

                            _col3 = _color;
                            _col2 = _color;
                            _col = _color;


                            break;
                    }

                    _tempCol[++_ind] = _col;
                    _tempCol[++_ind] = _col2;
                    _tempCol[++_ind] = _col3;
                }

                _vertexColors = _tempCol;
            }



            string _meshName = _orgMesh.name;
            // Flattening replaces the shared-vertex grid passed by reference. CopyMeshAsFlat
            // averages the smooth normals of the padded grid per face, so the ring still has to be
            // present up to this point and is only removed below. The grid is destroyed once
            // copied.
            Mesh _paddedMesh = _orgMesh;
            // After flattening, index k of the triangle list is vertex k. The removal code below
            // depends on that numbering.
            _orgMesh = CopyMeshAsFlat(ref _orgMesh);
            Object.DestroyImmediate(_paddedMesh);
            _orgMesh.name = CorrectName(_meshName);

            Color[] _finalColors = new Color[_orgMesh.vertexCount];

            // Without splat layers every vertex gets the default white.
            if(flatTerrainOptions == null || splatmaps.Length == 0) {
                for(int i = 0; i < _orgMesh.vertexCount; i++) {
                    _finalColors[i] = defaultColor;
                }
            }
            else {
                // The expanded colours line up with the flat vertices because both follow the
                // grid's triangle order.
                for(int i = 0; i < _orgMesh.vertexCount; i++) {
                    _finalColors[i] = _vertexColors[i];
                }
            }


            // Same linear conversion as for meshes: each channel goes from sRGB to linear and
            // alpha stays unchanged.
            if(QualitySettings.activeColorSpace == ColorSpace.Linear) {
                for(int i = 0; i < _finalColors.Length; i++) {
                    _finalColors[i] = _finalColors[i].linear;
                }
            }



            // The colours are assigned to the flat mesh before trimming, so they are read back and
            // trimmed together with the other attributes.
            _orgMesh.colors = _finalColors;


            List<int> _triangles = new List<int>(_orgMesh.triangles);
            List<Vector3> _vertices = new List<Vector3>(_orgMesh.vertices);
            int[] _invalidIDs = null;
            int[] _invalidTriangles = null;


            /////// extra IDs to remove
            _invalidIDs = new int[((12 * (flatTerrainOptions.vertexCountHorizontal - 1)) + (12 * (flatTerrainOptions.vertexCountVertical - 1)) + 24)];
            // One padded cell row covers H + 1 cells of 6 flat vertices each. With H = 3 that is
            // 24 vertices.
            int _indexInc = 6 * ((flatTerrainOptions.vertexCountHorizontal + 1));
            int _invInd = 0;

            // The whole first padded row is border. Because index k holds vertex k, these are
            // vertex ids 0..23 for H = 3.
            for(int i = 0; i < _indexInc; i++) {
                _invalidIDs[_invInd++] = _triangles[i];
            }

            int _index2 = _indexInc - 1;
            // Each of the V − 1 inner rows adds its leftmost and rightmost cell: 6 vertices, a
            // jump over the inner cells, then 6 more.
            for(int i = 0; i < flatTerrainOptions.vertexCountVertical - 1; i++) {
                for(int j = 0; j < 6; j++) {
                    _index2++;
                    _invalidIDs[_invInd++] = _triangles[_index2];
                }

                // After the left cell, _index2 sits at that cell's last vertex. Adding 6(H + 1) −
                // 12 moves it to just before the row's last cell. For H = 3, 29 + 12 = 41, and the
                // next six ids are 42..47.
                _index2 += _indexInc - 12;

                for(int j = 0; j < 6; j++) {
                    _index2++;
                    _invalidIDs[_invInd++] = _triangles[_index2];
                }
            }

            // The last padded row is taken whole. For H = V = 3 the list ends with 72..95, giving
            // 12(H + V) = 72 ids in total.
            for(int i = 1; i < _indexInc + 1; i++) {
                _invalidIDs[_invInd++] = _triangles[_index2 + i];
            }


            //////// Border triangles to remove
            _invalidTriangles = new int[(4 * (flatTerrainOptions.vertexCountHorizontal - 1)) + (4 * (flatTerrainOptions.vertexCountVertical - 1)) + 8];
            // Each padded cell holds two triangles, so a padded row holds 2(H + 1) triangles. The
            // same border pattern as the vertex ids is walked in triangle numbers.
            _invInd = 0;
            _index2 = 0;
            for(int i = 0; i < (flatTerrainOptions.vertexCountHorizontal + 1); i++) {
                _invalidTriangles[_invInd++] = _index2++;
                _invalidTriangles[_invInd++] = _index2++;
            }

            for(int i = 0; i < (flatTerrainOptions.vertexCountVertical - 1); i++) {
                _invalidTriangles[_invInd++] = _index2++;
                _invalidTriangles[_invInd++] = _index2++;

                // Skips the two triangles of each of the H − 1 inner cells between the left and
                // right border cells.
                _index2 += 2 * (flatTerrainOptions.vertexCountHorizontal - 1);

                _invalidTriangles[_invInd++] = _index2++;
                _invalidTriangles[_invInd++] = _index2++;
            }

            for(int i = 0; i < (flatTerrainOptions.vertexCountHorizontal + 1); i++) {
                _invalidTriangles[_invInd++] = _index2++;
                _invalidTriangles[_invInd++] = _index2++;
            }



            // Removing from the highest triangle number down keeps the positions of the triangles
            // still to be removed valid. Triangle t occupies list entries 3t to 3t + 2.
            for(int i = _invalidTriangles.Length - 1; i >= 0; i--) {
                int _ind2 = _invalidTriangles[i];

                _triangles.RemoveAt(_ind2 * 3 + 2);
                _triangles.RemoveAt(_ind2 * 3 + 1);
                _triangles.RemoveAt(_ind2 * 3 + 0);
            }


            // The surviving triangles still carry padded vertex ids. _borderVertexCount is the
            // number of border vertices before the first interior cell: one full cell row plus one
            // left cell, 6(H + 1) + 6. Each later row adds twelve more, the right cell of the row
            // before and the left cell of the new row. For H = V = 3, the first interior vertex 30
            // becomes 0 and the next row's first interior vertex 54 becomes 12.
            int _borderVertexCount = ((flatTerrainOptions.vertexCountHorizontal + 1) * 2 * 3) + 6;
            int _index = -1;
            for(int i = 0; i < (flatTerrainOptions.vertexCountVertical - 1); i++) {
                for(int j = 0; j < (flatTerrainOptions.vertexCountHorizontal - 1); j++) {
                    // Renumbering is done in place, in row order. _index walks the kept triangle
                    // indices, 6 per interior cell.
                    _triangles[++_index] = _triangles[_index] - _borderVertexCount;
                    _triangles[++_index] = _triangles[_index] - _borderVertexCount;
                    _triangles[++_index] = _triangles[_index] - _borderVertexCount;
                    _triangles[++_index] = _triangles[_index] - _borderVertexCount;
                    _triangles[++_index] = _triangles[_index] - _borderVertexCount;
                    _triangles[++_index] = _triangles[_index] - _borderVertexCount;
                }

                _borderVertexCount += 12;
            }


            // The ids are ascending, so removing from the end keeps the remaining ids pointing at
            // the right entries.
            for(int i = _invalidIDs.Length - 1; i >= 0; i--) {
                _vertices.RemoveAt(_invalidIDs[i]);
            }


            List<Vector2> _uvs = new List<Vector2>(_orgMesh.uv);
            List<Vector3> _normals = new List<Vector3>(_orgMesh.normals);
            List<Vector4> _tangents = new List<Vector4>(_orgMesh.tangents);
            List<Color> _color2 = new List<Color>(_orgMesh.colors);

            // Each attribute list loses the same entries as the vertices, which keeps all of them
            // aligned.
            for(int i = _invalidIDs.Length - 1; i >= 0; i--) {
                _uvs.RemoveAt(_invalidIDs[i]);
                _normals.RemoveAt(_invalidIDs[i]);
                _tangents.RemoveAt(_invalidIDs[i]);
                _color2.RemoveAt(_invalidIDs[i]);
            }


            // Clear drops the old data so that the trimmed, shorter arrays can be assigned.
            // Vertices go in before triangles.
            _orgMesh.Clear();

            _orgMesh.vertices = _vertices.ToArray();
            _orgMesh.triangles = _triangles.ToArray();
            _orgMesh.uv = _uvs.ToArray();
            // The second UV set repeats the first, the same as in GenerateTerrain.
            _orgMesh.uv2 = _uvs.ToArray();
            _orgMesh.normals = _normals.ToArray();
            _orgMesh.tangents = _tangents.ToArray();
            _orgMesh.colors = _color2.ToArray();
        }

        //////////////////////////////////
        static Mesh GenerateTerrain(){
            // Builds the single-chunk terrain: a shared-vertex height grid without padding,
            // coloured from the splat layers, then flattened. For 3×3 vertices there are 2×2
            // cells, 8 triangles and 24 indices, hence 24 vertices after flattening.
            TerrainData _terrainData = terrain.terrainData;

            int _cellCountVertical = flatTerrainOptions.vertexCountVertical - 1;
            int _cellCountHorizontal = flatTerrainOptions.vertexCountHorizontal - 1;

            // A 1000-unit terrain with 5 vertices per side has 4 cells of 250 units.
            float _squareX = _terrainData.size.x / _cellCountHorizontal;
            float _squareZ = _terrainData.size.z / _cellCountVertical;


            int _vertexCountVertical = _cellCountVertical + 1;
            int _vertexCountHorizontal = _cellCountHorizontal + 1;

            // Vertices run row by row along z, with x growing within a row, so vertex (x, z) is at
            // index z × width + x.
            Vector3[] _terrainVertices = new Vector3[_vertexCountHorizontal * _vertexCountVertical];
            int[] _terrainTriangles = new int[_cellCountVertical * _cellCountHorizontal * 2 * 3];
            Vector2[] _terrainUVs = new Vector2[_vertexCountHorizontal * _vertexCountVertical];

            int _vertexCount = -1;

            for(int _z = 0; _z < _vertexCountVertical; _z++) {
                for(int _x = 0; _x < _vertexCountHorizontal; _x++) {
                    Vector3 _thisCoord = new Vector3(_x * _squareX, 0, _z * _squareZ);
                    // Heights are sampled at positions starting from 0, which match the terrain's
                    // own coordinates because the terrain was moved to the origin.
                    _thisCoord.y = terrain.SampleHeight(_thisCoord);


                    _terrainVertices[++_vertexCount] = _thisCoord;
                    _terrainUVs[_vertexCount] = new Vector2(Mathf.Clamp01((_thisCoord.x / _terrainData.size.x)), Mathf.Clamp01((_thisCoord.z / _terrainData.size.z)));
                }
            }


            int _rowStart = 0;
            int _nextRowStart = 0;

            _vertexCount = -1;

            // Each cell adds two triangles. With 3 vertices per row, cell (0, 0) gives (0, 3, 4)
            // and (1, 0, 4).
            for(int _z = 0; _z < _cellCountVertical; _z++) {
                _rowStart = (_z * _vertexCountHorizontal);
                _nextRowStart += _vertexCountHorizontal;

                for(int _x = 0; _x < _cellCountHorizontal; _x++) {
                    _terrainTriangles[++_vertexCount] = (_rowStart + _x);
                    _terrainTriangles[++_vertexCount] = (_nextRowStart + _x);
                    _terrainTriangles[++_vertexCount] = (_nextRowStart + _x + 1);
                    _terrainTriangles[++_vertexCount] = (_rowStart + _x + 1);
                    _terrainTriangles[++_vertexCount] = (_rowStart + _x);
                    _terrainTriangles[++_vertexCount] = (_nextRowStart + _x + 1);
                }
            }


            Mesh _mesh = new Mesh();
            _mesh.name = CorrectName(terrain.gameObject.name);
            // Hidden and unsaved. This grid is destroyed after flattening.
            _mesh.hideFlags = HideFlags.HideAndDontSave;
            _mesh.vertices = _terrainVertices;
            _mesh.triangles = _terrainTriangles;
            _mesh.uv = _terrainUVs;
            _mesh.uv2 = _terrainUVs;
            _mesh.RecalculateBounds();

            // Normals are computed on the shared grid and averaged per face after flattening,
            // which gives faceted terrain shading.
            _mesh.RecalculateNormals();
            Vector4[] _tangents = new Vector4[0];
            GenerateTangents(_mesh.vertices, _mesh.triangles, _mesh.normals, _mesh.uv, out _tangents);
            _mesh.tangents = _tangents;



            // One colour per grid vertex, sampled like the chunk path: nearest alphamap texel and
            // a weighted sum of the layers.
            Color[] _vertexColors = new Color[_vertexCountHorizontal * _vertexCountVertical];


            //// Vertex Colors
            int _ind = -1;

            if(flatTerrainOptions != null) {
                _ind = -1;
                for(int _z = 0; _z < _vertexCountVertical; _z++) {
                    for(int _x = 0; _x < _vertexCountHorizontal; _x++) {
                        //////// Texture
                        ///// Sample Terrain 
                        Vector2 _uv1 = _terrainUVs[++_ind] * 0.999f;

                        int _xCoord1 = Mathf.Clamp(Mathf.RoundToInt(_uv1.x * _terrainData.alphamapWidth), 0, _terrainData.alphamapWidth - 1);
                        int _zCoord1 = Mathf.Clamp(Mathf.RoundToInt(_uv1.y * _terrainData.alphamapHeight), 0, _terrainData.alphamapHeight - 1);
                        float[,,] _splatMap = _terrainData.GetAlphamaps(_xCoord1, _zCoord1, 1, 1);


                        Color _lerpTexture = Color.clear;

                        /// Lerp Splat Maps
                        for(int _mapIndex = 0; _mapIndex < splatmaps.Length; _mapIndex++) {
                            ////// Split Maps
                            float _alphaMap = _splatMap[0, 0, _mapIndex];
                            Vector2 _uvWithOffset = new Vector2(_uv1.x, _uv1.y);
                            _uvWithOffset.x = (_uvWithOffset.x * _terrainData.size.x) / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y = (_uvWithOffset.y * _terrainData.size.z) / splatmapSize[_mapIndex].y;

                            _uvWithOffset.x += splatmapOffset[_mapIndex].x / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y += splatmapOffset[_mapIndex].y / splatmapSize[_mapIndex].y;

                            _lerpTexture += (splatmaps[_mapIndex].GetPixelBilinear(_uvWithOffset.x, _uvWithOffset.y) * _alphaMap);
                        }


                        if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.TextureAlphaInvert) {
                            _lerpTexture.a = 1 - _lerpTexture.a;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.One) {
                            _lerpTexture.a = 1.0f;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.Zero) {
                            _lerpTexture.a = 0.0f;
                        }



                        _vertexColors[_ind] = _lerpTexture;
                    }
                }
            }



            //// Final Colors
            int[] _indices = _mesh.triangles;
            Vector2[] _UV = _mesh.uv;
            Color[] _colors2 = null;

            if(flatTerrainOptions != null) {
                /// per poly
                if(flatTerrainOptions.samplingType == FlatTerrainOptions.SAMPLING_TYPE.Hard) {
                    // Hard sampling takes one splat sample per triangle, at the centroid UV.
                    _colors2 = new Color[_mesh.triangles.Length / 3];
                    _ind = -1;

                    for(int i = 0; i < _indices.Length; i += 3) {
                        int _i1 = _indices[i];
                        int _i2 = _indices[i + 1];
                        int _i3 = _indices[i + 2];

                        ///////// Texture
                        ///// Sample Terrain 
                        Vector2 _uv = (_UV[_i1] * 0.999f + _UV[_i2] * 0.999f + _UV[_i3] * 0.999f);
                        _uv /= 3.0f;

                        int _xCoord = Mathf.Clamp(Mathf.RoundToInt(_uv.x * _terrainData.alphamapWidth), 0, _terrainData.alphamapWidth - 1);
                        int _zCoord = Mathf.Clamp(Mathf.RoundToInt(_uv.y * _terrainData.alphamapHeight), 0, _terrainData.alphamapHeight - 1);
                        float[,,] _splatMap = _terrainData.GetAlphamaps(_xCoord, _zCoord, 1, 1);


                        Color _lerpTexture = Color.clear;

                        /// Lerp Splat Maps
                        for(int _mapIndex = 0; _mapIndex < splatmaps.Length; _mapIndex++) {
                            ////// Split Maps
                            float _alphaMap = _splatMap[0, 0, _mapIndex];
                            Vector2 _uvWithOffset = new Vector2(_uv.x, _uv.y);
                            _uvWithOffset.x = (_uvWithOffset.x * _terrainData.size.x) / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y = (_uvWithOffset.y * _terrainData.size.z) / splatmapSize[_mapIndex].y;

                            _uvWithOffset.x += splatmapOffset[_mapIndex].x / splatmapSize[_mapIndex].x;
                            _uvWithOffset.y += splatmapOffset[_mapIndex].y / splatmapSize[_mapIndex].y;

                            _lerpTexture += (splatmaps[_mapIndex].GetPixelBilinear(_uvWithOffset.x, _uvWithOffset.y) * _alphaMap);
                        }

                        if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.TextureAlphaInvert) {
                            _lerpTexture.a = 1 - _lerpTexture.a;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.One) {
                            _lerpTexture.a = 1.0f;
                        }
                        else if(flatTerrainOptions.alpha == FlatTerrainOptions.ALPHA.Zero) {
                            _lerpTexture.a = 0.0f;
                        }

                        _colors2[++_ind] = _lerpTexture;
                    }
                }

                //// Per vertex
                Color[] _tempCol = new Color[_mesh.triangles.Length];
                // Expands to one colour per triangle corner in index order, the same order
                // CopyMeshAsFlat gives the flat vertices.
                _ind = -1;

                for(int i = 0; i < _indices.Length; i += 3) {
                    int i1 = _indices[i];
                    int i2 = _indices[i + 1];
                    int i3 = _indices[i + 2];

                    Color _col = Color.white;
                    Color _col2 = Color.white;
                    Color _col3 = Color.white;


                    switch(flatTerrainOptions.samplingType) {
                        case FlatTerrainOptions.SAMPLING_TYPE.Hard:
                            Color _dataColor = _colors2[i / 3];

                            _col3 = _dataColor;
                            _col2 = _dataColor;
                            _col = _dataColor;
                            break;

                        case FlatTerrainOptions.SAMPLING_TYPE.Smooth:
                            Color _color = (_vertexColors[i1] + _vertexColors[i2] + _vertexColors[i3]) / 3.0f;

                            _col3 = _color;
                            _col2 = _color;
                            _col = _color;


                            break;
                    }

                    _tempCol[++_ind] = _col;
                    _tempCol[++_ind] = _col2;
                    _tempCol[++_ind] = _col3;
                }

                _vertexColors = _tempCol;
            }



            string _meshName = _mesh.name;
            Mesh _gridMesh = _mesh;
            // The shared-vertex grid is replaced by its flat copy and then destroyed. The flat
            // copy keeps the HideAndDontSave flags from CopyMeshAsFlat.
            _mesh = CopyMeshAsFlat(ref _mesh);
            Object.DestroyImmediate(_gridMesh);
            _mesh.name = CorrectName(_meshName);

            Color[] _finalColors = new Color[_mesh.vertexCount];

            // Without splat layers every vertex gets the default white.
            if(flatTerrainOptions == null || splatmaps.Length == 0) {
                for(int i = 0; i < _mesh.vertexCount; i++) {
                    _finalColors[i] = defaultColor;
                }
            }
            else {
                for(int i = 0; i < _mesh.vertexCount; i++) {
                    _finalColors[i] = _vertexColors[i];
                }
            }


            // Converted to linear per channel in linear colour space, with alpha unchanged.
            if(QualitySettings.activeColorSpace == ColorSpace.Linear) {
                for(int i = 0; i < _finalColors.Length; i++) {
                    _finalColors[i] = _finalColors[i].linear;
                }
            }



            _mesh.colors = _finalColors;


            return _mesh;
        }


        //////////////////////////////////
        static void GetSampledTexture(FlatMeshOptions.SAMPLING_TYPE _samplingType, Texture2D _texture, Vector2 _uv1, Vector2 _uv2, Vector2 _uv3, out Color _color1, out Color _color2, out Color _color3){
            // Returns the same colour for all three corners, so every face is one colour. Hard
            // samples once at the centroid UV: corners (0,0), (1,0) and (0,1) give (0.333, 0.333).
            // Smooth samples each corner and averages the three results. Any other value falls
            // through to Hard.
            switch(_samplingType) {
                case FlatMeshOptions.SAMPLING_TYPE.Hard:
                default:
                    Vector2 _uv = (_uv1 + _uv2 + _uv3) / 3.0f;

                    _color1 = _texture.GetPixelBilinear(_uv.x, _uv.y);
                    _color2 = _color1;
                    _color3 = _color1;

                    break;

                case FlatMeshOptions.SAMPLING_TYPE.Smooth:
                    Color _temp1 = _texture.GetPixelBilinear(_uv1.x, _uv1.y);
                    Color _temp2 = _texture.GetPixelBilinear(_uv2.x, _uv2.y);
                    Color _temp3 = _texture.GetPixelBilinear(_uv3.x, _uv3.y);
                    _temp1 += _temp2;
                    _temp1 += _temp3;
                    _temp1 /= 3.0f;

                    _color1 = _temp1;
                    _color2 = _temp1;
                    _color3 = _temp1;

                    break;
            }
        }


        //////////////////////////////////
        static void TryProceduralMaterial(Material _mat, string _textureProperty, out Texture2D _texture){
            // Yields a plain readable Texture2D copy of a ProceduralMaterial's generated texture,
            // or null. Null results when procedural materials are unsupported, the material isn't
            // procedural, or the property is missing.
            _texture = null;

            if(ProceduralMaterial.isSupported == false || _mat == null || string.IsNullOrEmpty(_textureProperty) || _mat.HasProperty(_textureProperty) == false)
                return;

            ProceduralTexture _srcTex = null;
            ProceduralMaterial _proMat = _mat as ProceduralMaterial;

            if(_proMat == null)
                return;

            // The material is made readable and its textures are rebuilt first, so that the
            // generated texture has pixel data to copy.
            _proMat.isReadable = true;

            // Generate all procedural textures
            _proMat.RebuildTexturesImmediately();

            try {
                // The generated texture is looked up by the name of the texture bound to the
                // property. An exception, for example when nothing is bound, is ignored and
                // _srcTex stays null.
                _srcTex = _proMat.GetGeneratedTexture(_mat.GetTexture(_textureProperty).name);
            }
            catch {

            }

            // Copy procedural textures into standard ones
            if(_srcTex != null) {
                // The copy has the generated texture's size. Its pixels are set from GetPixels32
                // and uploaded with Apply.
                _texture = new Texture2D(_srcTex.width, _srcTex.height);
                _texture.SetPixels32(_srcTex.GetPixels32(0, 0, _srcTex.width, _srcTex.height));
                _texture.Apply();

                if(proceduralTextures == null)
                    proceduralTextures = new List<Texture2D>();

                // The copy is registered so that Cleanup destroys it after the run.
                proceduralTextures.Add(_texture);
            }
        }


        //////////////////////////////////
        static void GenerateTangents(Vector3[] _vertices, int[] _triangles, Vector3[] _normals, Vector2[] _texcoords, out Vector4[] _tangents){
            // Computes one tangent per vertex from positions, UVs and normals. Each triangle adds
            // its direction of growing u (sdir) and growing v (tdir) to its three vertices. Per
            // vertex, the u direction is then made perpendicular to the normal, and w stores the
            // handedness. All arrays must have one entry per vertex.
            int _vertexCount = _vertices.Length;
            int _triangleCount = _triangles.Length / 3;

            _tangents = new Vector4[_vertexCount];
            Vector3[] _tan1 = new Vector3[_vertexCount];
            Vector3[] _tan2 = new Vector3[_vertexCount];

            int _tri = 0;
            for(int i = 0; i < _triangleCount; i++) {
                int i1 = _triangles[_tri];
                int i2 = _triangles[_tri + 1];
                int i3 = _triangles[_tri + 2];

                Vector3 _v1 = _vertices[i1];
                Vector3 _v2 = _vertices[i2];
                Vector3 _v3 = _vertices[i3];

                Vector2 w1 = _texcoords[i1];
                Vector2 w2 = _texcoords[i2];
                Vector2 w3 = _texcoords[i3];

                float x1 = _v2.x - _v1.x;
                float x2 = _v3.x - _v1.x;
                float _y1 = _v2.y - _v1.y;
                float _y2 = _v3.y - _v1.y;
                float _z1 = _v2.z - _v1.z;
                float _z2 = _v3.z - _v1.z;

                float s1 = w2.x - w1.x;
                float s2 = w3.x - w1.x;
                float _t1 = w2.y - w1.y;
                float _t2 = w3.y - w1.y;

                // A triangle whose UVs have zero area leaves r at 0, so it adds nothing instead of
                // dividing by zero.
                float r = 0;
                if((s1 * _t2 - s2 * _t1) != 0)
                    r = 1.0f / (s1 * _t2 - s2 * _t1);

                Vector3 sdir = new Vector3((_t2 * x1 - _t1 * x2) * r, (_t2 * _y1 - _t1 * _y2) * r, (_t2 * _z1 - _t1 * _z2) * r);
                Vector3 tdir = new Vector3((s1 * x2 - s2 * x1) * r, (s1 * _y2 - s2 * _y1) * r, (s1 * _z2 - s2 * _z1) * r);

                _tan1[i1] += sdir;
                _tan1[i2] += sdir;
                _tan1[i3] += sdir;

                _tan2[i1] += tdir;
                _tan2[i2] += tdir;
                _tan2[i3] += tdir;

                _tri += 3;
            }

            for(int i = 0; i < _vertexCount; i++) {
                Vector3 n = _normals[i];
                Vector3 t = _tan1[i];

                // OrthoNormalize normalizes n and removes the normal component from t, leaving a
                // unit tangent in the surface plane.
                Vector3.OrthoNormalize(ref n, ref t);
                _tangents[i].x = t.x;
                _tangents[i].y = t.y;
                _tangents[i].z = t.z;

                // w is −1 when the accumulated v direction points against normal × tangent, which
                // marks mirrored UVs, and +1 otherwise.
                _tangents[i].w = (Vector3.Dot(Vector3.Cross(n, t), _tan2[i]) < 0.0f) ? -1.0f : 1.0f;
            }
        }

        //////////////////////////////////
        static Texture2D GetTextureByMipmap(Texture2D _srcTexture, int _mipmap){
            // Copies one mip level into a new ARGB32 texture without mips. A 1024×512 source at
            // level 3 gives exponents 10 − 3 = 7 and 9 − 3 = 6, so the copy is 128×64. Exponents
            // below 0 are raised to 0, giving size 1.
            int _widthExponent = Log2(_srcTexture.width) - _mipmap;
            int _heightExponent = Log2(_srcTexture.height) - _mipmap;

            if(_widthExponent < 0)
                _widthExponent = 0;

            if(_heightExponent < 0)
                _heightExponent = 0;


            Texture2D _newTex = new Texture2D((int)Mathf.Pow(2, _widthExponent), (int)Mathf.Pow(2, _heightExponent), TextureFormat.ARGB32, false);
            _newTex.name = _srcTexture.name + "_mipmap_" + _mipmap;
            _newTex.wrapMode = TextureWrapMode.Repeat;
            _newTex.hideFlags = HideFlags.HideAndDontSave;
            // GetPixels(_mipmap) returns exactly that level's pixels, which match the size
            // computed above.
            _newTex.SetPixels(_srcTexture.GetPixels(_mipmap));

            _newTex.Apply();

            return _newTex;
        }

        //////////////////////////////////
        static void BlurTexture(Texture2D _srcTexture, int _iterationCount, int _downSample, ref Texture2D _dstTexture)
        {
            // Produces a blurred copy of _srcTexture in _dstTexture. When render textures or the
            // blur shader are unavailable, the copy is unblurred at full size. Otherwise it has
            // the downsampled size, which callers take from _dstTexture.
            if(_srcTexture == null) {
                Debug.LogError("Error BlurImageGPU()\n'_srcTexture' == null");
                return;
            }


            if(SystemInfo.supportsRenderTextures == false) {
                if(_dstTexture != null)
                    _dstTexture.Resize(_srcTexture.width, _srcTexture.height, TextureFormat.ARGB32, false);
                else
                    _dstTexture = new Texture2D(_srcTexture.width, _srcTexture.height, TextureFormat.ARGB32, false);

                _dstTexture.SetPixels(_srcTexture.GetPixels());
                _dstTexture.Apply();

                Debug.LogWarning("Target device does not support RenderTextures.\n'" + _srcTexture.name + "' will not be blured.");

                return;
            }


            Shader _shader = Shader.Find("Hidden/VacuumShaders/Flat Mesh Generator/Blur");

            if(_shader == null) {
                if(_dstTexture != null)
                    _dstTexture.Resize(_srcTexture.width, _srcTexture.height, TextureFormat.ARGB32, false);
                else
                    _dstTexture = new Texture2D(_srcTexture.width, _srcTexture.height, TextureFormat.ARGB32, false);

                _dstTexture.SetPixels(_srcTexture.GetPixels());
                _dstTexture.Apply();

                Debug.LogWarning("Shader 'Hidden/VacuumShaders/Flat Mesh Generator/Blur' is missing.\n'" + _srcTexture.name + "' will not be blured.");

                return;
            }


            // The iteration count is clamped to 1..64 and the downsample exponent to 0..5.
            _iterationCount = Mathf.Clamp(_iterationCount, 1, 64);
            _downSample = Mathf.Clamp(_downSample, 0, 5);


            Material _material = new Material(_shader);

            RenderTexture _renderTex, _renderTex2;

            // Each downsample step halves the size: 512 with downsample 2 gives 128. Sizes below 4
            // are raised to 4.
            int _width = (int)(_srcTexture.width / Mathf.Pow(2, _downSample));
            int _height = (int)(_srcTexture.height / Mathf.Pow(2, _downSample));

            if(_width < 4)
                _width = 4;

            if(_height < 4)
                _height = 4;


            _renderTex = RenderTexture.GetTemporary(_width, _height);
            _renderTex.wrapMode = TextureWrapMode.Repeat;

            _renderTex2 = RenderTexture.GetTemporary(_width, _height);
            _renderTex2.wrapMode = TextureWrapMode.Repeat;


            // The first Blit copies and downscales the source into the working render texture.
            Graphics.Blit(_srcTexture, _renderTex);


            int _count = 0;

            // Each iteration runs pass 0 into the second render texture and pass 1 back, so the
            // result always ends in _renderTex.
            while(_count < _iterationCount) {
                Graphics.Blit(_renderTex, _renderTex2, _material, 0);
                Graphics.Blit(_renderTex2, _renderTex, _material, 1);

                _count++;
            }

            // ReadPixels reads from the active render texture, so _renderTex is made active for
            // the read.
            RenderTexture _lastRT = RenderTexture.active;
            RenderTexture.active = _renderTex;


            if(_dstTexture != null)
                _dstTexture.Resize(_width, _height, TextureFormat.ARGB32, false);
            else
                _dstTexture = new Texture2D(_width, _height, TextureFormat.ARGB32, false);


            // The read covers the whole render texture, and Apply uploads it.
            _dstTexture.ReadPixels(new Rect(0, 0, _width, _height), 0, 0);
            _dstTexture.Apply();
            _dstTexture.wrapMode = TextureWrapMode.Repeat;

            RenderTexture.active = null;

            // The previously active render texture is restored only in play mode. Outside it, the
            // active target is left null.
            if(Application.isPlaying)
                RenderTexture.active = _lastRT;

            Object.DestroyImmediate(_material);

            // Both temporary render textures go back to Unity's pool.
            RenderTexture.ReleaseTemporary(_renderTex);
            RenderTexture.ReleaseTemporary(_renderTex2);
        }




        //////////////////////////////////
        static int Log2(int _value) {
            // Lookup for powers of two from 2 to 8192: 256 gives 8. Any other value, including 1,
            // gives 1.
            switch(_value) {
                case 2: return 1;
                case 4: return 2;
                case 8: return 3;
                case 16: return 4;
                case 32: return 5;
                case 64: return 6;
                case 128: return 7;
                case 256: return 8;
                case 512: return 9;
                case 1024: return 10;
                case 2048: return 11;
                case 4096: return 12;
                case 8192: return 13;
            }


            return 1;
        }

        //////////////////////////////////
        static string CorrectName(string _str){
            // Removes each listed punctuation character and keeps letters, digits, spaces,
            // hyphens, underscores and parentheses. "Rock.01 [LOD]" becomes "Rock01 LOD".
            string[] _strToBlank = new string[] {
            "`",
            "~",
            "!",
            "@",
            "#",
            "$",
            "%",
            "^",
            "&",
            "*",
            "=",
            "+",
            "[",
            "{",
            "]",
            "}",
            @"\",
            "|",
            ";",
            ":",
            "'",
            "\"",
            ",",
            "<",
            ".",
            ">",
            "/",
            "?"
        };


            foreach(string _c in _strToBlank) {
                _str = _str.Replace(_c, string.Empty);
            }


            return _str;
        }


        //////////////////////////////////
        static bool IsTextureReadable(Texture2D _texture){
            // Reading a pixel throws for a texture without CPU-readable data, and the catch turns
            // that into false.
            bool _isReadable = true;

            try {
                _texture.GetPixelBilinear(0, 0);
            }
            catch {
                _isReadable = false;
            }

            return _isReadable;
        }
        

    }
}
