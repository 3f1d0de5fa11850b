/*
 * Stores a recorder component's record timestamp and dropped-frame count after a version, in a
 * three-element msgpack array. The data is read back for version 0 only. On read, the stored
 * timestamp is assigned to DesiredReplayTimestamp. The dropped-frame count is consumed so the
 * offset stays in step with Serialize.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Studio;
using RalmeTor.Assembly;
using RalmeTor.Robots;


namespace RalmeTor.Studio.SerializerV8
{
    public class ZedRecorderRecorder : ComponentSerializer<ZedRecorder> 
    {
   
        static int version = 0;


        public override int Size(ZedRecorder comp)
        {

            int size = 0;
            // Three elements: the version, the timestamp float and the dropped-frame uint32.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(3);
            // version
            size += xde_int.size(ref version);

            // record timestamp
            float t = comp.RecordTimestamp;

            size += xde_float.size(ref t);

            // dropped frames
            uint rdf = comp.RecordDroppedFrames;
            // Dropped frames use the unsigned 32-bit encoding, so Size, Serialize and the reader
            // must all use xde_uint32 for this value.
            size += xde_uint32.size(ref rdf);
          

            return size;
        }

        public override int Serialize(byte[] dest, ZedRecorder comp, int offset)
        {
            int start = offset;
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 3, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // record timestamp

            offset += xde_float.serialize(dest, comp.RecordTimestamp, offset);

            offset += xde_uint32.serialize(dest, comp.RecordDroppedFrames, offset);


            return offset - start;

        }

        public override int Deserialize(byte[] src, ZedRecorder comp, int offset)
        {
            int start = offset;

            int size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

            // version
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else

            {
                // Unknown versions are logged and nothing past the version is read.
                Debug.LogError("Cannot deserialize ZedRecorder : version " + version + " not supported");
            }

            return offset - start;

        }

        static int DeserializeV0(byte[] src, ZedRecorder comp, int offset)
        {
            int start = offset;
            // record timestamp
            float tm = 0;
            offset += xde_float.deserialize(src, ref tm, offset);
            

            // The recorded time goes to DesiredReplayTimestamp, not to RecordTimestamp, which is
            // the property Serialize reads.
            comp.DesiredReplayTimestamp = tm;

            // dropped frames

            uint dp = 0;
            // Read so that the returned count reaches the end of the array.
            offset += xde_uint32.deserialize(src, ref dp, offset);
            


            return offset - start;
        }
    }
    
}
