/*
 * Saves and restores a RectTransform's position, local scale, anchors, pivot, size delta and
 * rotation as a versioned record. Position and rotation go through the world-space position and
 * rotation properties rather than the local ones. Size and Serialize must list the same fields in
 * the same order. Deserialize checks the version, and DeserializeV0 reads the fields back in that
 * order before assigning them.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using xde_types;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV7
{
    public class RectTransformSerializer : SerializerV8.ComponentSerializer<RectTransform>
    {
        /// <summary>
        /// The only version written. Deserialize logs an error for any other value it reads.
        /// </summary>
        static int version = 0;

        public override int Size(RectTransform rectTransform)
        {
            int size = 0;
            size += xde_int.size(ref version);
            // Position and rotation are world values while scale is local. Each field's size is
            // taken from the matching xde type, just as Serialize writes it.
            Vector3 pos = rectTransform.position;
            Vector3 localScale = rectTransform.localScale;
            Vector2 anchorMin = rectTransform.anchorMin;
            Vector2 anchorMax = rectTransform.anchorMax;
            Vector2 pivot = rectTransform.pivot;
            Vector2 sizeDelta = rectTransform.sizeDelta;
            Quaternion rot = rectTransform.rotation;
            size += xde_vector3f.size(ref pos);
            size += xde_vector3f.size(ref localScale);
            size += xde_vector2f.size(ref anchorMin);
            size += xde_vector2f.size(ref anchorMax);
            size += xde_vector2f.size(ref pivot);
            size += xde_vector2f.size(ref sizeDelta);
            size += xde_quaternionf.size(ref rot);
            return size;
        }

        /// <summary>
        /// The field order here defines the format: position, scale, anchorMin, anchorMax, pivot,
        /// sizeDelta, rotation.
        /// </summary>
        public override int Serialize(byte[] dest, RectTransform rectTransform, int offset)
        {
            int startOffset = offset;
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_vector3f.serialize(dest, rectTransform.position, offset);
            offset += xde_vector3f.serialize(dest, rectTransform.localScale, offset);
            offset += xde_vector2f.serialize(dest, rectTransform.anchorMin, offset);
            offset += xde_vector2f.serialize(dest, rectTransform.anchorMax, offset);
            offset += xde_vector2f.serialize(dest, rectTransform.pivot, offset);
            offset += xde_vector2f.serialize(dest, rectTransform.sizeDelta, offset);
            offset += xde_quaternionf.serialize(dest, rectTransform.rotation, offset);
            return (offset - startOffset);
        }

        /// <summary>
        /// An unsupported version logs an error and consumes only the version int, leaving the
        /// transform unchanged.
        /// </summary>
        public override int Deserialize(byte[] src, RectTransform rectTransform, int offset)
        {
            int startOffset = offset;            
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            if(version == 0)
            {
                offset += DeserializeV0(src, rectTransform, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Rect Transform : version " + version + " not supported");
            }
            return (offset - startOffset);
        }

        private static int DeserializeV0(byte[] src, RectTransform rectTransform, int offset)
        {
            int startOffset = offset;
            // Each of these initial values is overwritten by its ref read before it is assigned to
            // the transform.
            Vector3 pos = new Vector3(0f, 0f, 0f);
            Vector3 localScale = new Vector3(0f, 0f, 0f);
            Vector2 anchorMin = new Vector2(0f, 0f);
            Vector2 anchorMax = new Vector2(0f, 0f);
            Vector2 pivot = new Vector2(0f, 0f);
            Vector2 sizeDelta = new Vector2(0f, 0f);
            Quaternion rotation = new Quaternion(0f, 0f, 0f, 0f);
            offset += xde_vector3f.deserialize(src, ref pos, offset);
            offset += xde_vector3f.deserialize(src, ref localScale, offset);            
            offset += xde_vector2f.deserialize(src, ref anchorMin, offset);
            offset += xde_vector2f.deserialize(src, ref anchorMax, offset);
            offset += xde_vector2f.deserialize(src, ref pivot, offset);
            offset += xde_vector2f.deserialize(src, ref sizeDelta, offset);
            offset += xde_quaternionf.deserialize(src, ref rotation, offset);

            // Position is set after the anchors, pivot and size, which would move it again.
            rectTransform.localScale = localScale;
            rectTransform.anchorMin = anchorMin;
            rectTransform.anchorMax = anchorMax;
            rectTransform.pivot = pivot;
            rectTransform.sizeDelta = sizeDelta;
            rectTransform.position = pos;
            // Rotation is assigned in world space, the same space in which Serialize read it.
            rectTransform.rotation = rotation;

            return (offset - startOffset);
        }
    }
}
