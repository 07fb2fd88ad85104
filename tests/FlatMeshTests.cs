/*
 * Tests the flat mesh conversion end to end. Each test builds a small scene of quads, materials
 * and plain textures, runs CanBeMeshesCombined, GenerateFlatMesh or
 * GenerateFlatMeshesAndThenCombine, and checks the returned mesh along with the CONVERTION_INFO
 * codes reported through the out array. Expected colours are worked out by hand from the tint,
 * texture, blend and alpha rules, so each InlineData row pins one formula. Every triangle is
 * flattened to three vertices of its own, which is why a quad becomes six vertices and the vertex
 * limit is counted in triangles.
 */
using System.Linq;
using UnityEngine;
using VacuumShaders.FlatMeshGenerator;
using Xunit;
using INFO = VacuumShaders.FlatMeshGenerator.FlatMeshGenerator.CONVERTION_INFO;

public class FlatMeshTests : SceneFixture {
    /// <summary>
    /// A null game object passes a null renderer, so the converter's own renderer check is reached;
    /// the full-text messages from the second out array are dropped.
    /// </summary>
    static Mesh Convert(GameObject go, FlatMeshOptions options, out INFO[] info) {
        string[] _full;
        return FlatMeshGenerator.GenerateFlatMesh(go == null ? null : go.GetComponent<Renderer>(), out info, out _full, options);
    }

    /// <summary>
    /// Only the tint and texture property names are set; every other option keeps its default until
    /// a test changes it.
    /// </summary>
    static FlatMeshOptions Options(string colorName, string texture1, string texture2 = null) {
        FlatMeshOptions _o = new FlatMeshOptions();
        _o.colorName = colorName;
        _o.texture_1_Name = texture1;
        _o.texture_2_Name = texture2;
        return _o;
    }

    [Fact]
    public void CanBeMeshesCombined_AcceptsAParentWithMeshChildren() {
        GameObject _parent = Make("Parent");
        Quad("A", Color.white, false).transform.SetParent(_parent.transform);
        Quad("B", Color.white, true).transform.SetParent(_parent.transform);

        Assert.Equal(FlatMeshGenerator.COMBINE_INFO.OK, FlatMeshGenerator.CanBeMeshesCombined(_parent.transform));
    }

    [Fact]
    public void CanBeMeshesCombined_ReturnsTheFirstFailingCheck() {
        // Each step below adds a child whose problem is checked ahead of the one before, so the
        // expected code changes every time.
        Assert.Equal(FlatMeshGenerator.COMBINE_INFO.ParentIsNull, FlatMeshGenerator.CanBeMeshesCombined(null));

        GameObject _parent = Make("Parent");
        // A parent with no children gives NoMeshData.
        Assert.Equal(FlatMeshGenerator.COMBINE_INFO.NoMeshData, FlatMeshGenerator.CanBeMeshesCombined(_parent.transform));

        GameObject _big = Quad("Big", Color.white, false);
        _big.transform.SetParent(_parent.transform);
        // Four vertices, but 21,667 triangles flatten to 65,001.
        _big.GetComponent<MeshFilter>().sharedMesh.triangles = new int[65001];
        Assert.Equal(FlatMeshGenerator.COMBINE_INFO.VertexCountLimitExceeded, FlatMeshGenerator.CanBeMeshesCombined(_parent.transform));

        // An inactive child still counts.
        GameObject _empty = Make("Empty");
        _empty.AddComponent<MeshFilter>();
        _empty.transform.SetParent(_parent.transform);
        _empty.SetActive(false);
        // The big child is still there, so a null mesh is checked before the vertex limit.
        Assert.Equal(FlatMeshGenerator.COMBINE_INFO.SomeMeshesAreNull, FlatMeshGenerator.CanBeMeshesCombined(_parent.transform));

        GameObject _skinned = Make("Skinned");
        _skinned.AddComponent<SkinnedMeshRenderer>();
        _skinned.transform.SetParent(_parent.transform);
        // The null-mesh and big children remain, so a skinned renderer is checked ahead of both.
        Assert.Equal(FlatMeshGenerator.COMBINE_INFO.SkinnedMeshesCannotCombine, FlatMeshGenerator.CanBeMeshesCombined(_parent.transform));
    }

