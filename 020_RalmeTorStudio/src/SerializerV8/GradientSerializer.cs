/*
 * Writes a Unity Gradient as one versioned array: version, mode, the alpha key count with each
 * key's time and alpha, then the color key count with each key's time and Color. Size mirrors
 * Serialize field by field so a buffer can be sized first. Deserialize dispatches on the stored
 * version, currently only 0, to DeserializeV0, which rebuilds both key arrays and assigns them to
 * the gradient.
 */
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class GradientSerializer
    {
        /// <summary>
        /// Format version written right after the header; Deserialize accepts only 0.
        /// </summary>
        static int version = 0;

        public static int Size(Gradient value)
        {
            int size = 0;
            int itemsCount = value.alphaKeys.Length;
            int items_1 = value.colorKeys.Length;
            // The header element count is 4 scalars (version, mode and the two key counts) plus
            // two per key; with 2 alpha keys and 3 color keys it is 4 + 4 + 6 = 14.
            size += xsm_headers.headerSize3((int)((ulong)4 + ((ulong)2 * (ulong)itemsCount) + ((ulong)2 * (ulong)items_1)));
            size += xde_int.size(ref version);
            int mode = (int)value.mode;
            size += xde_int.size(ref mode);
            size += xde_int.size(ref itemsCount);
            for (int i = 0; i < itemsCount; ++i)
            {
                size += xde_float.size(ref value.alphaKeys[i].time);
                size += xde_float.size(ref value.alphaKeys[i].alpha);
            }
            size += xde_int.size(ref items_1);
            for (int i = 0; i < items_1; ++i)
            {
                size += xde_float.size(ref value.colorKeys[i].time);
                // Color keys go through the Color overload, so each key adds a four-float array
                // after its time.
                size += ColorSerializer.Size(value.colorKeys[i].color);
            }
            return size;
        }

        public static int Serialize(byte[] dest, Gradient value, int offset)
        {
            int bdebut = offset;
            int itemsCount = value.alphaKeys.Length;
            int items_1 = value.colorKeys.Length;
            offset += xsm_headers.serializeArrayHeader(dest, 4 + ((2 * itemsCount) + (2 * items_1)), offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, (int)value.mode, offset);
            offset += xde_int.serialize(dest, itemsCount, offset);

            for (int i = 0; i < itemsCount; ++i)
            {
                offset += xde_float.serialize(dest, value.alphaKeys[i].time, offset);
                offset += xde_float.serialize(dest, value.alphaKeys[i].alpha, offset);
            }
            offset += xde_int.serialize(dest, items_1, offset);

            for (int i = 0; i < items_1; ++i)
            {
                offset += xde_float.serialize(dest, value.colorKeys[i].time, offset);
                offset += ColorSerializer.Serialize(dest, value.colorKeys[i].color, offset);
            }
            return offset - bdebut;
        }

        public static int Deserialize(byte[] src, ref Gradient value, int offset)
        {
            int bdebut = offset;
            Int32 rec0 = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref rec0);
            int versionRead = -1;
            offset += xde_int.deserialize(src, ref versionRead, offset);
            // For any other version the error is logged and only the header and version bytes are
            // counted, so the rest of the gradient stays unread and value is unchanged.
            if (versionRead == 0)
            {
                offset += DeserializeV0(src, ref value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Gradient : version " + versionRead + " not supported");
            }
            return offset - bdebut;
        }

        /// <summary>
        /// Reads fields in the order Serialize wrote them; value must already refer to a Gradient,
        /// because the mode and both key arrays are assigned onto it.
        /// </summary>
        private static int DeserializeV0(byte[] src, ref Gradient value, int offset)
        {
            int bdebut = offset;
            int value_mode = 0;
            offset += xde_int.deserialize(src, ref value_mode, offset);
            value.mode = (GradientMode)value_mode;
            int itemsCount = 0;
            offset += xde_int.deserialize(src, ref itemsCount, offset);
            GradientAlphaKey[] alphaKeys_temp = new GradientAlphaKey[itemsCount];
            for (int i = 0; i < itemsCount; ++i)
            {
                offset += xde_float.deserialize(src, ref alphaKeys_temp[i].time, offset);
                offset += xde_float.deserialize(src, ref alphaKeys_temp[i].alpha, offset);
            }
            // The keys are filled into a new array and then assigned in one step; a stored count
            // of 0 assigns an empty array.
            value.alphaKeys = alphaKeys_temp;
            int items_1 = 0;
            offset += xde_int.deserialize(src, ref items_1, offset);
            GradientColorKey[] colorKeys_temp = new GradientColorKey[items_1];
            for (int i = 0; i < items_1; ++i)
            {
                offset += xde_float.deserialize(src, ref colorKeys_temp[i].time, offset);
                offset += ColorSerializer.Deserialize(src, ref colorKeys_temp[i].color, offset);
            }
            // Color keys are rebuilt the same way and assigned after the alpha keys.
            value.colorKeys = colorKeys_temp;
            return offset - bdebut;
        }

    }
}
