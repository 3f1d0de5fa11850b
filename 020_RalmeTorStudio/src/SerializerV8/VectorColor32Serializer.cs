/*
 * Encodes a Color32 array as header, version, count, then each color through ColorSerializer's
 * Color32 overload. Deserialize accepts version 0 only, and DeserializeV0 replaces the caller's
 * array with one of the stored length.
 */
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class VectorColor32Serializer
    {
        static int version = 0;

        public static int Size(Color32[] value)
        {
            int size = 0;
            int valueCount = value.Length;
            // The header count is version plus count plus one per color: 4 colors give 6.
            size += xsm_headers.headerSize3((int)((ulong)2 + (ulong)valueCount));
            size += xde_int.size(ref version);
            size += xde_int.size(ref valueCount);
            if (valueCount > 0)
            {
                // Multiplies the first color's size by the count, so it relies on every Color32
                // encoding to the same length; the guard keeps value[0] from being read on an
                // empty array.
                size += valueCount * ColorSerializer.Size((value[0]));
            }
            return size;
        }

        public static int Serialize(byte[] dest, Color32[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = value.Length;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + valueCount, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, valueCount, offset);

            for (int i = 0; i < valueCount; ++i)
            {
                offset += ColorSerializer.Serialize(dest, value[i], offset);
            }
            return offset - bdebut;
        }

        public static int Deserialize(byte[] src, ref Color32[] value, int offset)
        {
            int bdebut = offset;
            Int32 rec0 = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref rec0);
            int versionRead = -1;
            offset += xde_int.deserialize(src, ref versionRead, offset);
            // Any other version is logged, value is left unchanged, and only the header and
            // version bytes are counted.
            if (versionRead == 0)
            {
                offset += DeserializeV0(src, ref value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Color32[] : version " + versionRead + " not supported");
            }
            return offset - bdebut;
        }

        private static int DeserializeV0(byte[] src, ref Color32[] value, int offset)
        {
            int bdebut = offset;
            int valueCount = 0;
            offset += xde_int.deserialize(src, ref valueCount, offset);
            // The caller's array is replaced through ref; a count of 0 yields an empty array.
            value = new Color32[valueCount];
            for (int i = 0; i < valueCount; ++i)
            {
                // Each element is read by ColorSerializer, which accepts both the blob layout and
                // the four-raw-byte layout.
                offset += ColorSerializer.Deserialize(src, ref value[i], offset);
            }
            return offset - bdebut;
        }

    }
}
