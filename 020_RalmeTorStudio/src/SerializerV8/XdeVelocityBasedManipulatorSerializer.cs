/*
 * Serializes an XdeVelocityBasedManipulator as a six-element array: a version, component
 * references to the target rigid body and the velocity device, the autoAttach and
 * useObservationFrame flags and the tau double. Size must add up the same items in the same order
 * as Serialize, because its result sizes the buffer. Deserialize picks a reader by the stored
 * version. DeserializeV1 reads the five fields, while DeserializeV0 reads the same five and then a
 * client id string. DeserializeV0 puts that client id on an XdeIdentity component, adding one if
 * the game object lacks it.
 */
using System;
using UnityEngine;
using RalmeTor.Core;
using xde_types;
using XdeNetwork;

using Object = UnityEngine.Object;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeVelocityBasedManipulatorSerializer : ComponentSerializer<XdeVelocityBasedManipulator>
    {
        /// <summary>
        /// Serialize writes this value, so new data always takes the DeserializeV1 path; version 0
        /// data still carries the client id.
        /// </summary>
        static int version = 1; // current serialization version

        public override int Size(XdeVelocityBasedManipulator comp)
        {
            // 6 = the version, two component ids, two bools and one double.
            return 0
                + xsm.serialization.msgpack.xsm_headers.headerSize3(6) // 6 elements to serialize
                + xde_int.size(ref version)
                + ComponentIdSerializer.Size<XdeRigidBody>(comp.targetRigidBody)
                + ComponentIdSerializer.Size<XdeVelocityDevice>(comp.device)
                + xde_bool.size(ref comp.autoAttach)
                + xde_bool.size(ref comp.useObservationFrame)
                + xde_double.size(ref comp.tau)
                ;
        }

        public override int Serialize(byte[] dest, XdeVelocityBasedManipulator comp, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 6, offset);

            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize<XdeRigidBody>(dest, comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Serialize<XdeVelocityDevice>(dest, comp.device, offset);
            offset += xde_bool.serialize(dest, comp.autoAttach, offset);
            offset += xde_bool.serialize(dest, comp.useObservationFrame, offset);
            offset += xde_double.serialize(dest, comp.tau, offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeVelocityBasedManipulator comp, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            // header
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            int v = 0;
            offset += xde_int.deserialize(src, out v, offset);

            // An unknown version is logged as an error and only the header and version bytes are
            // counted, leaving the manipulator's fields untouched.
            if(v == 0)
                offset += DeserializeV0(src, comp, offset);
            else if(v == 1)
                offset += DeserializeV1(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize XdeVelocityBasedManipulator : version " + v + " not supported");

            return offset - offset0;
        }

        private static int DeserializeV0(byte[] src, XdeVelocityBasedManipulator comp, int offset)
        {
            int offset0 = offset;

            offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Deserialize<XdeVelocityDevice>(src, ref comp.device, offset);
            offset += xde_bool.deserialize(src, out comp.autoAttach, offset);
            offset += xde_bool.deserialize(src, out comp.useObservationFrame, offset);
            offset += xde_double.deserialize(src, out comp.tau, offset);

            // The client id comes after tau in version 0 data, so it has to be read after all five
            // fields to land on the right bytes.
            string clientId = "";
            offset += xde_string.deserialize(src, out clientId, offset);

            var identity = comp.gameObject.GetComponent<XdeIdentity>();
            if (identity == null)
                identity = comp.gameObject.AddComponent<XdeIdentity>();
            identity.clientId = clientId;

            return offset - offset0;
        }
        
        private static int DeserializeV1(byte[] src, XdeVelocityBasedManipulator comp, int offset)
        {
            int offset0 = offset;

            // The order here mirrors Serialize exactly; moving a line in either method shifts
            // every later field onto the wrong bytes.
            offset += ComponentIdSerializer.Deserialize<XdeRigidBody>(src, ref comp.targetRigidBody, offset);
            offset += ComponentIdSerializer.Deserialize<XdeVelocityDevice>(src, ref comp.device, offset);
            offset += xde_bool.deserialize(src, out comp.autoAttach, offset);
            offset += xde_bool.deserialize(src, out comp.useObservationFrame, offset);
            offset += xde_double.deserialize(src, out comp.tau, offset);

            return offset - offset0;
        }
    }
}
