/*
 * Tests the conversion of a terrain into flat-shaded meshes whose vertex colours are baked from
 * its splat layers, and the progress callback it shares with mesh conversion. Each test builds the
 * same small hill through Hill, sets the grid and vertex counts through Options, and calls the
 * generator through Convert, which returns the meshes and fills status codes with matching full
 * messages. Colours are checked against Red, Blue and their alphamap blend Mixed. SceneFixture
 * destroys the created objects and clears the static callback after each test, so the tests rely
 * on running one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VacuumShaders.FlatMeshGenerator;
using Xunit;
using INFO = VacuumShaders.FlatMeshGenerator.FlatMeshGenerator.CONVERTION_INFO;

public class FlatTerrainTests : SceneFixture {
    /// <summary>
    /// Red and Blue differ in alpha as well as hue, so alpha modes and blends show up in the
    /// results.
    /// </summary>
    static readonly Color Red = new Color(1, 0, 0, 0.25f);
    static readonly Color Blue = new Color(0, 0, 1, 1);
    /// <summary>
    /// The right alphamap column weights Red by 0.25 and Blue by 0.75: r = 0.25, b = 0.75, a = 0.25
    /// × 0.25 + 0.75 × 1 = 0.8125.
    /// </summary>
    static readonly Color Mixed = new Color(0.25f, 0, 0.75f, 0.8125f);

    // 100 × 20 × 100 with a peak in the middle; the left alphamap column is all red, the right
    // one quarter red and three quarters blue.
    Terrain Hill(params Texture2D[] layers) {
        TerrainData _data = new TerrainData();
        _data.size = new Vector3(100, 20, 100);
        // Three samples per side put the single raised sample at the centre, x = z = 50, and its
        // height of 1 scales to the full 20 of the size.
        _data.heightmapResolution = 3;
        _data.SetHeights(0, 0, new float[,] { { 0, 0, 0 }, { 0, 1, 0 }, { 0, 0, 0 } });
        // Tiles of 100 × 100 cover the terrain exactly once, so each layer's texture coordinates
        // run from 0 to 1 across it.
        _data.splatPrototypes = layers.Select(t => new SplatPrototype { texture = t, tileSize = new Vector2(100, 100) }).ToArray();
        _data.alphamapResolution = 2;
        _data.SetAlphamaps(0, 0, new float[,,] { { { 1, 0 }, { 0.25f, 0.75f } }, { { 1, 0 }, { 0.25f, 0.75f } } });
        Terrain _terrain = Make("Hill").AddComponent<Terrain>();
        _terrain.terrainData = _data;
        return _terrain;
    }

    static FlatTerrainOptions Options(int chunks, int vertices) {
        FlatTerrainOptions _o = new FlatTerrainOptions();
        _o.chunkCountHorizontal = _o.chunkCountVertical = chunks;
        _o.vertexCountHorizontal = _o.vertexCountVertical = vertices;
        return _o;
    }

    static Mesh[] Convert(Terrain terrain, FlatTerrainOptions options, out INFO[] info, out string[] full) {
        return FlatMeshGenerator.GenerateFlatTerrain(terrain, out info, out full, options);
    }

    [Fact]
    public void GenerateFlatTerrain_BuildsOneChunkOrAGridFromHeightsAndSplatLayers() {
        Terrain _terrain = Hill(Plain(Red), Plain(Blue));
        _terrain.transform.position = new Vector3(7, 0, 7);
        INFO[] _info;
        string[] _full;

        // One chunk with three vertices per side makes 2 × 2 cells and 8 triangles; with no vertex
        // shared between triangles that is 24 vertices.
        Mesh _whole = Convert(_terrain, Options(1, 3), out _info, out _full).Single();

        Assert.Equal(new[] { INFO.Ok }, _info);
        Assert.Equal("Hill", _whole.name);
        Assert.Equal(24, _whole.vertexCount);
        Assert.Equal(20, _whole.vertices.Max(v => v.y), 3);
        // The largest x is 100, not 107, so vertices are in the terrain's own space despite its
        // position of (7, 0, 7).
        Assert.Equal(100, _whole.vertices.Max(v => v.x), 3);
        // The first triangle's centroid lies in the red column, the second one's in the mixed.
        AssertColor(Red, _whole.colors[0]);
        AssertColor(Red, _whole.colors[2]);
        AssertColor(Mixed, _whole.colors[3]);
        // Conversion must leave the terrain where it was; positions are compared as formatted
        // strings instead of exact floats.
        Assert.Equal(new Vector3(7, 0, 7).ToString(), _terrain.transform.position.ToString());

        // Two chunks per side split the terrain into 50 × 50 pieces, each still with three
        // vertices per side and so 24 vertices.
        Mesh[] _grid = Convert(_terrain, Options(2, 3), out _info, out _full);

        // Names carry the x index then the y index, and the array runs x-major, which the index i
        // * 2 + j below relies on.
        Assert.Equal(new[] { "Hill_x0_y0", "Hill_x0_y1", "Hill_x1_y0", "Hill_x1_y1" }, _grid.Select(m => m.name));
        for(int i = 0; i < 2; i++) {
            for(int j = 0; j < 2; j++) {
                Mesh _chunk = _grid[i * 2 + j];
                Assert.Equal(24, _chunk.vertexCount);
                Assert.Equal(24, _chunk.colors.Length);
                Assert.All(_chunk.vertices, v => Assert.InRange(v.x, 50 * i - 0.01f, 50 * i + 50.01f));
                Assert.All(_chunk.vertices, v => Assert.InRange(v.z, 50 * j - 0.01f, 50 * j + 50.01f));
                // Every chunk has a corner at the peak.
                Assert.Equal(20, _chunk.vertices.Max(v => v.y), 3);
            }
        }
        AssertColor(Red, _grid[0].colors[0]);
        // Chunk x0_y0 starts over the red column and x1_y1 over the mixed one.
        AssertColor(Mixed, _grid[3].colors[0]);
    }

    /// <summary>
    /// Alpha of the first triangle, coloured by Red alone: its own 0.25, inverted to 1 − 0.25 =
    /// 0.75, or the fixed 1 or 0.
    /// </summary>
    [Theory]
    [InlineData(FlatTerrainOptions.ALPHA.TextureAlpha, 0.25f)]
    [InlineData(FlatTerrainOptions.ALPHA.TextureAlphaInvert, 0.75f)]
    [InlineData(FlatTerrainOptions.ALPHA.One, 1)]
    [InlineData(FlatTerrainOptions.ALPHA.Zero, 0)]
    public void GenerateFlatTerrain_SetsAlphaByAlphaMode(FlatTerrainOptions.ALPHA alpha, float expected) {
        FlatTerrainOptions _options = Options(1, 3);
        _options.alpha = alpha;
        INFO[] _info;
        string[] _full;

        Mesh _mesh = Convert(Hill(Plain(Red), Plain(Blue)), _options, out _info, out _full)[0];

        Assert.Equal(expected, _mesh.colors[0].a, 3);
    }

    [Fact]
    public void GenerateFlatTerrain_SmoothAveragesTheCornerSamples() {
        // The first triangle's corners lie over red, red and mixed.
        FlatTerrainOptions _options = Options(1, 3);
        _options.samplingType = FlatTerrainOptions.SAMPLING_TYPE.Smooth;
        _options.alpha = FlatTerrainOptions.ALPHA.One;
        INFO[] _info;
        string[] _full;

        Mesh _mesh = Convert(Hill(Plain(Red), Plain(Blue)), _options, out _info, out _full)[0];

        // Averaging red, red and mixed gives r = (1 + 1 + 0.25) / 3 = 0.75 and b = 0.75 / 3 =
        // 0.25; alpha is 1 from ALPHA.One.
        AssertColor(new Color(0.75f, 0, 0.25f, 1), _mesh.colors[0]);
        // All corners of the triangle get the same averaged colour, so the face stays flat.
        AssertColor(new Color(0.75f, 0, 0.25f, 1), _mesh.colors[1]);
    }

    [Fact]
    public void GenerateFlatTerrain_RepeatsALayerTiledAcrossTheTerrain() {
        // Red bottom row, blue top row; four tiles along z put the first centroid 1.332 tiles in.
        Texture2D _tiles = new Texture2D(2, 2);
        // SetPixels fills rows from the bottom, so pixels 0 and 1 form the red row and 2 and 3 the
        // blue row.
        _tiles.SetPixels(new[] { Red, Red, Blue, Blue });
        _tiles.Apply();
        Terrain _terrain = Hill(_tiles);
        // A tile 25 long on z repeats the texture four times over the 100-unit terrain.
        _terrain.terrainData.splatPrototypes[0].tileSize = new Vector2(100, 25);
        INFO[] _info;
        string[] _full;

        Mesh _mesh = Convert(_terrain, Options(1, 3), out _info, out _full)[0];

        // The centroid at z ≈ 33.3 is 1.332 tiles in, v = 0.332 inside its tile; between texel
        // centres 0.25 and 0.75 that is (0.332 − 0.25) / 0.5 = 0.164 of the way from red to blue.
        AssertColor(Color.Lerp(Red, Blue, 0.164f), _mesh.colors[0]);
        // Sampling past a tile border depends on repeat wrapping, which the layer's texture has
        // after conversion.
        Assert.Equal(TextureWrapMode.Repeat, _tiles.wrapMode);
    }

    [Fact]
    public void GenerateFlatTerrain_SamplesTheMipLevelChosenByTheBias() {
        Texture2D _withMips = HalfWhite(true);
        Texture2D _noMips = HalfWhite(false);
        FlatTerrainOptions _options = Options(1, 3);
        _options.useMipmap = true;
        // A bias of 1 asks for a mip level coarser than the full-size texture.
        _options.mipmapBias = 1;
        INFO[] _info;
        string[] _full;

        Mesh _mesh = Convert(Hill(_withMips, Plain(Blue)), _options, out _info, out _full)[0];
        // Grey instead of the white under the centroid at full size shows a coarser level where
        // the white and black halves blend.
        AssertColor(new Color(0.5f, 0.5f, 0.5f, 1), _mesh.colors[0]);

        _mesh = Convert(Hill(_noMips, Plain(Blue)), _options, out _info, out _full)[0];
        // A texture with no mip chain is reported and then sampled at full size, giving the white
        // of its left half.
        Assert.Equal(new[] { INFO.Terrain_Splatmap_Has_No_Mipmaps }, _info);
        AssertColor(Color.white, _mesh.colors[0]);
        // Unity's overloaded == treats a destroyed object as null, so this checks that the
        // caller's texture survives conversion.
        Assert.False(_noMips == null);

        // A layer with no texture is baked from the mipless white texture.
        _mesh = Convert(Hill(null, Plain(Blue)), _options, out _info, out _full)[0];
        Assert.Equal(new[] { INFO.Terrain_Splatmap_Is_Null, INFO.Terrain_Splatmap_Has_No_Mipmaps }, _info);
        AssertColor(Color.white, _mesh.colors[0]);
    }

    [Fact]
    public void GenerateFlatTerrain_StopsPastTheVertexLimitAndConvertsAnUntexturedTerrain() {
        Terrain _terrain = Hill(Plain(Red), Plain(Blue));
        INFO[] _info;
        string[] _full;

        // 200 vertices per side means 199 × 199 cells, 79,202 triangles and 237,606 vertices, far
        // past the limit, so no meshes are returned.
        Assert.Null(Convert(_terrain, Options(1, 200), out _info, out _full));
        Assert.Equal(new[] { INFO.Vertex_Count_Limit_21666_Exceeded }, _info);

        // After a textured run, so no splat maps of that run may be used again.
        Convert(_terrain, Options(2, 3), out _info, out _full);
        // An empty prototype array removes every layer, while the heights stay as they were.
        _terrain.terrainData.splatPrototypes = new SplatPrototype[0];
        Mesh[] _meshes = Convert(_terrain, Options(2, 3), out _info, out _full);

        Assert.Equal(new[] { INFO.Terrain_Has_No_Textures }, _info);
        // The full message names the terrain's game object in parentheses.
        Assert.Equal(new[] { "(Hill) has no splat textures. Terrain texture will not be baked." }, _full);
        Assert.All(_meshes, m => Assert.Equal(24, m.vertexCount));
        // Without textures, every chunk is baked white.
        Assert.All(_meshes, m => AssertColor(Color.white, m.colors[0]));
        // The single-chunk path gives the same white result as the grid.
        AssertColor(Color.white, Convert(_terrain, Options(1, 3), out _info, out _full)[0].colors[0]);
    }

    [Fact]
    public void Callback_ReportsEachRendererAndEachChunkWithProgress() {
        List<string> _reports = new List<string>();
        GameObject _parent = Make("Parent");
        // Three quads under one parent; the middle one loses its mesh, so its conversion fails.
        Quad("A", Color.white, false, MaterialWith()).transform.SetParent(_parent.transform);
        GameObject _broken = Quad("Broken", Color.white, false, MaterialWith());
        _broken.GetComponent<MeshFilter>().sharedMesh = null;
        _broken.transform.SetParent(_parent.transform);
        Quad("B", Color.white, false, MaterialWith()).transform.SetParent(_parent.transform);
        INFO[] _info;
        string[] _full;

        // The callback receives a label and a progress fraction, and each report is flattened to
        // label|value.
        FlatMeshGenerator.callback = (name, value) => _reports.Add(name + "|" + value);
        // Progress for the renderer at index i of three is i / 3.
        Mesh _combined = FlatMeshGenerator.GenerateFlatMeshesAndThenCombine(_parent.transform, out _info, out _full, new FlatMeshOptions());

        // A renderer that fails is skipped, yet reported, and the next one still gets its progress.
        Assert.Equal(new[] { "A |0", "Broken |" + 1 / 3f, "B |" + 2 / 3f }, _reports);
        Assert.Equal(new[] { INFO.Ok, INFO.Mesh_Is_Null, INFO.Ok }, _info);
        // Two working quads, each with two triangles of three unshared vertices, give 12 vertices;
        // the broken one adds none.
        Assert.Equal(12, _combined.vertexCount);

        _reports.Clear();
        // The callback must be set again because the generator leaves it null after a run, as the
        // last assert checks.
        FlatMeshGenerator.callback = (name, value) => _reports.Add(name + "|" + value);
        Convert(Hill(Plain(Red)), Options(2, 3), out _info, out _full);

        string[] _chunks = { "Generating chunk [0 of 4]  |0", "Generating chunk [1 of 4]  |0.25", "Generating chunk [2 of 4]  |0.5", "Generating chunk [3 of 4]  |0.75" };
        // Each of the four chunks reports index / 4, and the whole sequence of four appears twice
        // in this one run.
        Assert.Equal(_chunks.Concat(_chunks), _reports);
        Assert.Null(FlatMeshGenerator.callback);
    }
}
