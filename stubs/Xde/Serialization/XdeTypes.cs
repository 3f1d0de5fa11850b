// Stands in for the XDE engine's serialization primitives (namespace xde_types): static
// size/serialize/deserialize per value type over a byte array at an offset, each returning the
// bytes used, in MessagePack. size(v) always equals the bytes serialize writes for v.
using cysario.unity.math;
using UnityEngine;
using xsm.serialization.msgpack;

namespace xde_types
{
    /// <summary>
    /// The `out` form of deserialize. It lives on a base class because C# cannot overload a
    /// method on ref against out in one type; callers use both forms.
    /// </summary>
    public class xde_primitive_out<T, C> where C : struct, IXdeCodec<T>
    {
        public static int deserialize(byte[] src, out T v, int offset)
        {
            v = default(T);
            return default(C).Read(src, ref v, offset);
        }
    }

    public class xde_primitive<T, C> : xde_primitive_out<T, C> where C : struct, IXdeCodec<T>
    {
        public static int size(ref T v) => default(C).Size(ref v);
        public static int size(T v) => default(C).Size(ref v);
        public static int serialize(byte[] dest, T v, int offset) => default(C).Write(dest, v, offset);
        public static int deserialize(byte[] src, ref T v, int offset) => default(C).Read(src, ref v, offset);
    }

    public sealed class xde_int : xde_primitive<int, IntCodec> { }
    public sealed class xde_uint32 : xde_primitive<uint, UIntCodec> { }
    public sealed class xde_bool : xde_primitive<bool, BoolCodec> { }
    public sealed class xde_float : xde_primitive<float, FloatCodec> { }
    public sealed class xde_double : xde_primitive<double, DoubleCodec> { }
    public sealed class xde_string : xde_primitive<string, StringCodec> { }
    public sealed class xde_bin : xde_primitive<byte[], BinCodec> { }
    public sealed class xde_vector2f : xde_primitive<Vector2, Vector2fCodec> { }
    public sealed class xde_vector3f : xde_primitive<Vector3, Vector3fCodec> { }
    public sealed class xde_quaternionf : xde_primitive<Quaternion, QuaternionfCodec> { }
    public sealed class xde_displacementf : xde_primitive<Displacement, DisplacementfCodec> { }
    public sealed class xde_displacementd : xde_primitive<Displacementd, DisplacementdCodec> { }
    public sealed class xde_matrix_double : xde_primitive<matrix_double, MatrixDoubleCodec> { }
    public sealed class xde_vector_int : xde_primitive<vector_int, VectorIntCodec> { }
    public sealed class xde_vector_bool : xde_primitive<vector_bool, VectorBoolCodec> { }

    /// <summary>Twists as six float64 (angular then linear); takes the engine's Twistd and the float Twist.</summary>
    public sealed class xde_twistd : xde_twistd_out
    {
        public static int size(ref Twist v) => default(TwistAsDoubleCodec).Size(ref v);
        public static int serialize(byte[] dest, Twist v, int offset) => default(TwistAsDoubleCodec).Write(dest, v, offset);
        public static int deserialize(byte[] src, ref Twist v, int offset) => default(TwistAsDoubleCodec).Read(src, ref v, offset);
    }

    public class xde_twistd_out : xde_primitive<Twistd, TwistdCodec>
    {
        public static int deserialize(byte[] src, out Twist v, int offset)
        {
            v = default(Twist);
            return default(TwistAsDoubleCodec).Read(src, ref v, offset);
        }
    }
}
