/*
 * Writes and reads a Transform as a version int followed by position, rotation and scale. The
 * localTransform flag chooses between local values and world position, world rotation and lossy
 * scale. The same flag has to be passed on both sides, since the stream does not record which
 * space was used.
 */
using UnityEngine;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
    public class TransformSerializer
    {
        /// <summary>
        /// Written before the fields on every call; Deserialize accepts only 0.
        /// </summary>
        private static int version = 0; // Always first field.

        public static int Size(UnityEngine.Transform tf)
        {
            int size = 0;
            // Size always measures world position and rotation, whatever space Serialize later
            // writes.
            size += xde_int.size(ref version);

            Vector3 pos = tf.position;
            size += xde_vector3f.size(ref pos);

            Quaternion rot = tf.rotation;
            size += xde_quaternionf.size(ref rot);

            Vector3 scale = tf.localScale;
            size += xde_vector3f.size(ref scale);

            return size;
        }

        public static int Serialize(byte[] dest, UnityEngine.Transform tf, int offset, bool localTransform = true)
        {
            int offsetStart = offset;
            offset += xde_int.serialize(dest, version, offset);
            // Local mode writes values relative to the parent; otherwise world values are written,
            // using lossyScale for the scale.
            if (localTransform)
            {
                offset += xde_vector3f.serialize(dest, tf.localPosition, offset);
                offset += xde_quaternionf.serialize(dest, tf.localRotation, offset);
                offset += xde_vector3f.serialize(dest, tf.localScale, offset);
            }
            else
            {
                offset += xde_vector3f.serialize(dest, tf.position, offset);
                offset += xde_quaternionf.serialize(dest, tf.rotation, offset);
                offset += xde_vector3f.serialize(dest, tf.lossyScale, offset);
            }
            return offset - offsetStart;
        }

        public static int Deserialize(byte[] src, UnityEngine.Transform tf, int offset, bool localTransform = true)
        {
            int offsetStart = offset;
            int ver = -1;
            offset += xde_int.deserialize(src, ref ver, offset);
            // An unsupported version is logged, and only the version int is counted as consumed.
            if(ver == 0)
            {
                offset += DeserializeV0(src, tf, offset, localTransform);
            }
            else
            {
                UnityEngine.Debug.LogError("Cannot deserialize Transform : version " + ver + " not supported");
            }

            return offset - offsetStart;
        }

        private static int DeserializeV0(byte[] src, UnityEngine.Transform tf, int offset, bool localTransform)
        {
            int offsetStart = offset;

            Vector3 pos = Vector3.zero;
            Vector3 scale = Vector3.zero;
            Quaternion rot = Quaternion.identity;

            offset += xde_vector3f.deserialize(src, ref pos, offset);
            offset += xde_quaternionf.deserialize(src, ref rot, offset);
            offset += xde_vector3f.deserialize(src, ref scale, offset);

            if (localTransform)
            {
                tf.localPosition = pos;
                tf.localRotation = rot;
                tf.localScale = scale;
            }
            else
            {
                // In world mode, scale is first reset to one so that lossyScale reflects only the
                // parents. The saved world scale is then divided by it. For example, a saved scale
                // of 4 under a parent scale of 2 gives a local scale of 2.
                tf.position = pos;
                tf.rotation = rot;
                tf.localScale = Vector3.one;
                tf.localScale = new Vector3(
                    scale.x / tf.lossyScale.x,
                    scale.y / tf.lossyScale.y,
                    scale.z / tf.lossyScale.z
                    );
            }

            return offset - offsetStart;
        }
    }
}
