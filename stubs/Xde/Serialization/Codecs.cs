// Stands in for the XDE engine's typed MessagePack codecs: one codec per value type, shared by
// the xde_types.xde_* and xmp_* serializer classes. Composite values are MessagePack arrays.
using System;
using cysario.unity.math;
using UnityEngine;
using xde_types;

namespace xsm.serialization.msgpack
{
    /// <summary>Encodes one value type; each method returns the bytes used. FixedSize is -1 when the size depends on the value.</summary>
    public interface IXdeCodec<T>
    {
        int FixedSize { get; }
        int Size(ref T v);
        int Write(byte[] d, T v, int o);
        int Read(byte[] s, ref T v, int o);
    }

    /// <summary>Arrays of float32 or float64 numbers, the layout of every vector-like value.</summary>
    public static class mp_numbers
    {
        public static int Size(int n, bool dbl) => mp.ArrayHeaderSize(n) + n * (dbl ? 9 : 5);

        public static int Write(byte[] d, int o, bool dbl, params double[] v)
        {
            int p = o + mp.WriteArrayHeader(d, o, v.Length);
            foreach (double x in v) p += dbl ? mp.WriteDouble(d, p, x) : mp.WriteFloat(d, p, (float)x);
            return p - o;
        }

        /// <summary>Reads an array of numbers into v; entries beyond v.Length are skipped.</summary>
        public static int Read(byte[] s, int o, double[] v)
        {
            int p = o + mp.ReadArrayHeader(s, o, out int n);
            for (int i = 0; i < n; i++)
            {
                if (i < v.Length) p += mp.ReadDouble(s, p, out v[i]);
                else p += mp.ItemSize(s, p);
            }
            return p - o;
        }
    }

    public struct IntCodec : IXdeCodec<int>
    {
        public int FixedSize => -1;
        public int Size(ref int v) => mp.IntSize(v);
        public int Write(byte[] d, int v, int o) => mp.WriteInt(d, o, v);
        public int Read(byte[] s, ref int v, int o) { int n = mp.ReadInt(s, o, out long l); v = (int)l; return n; }
    }

    /// <summary>Fixed-width 32-bit unsigned integers (xde_uint32, xmp_fixed32_integer): always a MessagePack uint32.</summary>
    public struct UIntCodec : IXdeCodec<uint>
    {
        public int FixedSize => 5;
        public int Size(ref uint v) => 5;
        public int Write(byte[] d, uint v, int o) => mp.WriteUInt32(d, o, v);
        public int Read(byte[] s, ref uint v, int o) { int n = mp.ReadInt(s, o, out long l); v = (uint)l; return n; }
    }

    public struct LongCodec : IXdeCodec<long>
    {
        public int FixedSize => -1;
        public int Size(ref long v) => mp.IntSize(v);
        public int Write(byte[] d, long v, int o) => mp.WriteInt(d, o, v);
        public int Read(byte[] s, ref long v, int o) => mp.ReadInt(s, o, out v);
    }

    public struct BoolCodec : IXdeCodec<bool>
    {
        public int FixedSize => 1;
        public int Size(ref bool v) => 1;
        public int Write(byte[] d, bool v, int o) => mp.WriteBool(d, o, v);
        public int Read(byte[] s, ref bool v, int o) => mp.ReadBool(s, o, out v);
    }

    public struct FloatCodec : IXdeCodec<float>
    {
        public int FixedSize => 5;
        public int Size(ref float v) => 5;
        public int Write(byte[] d, float v, int o) => mp.WriteFloat(d, o, v);
        public int Read(byte[] s, ref float v, int o) { int n = mp.ReadDouble(s, o, out double x); v = (float)x; return n; }
    }

    public struct DoubleCodec : IXdeCodec<double>
    {
        public int FixedSize => 9;
        public int Size(ref double v) => 9;
        public int Write(byte[] d, double v, int o) => mp.WriteDouble(d, o, v);
        public int Read(byte[] s, ref double v, int o) => mp.ReadDouble(s, o, out v);
    }

    public struct StringCodec : IXdeCodec<string>
    {
        public int FixedSize => -1;
        public int Size(ref string v) => mp.StringSize(v);
        public int Write(byte[] d, string v, int o) => mp.WriteString(d, o, v);
        public int Read(byte[] s, ref string v, int o) => mp.ReadString(s, o, out v);
    }

