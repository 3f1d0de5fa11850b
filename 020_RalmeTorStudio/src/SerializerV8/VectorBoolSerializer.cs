/*
 * Encodes a bool array as header, version, count, then one bool per element. Deserialize checks
 * the version and lets DeserializeV0 replace the caller's array with a new one of the stored
 * length.
 */
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class VectorBoolSerializer
    {
        static int version = 0;

        public static int Size(bool[] value)
        {
            int size = 0;
            int valueCount = value.Length;
            // The header count is 2 (version and count) plus one per element, so a 3-element array
            // gives 5.
            size += xsm_headers.headerSize3((int)((ulong)2 + (ulong)valueCount));
            size += xde_int.size(ref version);
            size += xde_int.size(ref valueCount);
            // Each element's size is added separately rather than multiplied from the first.
            for (int i = 0; i < valueCount; ++i)
            {
                size += xde_bool.size(ref value[i]);
            }
            return size;
        }

        public static int Serialize(byte[] dest, bool[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = value.Length;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + valueCount, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, valueCount, offset);

            for (int i = 0; i < valueCount; ++i)
            {
                offset += xde_bool.serialize(dest, value[i], offset);
            }
            return offset - bdebut;
        }

        public static int Deserialize(byte[] src, ref bool[] value, int offset)
        {
            int bdebut = offset;
            Int32 rec0 = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref rec0);
            int versionRead = -1;
            offset += xde_int.deserialize(src, ref versionRead, offset);
            // Only version 0 is read; for any other version the error is logged, value is left as
            // it was, and just the header and version bytes are counted.
            if (versionRead == 0)
            {
                offset += DeserializeV0(src, ref value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize bool[] : version " + versionRead + " not supported");
            }
            return offset - bdebut;
        }

        private static int DeserializeV0(byte[] src, ref bool[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = 0;
            offset += xde_int.deserialize(src, ref valueCount, offset);
            // The caller's array is replaced through ref, and a stored count of 0 produces an
            // empty array, not null.
            value = new bool[valueCount];
            for (int i = 0; i < valueCount; ++i)
            {
                offset += xde_bool.deserialize(src, ref value[i], offset);
            }
            return offset - bdebut;
        }

    }
}
