using UnityEngine;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public partial class ScriptableObjectSerializer
    {
        /// <summary>
        /// Reads the saved instance id and name. An id seen before in this load gives the same
        /// object again; a new id is looked up or created by name (FindOrCreate) and remembered;
        /// id -1 (a null reference when saved) gives null.
        /// </summary>
        static int DeserializeV0<T>(byte[] src, ref T obj, int offset) where T : ScriptableObject
        {
            int start = offset;
            int id = -1;
            string name = "";
            offset += xde_int.deserialize(src, ref id, offset);
            offset += xde_string.deserialize(src, ref name, offset);
            if (id == -1)
            {
                obj = null;
            }
            else if (oldUidToNewScriptableObject.TryGetValue(id, out ScriptableObject known) && known is T same)
            {
                obj = same;
            }
            else
            {
                obj = FindOrCreate<T>(name);
                oldUidToNewScriptableObject[id] = obj;
            }
            return offset - start;
        }
    }
}
