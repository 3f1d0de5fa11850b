using System;
using cysario.unity.math;
using MessagePack;
using UnityEngine;
using xde_types;
using xsm.serialization.msgpack;
using Xunit;

namespace Xde.Tests
{
    /// <summary>The engine primitives that scene save and load rest on.</summary>
    public class PrimitivesTests
    {
        [Fact]
        public void RecordRoundTripsAndSizesMatchBytesWritten()
        {
            var disp = new Displacement(1, 2, 3, 0, 0.6f, 0, 0.8f);
            var twist = new Twist(0.1f, 0.2f, 0.3f, 4, 5, 6);
            var matrix = new matrix_double { rows = 1, cols = 2, data = new XSMList<double> { 1.5, -2 } };
            var ids = new vector_int { data = new XSMList<int> { 7, 70000 } };
            string text = new string('é', 40);
            byte[] blob = { 1, 2, 3 };
            int version = -5, big = 300;
            uint frame = 70000;
            bool flag = true;
            float f = 8.0f;
            double d = Math.PI;
            Vector3 v = new Vector3(1, -2, 3);

            int size = xsm_headers.headerSize3(14) + xde_int.size(ref version) + xde_int.size(ref big) + xde_uint32.size(ref frame)
                + xde_bool.size(ref flag) + xde_float.size(ref f) + xde_double.size(ref d) + xde_string.size(ref text)
                + xde_bin.size(ref blob) + xde_vector3f.size(ref v) + xde_displacementf.size(ref disp) + xde_twistd.size(ref twist)
                + xde_matrix_double.size(ref matrix) + xde_vector_int.size(ref ids) + xmp_nil.size();
            var buf = new byte[size + 4];
            int o = xsm_headers.serializeArrayHeader(buf, 14, 0);
            o += xde_int.serialize(buf, version, o);
            o += xde_int.serialize(buf, big, o);
            o += xde_uint32.serialize(buf, frame, o);
            o += xde_bool.serialize(buf, flag, o);
            o += xde_float.serialize(buf, f, o);
            o += xde_double.serialize(buf, d, o);
            o += xde_string.serialize(buf, text, o);
            o += xde_bin.serialize(buf, blob, o);
            o += xde_vector3f.serialize(buf, v, o);
            o += xde_displacementf.serialize(buf, disp, o);
            o += xde_twistd.serialize(buf, twist, o);
            o += xde_matrix_double.serialize(buf, matrix, o);
            o += xde_vector_int.serialize(buf, ids, o);
            o += xmp_nil.serialize(buf, o);
            Assert.Equal(size, o);
            Assert.Equal(size, MsgPackObject.GetSize(buf, 0));

            // Read back, mixing the ref and out forms the callers use.
            int n = 0, r = 0;
            r += xsm_headers.deserializeArrayHeader(buf, r, out n);
            r += xde_int.deserialize(buf, out int version2, r);
            int big2 = 0; r += xde_int.deserialize(buf, ref big2, r);
            r += xde_uint32.deserialize(buf, out uint frame2, r);
            r += xde_bool.deserialize(buf, out bool flag2, r);
            r += xde_float.deserialize(buf, out float f2, r);
            r += xde_double.deserialize(buf, out double d2, r);
            r += xde_string.deserialize(buf, out string text2, r);
            byte[] blob2 = null; r += xde_bin.deserialize(buf, ref blob2, r);
            r += xde_vector3f.deserialize(buf, out Vector3 v2, r);
            Displacement disp2 = Displacement.identity; r += xde_displacementf.deserialize(buf, ref disp2, r);
            r += xde_twistd.deserialize(buf, out Twist twist2, r);
            r += xde_matrix_double.deserialize(buf, out matrix_double matrix2, r);
            var ids2 = new vector_int(); r += xde_vector_int.deserialize(buf, ref ids2, r);
            r += xmp_nil.deserialize(buf, r);

            Assert.Equal((14, size), (n, r));
            Assert.Equal((-5, 300, 70000u, true, 8.0f, Math.PI, text), (version2, big2, frame2, flag2, f2, d2, text2));
            Assert.Equal(blob, blob2);
            Assert.Equal((v.x, v.y, v.z), (v2.x, v2.y, v2.z));
            Assert.Equal((disp.position.z, disp.rotation.y, disp.rotation.w), (disp2.position.z, disp2.rotation.y, disp2.rotation.w));
            Assert.Equal((0.2f, 6f), (twist2.angularVelocity.y, twist2.linearVelocity.z));
            Assert.Equal((1, 2), (matrix2.rows, matrix2.cols));
            Assert.Equal(new[] { 1.5, -2 }, matrix2.data.ToArray());
            Assert.Equal(new[] { 7, 70000 }, ids2.data.ToArray());
        }

        [Fact]
        public void BytesAreStandardMessagePack()
        {
            // Scalars and float arrays encode exactly as the MessagePack library writes them.
            Assert.Equal(MessagePackSerializer.Serialize(-5), Write(b => xde_int.serialize(b, -5, 0)));
            Assert.Equal(MessagePackSerializer.Serialize(70000), Write(b => xde_int.serialize(b, 70000, 0)));
            Assert.Equal(MessagePackSerializer.Serialize(-40000), Write(b => xde_int.serialize(b, -40000, 0)));
            Assert.Equal(MessagePackSerializer.Serialize(3000000000u), Write(b => xde_uint32.serialize(b, 3000000000u, 0)));
            Assert.Equal(MessagePackSerializer.Serialize(2.5f), Write(b => xde_float.serialize(b, 2.5f, 0)));
            Assert.Equal(MessagePackSerializer.Serialize(-0.1), Write(b => xde_double.serialize(b, -0.1, 0)));
            Assert.Equal(MessagePackSerializer.Serialize(new string('x', 300)), Write(b => xde_string.serialize(b, new string('x', 300), 0)));
            Assert.Equal(MessagePackSerializer.Serialize(new byte[] { 9, 8 }), Write(b => xde_bin.serialize(b, new byte[] { 9, 8 }, 0)));
            Assert.Equal(MessagePackSerializer.Serialize(new[] { 1f, 2f, 3f }), Write(b => xde_vector3f.serialize(b, new Vector3(1, 2, 3), 0)));

            // The fixed-width array header reads as a plain array; the library's compact forms read back.
            var buf = new byte[8];
            xsm_headers.serializeArrayHeader(buf, 2, 0);
            Assert.Equal(2, new MessagePackReader(buf).ReadArrayHeader());
            byte[] lib = MessagePackSerializer.Serialize(new object[] { 1, -33, "ab" });
            int n = 0, o = xsm_headers.deserializeArrayHeader(lib, 0, ref n);
            o += xde_int.deserialize(lib, out int a, o);
            o += xde_int.deserialize(lib, out int b2, o);
            o += xde_string.deserialize(lib, out string s, o);
            Assert.Equal((3, 1, -33, "ab", lib.Length), (n, a, b2, s, o));
        }

        static byte[] Write(Func<byte[], int> serialize)
        {
            var buf = new byte[1024];
            Array.Resize(ref buf, serialize(buf));
            return buf;
        }
    }
}
