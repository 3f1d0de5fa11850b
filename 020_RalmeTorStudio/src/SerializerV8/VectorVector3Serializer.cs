/*
 * Encodes a Vector3 array as header, version, count, then each vector through xde_vector3f.
 * Deserialize checks for version 0, and DeserializeV0 replaces the caller's array with a new one
 * of the stored length.
 */
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class VectorVector3Serializer
    {
        static int version = 0;

        public static int Size(Vector3[] value)
        {
            int size = 0;
            int valueCount = value.Length;
            // The header count is version plus count plus one per vector: 5 vectors give 7.
            size += xsm_headers.headerSize3((int)((ulong)2 + (ulong)valueCount));
            size += xde_int.size(ref version);
            size += xde_int.size(ref valueCount);
            if (valueCount > 0)
            {
                // Uses the first vector's size times the count, relying on every Vector3 encoding
                // to the same length; the guard keeps value[0] from being read when the array is
                // empty.
                size += valueCount * xde_vector3f.size(ref value[0]);
            }
            return size;
        }

        public static int Serialize(byte[] dest, Vector3[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = value.Length;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + valueCount, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, valueCount, offset);

            for (int i = 0; i < valueCount; ++i)
            {
                offset += xde_vector3f.serialize(dest, value[i], offset);
            }
            return offset - bdebut;
        }

        public static int Deserialize(byte[] src, ref Vector3[] value, int offset)
        {
            int bdebut = offset;
            Int32 rec0 = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref rec0);
            int versionRead = -1;
            offset += xde_int.deserialize(src, ref versionRead, offset);
            // Other versions are logged; value is left unchanged and only the header and version
            // bytes are counted.
            if (versionRead == 0)
            {
                offset += DeserializeV0(src, ref value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Vector3[] : version " + versionRead + " not supported");
            }
            return offset - bdebut;
        }

        private static int DeserializeV0(byte[] src, ref Vector3[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = 0;
            offset += xde_int.deserialize(src, ref valueCount, offset);
            // A stored count of 0 yields an empty array rather than null.
            value = new Vector3[valueCount];
            for (int i = 0; i < valueCount; ++i)
            {
                offset += xde_vector3f.deserialize(src, ref value[i], offset);
            }
            return offset - bdebut;
        }

    }
}
