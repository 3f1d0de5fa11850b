// Stand-in for Unity's Mathematics package (Unity.Mathematics): the vector and matrix types and
// the math functions the combined mesh (cysario 001) computes with. Matrices are column-major
// (c0..c3 are columns), as in Unity; conversions to and from UnityEngine's types are implicit.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct float2
    {
        public float x, y;

        public float2(float x, float y) { this.x = x; this.y = y; }

        public static implicit operator float2(Vector2 v) => new float2(v.x, v.y);
        public static implicit operator Vector2(float2 v) => new Vector2(v.x, v.y);
    }

    [Serializable]
    public partial struct int2
    {
        public int x, y;

        public int2(int x, int y) { this.x = x; this.y = y; }
    }

    [Serializable]
    public partial struct float3
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) { x = v; y = v; z = v; }

        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
    }

    [Serializable]
    public partial struct float4
    {
        public float x, y, z, w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w) { }

        public float3 xyz => new float3(x, y, z);

        public static implicit operator float4(Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator Vector4(float4 v) => new Vector4(v.x, v.y, v.z, v.w);

        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
    }

    /// <summary>Two float3 columns; the combined mesh keeps a box's min in c0 and max in c1.</summary>
    [Serializable]
    public partial struct float3x2
    {
        public float3 c0, c1;

        public float3x2(float3 c0, float3 c1) { this.c0 = c0; this.c1 = c1; }
    }

    [Serializable]
    public partial struct float3x3
    {
        public float3 c0, c1, c2;

        public float3x3(float3 c0, float3 c1, float3 c2) { this.c0 = c0; this.c1 = c1; this.c2 = c2; }

        public static explicit operator float3x3(float4x4 m) => new float3x3(m.c0.xyz, m.c1.xyz, m.c2.xyz);
    }

    [Serializable]
    public partial struct float4x4
    {
        public float4 c0, c1, c2, c3;

        public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

        public static readonly float4x4 identity = new float4x4(new float4(1, 0, 0, 0), new float4(0, 1, 0, 0), new float4(0, 0, 1, 0), new float4(0, 0, 0, 1));

        public static implicit operator float4x4(Matrix4x4 m) => new float4x4(m.GetColumn(0), m.GetColumn(1), m.GetColumn(2), m.GetColumn(3));
        public static implicit operator Matrix4x4(float4x4 m) => new Matrix4x4(m.c0, m.c1, m.c2, m.c3);
    }

    public static partial class math
    {
        public static int min(int a, int b) => a < b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static float3 min(float3 a, float3 b) => new float3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static float3 max(float3 a, float3 b) => new float3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float3 normalize(float3 v) => v / (float)Math.Sqrt(dot(v, v));

        public static float4 float4(float3 xyz, float w) => new float4(xyz, w);

        public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;
        public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));

        public static float4x4 inverse(float4x4 m) => ((Matrix4x4)m).inverse;
        public static float determinant(float3x3 m) => dot(m.c0, cross(m.c1, m.c2));
    }
}
