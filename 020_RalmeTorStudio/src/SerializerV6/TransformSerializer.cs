/*
 * Saves and restores a Transform as a version int followed by position, rotation and scale, in
 * local or world space as the caller chooses. Deserialize reads the version and passes the rest to
 * DeserializeV60, the only layout it understands. On load, rotations from scenes whose
 * SceneSerializer.Version is 7.0 or later go through SceneSerializer.SwapQuaternion before being
 * applied.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV6
{
    public class TransformSerializer
    {
        /// <summary>
        /// The only format version written and read.
        /// </summary>
        private static int version = 0;

        //----------------------------------------------------------------
        //                      SERIALIZATION
        //----------------------------------------------------------------
        public static int Size(Transform tf)
        {
            int size = 0;

            // World position and rotation are measured here while Serialize may write local ones.
            // Both are the same types, so each field is counted with the encoding Serialize uses.
            size += xde_types.xde_int.size(ref version);
            Vector3 position = tf.position;
            Quaternion rotation = tf.rotation;
            Vector3 scale = tf.localScale;

            size += xde_types.xde_vector3f.size(ref position);
            size += xde_types.xde_quaternionf.size(ref rotation);
            size += xde_types.xde_vector3f.size(ref scale);

            return size;
        }

        public static int Serialize(byte[] dest, Transform tf, int offset, bool localTransform = true)
        {
            int initOffset = offset;

            offset += xde_types.xde_int.serialize(dest, version, offset);

            if (localTransform)
            {
                offset += xde_types.xde_vector3f.serialize(dest, tf.localPosition, offset);
                offset += xde_types.xde_quaternionf.serialize(dest, tf.localRotation, offset);
                offset += xde_types.xde_vector3f.serialize(dest, tf.localScale, offset);
            }
            else
            {
                offset += xde_types.xde_vector3f.serialize(dest, tf.position, offset);
                offset += xde_types.xde_quaternionf.serialize(dest, tf.rotation, offset);
                // World mode stores lossyScale, Unity's approximate global scale, rather than
                // localScale.
                offset += xde_types.xde_vector3f.serialize(dest, tf.lossyScale, offset);
            }

            return offset - initOffset;
        }

        //----------------------------------------------------------------
        //                      DESERIALIZATION
        //----------------------------------------------------------------
        public static int Deserialize(byte[] src, Transform tf, int offset, bool localTransform = true)
        {
            int initOffset = offset;

            int deserializedVersion = -1;
            offset += xde_types.xde_int.deserialize(src, ref deserializedVersion, offset);

            // Any other version logs an error and counts only the version bytes as consumed.
            if (deserializedVersion == 0)
            {
                offset += DeserializeV60(src, tf, offset, localTransform);
            }
            else
            {
                Debug.LogError("Cannot deserialize Transform : version " + deserializedVersion + " not supported");
            }

            return offset - initOffset;
        }

        private static int DeserializeV60(byte[] src, Transform tf, int offset, bool localTransform)
        {
            int initOffset = offset;

            Vector3 pos = Vector3.zero;
            Vector3 scale = Vector3.zero;
            Quaternion rot = Quaternion.identity;

            offset += xde_types.xde_vector3f.deserialize(src, ref pos, offset);
            offset += xde_types.xde_quaternionf.deserialize(src, ref rot, offset);
            // Rotations from scenes at version 7.0 or later pass through SwapQuaternion, and older
            // ones are applied as read.
            if (SceneSerializer.Version >= 7.0f)
            {
                SceneSerializer.SwapQuaternion(ref rot);
            }
            offset += xde_types.xde_vector3f.deserialize(src, ref scale, offset);

            if (localTransform)
            {
                tf.localPosition = pos;
                tf.localRotation = rot;
                tf.localScale = scale;
            }
            else
            {
                tf.position = pos;
                tf.rotation = rot;
                // Setting localScale to one first makes lossyScale equal the parent's world scale,
                // and dividing the stored world scale by it gives the local scale. For example, a
                // parent scale of 2 and a stored scale of 4 give localScale 2. A parent axis
                // scaled to zero yields an infinite or NaN component.
                tf.localScale = Vector3.one;

                tf.localScale = new Vector3(
                    scale.x / tf.lossyScale.x,
                    scale.y / tf.lossyScale.y,
                    scale.z / tf.lossyScale.z);
            }

            return offset - initOffset;
        }
    }
}
