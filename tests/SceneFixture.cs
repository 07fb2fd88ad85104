using System;
using System.Collections.Generic;
using StartApp;
using UnityEngine;
using VacuumShaders.FlatMeshGenerator;
using Xunit;

// The scripts and the engine keep their state in statics, as in a running game, so tests run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds a test's scene and, when the test ends, destroys it and resets the engine's global state.
/// </summary>
public abstract class SceneFixture : IDisposable {
    readonly List<GameObject> created = new List<GameObject>();

    protected GameObject Make(string name) {
        GameObject _go = new GameObject(name);
        created.Add(_go);
        return _go;
    }

    public void Dispose() {
        foreach(GameObject _go in created)
            UnityEngine.Object.DestroyImmediate(_go);
        FlatMeshGenerator.callback = null;
        QualitySettings.activeColorSpace = ColorSpace.Gamma;
        PlayerPrefs.DeleteAll();
        Input.keysHeld.Clear();
        Application.lastOpenedURL = null;
        Application.quitRequested = false;
        AudioSource.playedClips.Clear();
        StartAppWrapper.splashRequests = 0;
        AudioListener.volume = 1;
    }

    // A texture of one colour.
    protected static Texture2D Plain(Color color, int size = 2) {
        Texture2D _t = new Texture2D(size, size);
        _t.SetPixels(Array.ConvertAll(new Color[size * size], c => color));
        _t.Apply();
        return _t;
    }

    // 4 × 4, left half white and right half black, so each mip level samples differently: level 1
    // is white and black columns, level 2 a single grey texel.
    protected static Texture2D HalfWhite(bool mipChain) {
        Texture2D _t = new Texture2D(4, 4, TextureFormat.ARGB32, mipChain);
        _t.SetPixels(Array.ConvertAll(new Color[16], c => Color.white));
        for(int y = 0; y < 4; y++) {
            _t.SetPixel(2, y, new Color(0, 0, 0, 1));
            _t.SetPixel(3, y, new Color(0, 0, 0, 1));
        }
        _t.Apply();
        return _t;
    }

    protected static Material MaterialWith(params (string name, object value)[] properties) {
        Material _m = new Material(null);
        foreach((string _name, object _value) in properties) {
            if(_value is Color _c)
                _m.SetColor(_name, _c);
            else
                _m.SetTexture(_name, (Texture)_value);
        }
        return _m;
    }

    // A unit quad in the xy plane: triangle (0, 1, 2) is submesh 0 and (0, 2, 3) submesh 1, unless
    // one submesh is asked for.
    protected GameObject Quad(string name, Color vertexColor, bool twoSubmeshes, params Material[] materials) {
        Mesh _mesh = new Mesh();
        _mesh.name = name;
        _mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) };
        _mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
        _mesh.colors = new[] { vertexColor, vertexColor, vertexColor, vertexColor };
        if(twoSubmeshes) {
            _mesh.subMeshCount = 2;
            _mesh.SetTriangles(new[] { 0, 1, 2 }, 0);
            _mesh.SetTriangles(new[] { 0, 2, 3 }, 1);
        }
        else {
            _mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        }
        _mesh.RecalculateNormals();

        GameObject _go = Make(name);
        _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _go.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return _go;
    }

    protected static void AssertColor(Color expected, Color actual, bool withAlpha = true) {
        Assert.Equal(expected.r, actual.r, 3);
        Assert.Equal(expected.g, actual.g, 3);
        Assert.Equal(expected.b, actual.b, 3);
        if(withAlpha)
            Assert.Equal(expected.a, actual.a, 3);
    }
}