    [Fact]
    public void GenerateFlatMesh_BakesVertexColourTintAndTexturesPerSubmesh() {
        Texture2D _main = Plain(new Color(0.4f, 0.8f, 0.6f, 1));
        Material _a = MaterialWith(("_Color", new Color(0.5f, 1, 1, 1)), ("_MainTex", _main), ("_Detail", Plain(new Color(1, 0.5f, 0.5f, 0.5f))));
        Material _b = MaterialWith(("_Color", new Color(1, 1, 0.5f, 1)), ("_MainTex", _main));
        GameObject _quad = Quad("Rock.01", new Color(1, 0.5f, 1, 1), true, _a, _b);
        _quad.GetComponent<MeshFilter>().sharedMesh.normals = new[] { new Vector3(0, 0, -1), new Vector3(0, 0, -1), new Vector3(0, 3, -1), new Vector3(0, -3, -1) };
        FlatMeshOptions _options = Options("_Color", "_MainTex", "_Detail");
        _options.texture_2_blendType = FlatMeshOptions.BLEND_TYPE.Multiply;
        _options.includeVertexColor = true;
        INFO[] _info;

        Mesh _flat = Convert(_quad, _options, out _info);

        // The dot in the name Rock.01 is dropped.
        Assert.Equal("Rock01", _flat.name);
        Assert.Equal(6, _flat.vertexCount);
        Assert.Equal(2, _flat.subMeshCount);
        // The second submesh's triangle uses the last three flattened vertices.
        Assert.Equal(new[] { 3, 4, 5 }, _flat.GetTriangles(1));
        // Each corner gets its triangle's averaged normal.
        Vector3[] _normals = _flat.normals;
        // The first triangle's corner normals sum to (0, 3, −3), which normalises to (0, 0.707,
        // −0.707); the second's sum to (0, 0, −3), giving (0, 0, −1).
        Assert.All(_normals.Take(3), n => Assert.Equal(new Vector3(0, 0.707f, -0.707f).ToString(), n.ToString()));
        Assert.All(_normals.Skip(3), n => Assert.Equal(new Vector3(0, 0, -1).ToString(), n.ToString()));
        Assert.Equal(new[] { INFO.Material_Has_No_Variable_Texture }, _info);
        Color[] _colors = _flat.colors;
        // Submesh 0 uses material a: tint × main = (0.5, 1, 1) × (0.4, 0.8, 0.6) = (0.2, 0.8,
        // 0.6). Multiplying by the detail (1, 0.5, 0.5) gives (0.2, 0.4, 0.3), and then by the
        // vertex colour (1, 0.5, 1) gives (0.2, 0.2, 0.3).
        AssertColor(new Color(0.2f, 0.2f, 0.3f, 1), _colors[0]);
        // Material b has no _Detail, so the second texture is skipped and
        // Material_Has_No_Variable_Texture is reported: (1, 1, 0.5) × (0.4, 0.8, 0.6) × (1, 0.5,
        // 1) = (0.4, 0.4, 0.3).
        AssertColor(new Color(0.4f, 0.4f, 0.3f, 1), _colors[5]);

        // Merging keeps the six vertices and puts both triangles in one submesh.
        _options.mergeSubMaterials = true;
        _flat = Convert(_quad, _options, out _info);
        Assert.Equal(1, _flat.subMeshCount);
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, _flat.triangles);
    }

    [Theory]
    [InlineData(FlatMeshOptions.SAMPLING_TYPE.Hard, 1, 0, 1 / 6f)]
    [InlineData(FlatMeshOptions.SAMPLING_TYPE.Smooth, 1, 0, 1 / 3f)]
    [InlineData(FlatMeshOptions.SAMPLING_TYPE.Hard, 0, 1, 1)]
    public void GenerateFlatMesh_SamplesTheCentroidOrAveragesTheCornersAfterTilingAndOffset(FlatMeshOptions.SAMPLING_TYPE sampling, float tiling, float offset, float expected) {
        // Black on the left, white on the right: the first triangle's corners have u = 0, 0, 1.
        Texture2D _gradient = new Texture2D(2, 1);
        _gradient.SetPixels(new[] { new Color(0, 0, 0, 1), Color.white });
        _gradient.Apply();
        _gradient.wrapMode = TextureWrapMode.Clamp;
        Material _m = MaterialWith(("_MainTex", _gradient));
        _m.SetTextureScale("_MainTex", new Vector2(tiling, 1));
        _m.SetTextureOffset("_MainTex", new Vector2(offset, 0));
        FlatMeshOptions _options = Options(null, "_MainTex");
        _options.samplingType = sampling;
        INFO[] _info;

        Mesh _flat = Convert(Quad("Q", Color.white, false, _m), _options, out _info);

        // With Hard sampling and tiling 1, the centroid u = 1/3 lands at texel x = 1/3 × 2 − 0.5 =
        // 1/6, giving grey 1/6. With Smooth sampling, corners at u = 0 clamp to black and u = 1
        // clamps to white, averaging (0 + 0 + 1) / 3. Tiling 0 with offset 1 moves every u to 1,
        // which reads white.
        AssertColor(new Color(expected, expected, expected, 1), _flat.colors[0]);
    }

    [Fact]
    public void GenerateFlatMesh_SamplesTheMipLevelChosenByTheBias() {
        // Level 0 is white at the first triangle's centroid.
        Texture2D _withMips = HalfWhite(true);
        Texture2D _noMips = HalfWhite(false);
        FlatMeshOptions _options = Options(null, "_MainTex");
        _options.texture_1_useMipmap = true;
        INFO[] _info;

        // Each pass builds a fresh quad and material but reuses the options. Both biases give
        // greys other than the level-0 white, so the sample does not come from level 0 alone.
        foreach((float _bias, float _expected) in new[] { (0f, 5 / 6f), (1f, 0.5f) }) {
            _options.texture_1_mipmapBias = _bias;
            Mesh _flat = Convert(Quad("Q", Color.white, false, MaterialWith(("_MainTex", _withMips))), _options, out _info);
            AssertColor(new Color(_expected, _expected, _expected, 1), _flat.colors[0]);
        }

        // A texture without mips is reported, and its sample is the level-0 white.
        Mesh _base = Convert(Quad("Q", Color.white, false, MaterialWith(("_MainTex", _noMips))), _options, out _info);
        Assert.Equal(new[] { INFO.Mesh_Texture_1_Has_No_Mipmaps }, _info);
        AssertColor(Color.white, _base.colors[0]);
        // The material's own texture outlives the conversion.
        Assert.False(_noMips == null);
    }

    // Main texture (0.2, 0.4, 0.6, 0.8), second texture (0.5, 0.25, 1, 0.25), vertex alpha 0.75.
    GameObject TwoTextureQuad() {
        Material _m = MaterialWith(("_MainTex", Plain(new Color(0.2f, 0.4f, 0.6f, 0.8f))), ("_Detail", Plain(new Color(0.5f, 0.25f, 1, 0.25f))));
        return Quad("Q", new Color(1, 1, 1, 0.75f), false, _m);
    }

    [Theory]
    [InlineData(FlatMeshOptions.BLEND_TYPE.Add, 0.7f, 0.65f, 1.6f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.Multiply, 0.1f, 0.1f, 0.6f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.Decal, 0.275f, 0.3625f, 0.7f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.Detail, 0.2f, 0.2f, 1.2f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.MainTextureAlpha, 0.26f, 0.37f, 0.68f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.MainTextureAlphaInvert, 0.44f, 0.28f, 0.92f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.SecondTextureAlpha, 0.275f, 0.3625f, 0.7f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.SecondTextureAlphaInvert, 0.425f, 0.2875f, 0.9f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.VertexColorAlpha, 0.425f, 0.2875f, 0.9f)]
    [InlineData(FlatMeshOptions.BLEND_TYPE.VertexColorAlphaInvert, 0.275f, 0.3625f, 0.7f)]
    public void GenerateFlatMesh_BlendsTheSecondTextureByBlendType(FlatMeshOptions.BLEND_TYPE blend, float r, float g, float b) {
        FlatMeshOptions _options = Options(null, "_MainTex", "_Detail");
        _options.texture_2_blendType = blend;
        INFO[] _info;

        // With white vertex colour, only the textures matter. Add is the plain sum, left above 1
        // at 1.6; Multiply is the product; Detail is twice the product. Decal, SecondTextureAlpha
        // and VertexColorAlphaInvert mix 0.25 of the way to the second texture, for example 0.2 +
        // (0.5 − 0.2) × 0.25 = 0.275.
        Mesh _flat = Convert(TwoTextureQuad(), _options, out _info);

        // MainTextureAlpha keeps 0.8 of the main texture, 0.2 × 0.8 + 0.5 × 0.2 = 0.26, and its
        // invert keeps 0.2; SecondTextureAlphaInvert and VertexColorAlpha mix 0.75 of the way to
        // the second texture.
        AssertColor(new Color(r, g, b, 1), _flat.colors[0]);
    }

    [Theory]
    [InlineData(FlatMeshOptions.ALPHA.One, 1)]
    [InlineData(FlatMeshOptions.ALPHA.Zero, 0)]
    [InlineData(FlatMeshOptions.ALPHA.MainTextureAlpha, 0.8f)]
    [InlineData(FlatMeshOptions.ALPHA.MainTextureAlphaInvert, 0.2f)]
    [InlineData(FlatMeshOptions.ALPHA.SeconTextureAlpha, 0.25f)]
    [InlineData(FlatMeshOptions.ALPHA.SeconTextureAlphaInvert, 0.75f)]
    [InlineData(FlatMeshOptions.ALPHA.BlendAdd, 0.45f)]
    [InlineData(FlatMeshOptions.ALPHA.BlendMultiply, 0.05f)]
    [InlineData(FlatMeshOptions.ALPHA.BlendDecal, 0.6625f)]
    [InlineData(FlatMeshOptions.ALPHA.VertexAlpha, 0.75f)]
    [InlineData(FlatMeshOptions.ALPHA.VertexAlphaInvert, 0.25f)]
    public void GenerateFlatMesh_SetsAlphaByAlphaMode(FlatMeshOptions.ALPHA alpha, float expected) {
        // Multiply leaves the blended alpha at 0.8 × 0.25 = 0.2.
        FlatMeshOptions _options = Options(null, "_MainTex", "_Detail");
        _options.texture_2_blendType = FlatMeshOptions.BLEND_TYPE.Multiply;
        _options.alpha = alpha;
        INFO[] _info;

        // BlendDecal mixes the texture alphas by the second one's alpha: 0.8 + (0.25 − 0.8) × 0.25
        // = 0.6625. The vertex modes read the quad's 0.75 and its invert 0.25.
        Mesh _flat = Convert(TwoTextureQuad(), _options, out _info);

        Assert.Equal(expected, _flat.colors[0].a, 3);
    }

    [Fact]
    public void GenerateFlatMesh_StopsWithoutAMeshOnMeshErrors() {
        INFO[] _info;
        FlatMeshOptions _options = Options("_Color", "_MainTex");

        // Each failing call returns null and reports only the one code that stopped it.
        Assert.Null(Convert(null, _options, out _info));
        Assert.Equal(new[] { INFO.Renderer_Is_Not_Valid }, _info);

        GameObject _noFilter = Make("NoFilter");
        _noFilter.AddComponent<MeshRenderer>();
        // A renderer without a MeshFilter counts as not valid, the same as no renderer at all.
        Assert.Null(Convert(_noFilter, _options, out _info));
        Assert.Equal(new[] { INFO.Renderer_Is_Not_Valid }, _info);

        GameObject _quad = Quad("Q", Color.white, false, MaterialWith());
        Mesh _mesh = _quad.GetComponent<MeshFilter>().sharedMesh;
        _quad.GetComponent<MeshFilter>().sharedMesh = null;
        Assert.Null(Convert(_quad, _options, out _info));
        Assert.Equal(new[] { INFO.Mesh_Is_Null }, _info);

        // 21,666 triangles flatten to 64,998 vertices; one more triangle passes the limit.
        _quad.GetComponent<MeshFilter>().sharedMesh = _mesh;
        _mesh.triangles = new int[21666 * 3];
        Assert.Equal(64998, Convert(_quad, _options, out _info).vertexCount);
        _mesh.triangles = new int[21667 * 3];
        Assert.Null(Convert(_quad, _options, out _info));
        Assert.Equal(new[] { INFO.Vertex_Count_Limit_21666_Exceeded }, _info);

        // The mesh still has 21,667 triangles, yet Mesh_Is_Not_Readable is reported, so
        // readability is checked before the vertex limit.
        _mesh.UploadMeshData(true);
        Assert.Null(Convert(_quad, _options, out _info));
        Assert.Equal(new[] { INFO.Mesh_Is_Not_Readable }, _info);
    }

    [Fact]
    public void GenerateFlatMesh_ReportsInputProblemsAndBakesTheRest() {
        Color _tint = new Color(0.5f, 0.5f, 0.5f, 1);
        Texture2D _texture = Plain(new Color(1, 0, 0, 1));
        FlatMeshOptions _options = Options("_Color", "_MainTex");
        INFO[] _info;

        // The material has no _Color, so this is reported and the result is the plain red texture,
        // as if the tint were white.
        Mesh _flat = Convert(Quad("Q", Color.white, false, MaterialWith(("_MainTex", _texture))), _options, out _info);
        Assert.Equal(new[] { INFO.Material_Has_No_Variable_Color }, _info);
        AssertColor(new Color(1, 0, 0, 1), _flat.colors[0]);

        GameObject _noUV = Quad("Q", Color.white, false, MaterialWith(("_Color", _tint), ("_MainTex", _texture)));
        // Without UVs the texture is skipped, and only the tint is baked.
        _noUV.GetComponent<MeshFilter>().sharedMesh.uv = new Vector2[0];
        _flat = Convert(_noUV, _options, out _info);
        Assert.Equal(new[] { INFO.Mesh_Has_No_UV }, _info);
        AssertColor(_tint, _flat.colors[0]);

        Texture2D _locked = Plain(Color.white);
        // Apply with makeNoLongerReadable locks the texture, so it is skipped as well and only the
        // tint remains.
        _locked.Apply(false, true);
        _flat = Convert(Quad("Q", Color.white, false, MaterialWith(("_Color", _tint), ("_MainTex", _locked))), _options, out _info);
        Assert.Equal(new[] { INFO.Mesh_Texture_1_Is_Not_Readable }, _info);
        AssertColor(_tint, _flat.colors[0]);

        // Blur needs render textures, which supportsRenderTextures denies. The lack is reported,
        // but the texture is still baked: 0.5 × red = (0.5, 0, 0).
        _options.texture_1_useBlur = true;
        _flat = Convert(Quad("Q", Color.white, false, MaterialWith(("_Color", _tint), ("_MainTex", _texture))), _options, out _info);
        Assert.Equal(new[] { INFO.Target_Device_Has_No_Support_Of_RenderTextures }, _info);
        AssertColor(new Color(0.5f, 0, 0, 1), _flat.colors[0]);

        // Without vertex colours the mesh counts as white, so vertex alpha becomes 1.
        GameObject _noColors = Quad("Q", Color.white, false, MaterialWith(("_MainTex", Plain(new Color(1, 1, 1, 0.5f)))));
        _noColors.GetComponent<MeshFilter>().sharedMesh.colors = new Color[0];
        _options = Options(null, "_MainTex");
        _options.includeVertexColor = true;
        _options.alpha = FlatMeshOptions.ALPHA.VertexAlpha;
        _flat = Convert(_noColors, _options, out _info);
        Assert.Equal(new[] { INFO.Invalid_Vertex_Color }, _info);
        Assert.Equal(1, _flat.colors[0].a, 3);
        // Alpha stays 1 with vertex colours switched off too, so the texture's 0.5 alpha never
        // reaches VertexAlpha.
        _options.includeVertexColor = false;
        Assert.Equal(1, Convert(_noColors, _options, out _info).colors[0].a, 3);

        // A renderer with an empty material list is baked white.
        _flat = Convert(Quad("Bare", Color.white, false), _options, out _info);
        Assert.Equal(new[] { INFO.Material_Is_Null }, _info);
        Assert.All(_flat.colors, c => AssertColor(Color.white, c));
    }

    [Fact]
    public void GenerateFlatMesh_ConvertsBakedColoursInALinearProject() {
        // activeColorSpace is a static field shared by every test.
        QualitySettings.activeColorSpace = ColorSpace.Linear;
        INFO[] _info;

        Mesh _flat = Convert(Quad("Q", Color.white, false, MaterialWith(("_Color", new Color(0.5f, 1, 0, 0.5f)))), Options("_Color", null), out _info);

        // sRGB 0.5 becomes linear ((0.5 + 0.055) / 1.055)^2.4 ≈ 0.214. The values 1 and 0 are
        // unchanged, and alpha is not converted.
        AssertColor(new Color(0.214f, 1, 0, 0.5f), _flat.colors[0]);
    }

    [Fact]
    public void GenerateFlatMeshesAndThenCombine_CombinesChildrenInTheParentsSpace() {
        GameObject _parent = Make("Parent");
        GameObject _a = Quad("A", Color.white, false, MaterialWith(("_MainTex", Plain(new Color(1, 0, 0, 1)))));
        GameObject _b = Quad("B", Color.white, false, MaterialWith(("_Color", Color.white), ("_MainTex", Plain(new Color(0, 0, 1, 1)))));
        _a.transform.SetParent(_parent.transform);
        _b.transform.SetParent(_parent.transform);
        // These are set while the parent is still at the origin, unrotated and unscaled, so they
        // equal B's local values.
        _b.transform.position = new Vector3(5, 0, 0);
        _b.transform.rotation = Quaternion.Euler(0, 90, 0);
        _b.transform.localScale = new Vector3(2, 2, 2);
        Quaternion _rotation = Quaternion.Euler(0, 45, 0);
        // Moving the parent afterwards carries both children along but leaves their vertices
        // unchanged, because the result is expressed in the parent's own space.
        _parent.transform.position = new Vector3(0, 10, 0);
        _parent.transform.rotation = _rotation;
        _parent.transform.localScale = new Vector3(3, 3, 3);
        INFO[] _info;
        string[] _full;

        Mesh _combined = FlatMeshGenerator.GenerateFlatMeshesAndThenCombine(_parent.transform, out _info, out _full, Options("_Color", "_MainTex"));

        Assert.Equal("A", _combined.name);
        // Two quads of six flattened vertices each.
        Assert.Equal(12, _combined.vertexCount);
        Assert.Equal(1, _combined.subMeshCount);
        // Vertices 0 to 5 are A's and 6 to 11 are B's. A sits at the parent's origin, so its
        // corner (1, 1, 0) comes out unchanged.
        Vector3[] _vertices = _combined.vertices;
        // B's corner (1, 1, 0): scaled by 2, turned 90° about y to (0, 2, −2), moved to (5, 2, −2).
        Assert.Equal(new Vector3(1, 1, 0).ToString(), _vertices[2].ToString());
        Assert.Equal(new Vector3(5, 2, -2).ToString(), _vertices[8].ToString());
        AssertColor(new Color(1, 0, 0, 1), _combined.colors[0]);
        AssertColor(new Color(0, 0, 1, 1), _combined.colors[11]);
        // One code per child, in order: A lacks _Color, and B is Ok.
        Assert.Equal(new[] { INFO.Material_Has_No_Variable_Color, INFO.Ok }, _info);
        // The parent's position, rotation and scale read the same after the call as before.
        Assert.Equal(new Vector3(0, 10, 0).ToString(), _parent.transform.position.ToString());
        Assert.Equal(_rotation, _parent.transform.rotation);
        Assert.Equal(new Vector3(3, 3, 3), _parent.transform.localScale);
    }
}
