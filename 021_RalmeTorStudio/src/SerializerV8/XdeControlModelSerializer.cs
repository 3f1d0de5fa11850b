/*
 * Saves an XdeControlModel as a three-element msgpack array: a version, the root body's component
 * ID and the useGravity flag. Size, Serialize and Deserialize walk those elements in that order.
 */
using UnityEngine;
using RalmeTor.Control;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeControlModelSerializer : ComponentSerializer<XdeControlModel>
    {
        static int version = 0;

        public override int Size(XdeControlModel model)
        {
            int size = 0;
            // The header is sized for 3 elements to match the three values written after it, so a
            // change in element count must change both this line and the Serialize header.
            size += xsm_headers.headerSize3(3);
            
            size += xde_types.xde_int.size(ref version);
            size += ComponentIdSerializer.Size<RalmeTor.Core.XdeRigidBody>(model.rootBody);
            size += xde_types.xde_bool.size(ref model.useGravity);

            return size;
        }

        public override int Serialize(byte[] dest, XdeControlModel model, int offset)
        {
            int origin = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 3, offset);
            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize(dest, model.rootBody, offset);
            offset += xde_types.xde_bool.serialize(dest, model.useGravity, offset);

            return offset - origin;
        }

        public override int Deserialize(byte[] src, XdeControlModel model, int offset)
        {
            int origin = offset;

            int array_qt = 0;
            // The element count is read into array_qt only to move past the header, and the fields
            // are then read by position.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref array_qt);
            
            int buffer_version = 0;
            offset += xde_types.xde_int.deserialize(src, ref buffer_version, offset);

            if (buffer_version == 0)
                offset += DeserializeV0(src, model, offset);
            else
            {
                Debug.LogError("Cannot deserialize XdeControlModel : version " + buffer_version + " not supported");
            }

            return offset - origin;
        }

        private static int DeserializeV0(byte[] src, XdeControlModel model, int offset)
        {
            int origin = offset;
            offset += ComponentIdSerializer.Deserialize(src, ref model.rootBody, offset);
            // UpdateBodies runs right after rootBody is set and before useGravity is read. It
            // therefore sees the new root body but still the old useGravity value.
            model.UpdateBodies();
            offset += xde_types.xde_bool.deserialize(src, ref model.useGravity, offset);

            return offset - origin;
        }
    }
}
