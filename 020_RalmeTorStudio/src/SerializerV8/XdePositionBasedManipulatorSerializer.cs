/*
 * Serializes the settings of an XdePositionBasedManipulator in a fourteen-element array led by a
 * version. The settings are references to its target rigid body, base frame, device and
 * observation frame, five bool switches, the tau double, two saturation doubles and an offset
 * displacement. Size and Serialize must list these items in the same order, since Size decides how
 * many bytes the caller provides. Deserialize picks DeserializeV0 or DeserializeV1 from the stored
 * version. Both read the thirteen fields the same way, and version 0 data also carries a trailing
 * client id string that is stored on an XdeIdentity component.
 */
using System;
using UnityEngine;
using RalmeTor.Core;
using xde_types;
using XdeNetwork;
using Object = UnityEngine.Object;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdePositionBasedManipulatorSerializer : ComponentSerializer<XdePositionBasedManipulator>
    {
        /// <summary>
        /// Serialize always writes version 1, so the client id that DeserializeV0 still reads is
        /// never produced by this class.
        /// </summary>
        static int version = 1; // current serialization version

        public override int Size(XdePositionBasedManipulator comp)
        {
            // 14 = the version, four component ids, five bools, three doubles and one
            // displacement.
            return 0
                + xsm.serialization.msgpack.xsm_headers.headerSize3(14) // 14 elements to serialize
                + xde_int.size(ref version)
                + ComponentIdSerializer.Size<XdeRigidBody>(comp.targetRigidBody)
                + ComponentIdSerializer.Size<Transform>(comp.baseFrame)
                + ComponentIdSerializer.Size<XdeDevice>(comp.device)
                + ComponentIdSerializer.Size<Transform>(comp.observationFrame)
                + xde_bool.size(ref comp.autoAttach)
                + xde_bool.size(ref comp.computeOffsetOnAttach)
                + xde_bool.size(ref comp.enableLeverArm)
                + xde_bool.size(ref comp.enableSaturation)
                + xde_bool.size(ref comp.useObservationFrame)
                + xde_double.size(ref comp.tau)
                + xde_double.size(ref comp.saturationTranslation)
                + xde_double.size(ref comp.saturationRotation)
                + xde_displacementf.size(ref comp.offset)
                ;
        }

        public override int Serialize(byte[] dest, XdePositionBasedManipulator comp, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 14, offset);

            // The version goes first after the header so Deserialize can choose a reader before
            // touching any field.
            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Serialize<Transform>(dest, comp.baseFrame, offset);
            offset += ComponentIdSerializer.Serialize<XdeDevice>(dest, comp.device, offset);
            offset += ComponentIdSerializer.Serialize<Transform>(dest, comp.observationFrame, offset);
            offset += xde_bool.serialize(dest, comp.autoAttach, offset);
            offset += xde_bool.serialize(dest, comp.computeOffsetOnAttach, offset);
            offset += xde_bool.serialize(dest, comp.enableLeverArm, offset);
            offset += xde_bool.serialize(dest, comp.enableSaturation, offset);
            offset += xde_bool.serialize(dest, comp.useObservationFrame, offset);
            offset += xde_double.serialize(dest, comp.tau, offset);
            offset += xde_double.serialize(dest, comp.saturationTranslation, offset);
            offset += xde_double.serialize(dest, comp.saturationRotation, offset);
            offset += xde_displacementf.serialize(dest, comp.offset, offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdePositionBasedManipulator comp, int offset)
        {
            int offset0 = offset;
            // The header fills q with the element count, but the version read after it, not q,
            // decides which reader runs.
            int q = 0; // number of serialized params

            // header
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            int v = 0;
            offset += xde_int.deserialize(src, out v, offset);

            // Unknown versions log an error and only the header and version bytes are counted, so
            // the component's fields keep their current values.
            if (v == 0)
                offset += DeserializeV0(src, comp, offset);
            else if(v == 1)
                offset += DeserializeV1(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize XdePositionBasedManipulator : version " + v + " not supported");
            
            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, XdePositionBasedManipulator comp, int offset)
        {
            int offset0 = offset;

            // Each ComponentIdSerializer.Deserialize call writes the resolved reference straight
            // into the component field through ref and returns its own byte count.
            offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.baseFrame, offset);
            offset += ComponentIdSerializer.Deserialize<XdePositionDevice>(src, ref comp.device, offset);
            offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.observationFrame, offset);
            offset += xde_bool.deserialize(src, out comp.autoAttach, offset);
            offset += xde_bool.deserialize(src, out comp.computeOffsetOnAttach, offset);
            offset += xde_bool.deserialize(src, out comp.enableLeverArm, offset);
            offset += xde_bool.deserialize(src, out comp.enableSaturation, offset);
            offset += xde_bool.deserialize(src, out comp.useObservationFrame, offset);
            offset += xde_double.deserialize(src, out comp.tau, offset);
            offset += xde_double.deserialize(src, out comp.saturationTranslation, offset);
            offset += xde_double.deserialize(src, out comp.saturationRotation, offset);
            offset += xde_displacementf.deserialize(src, out comp.offset, offset);
                
            // The client id follows the thirteen fields in version 0 data, so it must be read
            // last, after the offset has passed the displacement.
            string clientId = "";
            offset += xde_string.deserialize(src, out clientId, offset);

            // An XdeIdentity is added to the same game object when none exists, so after loading
            // version 0 data the object carries one holding the client id.
            var identity = comp.gameObject.GetComponent<XdeIdentity>();
            if (identity == null)
                identity = comp.gameObject.AddComponent<XdeIdentity>();
            identity.clientId = clientId;

            return offset - offset0;
        }
        
        /// <summary>
        /// Reads the same thirteen fields as DeserializeV0 in the same order but stops before the
        /// client id, matching what Serialize writes for version 1.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdePositionBasedManipulator comp, int offset)
        {
            int offset0 = offset;

            offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.baseFrame, offset);
            offset += ComponentIdSerializer.Deserialize<XdePositionDevice>(src, ref comp.device, offset);
            offset += ComponentIdSerializer.Deserialize<Transform>(src, ref comp.observationFrame, offset);
            offset += xde_bool.deserialize(src, out comp.autoAttach, offset);
            offset += xde_bool.deserialize(src, out comp.computeOffsetOnAttach, offset);
            offset += xde_bool.deserialize(src, out comp.enableLeverArm, offset);
            offset += xde_bool.deserialize(src, out comp.enableSaturation, offset);
            offset += xde_bool.deserialize(src, out comp.useObservationFrame, offset);
            offset += xde_double.deserialize(src, out comp.tau, offset);
            offset += xde_double.deserialize(src, out comp.saturationTranslation, offset);
            offset += xde_double.deserialize(src, out comp.saturationRotation, offset);
            offset += xde_displacementf.deserialize(src, out comp.offset, offset);

            // Returns only the bytes this method consumed; Deserialize adds it to an offset that
            // has already moved past the header and version.
            return offset - offset0;
        }
    }
}
