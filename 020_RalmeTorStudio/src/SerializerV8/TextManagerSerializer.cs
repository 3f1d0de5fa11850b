/*
 * Stores a TextManager's text component reference and its minValue and maxValue floats as a
 * four-element array led by the format version, and restores them in the same order. Only version
 * 0 exists, so Size, Serialize and DeserializeV0 share one member order that must stay in step.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using xde_types;
    using UnityEngine;
    using xsm.serialization.msgpack;
    using UnityEngine.UI;
    using RalmeTor.Studio;

    /// <summary>
    /// <see cref="TextManager"></see> Serialiser
    /// </summary>
    public class TextManagerSerializer : ComponentSerializer<TextManager>
    {
        /// <summary>
        /// Format version written on save. It is a variable because xde_int.size takes it by ref.
        /// </summary>
        static int version = 0;

        public override int Size(TextManager textManager)
        {
            // Size counts a header for four elements (version, text, min, max), then each value's
            // encoded length.
            int size = 0;

            // header
            size += xsm_headers.headerSize3(4);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += ComponentIdSerializer.Size(textManager.text);
            size += xde_float.size(ref textManager.minValue);
            size += xde_float.size(ref textManager.maxValue);

            return size;
        }

        public override int Serialize(byte[] dest, TextManager textManager, int offset)
        {
            int firstOffset = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 4, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += ComponentIdSerializer.Serialize(dest, textManager.text, offset);
            // minValue is written before maxValue. DeserializeV0 reads them in that order, so
            // swapping one side alone swaps the two values on load.
            offset += xde_float.serialize(dest, textManager.minValue, offset);
            offset += xde_float.serialize(dest, textManager.maxValue, offset);

            return offset - firstOffset;
        }

        public override int Deserialize(byte[] src, TextManager textManager, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            // This local shadows the static field and holds the version read from the stream.
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, textManager, offset);
            }
            else
            {
                // An unsupported version reads no members, and the returned count covers only the
                // header and the version.
                Debug.LogError("Cannot deserialize TextManager : version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, TextManager textManager, int offset)
        {
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref textManager.text, offset);
            // The floats are read straight into the component's fields after the text reference,
            // matching Serialize.
            offset += xde_float.deserialize(src, ref textManager.minValue, offset);
            offset += xde_float.deserialize(src, ref textManager.maxValue, offset);

            return offset - firstOffset;
        }
    }
}
