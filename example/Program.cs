// Does the engine's part for the game's scripts: builds a small scene with the stand-in engine,
// calls the flat mesh generator, runs frames and presses the menu's buttons, and prints what came
// back.
using System;
using System.Linq;
using StartApp;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VacuumShaders.FlatMeshGenerator;

static class Program {
    static void Main() {
        FlatMeshes();
        Terrains();
        MainMenu();
        LoadingScene();
    }

    // A 2 × 2 texture: red, green / blue, white, with alpha 1, 0.5 / 0.5, 1.
    static Texture2D Checker(string name) {
        Texture2D _t = new Texture2D(2, 2);
        _t.name = name;
        _t.SetPixels(new[] { new Color(1, 0, 0, 1), new Color(0, 1, 0, 0.5f), new Color(0, 0, 1, 0.5f), Color.white });
        _t.Apply();
        return _t;
    }

    // A unit quad whose two triangles are two submeshes, each with its own material.
    static GameObject Quad(string name, Texture2D texture) {
        Mesh _mesh = new Mesh();
        _mesh.name = name + ".mesh";
        _mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) };
        _mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        // The count must be raised before the SetTriangles call for submesh 1. A new Mesh starts
        // with one submesh and SetTriangles indexes that list, so index 1 would throw
        // ArgumentOutOfRangeException.
        _mesh.subMeshCount = 2;
        _mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
        _mesh.SetTriangles(new[] { 0, 2, 3 }, 1);
        // Both triangles wind the same way: (0,1,0)×(1,1,0) and (1,1,0)×(1,0,0) are both (0,0,-1).
        // Every vertex, including the shared 0 and 2, therefore ends up with normal (0,0,-1).
        _mesh.RecalculateNormals();

        // These property names match the ones FlatMeshes puts in its options. The two submeshes
        // differ in tint (white against half grey) and in whether they have a _Detail texture;
        // both sample the same main texture.
        Material _a = new Material(Shader.Find("Standard"));
        _a.SetColor("_Color", new Color(1, 1, 1, 1));
        _a.SetTexture("_MainTex", texture);
        _a.SetTexture("_Detail", Checker("detail"));
        Material _b = new Material(Shader.Find("Standard"));
        _b.SetColor("_Color", new Color(0.5f, 0.5f, 0.5f, 1));
        _b.SetTexture("_MainTex", texture);

        GameObject _go = new GameObject(name);
        _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        // Material i goes with submesh i, so _a draws triangle 0,1,2 and _b draws triangle 0,2,3.
        _go.AddComponent<MeshRenderer>().sharedMaterials = new[] { _a, _b };
        return _go;
    }

    static void Print(string title, Mesh mesh, FlatMeshGenerator.CONVERTION_INFO[] info) {
        // The triangle count spans all submeshes, since the triangles getter joins them. A null
        // mesh prints "no mesh" and skips the details.
        Console.WriteLine(title + ": " + (mesh == null ? "no mesh" : mesh.name + ", " + mesh.vertexCount + " vertices, " + mesh.triangles.Length / 3 + " triangles, " + mesh.subMeshCount + " submesh(es)"));
        if(mesh != null && mesh.vertexCount > 0)
            Console.WriteLine("  first colours: " + string.Join(" ", mesh.colors.Where((c, i) => i % 3 == 0).Take(3)));
        Console.WriteLine("  report: " + string.Join(", ", info));
    }

    static void FlatMeshes() {
        Console.WriteLine("== Flat mesh generator");
        // Fields not set below keep their defaults: Hard sampling, no merging of sub-materials, no
        // blur, no mipmaps and no vertex colour.
        FlatMeshOptions _options = new FlatMeshOptions();
        _options.colorName = "_Color";
        _options.texture_1_Name = "_MainTex";
        _options.texture_2_Name = "_Detail";
        _options.texture_2_blendType = FlatMeshOptions.BLEND_TYPE.Multiply;
        _options.alpha = FlatMeshOptions.ALPHA.MainTextureAlpha;

        GameObject _quad = Quad("Quad", Checker("main"));
        FlatMeshGenerator.CONVERTION_INFO[] _info;
        string[] _full;
        Print("GenerateFlatMesh (Hard)", FlatMeshGenerator.GenerateFlatMesh(_quad.GetComponent<MeshRenderer>(), out _info, out _full, _options), _info);

        // The same options object and the same quad are reused, so this call differs from the
        // first only in the three fields changed here.
        _options.samplingType = FlatMeshOptions.SAMPLING_TYPE.Smooth;
        _options.mergeSubMaterials = true;
        _options.texture_1_useBlur = true;
        Print("GenerateFlatMesh (Smooth, merged, blur asked for)", FlatMeshGenerator.GenerateFlatMesh(_quad.GetComponent<MeshRenderer>(), out _info, out _full, _options), _info);

        GameObject _parent = new GameObject("Parent");
        _quad.transform.SetParent(_parent.transform);
        GameObject _moved = Quad("Moved", Checker("main"));
        _moved.transform.SetParent(_parent.transform);
        _moved.transform.position = new Vector3(5, 0, 0);
        // Euler(0, 90, 0) turns the quad's local (1, 0, 0) into (0, 0, -1), so all four of its
        // corners share x = 5, while the first quad spans x 0 to 1.
        _moved.transform.rotation = Quaternion.Euler(0, 90, 0);
        _parent.transform.position = new Vector3(0, 10, 0);
        Console.WriteLine("CanBeMeshesCombined: " + FlatMeshGenerator.CanBeMeshesCombined(_parent.transform));

        // The callback is a static field, so it stays set after this section and is still in place
        // for the first terrain call in Terrains.
        FlatMeshGenerator.callback = (name, value) => Console.WriteLine("  progress " + name + value);
        _options.texture_1_useBlur = false;
        // Smooth sampling and merging stay on from the second call; only blur is switched off
        // again.
        Mesh _combined = FlatMeshGenerator.GenerateFlatMeshesAndThenCombine(_parent.transform, out _info, out _full, _options);
        Print("GenerateFlatMeshesAndThenCombine", _combined, _info);
        // The parent's position, set to (0, 10, 0) above, is printed after the combine so it can
        // be compared with that value.
        Console.WriteLine("  vertices x from " + _combined.vertices.Min(v => v.x) + " to " + _combined.vertices.Max(v => v.x) + ", parent back at " + _parent.transform.position);
        UnityEngine.Object.DestroyImmediate(_parent);
    }

    static void Terrains() {
        Console.WriteLine("== Flat terrain");
        TerrainData _data = new TerrainData();
        _data.size = new Vector3(100, 20, 100);
        _data.heightmapResolution = 3;
        // A 3 × 3 grid that is flat except for the centre sample. In Unity heights are fractions
        // of size.y, so that sample stands for a height of 20.
        _data.SetHeights(0, 0, new float[,] { { 0, 0, 0 }, { 0, 1, 0 }, { 0, 0, 0 } });
        SplatPrototype _grass = new SplatPrototype();
        _grass.texture = Checker("grass");
        _grass.tileSize = new Vector2(100, 100);
        // The rock layer gets no texture or tile size, so the second splat layer has no texture.
        SplatPrototype _rock = new SplatPrototype();
        _data.splatPrototypes = new[] { _grass, _rock };
        _data.alphamapResolution = 2;
        // Indexed [y, x, layer] as in Unity, with the weights of each cell summing to 1: [0,0] is
        // all grass, [0,1] half of each, [1,0] all rock and [1,1] all grass.
        _data.SetAlphamaps(0, 0, new float[,,] { { { 1, 0 }, { 0.5f, 0.5f } }, { { 0, 1 }, { 1, 0 } } });

        GameObject _go = new GameObject("Hill");
        Terrain _terrain = _go.AddComponent<Terrain>();
        _terrain.terrainData = _data;

        FlatTerrainOptions _options = new FlatTerrainOptions();
        _options.chunkCountHorizontal = _options.chunkCountVertical = 1;
        // By FlatTerrainOptions' own counts, one chunk of 5 × 5 vertices gives 4 · 4 · 2 = 32
        // triangles and 96 vertices.
        _options.vertexCountHorizontal = _options.vertexCountVertical = 5;
        FlatMeshGenerator.CONVERTION_INFO[] _info;
        string[] _full;
        Mesh[] _meshes = FlatMeshGenerator.GenerateFlatTerrain(_terrain, out _info, out _full, _options);
        Print("GenerateFlatTerrain, one chunk", _meshes[0], _info);
        Console.WriteLine("  highest vertex: " + _meshes[0].vertices.Max(v => v.y));

        // There are now four chunks, each still of 5 × 5 vertices, since the vertex counts are per
        // chunk.
        _options.chunkCountHorizontal = _options.chunkCountVertical = 2;
        _options.samplingType = FlatTerrainOptions.SAMPLING_TYPE.Smooth;
        FlatMeshGenerator.callback = (name, value) => Console.WriteLine("  progress " + name + value);
        _meshes = FlatMeshGenerator.GenerateFlatTerrain(_terrain, out _info, out _full, _options);
        // Every chunk prints the same _info, because the call fills a single report array for the
        // whole terrain.
        foreach(Mesh _chunk in _meshes)
            Print("GenerateFlatTerrain, chunk", _chunk, _info);

        // With an empty layer array there is no splat texture left; the line below prints the
        // chunk count and both report arrays.
        _data.splatPrototypes = new SplatPrototype[0];
        _meshes = FlatMeshGenerator.GenerateFlatTerrain(_terrain, out _info, out _full, _options);
        Console.WriteLine("GenerateFlatTerrain, no splat layers: " + _meshes.Length + " chunks; report: " + string.Join(", ", _info) + "; " + string.Join(" ", _full));
        UnityEngine.Object.DestroyImmediate(_go);
    }

    static void MainMenu() {
        Console.WriteLine("== Main menu");
        GameObject _camera = new GameObject("Main Camera");
        _camera.tag = "MainCamera";
        _camera.AddComponent<Camera>();
        _camera.transform.position = new Vector3(0, 1, -10);
        // The printout's "ad found" shows whether GameStart's AdsObj got set once this object
        // exists.
        new GameObject("SampleAd").AddComponent<SampleAd>();

        // Every reference field is filled before the first RunFrame, which the printout labels as
        // the Start frame.
        GameStart _menu = new GameObject("Menu").AddComponent<GameStart>();
        _menu.RateWind = new GameObject("RateWindow");
        _menu.ExitWind = new GameObject("ExitWindow");
        _menu.VolumeButton = new GameObject("VolumeButton");
        _menu.VolumeButton.AddComponent<Image>();
        _menu.VolumeOn = new Sprite { name = "VolumeOn" };
        _menu.VolumeOff = new Sprite { name = "VolumeOff" };
        _menu.Sound_Touch = new AudioClip { name = "Touch" };
        // Set to 0 first so the printout shows whether the menu changes it.
        Time.timeScale = 0;

        Action _show = () => Console.WriteLine("  time scale " + Time.timeScale + ", rating window " + _menu.RateWind.activeSelf + ", exit window " + _menu.ExitWind.activeSelf
            + ", volume " + AudioListener.volume + ", sprite " + _menu.VolumeButton.GetComponent<Image>().sprite?.name + ", ad found " + (_menu.AdsObj != null)
            + ", scene " + SceneManager.GetActiveScene().name + ", url " + Application.lastOpenedURL + ", quit " + Application.quitRequested
            + ", sounds " + AudioSource.playedClips.Count + " at " + AudioSource.lastPlayedPosition);
        // Runs the action first and then prints the label and the state, so each printout shows
        // the state after that step.
        Action<string, Action> _step = (name, action) => { action(); Console.WriteLine(name + ":"); _show(); };

        _step("Frame (Start)", MonoBehaviour.RunFrame);
        // The key is held for one frame only. GetKeyDown is true while the key is in keysHeld but
        // not in last frame's set, and clearing it afterwards keeps Escape out of the frames in
        // LoadingScene.
        Input.keysHeld.Add(KeyCode.Escape);
        _step("Frame with Escape held", MonoBehaviour.RunFrame);
        Input.keysHeld.Clear();
        _step("RateLater", _menu.RateLater);
        _step("ExitLater", _menu.ExitLater);
        _step("RateNow", _menu.RateNow);
        _step("ExitNow", _menu.ExitNow);
        // The button is pressed twice so the second printout shows what a second press does to the
        // volume and the sprite.
        _step("Volume_Button", _menu.Volume_Button);
        _step("Volume_Button", _menu.Volume_Button);
        _step("PlayLevel", _menu.PlayLevel);
        _step("Rate", _menu.Rate);
        _step("More", _menu.More);
        // The SampleAd is found again by type, since no reference to it was kept.
        foreach(GameObject _go in new[] { _camera, _menu.gameObject, _menu.RateWind, _menu.ExitWind, _menu.VolumeButton, ((SampleAd)UnityEngine.Object.FindObjectOfType(typeof(SampleAd))).gameObject })
            UnityEngine.Object.DestroyImmediate(_go);
    }

    static void LoadingScene() {
        Console.WriteLine("== Loading scene");
        // Three saved states are tried: nothing saved, a saved SceneName and a saved GameMode.
        foreach(string[] _saved in new[] { new string[0], new[] { "SceneName", "MainScene2" }, new[] { "GameMode", "Stunt" } }) {
            // Clearing first keeps one case's key from reaching the next. Missing keys then read
            // as 0 from GetInt and "" from GetString.
            PlayerPrefs.DeleteAll();
            if(_saved.Length > 0)
                PlayerPrefs.SetString(_saved[0], _saved[1]);
            GameObject _go = new GameObject("Loading");
            _go.AddComponent<Loading>();
            // One frame lets the new Loading component run before the results are printed.
            MonoBehaviour.RunFrame();
            // splashRequests is a static counter that is never reset, so it gives a running total
            // over the three cases. The empty case prints nothing after "saved".
            Console.WriteLine("  saved " + string.Join("=", _saved) + ": Level " + PlayerPrefs.GetInt("Level") + ", scene " + SceneManager.GetActiveScene().name + ", splash requests " + StartAppWrapper.splashRequests);
            UnityEngine.Object.DestroyImmediate(_go);
        }
    }
}
