/*
 * Encodes an int array as header, version, count, then each element reinterpreted as uint and
 * written through xde_uint32. DeserializeV0 reverses the cast so the signed values come back.
 * Size, Serialize and Deserialize share the same element order and a header count of 2 plus the
 * element count.
 */
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class VectorFixedIntSerializer
    {
        static int version = 0;

        public static int Size(int[] value)
        {
            int size = 0;
            int valueCount = value.Length;
            size += xsm_headers.headerSize3((int)((ulong)2 + (ulong)valueCount));
            size += xde_int.size(ref version);
            size += xde_int.size(ref valueCount);
            // The guard keeps value[0] from being read on an empty array.
            if (valueCount > 0)
            {
                // xde_uint32 is fixed width, so every element takes the size of the first.
                uint firstValue = (uint)value[0];
                size += valueCount * xde_uint32.size(ref firstValue);
            }
            return size;
        }

        public static int Serialize(byte[] dest, int[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = value.Length;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + valueCount, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, valueCount, offset);

            for (int i = 0; i < valueCount; ++i)
            {
                // The cast keeps the bit pattern, so -1 is written as 4294967295.
                offset += xde_uint32.serialize(dest, (uint)value[i], offset);
            }
            return offset - bdebut;
        }

        public static int Deserialize(byte[] src, ref int[] value, int offset)
        {
            int bdebut = offset;
            Int32 rec0 = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref rec0);
            int versionRead = -1;
            offset += xde_int.deserialize(src, ref versionRead, offset);
            // Other versions are logged and value is left unchanged; only the header and version
            // bytes are counted.
            if (versionRead == 0)
            {
                offset += DeserializeV0(src, ref value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize int[] : version " + versionRead + " not supported");
            }
            return offset - bdebut;
        }

        private static int DeserializeV0(byte[] src, ref int[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = 0;
            offset += xde_int.deserialize(src, ref valueCount, offset);
            // Replaces the caller's array through ref; a count of 0 gives an empty array.
            value = new int[valueCount];
            for (int i = 0; i < valueCount; ++i)
            {
                UInt32 tempValue = 0;
                offset += xde_uint32.deserialize(src, ref tempValue, offset);
                // Casting back restores the sign in the default unchecked context, so 4294967295
                // becomes -1 again.
                value[i] = (int)tempValue;
            }
            return offset - bdebut;
        }

    }
}
