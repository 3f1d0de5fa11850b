/*
 * Rebuilds a GameObject from a byte buffer: a version int, then the saved ID, tag, name, static
 * and active flags, transform, and a counted list of size-prefixed components. Each object is
 * registered in SceneSerializer.oldUidToNewGO under its saved ID. Later component references and
 * DeserializeConfiguration resolve against that map, so configuration records must be read after
 * the objects they target. Components are built through the static serializers table, keyed by
 * component ID. Each method returns the number of bytes it consumed.
 */
using UnityEngine;
using xde_types;
using System;
using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Physics;
using System.Collections.Generic;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public class GameObjectSerializer
	{
		/// <summary>
		/// Maps a component ID to an entry whose serializer creates or configures that component
		/// and whose type locates it on the GameObject. IDs missing from this table are skipped,
		/// not treated as failures.
		/// </summary>
		public static Dictionary<int, LegacyComponentSerializer> serializers = new Dictionary<int, LegacyComponentSerializer>();
        public static int deserializedVersion = 0;

		// *************
		// Deserializer
		// *************

		public static int Deserialize(byte[] src, UnityEngine.GameObject go, int offset, bool localTransform)
        {
            int oldOffset = offset;

            // Version
            offset += xde_int.deserialize(src, ref deserializedVersion, offset);
            // The version is only stored in the shared field; the V0 layout is read whatever value
            // it has.
            offset += DeserializeV0(src, go, offset, localTransform);

            return offset - oldOffset;
        }

        private static int DeserializeV0(byte[] src, UnityEngine.GameObject go, int offset, bool localTransform)
        {
            int oldOffset = offset;

            // ID
            int tmpUID = 0;
            // The saved ID is then mapped to this GameObject, replacing any earlier entry with the
            // same ID, so component references read later resolve to it.
            offset += xde_int.deserialize(src, ref tmpUID, offset);

            // Track new object
            SceneSerializer.oldUidToNewGO[tmpUID] = go;

            // Tag
            string tmpTag = "";
            offset += xde_string.deserialize(src, ref tmpTag, offset);
            go.tag = tmpTag;

            //Name
            string tmpName = "";
            offset += xde_string.deserialize(src, ref tmpName, offset);
            go.name = tmpName;

            // IsStatic
            bool tmpIsStatic = false;
            offset += xde_bool.deserialize(src, ref tmpIsStatic, offset);
            go.isStatic = false;

            // IsActive
            bool tmpIsActive = false;
            offset += xde_bool.deserialize(src, ref tmpIsActive, offset);
            go.SetActive(tmpIsActive);

            // Transform
            offset += TransformSerializer.Deserialize(src, go.transform, offset, localTransform);

            // The component count comes first, then for each component an ID and a size-prefixed
            // body, which the overload below handles.
            int nbComp = 0;
            offset += xde_int.deserialize(src, ref nbComp, offset);
            for (int compIdx = 0; compIdx < nbComp; compIdx++)
            {
                int compId = -1;
                offset += xde_int.deserialize(src, ref compId, offset);

                // Create components
                offset += Deserialize(src, go, offset, compId);
            }

            return offset - oldOffset;
        }

        /// <summary>
        /// Returns the bytes consumed, including the size prefix. A known ID advances by what the
        /// serializer's Create reports; only an unknown ID uses the stored size to jump over the
        /// body.
        /// </summary>
        private static int Deserialize(byte[] src, UnityEngine.GameObject go, int offset, int compId)
        {
            int oldOffset = offset;

            int compSize = 0;
            offset += xde_int.deserialize(src, ref compSize, offset);

            // Test if we have the right serializer available
            if (serializers.ContainsKey(compId))
            {
                offset += serializers[compId].serializer.Create(src, go, offset);
            }
            else // Skip
            {
                UnityEngine.Debug.LogWarning("You cannot deserialize component " + ((SerializableComponent)(compId)) + " since you do not have related information.");
                offset += compSize;
            }

            return offset - oldOffset;
        }

        // Edition/Runtime configuration
        public static int DeserializeConfiguration(byte[] src, int offset, int subversion)
        {
            int oldOffset = offset;

            // Configuration records before subversion 1 carry no version field, so the shared
            // version is reset to 0 for them.
            deserializedVersion = 0;
            if(subversion>=1)
                offset += xde_int.deserialize(src, ref deserializedVersion, offset);

            int tmpTargetUID = 0;
            offset += xde_int.deserialize(src, ref tmpTargetUID, offset);
            if (!SceneSerializer.oldUidToNewGO.ContainsKey(tmpTargetUID))
            {
                // If the target object is unknown, the component id, size and body are skipped.
                int skipCompId = -1;
                offset += xde_int.deserialize(src, ref skipCompId, offset);
                int skipCompSize = 0;
                offset += xde_int.deserialize(src, ref skipCompSize, offset);
                offset += skipCompSize;
                return offset - oldOffset;
            }

            UnityEngine.GameObject go = SceneSerializer.oldUidToNewGO[tmpTargetUID];

            int compId = -1;
            offset += xde_int.deserialize(src, ref compId, offset);

            int compSize = 0;
            offset += xde_int.deserialize(src, ref compSize, offset);

            // Test if we have the right serializer available
            if (serializers.ContainsKey(compId))
            {
                // Deserialize configuration information
                Component tmpComp = go.GetComponent(serializers[compId].type);
                // The component is looked up on the registered object by its registered type, not
                // created, so this pass expects the object pass to have added it.
                offset += serializers[compId].serializer.Deserialize(src, tmpComp, offset);
            }
            else // Skip
            {
                // As in the object pass, the stored size lets an unsupported component be stepped
                // over, so the following records stay aligned.
                UnityEngine.Debug.Log("Skipping configuration deserialization of " + ((SerializableComponent)compId));
                offset += compSize;
            }

            return offset - oldOffset;
        }
    }
}
