/*
 * Encodes Unity colors for the msgpack-style stream. A Color32 becomes a one-element array holding
 * a four-byte binary blob in a, r, g, b order, and a Color becomes a four-element array of floats
 * in r, g, b, a order. Each Size overload must add up exactly the bytes its Serialize counterpart
 * writes. Every Serialize and Deserialize returns the number of bytes it consumed, not the new
 * offset, so callers advance their own offset by the result.
 */
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class ColorSerializer
    {

        public static int Size(Color32 c)
        {
            int size = 0;
            size += xsm_headers.headerSize3(1);
            // Alpha comes first here, and Serialize and the blob branch of Deserialize use the
            // same a, r, g, b order, so all three must change together.
            byte[] temp = { c.a, c.r, c.g, c.b };
            size += xde_bin.size(ref temp);
            return size;
        }

        public static int Size(Color c)
        {
            return 0
                + xsm_headers.headerSize3(4)
                + xde_float.size(ref c.r)
                + xde_float.size(ref c.g)
                + xde_float.size(ref c.b)
                + xde_float.size(ref c.a)
                ;
        }

        public static int Serialize(byte[] dest, Color32 c, int offset)
        {
            int bdebut = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 1, offset);
            byte[] temp = { c.a, c.r, c.g, c.b };
            offset += xde_bin.serialize(dest, temp, offset);
            return offset - bdebut;
        }

        public static int Serialize(byte[] dest, Color c, int offset)
        {
            int bdebut = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 4, offset);
            offset += xde_float.serialize(dest, c.r, offset);
            offset += xde_float.serialize(dest, c.g, offset);
            offset += xde_float.serialize(dest, c.b, offset);
            offset += xde_float.serialize(dest, c.a, offset);
            return offset - bdebut;
        }

        public static int Deserialize(byte[] src, ref Color32 c, int offset)
        {
            int bdebut = offset;
            Int32 rec0 = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref rec0);
            // A header count of 4 is read as four raw bytes straight after the header; Serialize
            // in this class always writes a count of 1, and its output takes the blob branch
            // below.
            if (rec0 == 4)
            {
                c.a = src[offset++];
                c.r = src[offset++];
                c.g = src[offset++];
                c.b = src[offset++];
            }
            else
            {
                byte[] temp = new byte[4];
                offset += xde_bin.deserialize(src, ref temp, offset);
                c.a = temp[0];
                c.r = temp[1];
                c.g = temp[2];
                c.b = temp[3];
            }
            return offset - bdebut;
        }

        public static int Deserialize(byte[] src, ref Color c, int offset)
        {
            int bdebut = offset;
            Int32 rec0 = 0;
            // The header count is read but not used; four floats are always consumed, in the same
            // r, g, b, a order that Serialize writes.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref rec0);
            offset += xde_float.deserialize(src, ref c.r, offset);
            offset += xde_float.deserialize(src, ref c.g, offset);
            offset += xde_float.deserialize(src, ref c.b, offset);
            offset += xde_float.deserialize(src, ref c.a, offset);
            return offset - bdebut;
        }

    }
}
