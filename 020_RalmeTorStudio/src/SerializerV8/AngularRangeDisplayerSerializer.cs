/*
 * Converts an AngularRangeDisplayer to and from a byte array holding a two-element msgpack array:
 * the format version, then the joint reference. Size must report exactly the bytes Serialize
 * writes, so a caller can allocate the buffer first. Deserialize reads the version back and hands
 * the rest to the matching per-version reader.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using xde_types;
    using UnityEngine;
    using xsm.serialization.msgpack;
    using RalmeTor.Studio;
    using RalmeTor.Core;

    /// <summary>
    /// <see cref="AngularRangeDisplayer"></see> Serialiser
    /// </summary>
    public class AngularRangeDisplayerSerializer : ComponentSerializer<AngularRangeDisplayer>
    {
        /// <summary>
        /// Format version stamped on every save. It is passed by ref to xde_int.size, so it has to
        /// be a variable rather than a const.
        /// </summary>
        static int version = 0;

        public override int Size(AngularRangeDisplayer displayer)
        {
            int size = 0;

            // header
            size += xsm_headers.headerSize3(2);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += ComponentIdSerializer.Size(displayer.joint);

            return size;
        }

        public override int Serialize(byte[] dest, AngularRangeDisplayer displayer, int offset)
        {
            int firstOffset = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 2, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += ComponentIdSerializer.Serialize(dest, displayer.joint, offset);

            return offset - firstOffset;
        }

        public override int Deserialize(byte[] src, AngularRangeDisplayer displayer, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            // The element count goes into arraySize only so the offset steps past the header.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, displayer, offset);
            }
            else
            {
                // An unknown version reads no members, so the returned count covers only the
                // header and the version.
                Debug.LogError("Cannot deserialize AngularRangeDisplayer : version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, AngularRangeDisplayer displayer, int offset)
        {
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref displayer.joint, offset);

            // Init runs only after the joint reference is restored, so it works from the loaded
            // joint.
            displayer.Init();

            return offset - firstOffset;
        }
    }
}
