/*
 * Saves a Rigidbody's mass, gravity and kinematic flags and angular drag, together with the local
 * position and rotation of its transform, as a seven-element array led by the format version. Size
 * sums the same fields Serialize writes, so the two must change together. Deserialize writes onto
 * an existing Rigidbody; for version 0 it assigns each value in stream order and then moves the
 * component's transform.
 */
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public class RigidbodySerializer : ComponentSerializer<Rigidbody>
    {
        private static int version = 0;



        public override int Size(Rigidbody value)
        {
            int size = 0;

            // Seven elements: the version, four physics values, the position and the rotation;
            // Serialize writes the same count.
            size += xsm_headers.headerSize3(7);
            size += xde_int.size(ref version);

            float _mass = value.mass;
            size += xde_float.size(ref _mass);
            bool _useGravity = value.useGravity;
            size += xde_bool.size(ref _useGravity);
            bool _isKinematic = value.isKinematic;
            size += xde_bool.size(ref _isKinematic);
            float _angularDrag = value.angularDrag;
            size += xde_float.size(ref _angularDrag);
            // Position and rotation come from the GameObject's transform and are relative to its
            // parent.
            Vector3 _localPosition = value.transform.localPosition;
            size += xde_vector3f.size(ref _localPosition);
            Quaternion _localRotation = value.transform.localRotation;
            size += xde_quaternionf.size(ref _localRotation);

            return size;
        }

        public override int Serialize(byte[] dest, Rigidbody value, int offset)
        {
            int ori = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 7, offset);
            offset += xde_int.serialize(dest, version, offset);

            // Fields are written in the order DeserializeV0 reads them; changing one side breaks
            // the other.
            offset += xde_float.serialize(dest, value.mass, offset);
            offset += xde_bool.serialize(dest, value.useGravity, offset);
            offset += xde_bool.serialize(dest, value.isKinematic, offset);
            offset += xde_float.serialize(dest, value.angularDrag, offset);
            offset += xde_vector3f.serialize(dest, value.transform.localPosition, offset);
            offset += xde_quaternionf.serialize(dest, value.transform.localRotation, offset);
            return offset - ori;
        }
        public override int Deserialize(byte[] src, Rigidbody value, int offset)
        {
            int ori = offset;

            int array_size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref array_size);
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            // Other versions are logged with the component type; only the header and version are
            // consumed, and the component is left unchanged.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize " + value.GetType() + " : version " + version + " not supported");
            }

            return offset - ori;
        }


        private static int DeserializeV0(byte[] src, Rigidbody comp, int offset)
        {

            int ori = offset;
            float _mass = 0;
            offset += xde_float.deserialize(src, ref _mass, offset);
            // Each value is assigned right after it is read, so if a later read throws, the
            // properties read before it stay set.
            comp.mass = _mass;
            bool _useGravity = false;
            offset += xde_bool.deserialize(src, ref _useGravity, offset);
            comp.useGravity = _useGravity;
            bool _isKinematic = false;
            offset += xde_bool.deserialize(src, ref _isKinematic, offset);
            comp.isKinematic = _isKinematic;
            float _angularDrag = 0;
            offset += xde_float.deserialize(src, ref _angularDrag, offset);
            comp.angularDrag = _angularDrag;
            Vector3 _localPosition = default(Vector3);
            offset += xde_vector3f.deserialize(src, ref _localPosition, offset);
            Quaternion _localRotation = default(Quaternion);
            offset += xde_quaternionf.deserialize(src, ref _localRotation, offset);

            // Deserializing a Rigidbody therefore also moves and rotates its GameObject, with both
            // values relative to the parent.
            comp.transform.localPosition = _localPosition;
            comp.transform.localRotation = _localRotation;

            return offset - ori;
        }
    }
}
