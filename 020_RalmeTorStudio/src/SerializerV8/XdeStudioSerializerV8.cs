/*
 * Writes and reads the versioned headers that open two scene file kinds: XbfHeaderSerializer
 * handles SceneSerializer.Header and XrfHeaderSerializer handles SceneRecorder.Header. In each
 * class, Size and Serialize agree on one layout: an array header, the current format version, the
 * fields, and then the metadata through MetadataSerializer. Deserialize reads the array header and
 * the version from a list of byte chunks through the shared SceneSerializer.batchBuffer. It then
 * hands the rest to the DeserializeVn reader for that version, so headers in older layouts still
 * load. Each method returns the number of bytes it wrote or consumed.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public class XbfHeaderSerializer
    {
        /// <summary>
        /// Must count exactly what Serialize writes, in the same order: a three-entry array header,
        /// the version, the mode as an int and the metadata. If the two drift apart, a dest buffer
        /// sized from this count comes out too short or too long.
        /// </summary>
        public static int Size(SceneSerializer.Header value)
        {
            int res = 0;
            res += xsm_headers.headerSize3(3);
            res += xde_int.size(ref version);
            // The enum is copied into a local int because xde_int.size takes its argument by ref.
            int mode = (int)value.serializationMode;
            res += xde_int.size(ref mode);
            res += MetadataSerializer.Size(value.metadata);
            return res;
        }

        /// <summary>
        /// Writes the header into dest from offset and returns the bytes written; the entry count 3
        /// has to match Size and the number of values written after it.
        /// </summary>
        public static int Serialize(byte[] dest, SceneSerializer.Header value, int offset)
        {
            int initoffset = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 3, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, (int)value.serializationMode, offset);
            offset += MetadataSerializer.Serialize(dest, value.metadata, offset);
            return offset - initoffset;
        }

        /// <summary>
        /// Before each read, ComputeBatchBuffer gets the current absolute offset and, through its
        /// ref arguments, supplies the batchBuffer and localoffset that the following read uses,
        /// while offset keeps advancing in absolute terms. For example, starting at 100 with reads
        /// of 1, 1 and 25 bytes, offset ends at 127 and 27 is returned.
        /// </summary>
        public static long Deserialize(List<byte[]> src, ref SceneSerializer.Header value, long offset)
        {
            long initoffset = offset;
            int buffer = -1;
            long localoffset = 0;

            //array
            SceneSerializer.ComputeBatchBuffer(src, offset, ref buffer, ref localoffset, ref SceneSerializer.batchBuffer, 3, 0);
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(SceneSerializer.batchBuffer, (int)localoffset, ref arraySize);

            //version
            SceneSerializer.ComputeBatchBuffer(src, offset, ref buffer, ref localoffset, ref SceneSerializer.batchBuffer, 3, 0);
            // This local hides the static field, so the branch follows the version stored in the
            // data, not the one this class writes.
            int version = -1;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref version, (int)localoffset);

            //data
            SceneSerializer.ComputeBatchBuffer(src, offset, ref buffer, ref localoffset, ref SceneSerializer.batchBuffer, 3, 0);
            // A header in any listed layout still parses; a new layout needs both a branch here
            // and a higher static version.
            if (version == 0)
            {
                offset += DeserializeV0(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else if (version == 2)
            {
                offset += DeserializeV2(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else
            {
                // For an unknown version, value keeps what it had and the returned count covers
                // only the array header and the version.
                Debug.LogError("Cannot deserialize Header : version " + version + " not supported");
            }

            return offset - initoffset;
        }

        /// <summary>
        /// Oldest layout: the mode is followed directly by scene contents, which are read into the
        /// XdeScene found in the open Unity scene, so the returned count includes those scene
        /// bytes.
        /// </summary>
        private static int DeserializeV0(byte[] src, ref SceneSerializer.Header value, int offset)
        {
            int initoffset = offset;

            int mode = 0;
            offset += xde_int.deserialize(src, ref mode, offset);
            value.serializationMode = (SceneSerializer.SerializationMode)mode;

            //create scene and its contents

            XdeScene scene = GameObject.FindObjectOfType<XdeScene>();
            XdeSceneSerializer ssz = new XdeSceneSerializer();
            offset += ssz.Deserialize(src, scene, offset);

            return offset - initoffset;
        }

        /// <summary>
        /// Version 1 carries only the mode; value.metadata keeps whatever it held.
        /// </summary>
        private static int DeserializeV1(byte[] src, ref SceneSerializer.Header value, int offset)
        {
            int initoffset = offset;

            int mode = 0;
            offset += xde_int.deserialize(src, ref mode, offset);
            value.serializationMode = (SceneSerializer.SerializationMode)mode;

            return offset - initoffset;
        }

        /// <summary>
        /// Matches the current Serialize layout: the mode, then the metadata.
        /// </summary>
        private static int DeserializeV2(byte[] src, ref SceneSerializer.Header value, int offset)
        {
            int initoffset = offset;

            int mode = 0;
            offset += xde_int.deserialize(src, ref mode, offset);
            value.serializationMode = (SceneSerializer.SerializationMode)mode;
            offset += MetadataSerializer.Deserialize(src, ref value.metadata, offset);

            return offset - initoffset;
        }

        /// <summary>
        /// Format version stamped by Serialize and counted by Size.
        /// </summary>
        static int version = 2;
    }

    public class XrfHeaderSerializer
    {
        /// <summary>
        /// Five array entries, in the order Serialize writes them: version, frameSize, numFrames,
        /// duration and metadata.
        /// </summary>
        public static int Size(SceneRecorder.Header value)
        {
            int res = 0;
            res += xsm_headers.headerSize3(5);
            res += xde_int.size(ref version);
            res += xde_int.size(ref value.frameSize);
            res += xde_int.size(ref value.numFrames);
            res += xde_float.size(ref value.duration);
            res += MetadataSerializer.Size(value.metadata);
            return res;
        }

        public static int Serialize(byte[] dest, SceneRecorder.Header value, int offset)
        {
            int initoffset = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 5, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, value.frameSize, offset);
            offset += xde_int.serialize(dest, value.numFrames, offset);
            offset += xde_float.serialize(dest, value.duration, offset);
            offset += MetadataSerializer.Serialize(dest, value.metadata, offset);
            return offset - initoffset;
        }

        /// <summary>
        /// Same chunked reading as the Xbf header, with five recognised layouts; on an unknown
        /// version only the array header and the version are consumed.
        /// </summary>
        public static long Deserialize(List<byte[]> src, ref SceneRecorder.Header value, long offset)
        {
            long initoffset = offset;
            int buffer = -1;
            long localoffset = 0;

            //array
            SceneSerializer.ComputeBatchBuffer(src, offset, ref buffer, ref localoffset, ref SceneSerializer.batchBuffer, 3, 0);
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(SceneSerializer.batchBuffer, (int)localoffset, ref arraySize);

            //version
            SceneSerializer.ComputeBatchBuffer(src, offset, ref buffer, ref localoffset, ref SceneSerializer.batchBuffer, 3, 0);
            int version = -1;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref version, (int)localoffset);

            //data
            SceneSerializer.ComputeBatchBuffer(src, offset, ref buffer, ref localoffset, ref SceneSerializer.batchBuffer, 3, 0);
            if (version == 0)
            {
                offset += DeserializeV0(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else if (version == 2)
            {
                offset += DeserializeV2(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else if (version == 3)
            {
                offset += DeserializeV3(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else if (version == 4)
            {
                offset += DeserializeV4(SceneSerializer.batchBuffer, ref value, (int)localoffset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Header : version " + version + " not supported");
            }

            return offset - initoffset;
        }

        private static int DeserializeV0(byte[] src, ref SceneRecorder.Header value, int offset)
        {
            int initoffset = offset;

            offset += xde_int.deserialize(src, ref value.frameSize, offset);
            // Versions 0 to 3 store no frame count or duration, so both are set to -1 rather than
            // left as they were.
            value.numFrames = -1;
            value.duration = -1;

            return offset - initoffset;
        }

        private static int DeserializeV1(byte[] src, ref SceneRecorder.Header value, int offset)
        {
            int initoffset = offset;

            offset += xde_int.deserialize(src, ref value.frameSize, offset);
            value.numFrames = -1;
            value.duration = -1;

            //listblocks
            int listblocksize = 0;
            // The block list is a count followed by that many ints; reading them moves offset past
            // the list so the returned size stays correct, and the values go only into a local
            // list.
            offset += xde_int.deserialize(src, ref listblocksize, offset);
            List<int> listblocks = new List<int>();
            for (int i = 0; i < listblocksize; i++)
            {
                int elem = 0;
                offset += xde_int.deserialize(src, ref elem, offset);
                listblocks.Add(elem);
            }

            return offset - initoffset;
        }

        /// <summary>
        /// Same bytes as version 0: frameSize only.
        /// </summary>
        private static int DeserializeV2(byte[] src, ref SceneRecorder.Header value, int offset)
        {
            int initoffset = offset;

            offset += xde_int.deserialize(src, ref value.frameSize, offset);
            value.numFrames = -1;
            value.duration = -1;

            return offset - initoffset;
        }

        /// <summary>
        /// Adds metadata after frameSize; numFrames and duration still get -1.
        /// </summary>
        private static int DeserializeV3(byte[] src, ref SceneRecorder.Header value, int offset)
        {
            int initoffset = offset;

            offset += xde_int.deserialize(src, ref value.frameSize, offset);
            value.numFrames = -1;
            value.duration = -1;
            offset += MetadataSerializer.Deserialize(src, ref value.metadata, offset);

            return offset - initoffset;
        }

        /// <summary>
        /// Current layout, matching Serialize: frameSize, numFrames, duration, then metadata.
        /// </summary>
        private static int DeserializeV4(byte[] src, ref SceneRecorder.Header value, int offset)
        {
            int initoffset = offset;

            offset += xde_int.deserialize(src, ref value.frameSize, offset);
            offset += xde_int.deserialize(src, ref value.numFrames, offset);
            offset += xde_float.deserialize(src, ref value.duration, offset);
            offset += MetadataSerializer.Deserialize(src, ref value.metadata, offset);

            return offset - initoffset;
        }

        /// <summary>
        /// Format version written by Serialize; Deserialize reads versions 0 through 4.
        /// </summary>
        static int version = 4;
    }
}
