/*
 * Stores an AngularRangeDisplayer as a version int and the instance id of its joint's GameObject.
 * On load, the id is looked up in SceneSerializer.oldUidToNewGO, which GameObjectSerializer fills
 * while creating objects, and the XdeHingeJoint on the mapped object becomes the displayer's
 * joint. Init then runs whether or not the lookup succeeded.
 */
using UnityEngine;

namespace RalmeTor.Studio.SerializerV7
{
    public class AngularRangeDisplayerSerializer : SerializerV8.ComponentSerializer<AngularRangeDisplayer>
    {
        /// <summary>
        /// The only format version written and read.
        /// </summary>
        private static int version = 0;

        //----------------------------------------------------------------
        //                      SERIALIZATION
        //----------------------------------------------------------------

        public override int Size(AngularRangeDisplayer displayer)
        {
            int size = 0;
            size += xde_types.xde_int.size(ref version);

            // Size and Serialize both go through displayer.joint.gameObject, so the joint must be
            // set when saving.
            int refId = displayer.joint.gameObject.GetInstanceID();
            size += xde_types.xde_int.size(ref refId);

            return size;
        }

        public override int Serialize(byte[] dest, AngularRangeDisplayer displayer, int offset)
        {
            int initOffset = offset;

            // The version of the serialization
            offset += xde_types.xde_int.serialize(dest, version, offset);

            // The id is written so that DeserializeV0 can resolve it through
            // SceneSerializer.oldUidToNewGO.
            int refId = displayer.joint.gameObject.GetInstanceID();
            offset += xde_types.xde_int.serialize(dest, refId, offset);

            return offset - initOffset;
        }

        //----------------------------------------------------------------
        //                      DESERIALIZATION
        //----------------------------------------------------------------

        public override int Deserialize(byte[] src, AngularRangeDisplayer displayer, int offset)
        {
            int initOffset = offset;

            // The version of the serialization
            int deserializedVersion = 0;
            offset += xde_types.xde_int.deserialize(src, ref deserializedVersion, offset);

            // Only version 0 exists. Other versions log an error and consume only the version
            // bytes.
            if (deserializedVersion == 0)
            {
                offset += DeserializeV0(src, displayer, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize AngularRangeDisplayer : version " + deserializedVersion + " not supported");
            }

            return offset - initOffset;
        }

        private static int DeserializeV0(byte[] src, AngularRangeDisplayer displayer, int offset)
        {
            int initOffset = offset;

            int refId = 0;
            offset += xde_types.xde_int.deserialize(src, ref refId, offset);
            // When the id has no mapping, joint keeps its current value and Init is still called.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(refId))
            {
                // GetComponent gives null if the mapped object has no XdeHingeJoint, and that null
                // is assigned as is.
                displayer.joint = SceneSerializer.oldUidToNewGO[refId].GetComponent<Core.XdeHingeJoint>();
            }
            else
            {
                Debug.Log("There was a missing target reference when deserializing AngularRangeDisplayer " + displayer.name);
            }

            // Init
            displayer.Init();

            return offset - initOffset;
        }
    }
}
