/*
 * Encodes a Unity Matrix4x4 as its sixteen floats, m00 to m03, then m10 and on to m33, with no
 * header or version of its own. Size sums the encoded size of each element, Serialize writes them
 * at a moving offset, and Deserialize reads them back in the same order. All three return byte
 * counts so an enclosing serializer such as the OptimizedCombinedMesh one can advance its own
 * offset. With no header, changing the element order here changes the layout of the data that
 * embeds a matrix.
 */
using UnityEngine;
using RalmeTor.Studio.SerializerV8;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor.Assembly;
using XdeXML;

namespace XRTwin{
    /// <summary>
    /// Holds only static methods and derives from nothing, so it is called directly rather than
    /// through the ComponentSerializer base.
    /// </summary>
    public class Matrix4x4Serializer
    {
        /// <summary>
        /// Returns the byte count Serialize writes for p_value; each element is copied to a local
        /// because xde_float.size takes it by ref.
        /// </summary>
        static public int Size(Matrix4x4 p_value)
        {
            int size = 0;
			// Element order must match Serialize and Deserialize exactly; in Unity mRC is row R,
			// column C, so this walks the matrix row by row.
			float m00 = p_value.m00;
			size += xde_float.size(ref m00);
			float m01 = p_value.m01;
			size += xde_float.size(ref m01);
			float m02 = p_value.m02;
			size += xde_float.size(ref m02);
			float m03 = p_value.m03;
			size += xde_float.size(ref m03);
			float m10 = p_value.m10;
			size += xde_float.size(ref m10);
			float m11 = p_value.m11;
			size += xde_float.size(ref m11);
			float m12 = p_value.m12;
			size += xde_float.size(ref m12);
			float m13 = p_value.m13;
			size += xde_float.size(ref m13);
			float m20 = p_value.m20;
			size += xde_float.size(ref m20);
			float m21 = p_value.m21;
			size += xde_float.size(ref m21);
			float m22 = p_value.m22;
			size += xde_float.size(ref m22);
			float m23 = p_value.m23;
			size += xde_float.size(ref m23);
			float m30 = p_value.m30;
			size += xde_float.size(ref m30);
			float m31 = p_value.m31;
			size += xde_float.size(ref m31);
			float m32 = p_value.m32;
			size += xde_float.size(ref m32);
			float m33 = p_value.m33;
			size += xde_float.size(ref m33);
            return size;
        }

        /// <summary>
        /// Writes the sixteen elements from p_offset and returns the bytes written, computed as the
        /// final offset minus the starting one.
        /// </summary>
        static public int Serialize(byte[] p_dest, Matrix4x4 p_value, int p_offset)
        {
            int beginOffset = p_offset;
			float m00 = p_value.m00;
			p_offset += xde_float.serialize(p_dest, m00, p_offset);
			float m01 = p_value.m01;
			p_offset += xde_float.serialize(p_dest, m01, p_offset);
			float m02 = p_value.m02;
			p_offset += xde_float.serialize(p_dest, m02, p_offset);
			float m03 = p_value.m03;
			p_offset += xde_float.serialize(p_dest, m03, p_offset);
			float m10 = p_value.m10;
			p_offset += xde_float.serialize(p_dest, m10, p_offset);
			float m11 = p_value.m11;
			p_offset += xde_float.serialize(p_dest, m11, p_offset);
			float m12 = p_value.m12;
			p_offset += xde_float.serialize(p_dest, m12, p_offset);
			float m13 = p_value.m13;
			p_offset += xde_float.serialize(p_dest, m13, p_offset);
			float m20 = p_value.m20;
			p_offset += xde_float.serialize(p_dest, m20, p_offset);
			float m21 = p_value.m21;
			p_offset += xde_float.serialize(p_dest, m21, p_offset);
			float m22 = p_value.m22;
			p_offset += xde_float.serialize(p_dest, m22, p_offset);
			float m23 = p_value.m23;
			p_offset += xde_float.serialize(p_dest, m23, p_offset);
			float m30 = p_value.m30;
			p_offset += xde_float.serialize(p_dest, m30, p_offset);
			float m31 = p_value.m31;
			p_offset += xde_float.serialize(p_dest, m31, p_offset);
			float m32 = p_value.m32;
			p_offset += xde_float.serialize(p_dest, m32, p_offset);
			float m33 = p_value.m33;
			p_offset += xde_float.serialize(p_dest, m33, p_offset);
            return p_offset - beginOffset;
        }
        /// <summary>
        /// Reads sixteen floats from p_offset into p_value and returns the bytes consumed; p_dest
        /// is the source buffer here, and p_value is passed by ref because Matrix4x4 is a struct,
        /// so without ref the caller would not see the result.
        /// </summary>
        static public int Deserialize(byte[] p_dest, ref Matrix4x4 p_value, int p_offset){
            var beginOffset = p_offset;
			// Each element starts at zero and is read in the same order Serialize wrote it.
			float m00 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m00, p_offset);
			float m01 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m01, p_offset);
			float m02 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m02, p_offset);
			float m03 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m03, p_offset);
			float m10 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m10, p_offset);
			float m11 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m11, p_offset);
			float m12 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m12, p_offset);
			float m13 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m13, p_offset);
			float m20 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m20, p_offset);
			float m21 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m21, p_offset);
			float m22 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m22, p_offset);
			float m23 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m23, p_offset);
			float m30 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m30, p_offset);
			float m31 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m31, p_offset);
			float m32 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m32, p_offset);
			float m33 = 0.0f;
			p_offset += xde_float.deserialize(p_dest, ref m33, p_offset);
            // Elements are assigned only after all sixteen reads, so if a read throws partway the
            // caller's matrix keeps its previous contents.
            p_value.m00 = m00;
			p_value.m01 = m01;
			p_value.m02 = m02;
			p_value.m03 = m03;
			p_value.m10 = m10;
			p_value.m11 = m11;
			p_value.m12 = m12;
			p_value.m13 = m13;
			p_value.m20 = m20;
			p_value.m21 = m21;
			p_value.m22 = m22;
			p_value.m23 = m23;
			p_value.m30 = m30;
			p_value.m31 = m31;
			p_value.m32 = m32;
			p_value.m33 = m33;
            return p_offset - beginOffset;
        }
    }
}
