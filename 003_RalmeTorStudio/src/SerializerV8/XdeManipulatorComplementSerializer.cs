/*
 * Stores a manipulator complement as a seven-element msgpack array. The elements are version,
 * robot configuration id, manipulator type, camera type, camera index, description and camera
 * frame. Enum fields are written as ints and cast back on read. Size, Serialize and DeserializeV0
 * must keep this order in step. Only version 0 is accepted.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Studio;
namespace RalmeTor.Studio.SerializerV8
{
    public class XdeManipulatorComplementSerializer : ComponentSerializer<XdeManipulatorComplement>
    {
     
        static int version = 0;


        public override int Size(XdeManipulatorComplement comp)
        {

            int size = 0;
            // Seven elements: the version plus the six values below.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(7);
            // version
            size += xde_int.size(ref version);

            // transform
            size += ComponentIdSerializer.Size(comp.robotConfiguration);
            // Enums are converted to int so they share the xde_int encoding; the stored number is
            // the enum's underlying value.
            int type = (int)comp.type;
            // type
            size += xde_int.size(ref type);
            int camtype = (int)comp.cameraType;
            size += xde_int.size(ref camtype);
            size += xde_int.size(ref comp.cameraIndex);
            size += xde_string.size(ref comp.description);
            int camframe = (int)comp.cameraFrame;
            size += xde_int.size(ref camframe);
          

            return size;
        }

        public override int Serialize(byte[] dest, XdeManipulatorComplement comp, int offset)
        {
            int start = offset;
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 7, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // comp
            offset += ComponentIdSerializer.Serialize(dest, comp.robotConfiguration, offset);


            int type = (int)comp.type;
            offset += xde_int.serialize(dest, type, offset);

            int camType = (int)comp.cameraType;
            offset += xde_int.serialize(dest, camType, offset);
            offset += xde_int.serialize(dest, comp.cameraIndex, offset);
            offset += xde_string.serialize(dest, comp.description, offset);

            int camFrameType = (int)comp.cameraFrame;
            offset += xde_int.serialize(dest, camFrameType, offset);

            return offset - start;

        }

        public override int Deserialize(byte[] src, XdeManipulatorComplement comp, int offset)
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
                // Unknown versions log the runtime type name and read nothing further.
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + version + " not supported");
            }

            return offset - start;

        }

        static int DeserializeV0(byte[] src, XdeManipulatorComplement comp, int offset)
        {
            int start = offset;


            // comp
            offset += ComponentIdSerializer.Deserialize(src, ref comp.robotConfiguration, offset);

            int type = 0;
            offset += xde_int.deserialize(src, ref type, offset);
            // In C#, casting an int to an enum keeps any numeric value, even one with no named
            // member, so the stored number comes back unchanged.
            comp.type = (ManipulatorManager.MANIPULATOR_TYPE)type;

            int camType = 0;
            offset += xde_int.deserialize(src, ref camType, offset);
            comp.cameraType = (XdeManipulatorComplement.CAMERA_TYPE)camType;
            // cameraIndex and description are fields, so they are filled in place through ref.
            offset += xde_int.deserialize(src, ref comp.cameraIndex, offset);
            offset += xde_string.deserialize(src, ref comp.description, offset);

            int camFrameType = 0;
            offset += xde_int.deserialize(src, ref camFrameType, offset);
            comp.cameraFrame = (XdeManipulatorComplement.CAMERA_FRAME)camFrameType;

            return offset - start;
        }
    }


}
