/*
 * Writes and reads one assembly interest point component as a flat byte sequence, so a scene can
 * be saved and rebuilt. Saving takes two passes per component: SizeType and SerializeType record
 * which component class it is, and Size and Serialize record its fields in the same order. Loading
 * runs in reverse: Create reads the class id and adds the matching component to the GameObject,
 * then Deserialize fills its fields. Part references are saved as GameObject instance IDs and
 * mapped back to the rebuilt objects through SceneSerializer.oldUidToNewGO.
 * GameObjectSerializer.deserializedVersion 0 marks streams that carry no class id and no field
 * block for this component.
 */
using UnityEngine;

using RalmeTor.Assembly;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public class XdeAsbIntpointSerializer : ComponentSerializer<XdeAsbInterestPoint>
    {
        /// <summary>
        /// The numeric values are what is stored in the stream, so changing them or reordering
        /// entries makes saved class ids load as the wrong component type.
        /// </summary>
        enum XdeAsbIntpointComponent
        {
            BASIC = 0,
            PART = 1,

            MAX
        };
        /// <summary>
        /// Format version written at the head of every field block; Deserialize reads only version
        /// 0.
        /// </summary>
        static int version = 0;
        /// <summary>
        /// Maps a stored class id back to the component type that Create adds; any id without a
        /// case here, MAX included, gives null.
        /// </summary>
        static System.Type GetType(XdeAsbIntpointComponent comp)
        {
            switch (comp)
            {
                case XdeAsbIntpointComponent.BASIC:
                    return typeof(XdeAsbInterestPoint);

                case XdeAsbIntpointComponent.PART:
                    return typeof(XdeAsbPart);
            }

            return null;
        }
        /// <summary>
        /// Relies on Unity's object-to-bool conversion, so only a live XdeAsbPart counts as PART
        /// and every other interest point is BASIC.
        /// </summary>
        static XdeAsbIntpointComponent GetId(XdeAsbInterestPoint intpoint)
        {
            if (intpoint as XdeAsbPart)
            {
                return XdeAsbIntpointComponent.PART;
            }

            return XdeAsbIntpointComponent.BASIC;
        }

        /// <summary>
        /// Must report exactly the byte count that SerializeType writes for the same component,
        /// since the buffer is sized from these values before writing.
        /// </summary>
        public static int SizeType(XdeAsbInterestPoint intpoint)
        {
            int intpointType = (int)GetId(intpoint);
            return xde_types.xde_int.size(ref intpointType);
        }
        public static int SerializeType(byte[] dest, XdeAsbInterestPoint intpoint, int offset)
        {
            int begining = offset;

            int intpointType = (int)GetId(intpoint);
            offset += xde_types.xde_int.serialize(dest, intpointType, offset);

            return offset - begining;
        }

        /// <summary>
        /// Returns the number of bytes consumed so the caller can advance to the next record, which
        /// is zero in the legacy branch.
        /// </summary>
        public override int Create(byte[] src, GameObject go, int offset)
        {
            int begining = offset;

            // Legacy streams store no class id, so nothing is read and a disabled XdeAsbPart is
            // added unless the object already has one.
            if(GameObjectSerializer.deserializedVersion == 0)
            {
                if (go.GetComponent<XdeAsbPart>() == null)
                {
                    go.AddComponent<XdeAsbPart>().enabled = false;
                }
            }
            else
            {
                int intpointType = -1;
                offset += xde_types.xde_int.deserialize(src, ref intpointType, offset);
                // The existence check keeps a component that is already present from being added a
                // second time.
                if (go.GetComponent(GetType((XdeAsbIntpointComponent)intpointType)) == null)
                {
                    go.AddComponent(GetType((XdeAsbIntpointComponent)intpointType));
                }
            }

            return offset - begining;
        }

        /// <summary>
        /// Adds up the same fields, in the same order and under the same conditions as Serialize; a
        /// field added to one method must be added to the other.
        /// </summary>
        public override int Size(XdeAsbInterestPoint intpoint)
        {
            int size = 0;

            size += xde_types.xde_int.size(ref version);
            size += xde_types.xde_bool.size(ref intpoint.setPartFromHierarchy);
            // -1 stands for "no part" and matches the sentinel that Serialize writes and
            // DeserializeV0 skips.
            int partGOid = -1;
            if(intpoint.part)
            {
                partGOid = intpoint.part.gameObject.GetInstanceID();
            }
            size += xde_types.xde_int.size(ref partGOid);

            // The Grabbable flag exists only for the PART class id, so its presence in the stream
            // depends on the class id written for this component.
            if(GetId(intpoint) == XdeAsbIntpointComponent.PART)
            {
                XdeAsbPart part = intpoint as XdeAsbPart;
                bool grabbable = part.Grabbable;
                size += xde_types.xde_bool.size(ref grabbable);
            }

            return size;
        }

        public override int Serialize(byte[] dest, XdeAsbInterestPoint intpoint, int offset)
        {
            int begining = offset;

            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += xde_types.xde_bool.serialize(dest, intpoint.setPartFromHierarchy, offset);
            // The instance ID is only valid for the current session; on load it serves only as a
            // key into oldUidToNewGO.
            if(intpoint.part)
            {
                offset += xde_types.xde_int.serialize(dest, intpoint.part.gameObject.GetInstanceID(), offset);
            }
            else
            {
                offset += xde_types.xde_int.serialize(dest, -1, offset);
            }

            if (GetId(intpoint) == XdeAsbIntpointComponent.PART)
            {
                XdeAsbPart part = intpoint as XdeAsbPart;
                offset += xde_types.xde_bool.serialize(dest, part.Grabbable, offset);
            }

            return offset - begining;
        }

        public override int Deserialize(byte[] src, XdeAsbInterestPoint intpoint, int offset)
        {
            // Legacy streams hold no field block for this component, so it consumes zero bytes and
            // keeps its current values.
            if (GameObjectSerializer.deserializedVersion == 0)
            {
                return 0;
            }

            int begining = offset;

            int vers = 0;
            offset += xde_types.xde_int.deserialize(src, ref vers, offset);

            // For any version other than 0 only the version int is consumed, and the error is
            // logged.
            if (vers == 0)
            {
                offset += DeserializeV0(src, intpoint, offset);
            }
            else
            {
                Debug.LogError("Deserialize XdeAsbInterestPoint : version " + vers + " not supported");
            }

            return offset - begining;
        }

        /// <summary>
        /// Field order here must match Serialize: the hierarchy flag, the part ID, and then
        /// Grabbable for parts only.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeAsbInterestPoint intpoint, int offset)
        {
            int begining = offset;
           
            offset += xde_types.xde_bool.deserialize(src, ref intpoint.setPartFromHierarchy, offset);
            int partOldGOId = 0;
            offset += xde_types.xde_int.deserialize(src, ref partOldGOId, offset);
            if (partOldGOId != -1)
            {
                // An ID missing from the map only logs a message and leaves intpoint.part as it
                // was; a mapped object without an XdeAsbPart sets part to null.
                if (SceneSerializer.oldUidToNewGO.ContainsKey(partOldGOId))
                {
                    intpoint.part = SceneSerializer.oldUidToNewGO[partOldGOId].GetComponent<XdeAsbPart>();
                }
                else
                {
                    Debug.Log("There was a missing part reference when deserializing XdeAsbInterestPoint " + intpoint.name);
                }
            }

            // The class id comes from the component that Create built, so it matches what was
            // written and the optional Grabbable field is read only when it was stored.
            if (GetId(intpoint) == XdeAsbIntpointComponent.PART)
            {
                XdeAsbPart part = intpoint as XdeAsbPart;
                bool grabbable = false;
                offset += xde_types.xde_bool.deserialize(src, ref grabbable, offset);

                part.Grabbable = grabbable;
            }

            return offset - begining;
        }
     }
}
