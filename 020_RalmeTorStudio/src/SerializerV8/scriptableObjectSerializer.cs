/*
 * Stores a reference to a ScriptableObject rather than its contents: a three-element array of
 * version, instance id and name. A null reference is written as id -1 with an empty name, and Size
 * applies the same substitution so its byte count matches Serialize. Reading checks the version
 * before handing version 0 to DeserializeV0. FindOrCreate resolves a name to a loaded resource or
 * to a new instance.
 */
using System.Collections.Generic;

namespace RalmeTor.Studio.SerializerV8
{
    using xsm.serialization.msgpack;
    using xde_types;
    using UnityEngine;

    public partial class ScriptableObjectSerializer
    {
        static int version = 0;

        /// <summary>
        /// Static, so its entries outlive a single call and are shared by every user of this class.
        /// </summary>
        public static Dictionary<int, ScriptableObject> oldUidToNewScriptableObject = new Dictionary<int, ScriptableObject>();

        public static int Size<T>(T obj) where T : ScriptableObject
        {
            int size = 0;

            size += xsm_headers.headerSize3(3);
            size += xde_int.size(ref ScriptableObjectSerializer.version);

            int id = -1;
            string name = "";
            // A null reference keeps id -1 and an empty name, so a null still produces a record
            // with the same three elements.
            if (obj != null)
            {
                id = obj.GetInstanceID();
                name = obj.name;
            }

            size += xde_int.size(ref id);
            size += xde_string.size(ref name);
            
            return size;
        }

        public static int Serialize<T>(byte[] dest, T obj, int offset) where T : ScriptableObject
        {
            int nbAdded = offset;

            offset += xsm_headers.serializeArrayHeader(dest, 3, offset);
            offset += xde_int.serialize(dest, ScriptableObjectSerializer.version, offset);

            int id = -1;
            string name = "";
            if (obj != null)
            {
                id = obj.GetInstanceID();
                name = obj.name;
            }

            offset += xde_int.serialize(dest, id, offset);
            offset += xde_string.serialize(dest, name, offset);

            return offset - nbAdded;
        }

        public static int Deserialize<T>(byte[] src, ref T obj, int offset) where T : ScriptableObject
        {
            int nbAdded = offset;

            // Array Header
            int nbData;
            offset += xsm_headers.deserializeArrayHeader(src, offset, out nbData);


            int version = 0;
            offset += xde_int.deserialize(src, out version, offset);

            // Other versions log an error and leave obj untouched; only the header and version
            // lengths are returned.
            if (version == 0)
            {
                offset += DeserializeV0(src, ref obj, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize Scriptable Object : version " + version.ToString() + " not supported");
            }

            return offset - nbAdded;
        }

        /// <summary>
        /// Looks up Resources by the name first, then by the name with "-mat" appended. If both
        /// fail and the name is non-empty, a new in-memory instance with that name is returned. If
        /// the name is null or empty and nothing is found, the result is null. Example: "Steel"
        /// tries "Steel", then "Steel-mat", then creates an instance named "Steel".
        /// </summary>
        public static T FindOrCreate<T>(string name) where T : ScriptableObject
        {
            var value = UnityEngine.Resources.Load<T>(name);
            if(value == null)
                value = UnityEngine.Resources.Load<T>(name + "-mat");
            //Create if not found  ..and name is not empty or null
            if (value == null && !string.IsNullOrEmpty(name))
            {
                value = ScriptableObject.CreateInstance<T>();
                value.name = name;
            }

            return value;
        }
    }
}
