/*
 * Stores a DistanceDisplayer as a version int, the instance id of its distance monitor's
 * GameObject (0 when there is none), the line width float, and the line color as four bytes via
 * MeshSerializer's Color32 helpers. Size sums the same fields that Serialize writes. The single
 * version-0 reader restores the monitor through SceneSerializer.oldUidToNewGO, then reads width
 * and color straight into the displayer's fields.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
    public class DistanceDisplayerSerializer : SerializerV8.ComponentSerializer<DistanceDisplayer>
    {
        /// <summary>
        /// The only format version written and read.
        /// </summary>
        private static int version = 0;

        //----------------------------------------------------------------
        //                      SERIALIZATION
        //----------------------------------------------------------------

        public override int Size(DistanceDisplayer displayer)
        {
            // int
            int size = 0;
            size += xde_types.xde_int.size(ref version);
            
            // target object
            int refId = displayer.distanceMonitor != null ? displayer.distanceMonitor.gameObject.GetInstanceID() : 0;
            // A missing monitor is written as 0. On load, 0 is looked up like any other id and
            // logs a message when nothing maps to it.
            size += xde_types.xde_int.size(ref refId);

            // size of the configured data
            size += xde_types.xde_float.size(ref displayer.lineWidth);
            // The color always adds four bytes.
            size += MeshSerializer.Size(displayer.lineColor);

            return size;
        }

        public override int Serialize(byte[] dest, DistanceDisplayer displayer, int offset)
        {
            int initOffset = offset;

            // The version of the serialization
            offset += xde_types.xde_int.serialize(dest, version, offset);

            // target object
            int refId = displayer.distanceMonitor != null ? displayer.distanceMonitor.gameObject.GetInstanceID() : 0;
            offset += xde_types.xde_int.serialize(dest, refId, offset);

            // line width and color
            offset += xde_types.xde_float.serialize(dest, displayer.lineWidth, offset);
            // Color bytes go out as alpha, red, green, blue, the order MeshSerializer.Deserialize
            // reads back.
            offset += MeshSerializer.Serialize(dest, displayer.lineColor, offset);

            return offset - initOffset;
        }

        //----------------------------------------------------------------
        //                      DESERIALIZATION
        //----------------------------------------------------------------

        public override int Deserialize(byte[] src, DistanceDisplayer displayer, int offset)
        {
            int initOffset = offset;

            // The version of the serialization
            int deserializedVersion = 0;
            offset += xde_types.xde_int.deserialize(src, ref deserializedVersion, offset);

            // Other versions log an error and consume only the version bytes, leaving width and
            // color unread.
            if (deserializedVersion == 0)
            {
                offset += DeserializeV0(src, displayer, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize DistanceDisplayer : version " + deserializedVersion + " not supported");
            }

            return offset - initOffset;
        }

        private static int DeserializeV0(byte[] src, DistanceDisplayer displayer, int offset)
        {
            int initOffset = offset;

            // target object
            int refId = 0;
            offset += xde_types.xde_int.deserialize(src, ref refId, offset);
            // A missing reference leaves distanceMonitor unchanged. Width and color are read
            // either way, so the offset stays aligned.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(refId))
            {
                // GetComponent gives null if the mapped object lacks an XdeDistanceMonitor.
                displayer.distanceMonitor = SceneSerializer.oldUidToNewGO[refId].GetComponent<Core.XdeDistanceMonitor>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing DistanceDisplayer " + displayer.name);
            }

            // line width and color
            offset += xde_types.xde_float.deserialize(src, ref displayer.lineWidth, offset);
            // The color is read into the displayer's field by reference, in alpha, red, green,
            // blue order.
            offset += MeshSerializer.Deserialize(src, ref displayer.lineColor, offset);

            return offset - initOffset;
        }
    }
}
