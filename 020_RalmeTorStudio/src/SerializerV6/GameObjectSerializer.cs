/*
 * Rebuilds a GameObject from a byte buffer in the legacy scene format. The buffer holds a version
 * int, then the object's reference id, tag, name, static and active flags, its transform and a
 * list of component records. Each record starts with an int id that selects a
 * LegacyComponentSerializer from the static serializers table, and format version 1 also puts the
 * record's byte length in front of its body. Every loaded object's reference id goes into
 * SceneSerializer.oldUidToNewGO, and the configuration readers and component serializers resolve
 * references through that map, so objects must be deserialized before their configurations. Every
 * method returns the number of bytes it consumed, and callers add that to their own offset.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV6
{
    public class GameObjectSerializer
    {
        /// <summary>
        /// Maps a serialized component id to the serializer and component type used for it. It is
        /// read here but filled elsewhere, and ids missing from it are logged and, where the format
        /// allows, skipped.
        /// </summary>
        public static Dictionary<int, LegacyComponentSerializer> serializers = new Dictionary<int, LegacyComponentSerializer>();
        /// <summary>
        /// Shared static state holding the last format version seen: Deserialize overwrites it with
        /// the header value, and each configuration reader sets it to its own version.
        /// </summary>
        public static int deserializedVersion = 0;

        public static int Deserialize(byte[] src, GameObject go, int offset, bool localTransform)
        {
            int initOffset = offset;

            // The version of the serializer
            offset += xde_types.xde_int.deserialize(src, ref deserializedVersion, offset);

            // Versions 0 and 1 share the object header layout and differ only in how component
            // records are framed. Any other version logs an error, counts only the version field
            // as consumed and leaves the rest of the object unread.
            if (deserializedVersion == 0)
            {
                offset += Deserialize(src, go, offset, localTransform, 0);
            }
            else if (deserializedVersion == 1)
            {
                offset += Deserialize(src, go, offset, localTransform, 1);   
            }
            else
            {
                Debug.LogError("Cannot deserialize GameObject : version " + deserializedVersion + " not supported");
            }

            return offset - initOffset;
        }

        /// <summary>
        /// Reads the header fields in the fixed order they were written. Dropping or reordering a
        /// read would shift every later field.
        /// </summary>
        private static int Deserialize(byte[] src, GameObject go, int offset, bool localTransform, int version)
        {
            int initOffset = offset;

            // The GO old Id, this is still needed in case another game object uses this game object as a reference
            int objRefId = 0;
            offset += xde_types.xde_int.deserialize(src, ref objRefId, offset);
            // The object is registered before anything else is read, so later records that refer
            // to this id can find it. A repeated id overwrites the earlier mapping.
            SceneSerializer.oldUidToNewGO[objRefId] = go;

            // The GO tag
            string goTag = "";
            offset += xde_types.xde_string.deserialize(src, ref goTag, offset);
            go.tag = goTag;

            // The GO name
            string goName = "";
            offset += xde_types.xde_string.deserialize(src, ref goName, offset);
            go.name = goName;

            // The 'static' state (DEPRECATED)
            bool goStatic = false;
            offset += xde_types.xde_bool.deserialize(src, ref goStatic, offset);
            // The stored static flag is still read to keep the offset aligned, but the object is
            // always set to non-static.
            go.isStatic = false;

            // The active state
            bool goActive = false;
            offset += xde_types.xde_bool.deserialize(src, ref goActive, offset);
            go.SetActive(goActive);

            // The transform
            offset += TransformSerializer.Deserialize(src, go.transform, offset, localTransform);

            // The components
            int componentCount = 0;
            offset += xde_types.xde_int.deserialize(src, ref componentCount, offset);

            for (int i = 0; i < componentCount; i++)
            {
                int compId = -1;
                offset += xde_types.xde_int.deserialize(src, ref compId, offset);

                // For a version other than 0 or 1, only the component id is read and no body.
                if (version == 0)
                {
                    offset += DeserializeV0(src, go, offset, compId);
                }
                else if (version == 1)
                {
                    offset += DeserializeV1(src, go, offset, compId);  
                }
            }

            return offset - initOffset;
        }

        /// <summary>
        /// Version 0 records carry no length field. When no serializer is registered for the id,
        /// nothing more is consumed and the offset stays where the id ended.
        /// </summary>
        private static int DeserializeV0(byte[] src, GameObject go, int offset, int compId)
        {
            int initOffset = offset;

            // Test the serializer
            if (serializers.ContainsKey(compId))
            {
                offset += serializers[compId].serializer.Create(src, go, offset);
            }
            else
            {
                Debug.LogWarning("Legacy issue when loading your file.");
            }

            return offset - initOffset;
        }

        private static int DeserializeV1(byte[] src, GameObject go, int offset, int compId)
        {
            int initOffset = offset;

            // Get the content lenght
            int compSize = 0;
            // The length covers the component body that follows. It is used only to jump past
            // records whose id has no registered serializer.
            offset += xde_types.xde_int.deserialize(src, ref compSize, offset);

            // Test the serializer
            if (serializers.ContainsKey(compId))
            {
                // When a serializer exists, the byte count it returns is used rather than
                // compSize.
                offset += serializers[compId].serializer.Create(src, go, offset);
            }
            else
            {
                Debug.LogWarning("You cannot deserialize component " + (SerializableComponent)compId + " since you do not have related information.");
                offset += compSize;
            }

            return offset - initOffset;
        }

        /// <summary>
        /// Applies saved settings to a component that Deserialize already created, finding the
        /// object by its saved reference id. If the id is unknown, only the id bytes are reported
        /// as consumed.
        /// </summary>
        public static int DeserializeConfigurationV0(byte[] src, int offset)
        {
            deserializedVersion = 0;
            int initOffset = offset;

            int objRefId = 0;
            offset += xde_types.xde_int.deserialize(src, ref objRefId, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(objRefId) == false)
                return offset - initOffset;
            GameObject go = SceneSerializer.oldUidToNewGO[objRefId];

            int compId = 0;
            offset += xde_types.xde_int.deserialize(src, ref compId, offset);

            // Test the serializer
            if (serializers.ContainsKey(compId))
            {
                // GetComponent returns the first component of the registered type on the mapped
                // object.
                Component comp = go.GetComponent(serializers[compId].type);
                offset += serializers[compId].serializer.Deserialize(src, comp, offset);
            }
            else
            {
                Debug.Log("Skipping configuration deserialization of " + (SerializableComponent)compId);
                // For an unknown component id, an int is read at the current offset without
                // advancing, and the result is the bytes read so far plus that value. For example,
                // 8 bytes consumed by the two ids and a stored value of 20 return 28.
                int remainingToRead = (offset - initOffset);
                int size = -1;
                xde_types.xde_int.deserialize(src, ref size, offset);
                return remainingToRead + size;
            }

            return offset - initOffset;
        }

        /// <summary>
        /// Layout is reference id, component id, content length, then the body. All three header
        /// ints are read before the object lookup, so an unknown object can still be skipped by
        /// adding contentLength.
        /// </summary>
        public static int DeserializeConfigurationV1(byte[] src, int offset)
        {
            deserializedVersion = 1;
            int initOffset = offset;

            int objRefId = 0;
            offset += xde_types.xde_int.deserialize(src, ref objRefId, offset);

            int compId = 0;
            offset += xde_types.xde_int.deserialize(src, ref compId, offset);

            // Get the content length
            int contentLength = 0;
            offset += xde_types.xde_int.deserialize(src, ref contentLength, offset);
            if (SceneSerializer.oldUidToNewGO.ContainsKey(objRefId) == false)
                return offset - initOffset + contentLength;
            GameObject go = SceneSerializer.oldUidToNewGO[objRefId];

            // Test the serializer
            if (serializers.ContainsKey(compId))
            {
                Component comp = go.GetComponent(serializers[compId].type);
                offset += serializers[compId].serializer.Deserialize(src, comp, offset);
            }
            else
            {
                Debug.Log("Skipping configuration deserialization of " + (SerializableComponent)compId);
                offset += contentLength;
            }

            return offset - initOffset;
        }
    }
}
