/*
 * Writes and reads one recorded frame as a versioned array holding the timestamp, the number of
 * per-target serializers, and each serializer's own payload in list order. Reading works on bytes
 * split across several buffers, addressed by a long global offset. Before each scalar read,
 * SceneSerializer.ComputeBatchBuffer is given that offset and updates the static batch id, the
 * position inside the batch and SceneSerializer.batchBuffer, which the read then uses.
 * DeserializeMode picks what is done with the payload: replay into the scene, prepare a replay,
 * read only the timestamp, or collect a Type-to-int dictionary per target into Infos.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using xde_types;
using RalmeTor.Studio.Serializer;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XrfFrameSerializer
    {
        public enum DeserializeMode
        {
            REPLAY,
            TIMESTAMP,
            INIT_REPLAY,
            INFOS
        }
        static int version = 0;

        /// <summary>
        /// Consumes the entries of targets the current scene lacks, and every entry in INFOS mode,
        /// so the offset still advances past entries no scene serializer handles.
        /// </summary>
        static ComponentListSerializer dummySerializer = new ComponentListSerializer();

        /// <summary>
        /// Filled in INFOS mode with one copy of the dummy serializer's Infos per target, in file
        /// order; it is cleared at the start of each such frame.
        /// </summary>
        static List<Dictionary<Type, int>> infos = new List<Dictionary<Type, int>>();

        public static List<Dictionary<Type, int>> Infos { get { return infos; } }

        /// <summary>
        /// Batch position kept between calls and shared by every read in this class; both fields
        /// are passed by ref to ComputeBatchBuffer, and Deserialize resets the id to -1 when init
        /// is true.
        /// </summary>
        static int deserializingBatchId = -1;
        static long deserializingBatchOffset = 0;
        public static long Size(SceneRecorder.Frame value)
        {
            long size = 0;
            int serializersCount = value.serializers.Count;
            // The header count is 3 (version, timestamp, count) plus one per serializer; each
            // serializer's byte count is the Key of the pair its Size returns.
            size += xsm_headers.headerSize3((int)((ulong)3 + (ulong)serializersCount));
            size += xde_int.size(ref version);
            size += xde_float.size(ref value.timestamp);
            size += xde_int.size(ref serializersCount);

            for (int id = 0; id < serializersCount; ++id)
            {
                size += value.serializers[id].Size().Key;
            }

            return size;
        }

        public static int Serialize(byte[] dest, SceneRecorder.Frame value, int offset)
        {
            int bdebut = offset;

            int serializersCount = value.serializers.Count;
            offset += xsm_headers.serializeArrayHeader(dest, 3 + serializersCount, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_float.serialize(dest, value.timestamp, offset);
            offset += xde_int.serialize(dest, serializersCount, offset);
            for (int id = 0; id < serializersCount; ++id)
            {
                offset += value.serializers[id].Serialize(dest, offset);
            }

            return offset - bdebut;
        }

        public static long Deserialize(List<byte[]> src, SceneRecorder.Frame value, long offset, DeserializeMode mode, bool lookForInactiveGOs = true, bool init = true)
        {
            // With init false, the batch id left by the previous call is kept.
            if (init) deserializingBatchId = -1;

            long bdebut = offset;
            {
                SceneSerializer.ComputeBatchBuffer(src, offset, ref deserializingBatchId, ref deserializingBatchOffset, ref SceneSerializer.batchBuffer, 3, 0);
                Int32 rec2_0 = 0;
                offset += xsm_headers.deserializeArrayHeader(SceneSerializer.batchBuffer, (int)deserializingBatchOffset, ref rec2_0);
            }

            {
                SceneSerializer.ComputeBatchBuffer(src, offset, ref deserializingBatchId, ref deserializingBatchOffset, ref SceneSerializer.batchBuffer, 3, 0);
                int rec2_1 = -1;
                offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref rec2_1, (int)deserializingBatchOffset);

                // Other versions are logged and only the header and version bytes are counted,
                // leaving the frame body unread.
                if (rec2_1 == 0)
                {
                    offset += DeserializeV0(src, value, offset, mode, lookForInactiveGOs);
                }
                else
                {
                    Debug.LogError("Cannot deserialize Frame : version " + rec2_1 + " not supported");
                }
            }

            return offset - bdebut;
        }

        private static long DeserializeV0(List<byte[]> src, SceneRecorder.Frame value, long offset, DeserializeMode mode, bool lookForInactiveGOs)
        {
            long bdebut = offset;
            SceneSerializer.ComputeBatchBuffer(src, offset, ref deserializingBatchId, ref deserializingBatchOffset, ref SceneSerializer.batchBuffer, 3, 0);
            float timestamp = 0f;
            offset += xde_float.deserialize(SceneSerializer.batchBuffer, ref timestamp, (int)deserializingBatchOffset);

            // value may be null in TIMESTAMP and INFOS modes; REPLAY and INIT_REPLAY index
            // value.serializers and need a frame.
            if (value != null)
            {
                value.timestamp = timestamp;
            }

            // TIMESTAMP stops after the timestamp, so the returned length leaves out the
            // serializer entries.
            if (mode == DeserializeMode.TIMESTAMP)
            {
                return offset - bdebut;
            }

            if (mode == DeserializeMode.INFOS)
            {
                infos.Clear();
            }
            SceneSerializer.ComputeBatchBuffer(src, offset, ref deserializingBatchId, ref deserializingBatchOffset, ref SceneSerializer.batchBuffer, 3, 0);
            int serializersCount = 0;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, ref serializersCount, (int)deserializingBatchOffset);

            // A count mismatch is only logged: extra file entries go to the dummy serializer
            // below, and scene serializers past the file's count receive nothing.
            if (value != null && value.serializers.Count != serializersCount)
            {
                Debug.Log("Record file and current scene dont have the same number of targets: " + serializersCount + " in the file versus " + value.serializers.Count + " in the scene.");
            }

            for (int id = 0; id < serializersCount; ++id)
            {
                if (mode == DeserializeMode.REPLAY)
                {
                    if (id < value.serializers.Count)
                    {
                        offset += value.serializers[id].Replay(src, offset);
                    }
                    else
                    {
                        offset += dummySerializer.Replay(src, offset);
                    }
                }
                else if (mode == DeserializeMode.INIT_REPLAY)
                {
                    if (id < value.serializers.Count)
                    {
                        offset += value.serializers[id].InitReplay(value.serializers[id].RootObject, value.serializers[id].Serializers, src, offset, lookForInactiveGOs);
                    }
                    else
                    {
                        offset += dummySerializer.InitReplay(null, null, src, offset, true);
                    }
                }
                else if (mode == DeserializeMode.INFOS)
                {
                    offset += dummySerializer.ComputeInfos(src, offset);
                    // A copy is stored because dummySerializer, and with it its Infos, is reused
                    // for the next target.
                    infos.Add(new Dictionary<Type, int>(dummySerializer.Infos));
                }
            }

            return offset - bdebut;
        }
    } //end class XrfFrameSerializer
}
