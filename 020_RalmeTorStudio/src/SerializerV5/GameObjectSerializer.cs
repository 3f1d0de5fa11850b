/*
 * Rebuilds a GameObject from a byte buffer: its id, tag, name, flags and transform are read in a
 * fixed order, then each component record is handed, by numeric id, to a registered legacy
 * serializer. Every read advances a shared offset, and each method returns the number of bytes it
 * consumed so the caller can advance too. The id-to-object map in SceneSerializer is filled here,
 * so DeserializeConfiguration for an object can only run after that object's Deserialize call.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;
using xde_types;

namespace RalmeTor.Studio.SerializerV5 {
    public class GameObjectSerializer
    {
        /// <summary>
        /// Maps a component id read from the stream to its serializer and Unity type; ids with no
        /// entry are logged and consume no bytes.
        /// </summary>
        public static Dictionary<int, LegacyComponentSerializer> serializers = new Dictionary<int, LegacyComponentSerializer>();

        public static int Deserialize(byte[] src, GameObject go, int offset, bool localTransform)
        {
            int offsetEnd = offset;

            int uid = 0;
            // The saved id is mapped to this new object so later references to that id resolve to
            // it.
            offset += xde_int.deserialize(src, ref uid, offset);
            SceneSerializer.oldUidToNewGO[uid] = go;
            string tag = "";
            offset += xde_string.deserialize(src, ref tag, offset);
            go.tag = tag;
            string name = "";
            offset += xde_string.deserialize(src, ref name, offset);
            go.name = name;
            bool isStatic = false;
            offset += xde_bool.deserialize(src, ref isStatic, offset);
            go.isStatic = false;
            bool isActive = false;
            offset += xde_bool.deserialize(src, ref isActive, offset);
            go.SetActive(isActive);
            offset += TransformSerializer.Deserialize(src, go.transform, offset, localTransform);

            int components = 0;
            offset += xde_int.deserialize(src, ref components, offset);
            for (int i = 0; i < components; i++)
            {
                int compId = -1;
                offset += xde_int.deserialize(src, ref compId, offset);
                // Calls the private overload, chosen because the last argument is an int, which
                // creates the component on go.
                offset += Deserialize(src, go, offset, compId);
            }

            return offset - offsetEnd;
        }

        static int Deserialize(byte[] src, GameObject go, int offset, int compId)
        {
            int offsetEnd = offset;

            if (serializers.ContainsKey(compId))
            {
                offset += serializers[compId].serializer.Create(src, go, offset);
            }
            else
            {
                Debug.LogWarning("Legacy issue when loading your file.");
            }

            return offset - offsetEnd;
        }

        public static int DeserializeConfiguration(byte[] src, int offset)
        {
            int offsetEnd = offset;

            int uid = 0;
            offset += xde_int.deserialize(src, ref uid, offset);
            // The indexer throws KeyNotFoundException if no object with this id was deserialized
            // earlier.
            GameObject go = SceneSerializer.oldUidToNewGO[uid];

            int compId = 0;
            offset += xde_int.deserialize(src, ref compId, offset);
            if (serializers.ContainsKey(compId))
            {
                Component comp = go.GetComponent(serializers[compId].type);
                offset += serializers[compId].serializer.Deserialize(src, comp, offset);
            }
            else
            {
                Debug.LogWarning("Legacy issue when loading your file.");
            }

            return offset - offsetEnd;
        }
    }
}
