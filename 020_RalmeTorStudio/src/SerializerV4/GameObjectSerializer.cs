/*
 * Rebuilds one GameObject from a byte buffer. It reads, in order, an id, the tag, the name, a
 * static flag, an active flag, the transform and then a count of components, each given as a type
 * id followed by its data. The type id picks the serializer registered in `serializers`. The
 * stored id is entered into SceneSerializer.oldUidToNewGO before anything else is read, so later
 * reads can resolve references to this object. DeserializeConfiguration finds the object again
 * through that same map, so it can only run after Deserialize has registered the id. Each method
 * returns the number of bytes it consumed.
 */
using System;
using System.Collections.Generic;
using xde_types;
using xde_types.core;
using UnityEngine;
using RalmeTor.UI;
using RalmeTor.Core;

using RalmeTor.Core.Monitoring;
using RalmeTor.Core.Mechanics.Conveyor;
using RalmeTor.Core.Mechanics.Exploding;
using RalmeTor.Core.Mechanics.Generator;
using RalmeTor.Core.Mechanics.Pickpose;
using RalmeTor.Core.Mechanics.Radar;
using RalmeTor.Studio;
using RalmeTor.Studio.Serializer.assembly;
using RalmeTor.Studio.SerializerV6b;
using RalmeTor.Studio.SerializerV7b;
using RalmeTor.Studio.SerializerV8;
using Object = UnityEngine.Object;
using RalmeTor.Core.Plot;

namespace RalmeTor.Studio.SerializerV4
{
    public class GameObjectSerializer
    {
        /// <summary>
        /// Maps a stored component type id to an entry holding the runtime component type and the
        /// serializer that creates and fills it.
        /// </summary>
        public static Dictionary<int, LegacyComponentSerializer> serializers
            = new Dictionary<int, LegacyComponentSerializer>();

        public static int Deserialize(byte[] src, GameObject go, int offset, bool localTransform)
        {
            int start = offset;
            int id = 0;
            offset += xde_int.deserialize(src, ref id, offset);
            // An id stored again replaces the earlier GameObject in the map, so the last object
            // read with that id wins.
            SceneSerializer.oldUidToNewGO[id] = go;

            string go_tag="";
            offset += xde_string.deserialize(src, ref go_tag, offset);
            go.tag = go_tag;

            string go_name="";
            offset += xde_string.deserialize(src, ref go_name, offset);
            go.name = go_name;

            bool go_static = false;
            offset += xde_bool.deserialize(src, ref go_static, offset);
            go.isStatic = false; // eventhough the static info was serialised if we set it back to static then we lose the interactability
            bool active =false;
            offset += xde_bool.deserialize(src, ref active, offset);
            go.SetActive(active);
            // GameObject inner data
            offset += TransformSerializer.Deserialize(src, go.transform, offset, localTransform);
            
            // # components
            int nb = 0;
            // Component count; zero leaves the loop empty and only the header and transform bytes
            // are consumed.
            offset += xde_int.deserialize(src, ref nb, offset);

            // components
            for (int i = 0; i < nb; ++i)
            {
                int type = -1;
                // Each component record starts with its type id, which is the key into
                // `serializers`.
                offset += xde_int.deserialize(src, ref type, offset);
                
                // # Deserialize-Step 2: Create the components on oldUidToNewGO

                offset += Deserialize(src, go, offset, type);
            }

            // Bytes consumed, not the new offset: starting at 100 and ending at 160 returns 60.
            return offset - start;
        }

        /// <summary>
        /// Create adds the component and reports the bytes it read. An id with no entry is only
        /// logged and returns 0, so no bytes of that component are skipped.
        /// </summary>
        private static int Deserialize(byte[] src, GameObject go, int offset, int compId)
        {
            int start = offset;
            if (serializers.ContainsKey(compId))
            {
                offset += serializers[compId].serializer.Create(src, go, offset);
            }
            else
            {
                Debug.LogWarning("Legacy issue when loading your file.");
            }

            return offset - start;
        }

        public static int DeserializeConfiguration(byte[] src, int offset)
        {
            int start = offset;

            int id = 0;
            offset += xde_int.deserialize(src, ref id, offset);
            // The id must already be registered by Deserialize; this call relies on that earlier
            // pass.
            GameObject go = SceneSerializer.oldUidToNewGO[id];
            int type = 0;
            offset += xde_int.deserialize(src, ref type, offset);
            
            // # Deserialize-Step 4

            if (serializers.ContainsKey(type))
            {
                // Looks up the component that Create added earlier, by the runtime type stored
                // with the serializer.
                Component comp = go.GetComponent(serializers[type].type);
                offset += serializers[type].serializer.Deserialize(src, comp, offset);
            }
            else
            {
                Debug.LogWarning("Legacy issue when loading your file.");
            }

            return offset - start;
        }
    }
}
