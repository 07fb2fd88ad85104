// Stand-in for the Unity engine's materials and textures (UnityEngine is not served by any registry
// and is not rebuilt here). Texture pixels, mip chains and sampling are computed for real on the
// CPU. There is no GPU: render textures, shaders, blits and procedural materials only compile.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum TextureFormat {
        ARGB32
    }

    public enum TextureWrapMode {
        Repeat,
        Clamp
    }

    public enum ColorSpace {
        Gamma,
        Linear
    }

    public static class QualitySettings {
        public static ColorSpace activeColorSpace = ColorSpace.Gamma;
    }

    public static class SystemInfo {
        /// <summary>
        /// Fixed at false here, while Unity reports whether the device supports render textures.
        /// </summary>
        public static bool supportsRenderTextures { get { return false; } }
    }

    public class Shader : Object {
        // No shaders are loaded here.
        public static Shader Find(string name) { return null; }
    }

    public class Texture : Object {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture {
        // Level 0 first; the rest exist only with a mip chain and are rebuilt by Apply.
        Color[][] mips;
        bool readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.ARGB32, true) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
            Resize(width, height, format, mipChain);
        }

        int MipWidth(int level) { return Math.Max(1, width >> level); }
        int MipHeight(int level) { return Math.Max(1, height >> level); }

        public int mipmapCount { get { return mips.Length; } }

        protected override void CopyOwnData() { mips = Array.ConvertAll(mips, m => (Color[])m.Clone()); }

        void CheckReadable() {
            if(readable == false)
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        }

        int Wrap(int i, int size) {
            return wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(i, 0, size - 1) : ((i % size) + size) % size;
        }

        public Color GetPixel(int x, int y) {
            CheckReadable();
            return mips[0][Wrap(y, height) * width + Wrap(x, width)];
        }

        public void SetPixel(int x, int y, Color color) {
            // Unlike Unity, which throws for a texture that is no longer readable, SetPixel and
            // SetPixels here skip the readable check.
            mips[0][Wrap(y, height) * width + Wrap(x, width)] = color;
        }

        // Interpolates between the centres of the four nearest texels.
        public Color GetPixelBilinear(float u, float v) {
            float _x = u * width - 0.5f;
            float _y = v * height - 0.5f;
            int _x0 = (int)Math.Floor(_x);
            int _y0 = (int)Math.Floor(_y);
            float _fx = _x - _x0;
            float _fy = _y - _y0;
            Color _bottom = Color.Lerp(GetPixel(_x0, _y0), GetPixel(_x0 + 1, _y0), _fx);
            Color _top = Color.Lerp(GetPixel(_x0, _y0 + 1), GetPixel(_x0 + 1, _y0 + 1), _fx);
            return Color.Lerp(_bottom, _top, _fy);
        }

        public Color[] GetPixels() { return GetPixels(0); }

        public Color[] GetPixels(int miplevel) {
            CheckReadable();
            return (Color[])mips[miplevel].Clone();
        }

        public void SetPixels(Color[] colors) {
            if(colors.Length != mips[0].Length)
                throw new ArgumentException("SetPixels: array size mismatch");
            mips[0] = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors) { SetPixels(Array.ConvertAll(colors, c => (Color)c)); }

        public void Apply() { Apply(true, false); }

        // Each mip level is the 2 × 2 average of the level above it.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) {
            for(int _level = 1; updateMipmaps && _level < mips.Length; _level++) {
                int _sw = MipWidth(_level - 1);
                int _sh = MipHeight(_level - 1);
                for(int y = 0; y < MipHeight(_level); y++) {
                    for(int x = 0; x < MipWidth(_level); x++) {
                        int _x1 = Math.Min(2 * x + 1, _sw - 1);
                        int _y1 = Math.Min(2 * y + 1, _sh - 1);
                        Color[] _src = mips[_level - 1];
                        mips[_level][y * MipWidth(_level) + x] = (_src[2 * y * _sw + 2 * x] + _src[2 * y * _sw + _x1] + _src[_y1 * _sw + 2 * x] + _src[_y1 * _sw + _x1]) / 4.0f;
                    }
                }
            }
            if(makeNoLongerReadable)
                readable = false;
        }

        // The pixels are reset; the mip chain is kept when there was one.
        public bool Resize(int width, int height) {
            return Resize(width, height, TextureFormat.ARGB32, mipmapCount > 1);
        }

        // A mip chain halves the larger side down to one texel.
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) {
            this.width = width;
            this.height = height;
            int _count = 1;
            for(int _side = Math.Max(width, height); hasMipMap && _side > 1; _side /= 2)
                _count++;
            mips = new Color[_count][];
            for(int i = 0; i < _count; i++)
                mips[i] = new Color[MipWidth(i) * MipHeight(i)];
            return true;
        }

        public void ReadPixels(Rect source, int destX, int destY) {
            throw new NotSupportedException("No GPU here: there is nothing to read pixels from.");
        }
    }

    public class RenderTexture : Texture {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height) {
            throw new NotSupportedException("No GPU here: render textures are not supported.");
        }

        public static void ReleaseTemporary(RenderTexture temp) {
        }
    }

    public static class Graphics {
        public static void Blit(Texture source, RenderTexture dest) {
            throw new NotSupportedException("No GPU here: render textures are not supported.");
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) {
            throw new NotSupportedException("No GPU here: render textures are not supported.");
        }
    }

    public class Material : Object {
        // A property exists once it is set, even to null.
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();

        /// <summary>
        /// The shader is ignored here, while Unity builds the material's properties from it.
        /// </summary>
        public Material(Shader shader) {
        }

        /// <summary>
        /// Unlike Unity, where HasProperty asks the shader, only names set through SetColor or
        /// SetTexture count here; a name set only as a scale or offset does not.
        /// </summary>
        public bool HasProperty(string name) { return colors.ContainsKey(name) || textures.ContainsKey(name); }

        public Color GetColor(string name) { return colors.TryGetValue(name, out Color _c) ? _c : Color.clear; }
        public void SetColor(string name, Color value) { colors[name] = value; }

        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture _t) ? _t : null; }
        public void SetTexture(string name, Texture value) { textures[name] = value; }

        public Vector2 GetTextureScale(string name) { return scales.TryGetValue(name, out Vector2 _s) ? _s : Vector2.one; }
        public void SetTextureScale(string name, Vector2 value) { scales[name] = value; }

        public Vector2 GetTextureOffset(string name) { return offsets.TryGetValue(name, out Vector2 _o) ? _o : Vector2.zero; }
        public void SetTextureOffset(string name, Vector2 value) { offsets[name] = value; }
    }

    public class ProceduralMaterial : Material {
        public static bool isSupported { get { return false; } }

        ProceduralMaterial() : base(null) { }

        public bool isReadable { get; set; }

        public void RebuildTexturesImmediately() {
            throw new NotSupportedException("Procedural materials are not supported here.");
        }

        public ProceduralTexture GetGeneratedTexture(string textureName) {
            throw new NotSupportedException("Procedural materials are not supported here.");
        }
    }

    public class ProceduralTexture : Texture {
        public Color32[] GetPixels32(int x, int y, int blockWidth, int blockHeight) {
            throw new NotSupportedException("Procedural materials are not supported here.");
        }
    }
}
