/*
 * Writes and reads one GameObject as a seven-element MessagePack array: format version, instance
 * id, tag, name, static flag, active flag and the parent reference. Size must count exactly the
 * bytes Serialize writes, so both walk the fields in the same order. Reading goes through
 * Deserialize, which checks the version and hands version 0 to DeserializeV0. That step records
 * the old instance id in SceneSerializer.oldUidToNewGO so that later objects can find this one as
 * their parent.
 */
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    using UnityEngine;

    public class GameObjectSerializer
    {
        /// <summary>
        /// Written as the first element after the header; Deserialize only accepts 0.
        /// </summary>
        static int version = 0;

        public static int Size( GameObject value)
        {
            int size = 0;

            // The count 7 is the number of elements that follow, version included, so changing the
            // field list means changing this count and the header count in Serialize together.
            size += xsm_headers.headerSize3(7);
            size += xde_int.size(ref GameObjectSerializer.version);

            int id =((Object) value).GetInstanceID();
            size += xde_int.size(ref id);
            string s = value.tag;
            size += xde_string.size(ref s);
            s = value.name;
            size += xde_string.size(ref s);
            bool b = value.isStatic;
            size += xde_bool.size(ref b);
            b = value.activeSelf;
            size += xde_bool.size(ref b);
            // The parent goes last, matching the final int that DeserializeV0 reads.
            size += ComponentIdSerializer.Size(value.transform.parent);

            return size;
        }

        public static int Serialize(byte[] dest,  GameObject value, int offset)
        {
            int nbAdded = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 7, offset);
            offset += xde_int.serialize(dest, GameObjectSerializer.version, offset);

            offset += xde_int.serialize(dest, value.GetInstanceID(), offset);
            offset += xde_string.serialize(dest, value.tag, offset);
            offset += xde_string.serialize(dest, value.name, offset);
            offset += xde_bool.serialize(dest, value.isStatic, offset);
            offset += xde_bool.serialize(dest, value.activeSelf, offset);
            offset += ComponentIdSerializer.Serialize(dest, value.transform.parent, offset);

            // Returns the number of bytes written, not the new offset; callers add it to their own
            // offset.
            return offset - nbAdded;
        }

        public static int Deserialize(byte[] src,  GameObject value, int offset)
        {
            int nbAdded = offset;

            // Array Header
            int nbData;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out nbData);

            int version = -1;
            offset += xde_int.deserialize(src, out version, offset);

            // On any other version an error is logged and the remaining six fields are not
            // consumed, so the returned length covers only the header and the version.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize GameObject : version " + version.ToString() + " not supported");
            }

            return offset - nbAdded;
        }

        private static int DeserializeV0(byte[] src,  GameObject value, int offset)
        {
            int nbAdded = offset;

            int oldUid = 0;
            offset += xde_int.deserialize(src, out oldUid, offset);
            // Registered before the parent lookup below and before any later record is read, so
            // children serialized after this object can resolve it as their parent.
            SceneSerializer.oldUidToNewGO[oldUid] = value;

            string tag = "";
            offset += xde_string.deserialize(src, out tag, offset);
            value.tag = tag;

            string name = "";
            offset += xde_string.deserialize(src, out name, offset);
            value.name = name;

            bool restoreStatic = false;
            offset += xde_bool.deserialize(src, out restoreStatic, offset);
            value.isStatic = false; //restoreStatic is read but the object is never made static

            bool restoreActivity = false;
            offset += xde_bool.deserialize(src, out restoreActivity, offset);
            value.SetActive(restoreActivity);

            int oldParentUid;
            offset += xde_int.deserialize(src, out oldParentUid, offset);
            // If the old parent id is not in the map, for example a root whose parent was outside
            // the saved hierarchy, the transform's parent is left as it is.
            if (SceneSerializer.oldUidToNewGO.ContainsKey(oldParentUid))
            {
                value.transform.parent = SceneSerializer.oldUidToNewGO[oldParentUid].transform;
            }
            return offset - nbAdded;
        }
    }
}
