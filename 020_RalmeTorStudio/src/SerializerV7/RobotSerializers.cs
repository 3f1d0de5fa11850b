/*
 * Converts three device and manipulator components to and from a flat byte buffer, with one
 * serializer class per component type. Each class writes a leading version int and then its fields
 * in a fixed order. Size must add up exactly the bytes Serialize writes, because callers size the
 * destination buffer from it before serializing. Deserialize reads the version back and passes
 * control to the DeserializeVn reader for that version, whose read order must match what that
 * version wrote. References to other scene objects are stored as ids, written either from
 * GetInstanceID or by ComponentIdSerializer, and ComponentIdSerializer resolves them on load.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Core;
using RalmeTor.Core.Device;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    /// <summary>
    /// Record layout: version, userId, the device type as an int, trackerId, then the id of the
    /// base frame's GameObject.
    /// </summary>
    public class OpenVRTransformSerializer : ComponentSerializer<OpenVRTransform>
    {
        /// <summary>
        /// This value is written as the first int of every record. When the layout changes, raise
        /// it and add a matching branch in Deserialize. It is a field rather than a literal only
        /// because xde_int.size takes its argument by ref.
        /// </summary>
        private static int version = 0;

        public override int Size(OpenVRTransform comp)
        {
            // Adds each field's size in the same order that Serialize writes them. For example, if
            // xde_int.size reported 4 bytes, the five ints of this record would total 20 bytes.
            var size = 0 + xde_int.size(ref version) + xde_int.size(ref comp.userId);
            // The enum is copied into an int local because a cast expression cannot be passed by
            // ref.
            var typeInt = (int)comp.type;
            size += xde_int.size(ref typeInt) + xde_int.size(ref comp.trackerId);
            
            // A value of -1 marks a missing base frame. This expression must stay identical to the
            // one in Serialize so the computed size matches the written bytes.
            var parentId = comp.baseFrame != null ? comp.baseFrame.gameObject.GetInstanceID() : -1;
            size += xde_int.size(ref parentId);
            
            return size;
        }

        public override int Serialize(byte[] dest, OpenVRTransform comp, int offset)
        {
            // Each write call returns its byte count, so the difference from this start value is
            // the total written, which the caller uses to advance its own offset.
            var beginOffset = offset;
            
            offset += xde_int.serialize(dest, version, offset);

            offset += xde_int.serialize(dest, comp.userId, offset);
            // The enum is stored as its underlying int, so changing the numeric values of
            // openvr_device changes how saved data is read back.
            offset += xde_int.serialize(dest, (int)comp.type, offset);
            offset += xde_int.serialize(dest, comp.trackerId, offset);
            
            var parentId = comp.baseFrame != null ? comp.baseFrame.gameObject.GetInstanceID() : -1;
            offset += xde_int.serialize(dest, parentId, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, OpenVRTransform comp, int offset)
        {
            var beginOffset = offset;
            
            // This local hides the static version field, so reading old data never changes the
            // version that later saves write.
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                // On an unknown version only the version int is consumed, and the returned count
                // covers just those bytes.
                Debug.LogError("Cannot deserialize OpenVRTransform : version " + version + " not supported");
            }
            
            return offset - beginOffset;
        }
        
        /// <summary>
        /// Reads the fields in the order Serialize wrote them. The type int is cast straight back
        /// to openvr_device.
        /// </summary>
        private static int DeserializeV0(byte[] src, OpenVRTransform comp, int offset)
        {
            var beginOffset = offset;
            offset += xde_int.deserialize(src, ref comp.userId, offset);
            var type = 0;
            offset += xde_int.deserialize(src, ref type, offset);
            comp.type = (openvr_device) type;
            offset += xde_int.deserialize(src, ref comp.trackerId, offset);

            // The base frame id is resolved back to a component by ComponentIdSerializer.
            offset += ComponentIdSerializer.Deserialize(src, ref comp.baseFrame, offset);
            
            return offset - beginOffset;
        }
    }

    /// <summary>
    /// Uses the same layout as OpenVRTransformSerializer without the trailing parent id, so the
    /// record is one int shorter.
    /// </summary>
    public class XdeOpenVRDeviceSerializer : ComponentSerializer<XdeOpenVRDevice>
    {
        private static int version = 0;

        public override int Size(XdeOpenVRDevice comp)
        {
            var size = 0 + xde_int.size(ref version) + xde_int.size(ref comp.userId);
            var typeInt = (int)comp.type;
            size += xde_int.size(ref typeInt) + xde_int.size(ref comp.trackerId);
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeOpenVRDevice comp, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_int.serialize(dest, version, offset);

            offset += xde_int.serialize(dest, comp.userId, offset);
            offset += xde_int.serialize(dest, (int)comp.type, offset);
            offset += xde_int.serialize(dest, comp.trackerId, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeOpenVRDevice comp, int offset)
        {
            var beginOffset = offset;
            
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            // Version 0 is the only layout this class reads.
            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize OpenVRTransform : version " + version + " not supported");
            }
            
            return offset - beginOffset;
        }
        
        private static int DeserializeV0(byte[] src, XdeOpenVRDevice comp, int offset)
        {
            var beginOffset = offset;
            offset += xde_int.deserialize(src, ref comp.userId, offset);
            var type = 0;
            offset += xde_int.deserialize(src, ref type, offset);
            comp.type = (openvr_device) type;
            offset += xde_int.deserialize(src, ref comp.trackerId, offset);
            
            return offset - beginOffset;
        }
    }

    /// <summary>
    /// Writes the version 1 layout: version, target rigid body id, device id, autoAttach,
    /// useObservationFrame, tau, then a string that becomes the identity's clientId on load.
    /// </summary>
    public class XdeVelocityBasedManipulatorSerializer : ComponentSerializer<XdeVelocityBasedManipulator>
    {
        /// <summary>
        /// Serialize always writes version 1. Deserialize still accepts version 0 records, which
        /// carry an extra observationFrame id.
        /// </summary>
        static int version = 1;

        public override int Size(XdeVelocityBasedManipulator comp)
        {
            var size = 0 + xde_int.size(ref version);
            
            size += ComponentIdSerializer.Size(comp.targetRigidBody);
            size += ComponentIdSerializer.Size(comp.device);
            
            size += xde_bool.size(ref comp.autoAttach);
            size += xde_bool.size(ref comp.useObservationFrame);
            size += xde_double.size(ref comp.tau);
            // The string's size is taken from a local, and it must be the same value that
            // Serialize writes.
            var uuid = "";
            size += xde_string.size(ref uuid);
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeVelocityBasedManipulator comp, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_int.serialize(dest, version, offset);
            
            offset += ComponentIdSerializer.Serialize(dest, comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Serialize(dest, comp.device, offset);
            
            offset += xde_bool.serialize(dest, comp.autoAttach, offset);
            offset += xde_bool.serialize(dest, comp.useObservationFrame, offset);
            
            offset += xde_double.serialize(dest, comp.tau, offset);
            
            // The string comes from a local, not from the component. Whatever is stored here ends
            // up in XdeIdentity.clientId when loaded.
            var uuid = "";
            offset += xde_string.serialize(dest, uuid, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeVelocityBasedManipulator comp, int offset)
        {
            var beginOffset = offset;
            
            int version = 0;
            
            offset += xde_int.deserialize(src, ref version, offset);
            // The newer version is checked first. Both branches consume the rest of the record in
            // their own layout.
            if (version == 1)
            {
                offset += DeserializeV1(src, comp, offset);
            }
            else if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize XdeVelocityBasedManipulator : version " + version + " not supported");
            }

            return offset - beginOffset;
        }
        
        /// <summary>
        /// The version 0 layout has an observationFrame id right after the device id. Reading it in
        /// this position keeps every later field aligned.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeVelocityBasedManipulator comp, int offset)
        {
            var beginOffset = offset;
            
            offset += ComponentIdSerializer.Deserialize(src, ref comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.device, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.observationFrame, offset);
            
            offset += xde_bool.deserialize(src, ref comp.autoAttach, offset);
            offset += xde_bool.deserialize(src, ref comp.useObservationFrame, offset);
            
            offset += xde_double.deserialize(src, ref comp.tau, offset);
            
            var uuid = "";
            offset += xde_string.deserialize(src, ref uuid, offset);
            
            // Create a default guid in case there's no XdeIdentity 
            var guid = comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
            // An existing XdeIdentity is reused, and one is added only when the GameObject has
            // none, so repeated loads do not stack identities.
            if (guid == null)
            {
                guid = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
            }
            // The clientId is overwritten with the loaded string even when the identity already
            // existed.
            guid.clientId = uuid;
            
            return offset - beginOffset;
        }
        
        /// <summary>
        /// Reads the same fields as DeserializeV0 minus observationFrame, which stays at whatever
        /// value the component already had.
        /// </summary>
        static int DeserializeV1(byte[] src, XdeVelocityBasedManipulator comp, int offset)
        {
            var beginOffset = offset;
            
            offset += ComponentIdSerializer.Deserialize(src, ref comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.device, offset);
            
            offset += xde_bool.deserialize(src, ref comp.autoAttach, offset);
            offset += xde_bool.deserialize(src, ref comp.useObservationFrame, offset);
            offset += xde_double.deserialize(src, ref comp.tau, offset);
            
            var uuid = "";
            offset += xde_string.deserialize(src, ref uuid, offset);
            
            // Create a default guid in case there's no XdeIdentity 
            var guid = comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
            if (guid == null)
            {
                guid = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
            }
            // Gives the same identity treatment as version 0, so both layouts end with a clientId
            // set from the record.
            guid.clientId = uuid;
            
            return offset - beginOffset;
        }
    }
}
