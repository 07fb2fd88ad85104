// Stand-in for the Unity engine's math types (UnityEngine is not served by any registry and is not
// rebuilt here). Only the members the game's scripts call, computed for real.
using System;

namespace UnityEngine {
    public struct Vector2 {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }

        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }

        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0); }

        public override string ToString() { return string.Format("({0:F2}, {1:F2})", x, y); }
    }

    public struct Vector3 {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        // A vector too short to normalise gives zero, as the engine does.
        public Vector3 normalized {
            get {
                float _m = magnitude;
                return _m > 1E-05f ? this / _m : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3 Cross(Vector3 a, Vector3 b) {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        // Normalises the normal, then makes the tangent orthogonal to it and normalises it.
        public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent) {
            normal = normal.normalized;
            tangent = (tangent - normal * Dot(normal, tangent)).normalized;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public override string ToString() { return string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z); }
    }

    public struct Vector4 {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static implicit operator Vector4(Vector2 v) { return new Vector4(v.x, v.y, 0, 0); }
        public static implicit operator Vector2(Vector4 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector4(Vector3 v) { return new Vector4(v.x, v.y, v.z, 0); }
        public static implicit operator Vector3(Vector4 v) { return new Vector3(v.x, v.y, v.z); }
    }

    public struct Quaternion {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        // Degrees, applied z first, then x, then y, as the engine does.
        public static Quaternion Euler(float x, float y, float z) {
            return AngleAxis(y, 0, 1, 0) * AngleAxis(x, 1, 0, 0) * AngleAxis(z, 0, 0, 1);
        }

        static Quaternion AngleAxis(float degrees, float ax, float ay, float az) {
            double _half = degrees * Math.PI / 360.0;
            float _s = (float)Math.Sin(_half);
            return new Quaternion(ax * _s, ay * _s, az * _s, (float)Math.Cos(_half));
        }

        public static Quaternion Inverse(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, q.w); }

        public static Quaternion operator *(Quaternion a, Quaternion b) {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v) {
            Quaternion _r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(_r.x, _r.y, _r.z);
        }
    }

    /// <summary>
    /// A matrix made with new() or default has no array, so any multiply throws a
    /// NullReferenceException; in Unity such a matrix is all zeros. Only TRS and the product fill
    /// it.
    /// </summary>
    public struct Matrix4x4 {
        // Row-major: m[row * 4 + column].
        float[] m;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) {
            Vector3 _x = q * new Vector3(s.x, 0, 0);
            Vector3 _y = q * new Vector3(0, s.y, 0);
            Vector3 _z = q * new Vector3(0, 0, s.z);
            Matrix4x4 _r;
            _r.m = new float[] {
                _x.x, _y.x, _z.x, pos.x,
                _x.y, _y.y, _z.y, pos.y,
                _x.z, _y.z, _z.z, pos.z,
                0, 0, 0, 1 };
            return _r;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) {
            Matrix4x4 _r;
            _r.m = new float[16];
            for(int row = 0; row < 4; row++)
                for(int col = 0; col < 4; col++)
                    for(int k = 0; k < 4; k++)
                        _r.m[row * 4 + col] += a.m[row * 4 + k] * b.m[k * 4 + col];
            return _r;
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) { return MultiplyVector(p) + new Vector3(m[3], m[7], m[11]); }

        public Vector3 MultiplyVector(Vector3 v) {
            return new Vector3(m[0] * v.x + m[1] * v.y + m[2] * v.z,
                               m[4] * v.x + m[5] * v.y + m[6] * v.z,
                               m[8] * v.x + m[9] * v.y + m[10] * v.z);
        }
    }

    public struct Color {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1) { }

        public static Color white { get { return new Color(1, 1, 1, 1); } }
        public static Color clear { get { return new Color(0, 0, 0, 0); } }

        // Gamma to linear per colour channel (the sRGB curve); alpha is kept.
        public Color linear { get { return new Color(ToLinear(r), ToLinear(g), ToLinear(b), a); } }

        static float ToLinear(float c) {
            return c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        public static Color Lerp(Color a, Color b, float t) {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator +(Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }
        public static Color operator *(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a); }
        public static Color operator *(Color a, float d) { return new Color(a.r * d, a.g * d, a.b * d, a.a * d); }
        public static Color operator /(Color a, float d) { return new Color(a.r / d, a.g / d, a.b / d, a.a / d); }

        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }

        public override string ToString() { return string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a); }
    }

    public struct Color32 {
        public byte r;
        public byte g;
        public byte b;
        public byte a;
    }

    public static class Mathf {
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        // Halves round to the even neighbour, as System.Math.Round does.
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
    }

    public struct Rect {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}