    public struct BinCodec : IXdeCodec<byte[]>
    {
        public int FixedSize => -1;
        public int Size(ref byte[] v) => mp.BinSize(v);
        public int Write(byte[] d, byte[] v, int o) => mp.WriteBin(d, o, v);
        public int Read(byte[] s, ref byte[] v, int o) => mp.ReadBin(s, o, out v);
    }

    public struct Vector2fCodec : IXdeCodec<Vector2>
    {
        public int FixedSize => mp_numbers.Size(2, false);
        public int Size(ref Vector2 v) => FixedSize;
        public int Write(byte[] d, Vector2 v, int o) => mp_numbers.Write(d, o, false, v.x, v.y);
        public int Read(byte[] s, ref Vector2 v, int o)
        {
            var a = new double[] { v.x, v.y };
            int n = mp_numbers.Read(s, o, a);
            v = new Vector2((float)a[0], (float)a[1]);
            return n;
        }
    }

    public struct Vector3fCodec : IXdeCodec<Vector3>
    {
        public int FixedSize => mp_numbers.Size(3, false);
        public int Size(ref Vector3 v) => FixedSize;
        public int Write(byte[] d, Vector3 v, int o) => mp_numbers.Write(d, o, false, v.x, v.y, v.z);
        public int Read(byte[] s, ref Vector3 v, int o)
        {
            var a = new double[] { v.x, v.y, v.z };
            int n = mp_numbers.Read(s, o, a);
            v = new Vector3((float)a[0], (float)a[1], (float)a[2]);
            return n;
        }
    }

    /// <summary>Quaternions are written x, y, z, w.</summary>
    public struct QuaternionfCodec : IXdeCodec<Quaternion>
    {
        public int FixedSize => mp_numbers.Size(4, false);
        public int Size(ref Quaternion v) => FixedSize;
        public int Write(byte[] d, Quaternion v, int o) => mp_numbers.Write(d, o, false, v.x, v.y, v.z, v.w);
        public int Read(byte[] s, ref Quaternion v, int o)
        {
            var a = new double[] { v.x, v.y, v.z, v.w };
            int n = mp_numbers.Read(s, o, a);
            v = new Quaternion((float)a[0], (float)a[1], (float)a[2], (float)a[3]);
            return n;
        }
    }

    public struct Vector2dCodec : IXdeCodec<Vector2d>
    {
        public int FixedSize => mp_numbers.Size(2, true);
        public int Size(ref Vector2d v) => FixedSize;
        public int Write(byte[] d, Vector2d v, int o) => mp_numbers.Write(d, o, true, v.x, v.y);
        public int Read(byte[] s, ref Vector2d v, int o)
        {
            var a = new double[] { v.x, v.y };
            int n = mp_numbers.Read(s, o, a);
            v = new Vector2d(a[0], a[1]);
            return n;
        }
    }

    public struct Vector3dCodec : IXdeCodec<Vector3d>
    {
        public int FixedSize => mp_numbers.Size(3, true);
        public int Size(ref Vector3d v) => FixedSize;
        public int Write(byte[] d, Vector3d v, int o) => mp_numbers.Write(d, o, true, v.x, v.y, v.z);
        public int Read(byte[] s, ref Vector3d v, int o)
        {
            var a = new double[] { v.x, v.y, v.z };
            int n = mp_numbers.Read(s, o, a);
            v = new Vector3d(a[0], a[1], a[2]);
            return n;
        }
    }

    public struct QuaterniondCodec : IXdeCodec<Quaterniond>
    {
        public int FixedSize => mp_numbers.Size(4, true);
        public int Size(ref Quaterniond v) => FixedSize;
        public int Write(byte[] d, Quaterniond v, int o) => mp_numbers.Write(d, o, true, v.x, v.y, v.z, v.w);
        public int Read(byte[] s, ref Quaterniond v, int o)
        {
            var a = new double[] { v.x, v.y, v.z, v.w };
            int n = mp_numbers.Read(s, o, a);
            v = new Quaterniond(a[0], a[1], a[2], a[3]);
            return n;
        }
    }

