// Stands in for the XDE engine's xsm.serialization.msgpack headers and xmp_* serializers: array
// headers of fixed width, nil, item skipping, and the stream-capable xmp_* serializer classes.
using System;
using System.Collections.Generic;
using System.IO;
using cysario.unity.math;
using UnityEngine;

namespace xsm.serialization.msgpack
{
    /// <summary>MessagePack array headers written at a fixed width (array16: 3 bytes), so a size can be computed before the count is final.</summary>
    public class xsm_headers : xsm_headers_out
    {
        public static int headerSize3(int n) => n < 65536 ? 3 : 5;
        public static int serializeArrayHeader(byte[] dest, int n, int offset) => mp.WriteArrayHeader3(dest, offset, n);
        public static int deserializeArrayHeader(byte[] src, int offset, ref int n) => mp.ReadArrayHeader(src, offset, out n);
    }

    /// <summary>The `out` form of deserializeArrayHeader, on a base class: C# cannot overload ref against out in one type.</summary>
    public class xsm_headers_out
    {
        public static int deserializeArrayHeader(byte[] src, int offset, out int n) => mp.ReadArrayHeader(src, offset, out n);
        // uint counts, as XdeColliderMonitorSerializer passes them
        public static int headerSize3(uint n) => xsm_headers.headerSize3((int)n);
        public static int serializeArrayHeader(byte[] dest, uint n, int offset) => xsm_headers.serializeArrayHeader(dest, (int)n, offset);
    }

    public static class xmp_nil
    {
        public static int size() => 1;
        public static int serialize(byte[] dest, int offset) => mp.WriteNil(dest, offset);

        /// <summary>Reads the nil; any other item found there is skipped whole.</summary>
        public static int deserialize(byte[] src, int offset) => mp.IsNil(src, offset) ? 1 : mp.ItemSize(src, offset);
    }

    public static class MsgPackObject
    {
        /// <summary>Size in bytes of the MessagePack item (with everything nested in it) at the offset.</summary>
        public static int GetSize(byte[] src, uint offset) => mp.ItemSize(src, (int)offset);
    }

    /// <summary>
    /// The xmp serializer shape: static fixedSize/size/serialize/deserialize at offset 0, and
    /// instance DefaultValue/Write/Read over a stream.
    /// </summary>
    public class xmp_serializer<T, C> where C : struct, IXdeCodec<T>
    {
        public static readonly int fixedSize = default(C).FixedSize;
        public static int size(ref T v) => default(C).Size(ref v);
        public static int serialize(byte[] dest, T v) => default(C).Write(dest, v, 0);
        public static int deserialize(byte[] src, ref T v) => default(C).Read(src, ref v, 0);

        public virtual T DefaultValue() => default(T);

        public void Write(Stream stream, T v)
        {
            var buffer = new byte[default(C).Size(ref v)];
            stream.Write(buffer, 0, default(C).Write(buffer, v, 0));
        }

        public void Read(Stream stream, ref T v) => default(C).Read(mp.ReadItem(stream), ref v, 0);
    }

    public class xmp_bool : xmp_serializer<bool, BoolCodec> { }
    public class xmp_integer : xmp_serializer<int, IntCodec> { }
    public class xmp_long_integer : xmp_serializer<long, LongCodec> { }
    public class xmp_fixed32_integer : xmp_serializer<uint, UIntCodec> { }
    public class xmp_float : xmp_serializer<float, FloatCodec> { }
    public class xmp_double : xmp_serializer<double, DoubleCodec> { }
    public class xmp_string : xmp_serializer<string, StringCodec> { public override string DefaultValue() => ""; }
    public class xmp_bytearray : xmp_serializer<byte[], BinCodec> { public override byte[] DefaultValue() => new byte[0]; }
    public class xmp_displacementf : xmp_serializer<Displacement, DisplacementfCodec> { public override Displacement DefaultValue() => Displacement.identity; }
    public class xmp_displacementd : xmp_serializer<Displacementd, DisplacementdCodec> { public override Displacementd DefaultValue() => new Displacementd(default(Vector3d), new Quaterniond(0, 0, 0, 1)); }
    public class xmp_wrench : xmp_serializer<Wrench, WrenchCodec> { }
    public class xmp_wrenchd : xmp_serializer<Wrenchd, WrenchdCodec> { }
    public class xmp_twist : xmp_serializer<Twist, TwistCodec> { }
    public class xmp_twistd : xmp_serializer<Twistd, TwistdCodec> { }
    public class xmp_vector3f : xmp_serializer<Vector3, Vector3fCodec> { }
    public class xmp_vector3d : xmp_serializer<Vector3d, Vector3dCodec> { }
    public class xmp_vector2f : xmp_serializer<Vector2, Vector2fCodec> { }
    public class xmp_vector2d : xmp_serializer<Vector2d, Vector2dCodec> { }
    public class xmp_quaternionf : xmp_serializer<Quaternion, QuaternionfCodec> { public override Quaternion DefaultValue() => Quaternion.identity; }
    public class xmp_quaterniond : xmp_serializer<Quaterniond, QuaterniondCodec> { public override Quaterniond DefaultValue() => new Quaterniond(0, 0, 0, 1); }

    /// <summary>An array of values of any type (only named by the ahead-of-time registration).</summary>
    public class HeterogeneousArray : List<object> { }

    /// <summary>A map of string keys to values of any type (only named by the ahead-of-time registration).</summary>
    public class HeterogeneousMap : Dictionary<string, object> { }

    /// <summary>Plain stand-in: only the ahead-of-time registration names the heterogeneous and peer serializers.</summary>
    public class xmp_plain<T> where T : new()
    {
        public T DefaultValue() => new T();
        public void Write(Stream stream, T v) => throw new NotSupportedException("not serialized by the stand-in");
        public void Read(Stream stream, ref T v) => throw new NotSupportedException("not serialized by the stand-in");
    }

    public class xmp_heterogeneous_array : xmp_plain<HeterogeneousArray> { }
    public class xmp_heterogeneous_map : xmp_plain<HeterogeneousMap> { }
    public class xmp_peer_info : xmp_plain<xsm2.PeerInfo> { }
    public class xmp_peer_type : xmp_plain<xsm2.XsmPeerType> { }

    /// <summary>Names a dictionary serializer for ahead-of-time registration; nothing calls into it.</summary>
    public class DictionarySerializer<K, V> { }
}

namespace xsm2
{
    /// <summary>A peer of the engine's network session.</summary>
    public class PeerInfo { }

    public enum XsmPeerType { }
}
