/*
 * Saves a GameObject and its descendants as one flat MessagePack array: the version, the object
 * count and one GameObjectSerializer record per kept object, in depth-first order with each parent
 * before its children. GetNumObjects, SizeRec and SerializeRec apply the same skip rules: a
 * SerializerCuller component or the DontSave hide flag drops the whole subtree. The header count
 * and the records written only agree while those three rules stay identical. Loading reads from a
 * list of byte buffers through SceneSerializer.batchBuffer, and the parent-first order lets each
 * record find its parent in SceneSerializer.oldUidToNewGO.
 */
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    using System.Collections.Generic;
    using UnityEngine;

    public class HierarchySerializer
    {
        static int version = 0;

        /// <summary>
        /// Counts kept objects, including the root. Example: a root with two children, one of which
        /// has DontSave and a child of its own, gives 1 + 1 + 0 = 2.
        /// </summary>
        private static int GetNumObjects(UnityEngine.GameObject value)
        {
            // If the value "asks" not to be serialized, skip it
            var culling = value.GetComponent<SerializerCuller>();
            if (culling != null)
                return 0;
            
            if ((value.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
            {
                return 0;
            }
            int nObj = 1;
            int n = value.transform.childCount;
            for (int i = 0; i < n; ++i)
            {
                nObj += GetNumObjects(value.transform.GetChild(i).gameObject);
            }
            return nObj;
        }
        public static int Size(UnityEngine.GameObject value)
        {
            int size = 0;

            int numObject = GetNumObjects(value);

            // Two fixed elements, version and count, plus one per object, so the example above
            // gives a header for 4 elements.
            size += xsm_headers.headerSize3(2 + numObject);
            size += xde_int.size(ref HierarchySerializer.version);
            size += xde_int.size(ref numObject);//not required but helps knowing how many batch element to load
            size += SizeRec(value);
          
            return size;
        }

        private static int SizeRec(UnityEngine.GameObject value)
        {
            var culling = value.GetComponent<SerializerCuller>();
            if (culling != null)
                return 0;
            
            if ((value.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
            {
                return 0;
            }
            int size = 0;
            size += GameObjectSerializer.Size(value);

            int n = value.transform.childCount;
            for (int i = 0; i < n; ++i)
            {
                size += SizeRec(value.transform.GetChild(i).gameObject);
            }
       
            return size;
        }

        public static int Serialize(byte[] dest, UnityEngine.GameObject value, int offset)
        {
            int nbAdded = offset;

            // The objects are counted again here rather than taken from Size, so the hierarchy
            // must not change between sizing the buffer and writing it.
            int numObject = GetNumObjects(value);

            offset += xsm_headers.serializeArrayHeader(dest, 2 + numObject, offset);

            offset += xde_int.serialize(dest, HierarchySerializer.version, offset);
            offset += xde_int.serialize(dest, numObject, offset);//not required but helps knowing how many batch element to load

            offset += SerializeRec(dest, value, offset);

            return offset - nbAdded;
        }

        private static int SerializeRec(byte[] dest, UnityEngine.GameObject value, int offset)
        {
            var culling = value.GetComponent<SerializerCuller>();
            if (culling != null)
                return 0;

            if ((value.hideFlags & HideFlags.DontSave) == HideFlags.DontSave)
            {
                return 0;
            }
            int nbAdded = offset;
            offset += GameObjectSerializer.Serialize(dest, value, offset);
            int n = value.transform.childCount;
            for(int i=0;i<n;++i)
            {
                // Each child is written at the offset left by the previous subtree, which keeps
                // the parent-before-children layout.
                offset += SerializeRec(dest, value.transform.GetChild(i).gameObject, offset);
            }
          
            return offset - nbAdded;
        }
        /// <summary>
        /// Advances past a whole hierarchy record without creating any objects, using
        /// MsgPackObject.GetSize on the element found at the current position in the batch buffer.
        /// </summary>
        public static long Skip(List<byte[]> src, long offset)
        {
            long nbAdded = offset;

            int indBuff = -1;
            long indDataInBuffer = 0;
            // Fills SceneSerializer.batchBuffer and sets indDataInBuffer to the position inside it
            // that matches the long offset over the buffer list.
            SceneSerializer.ComputeBatchBuffer(src, offset, ref indBuff, ref indDataInBuffer, ref SceneSerializer.batchBuffer, 3, 0);

            offset += MsgPackObject.GetSize(SceneSerializer.batchBuffer, (uint)(indDataInBuffer));

            return offset - nbAdded;
        }
        public static long Deserialize(List<byte[]> src, UnityEngine.GameObject value, long offset)
        {
            long nbAdded = offset;

            int indBuff = -1;
            long indDataInBuffer = 0;
            SceneSerializer.ComputeBatchBuffer(src, offset, ref indBuff, ref indDataInBuffer, ref SceneSerializer.batchBuffer, 3, 0);

            // Array Header
            int nbData;
            offset += xsm_headers.deserializeArrayHeader(SceneSerializer.batchBuffer, (int)(indDataInBuffer), out nbData);

            // Called again after each read so that indDataInBuffer follows the advanced offset
            // before the next field is read.
            SceneSerializer.ComputeBatchBuffer(src, offset, ref indBuff, ref indDataInBuffer, ref SceneSerializer.batchBuffer, 3, 0);

            int version = -1;
            offset += xde_int.deserialize(SceneSerializer.batchBuffer, out version, (int)(indDataInBuffer));

            SceneSerializer.ComputeBatchBuffer(src, offset, ref indBuff, ref indDataInBuffer, ref SceneSerializer.batchBuffer, 3, 0);

            // For an unknown version an error is logged and no objects are read, so the returned
            // length stops after the version.
            if (version == 0)
            {
                offset += DeserializeV0(SceneSerializer.batchBuffer, value, (int)(indDataInBuffer));
            }
            else
            {
                UnityEngine.Debug.LogError("Cannot deserialize Hierarchy : version " + version.ToString() + " not supported");
            }

            return offset - nbAdded;
        }

        private static int DeserializeV0(byte[] src, UnityEngine.GameObject value, int offset)
        {
            int nbAdded = offset;

            int numObject = 0;
            offset += xde_int.deserialize(src, out numObject, offset);
            // The first record is loaded into the passed-in GameObject, which becomes the root.
            // Each further record gets a fresh GameObject and is placed under its parent by
            // GameObjectSerializer. A count of 0, as when the root itself was culled, creates
            // nothing, and the loop below then runs zero times.
            if (numObject > 0)
                offset += GameObjectSerializer.Deserialize(src, value, offset);
            for (int i = 0; i < numObject - 1; ++i)
            {
                GameObject go = new GameObject();
                offset += GameObjectSerializer.Deserialize(src, go, offset);
            }

            return offset - nbAdded;
        }
    }
}