    /// <summary>Displacements are one array: position x, y, z then rotation x, y, z, w.</summary>
    public struct DisplacementfCodec : IXdeCodec<Displacement>
    {
        public int FixedSize => mp_numbers.Size(7, false);
        public int Size(ref Displacement v) => FixedSize;
        public int Write(byte[] d, Displacement v, int o) =>
            mp_numbers.Write(d, o, false, v.position.x, v.position.y, v.position.z, v.rotation.x, v.rotation.y, v.rotation.z, v.rotation.w);
        public int Read(byte[] s, ref Displacement v, int o)
        {
            var a = new double[] { v.position.x, v.position.y, v.position.z, v.rotation.x, v.rotation.y, v.rotation.z, v.rotation.w };
            int n = mp_numbers.Read(s, o, a);
            v = new Displacement((float)a[0], (float)a[1], (float)a[2], (float)a[3], (float)a[4], (float)a[5], (float)a[6]);
            return n;
        }
    }

    public struct DisplacementdCodec : IXdeCodec<Displacementd>
    {
        public int FixedSize => mp_numbers.Size(7, true);
        public int Size(ref Displacementd v) => FixedSize;
        public int Write(byte[] d, Displacementd v, int o) =>
            mp_numbers.Write(d, o, true, v.position.x, v.position.y, v.position.z, v.rotation.x, v.rotation.y, v.rotation.z, v.rotation.w);
        public int Read(byte[] s, ref Displacementd v, int o)
        {
            var a = new double[] { v.position.x, v.position.y, v.position.z, v.rotation.x, v.rotation.y, v.rotation.z, v.rotation.w };
            int n = mp_numbers.Read(s, o, a);
            v = new Displacementd(new Vector3d(a[0], a[1], a[2]), new Quaterniond(a[3], a[4], a[5], a[6]));
            return n;
        }
    }

    /// <summary>Twists are one array: angular x, y, z then linear x, y, z (float32 or float64 per codec).</summary>
    public struct TwistCodec : IXdeCodec<Twist>
    {
        public int FixedSize => mp_numbers.Size(6, false);
        public int Size(ref Twist v) => FixedSize;
        public int Write(byte[] d, Twist v, int o) => Screw.Write(d, o, false, v.angularVelocity, v.linearVelocity);
        public int Read(byte[] s, ref Twist v, int o) => Screw.Read(s, o, ref v.angularVelocity, ref v.linearVelocity);
    }

    /// <summary>The float Twist written in the double layout of Twistd.</summary>
    public struct TwistAsDoubleCodec : IXdeCodec<Twist>
    {
        public int FixedSize => mp_numbers.Size(6, true);
        public int Size(ref Twist v) => FixedSize;
        public int Write(byte[] d, Twist v, int o) => Screw.Write(d, o, true, v.angularVelocity, v.linearVelocity);
        public int Read(byte[] s, ref Twist v, int o) => Screw.Read(s, o, ref v.angularVelocity, ref v.linearVelocity);
    }

    public struct TwistdCodec : IXdeCodec<Twistd>
    {
        public int FixedSize => mp_numbers.Size(6, true);
        public int Size(ref Twistd v) => FixedSize;
        public int Write(byte[] d, Twistd v, int o) => Screw.Write(d, o, v.angularVelocity, v.linearVelocity);
        public int Read(byte[] s, ref Twistd v, int o) => Screw.Read(s, o, ref v.angularVelocity, ref v.linearVelocity);
    }

    /// <summary>Wrenches are one array: torque x, y, z then force x, y, z.</summary>
    public struct WrenchCodec : IXdeCodec<Wrench>
    {
        public int FixedSize => mp_numbers.Size(6, false);
        public int Size(ref Wrench v) => FixedSize;
        public int Write(byte[] d, Wrench v, int o) => Screw.Write(d, o, false, v.torque, v.force);
        public int Read(byte[] s, ref Wrench v, int o) => Screw.Read(s, o, ref v.torque, ref v.force);
    }

    public struct WrenchdCodec : IXdeCodec<Wrenchd>
    {
        public int FixedSize => mp_numbers.Size(6, true);
        public int Size(ref Wrenchd v) => FixedSize;
        public int Write(byte[] d, Wrenchd v, int o) => Screw.Write(d, o, v.torque, v.force);
        public int Read(byte[] s, ref Wrenchd v, int o) => Screw.Read(s, o, ref v.torque, ref v.force);
    }

    static class Screw
    {
        public static int Write(byte[] d, int o, bool dbl, Vector3 a, Vector3 b) => mp_numbers.Write(d, o, dbl, a.x, a.y, a.z, b.x, b.y, b.z);
        public static int Write(byte[] d, int o, Vector3d a, Vector3d b) => mp_numbers.Write(d, o, true, a.x, a.y, a.z, b.x, b.y, b.z);

        public static int Read(byte[] s, int o, ref Vector3 a, ref Vector3 b)
        {
            var v = new double[] { a.x, a.y, a.z, b.x, b.y, b.z };
            int n = mp_numbers.Read(s, o, v);
            a = new Vector3((float)v[0], (float)v[1], (float)v[2]);
            b = new Vector3((float)v[3], (float)v[4], (float)v[5]);
            return n;
        }

        public static int Read(byte[] s, int o, ref Vector3d a, ref Vector3d b)
        {
            var v = new double[] { a.x, a.y, a.z, b.x, b.y, b.z };
            int n = mp_numbers.Read(s, o, v);
            a = new Vector3d(v[0], v[1], v[2]);
            b = new Vector3d(v[3], v[4], v[5]);
            return n;
        }
    }

    /// <summary>Lists are MessagePack arrays of their items; a missing list is written empty.</summary>
    public struct ListCodec<T, C> where C : struct, IXdeCodec<T>
    {
        public int Size(XSMList<T> data)
        {
            int n = data?.Count ?? 0, size = mp.ArrayHeaderSize(n);
            for (int i = 0; i < n; i++) { T x = data[i]; size += default(C).Size(ref x); }
            return size;
        }

        public int Write(byte[] d, XSMList<T> data, int o)
        {
            int n = data?.Count ?? 0, p = o + mp.WriteArrayHeader(d, o, n);
            for (int i = 0; i < n; i++) p += default(C).Write(d, data[i], p);
            return p - o;
        }

        public int Read(byte[] s, out XSMList<T> data, int o)
        {
            int p = o + mp.ReadArrayHeader(s, o, out int n);
            data = new XSMList<T>(n);
            for (int i = 0; i < n; i++) { T x = default(T); p += default(C).Read(s, ref x, p); data.Add(x); }
            return p - o;
        }
    }

    public struct VectorIntCodec : IXdeCodec<vector_int>
    {
        public int FixedSize => -1;
        public int Size(ref vector_int v) => default(ListCodec<int, IntCodec>).Size(v?.data);
        public int Write(byte[] d, vector_int v, int o) => default(ListCodec<int, IntCodec>).Write(d, v?.data, o);
        public int Read(byte[] s, ref vector_int v, int o) { v = v ?? new vector_int(); return default(ListCodec<int, IntCodec>).Read(s, out v.data, o); }
    }

    public struct VectorBoolCodec : IXdeCodec<vector_bool>
    {
        public int FixedSize => -1;
        public int Size(ref vector_bool v) => default(ListCodec<bool, BoolCodec>).Size(v?.data);
        public int Write(byte[] d, vector_bool v, int o) => default(ListCodec<bool, BoolCodec>).Write(d, v?.data, o);
        public int Read(byte[] s, ref vector_bool v, int o) { v = v ?? new vector_bool(); return default(ListCodec<bool, BoolCodec>).Read(s, out v.data, o); }
    }

    /// <summary>A matrix is the array [rows, cols, [values row by row]].</summary>
    public struct MatrixDoubleCodec : IXdeCodec<matrix_double>
    {
        public int FixedSize => -1;

        public int Size(ref matrix_double v) =>
            1 + mp.IntSize(v?.rows ?? 0) + mp.IntSize(v?.cols ?? 0) + default(ListCodec<double, DoubleCodec>).Size(v?.data);

        public int Write(byte[] d, matrix_double v, int o)
        {
            int p = o + mp.WriteArrayHeader(d, o, 3);
            p += mp.WriteInt(d, p, v?.rows ?? 0);
            p += mp.WriteInt(d, p, v?.cols ?? 0);
            p += default(ListCodec<double, DoubleCodec>).Write(d, v?.data, p);
            return p - o;
        }

        public int Read(byte[] s, ref matrix_double v, int o)
        {
            v = v ?? new matrix_double();
            int p = o + mp.ReadArrayHeader(s, o, out int n);
            p += mp.ReadInt(s, p, out long rows);
            p += mp.ReadInt(s, p, out long cols);
            p += default(ListCodec<double, DoubleCodec>).Read(s, out v.data, p);
            v.rows = (int)rows;
            v.cols = (int)cols;
            return p - o;
        }
    }
}
