/*
 * Saves a LODGroup as its LOD count and then, for each level, the screen-relative transition
 * height, the renderer count and one int per renderer. On load it rebuilds the levels from that
 * stream. A renderer is stored as the instance ID of its GameObject, or -1 for an empty slot.
 * Deserialize maps these IDs through SceneSerializer.oldUidToNewGO, so the referenced objects must
 * already be registered there when it runs. Size walks exactly the same fields as Serialize so the
 * buffer length matches the bytes written.
 */
using UnityEngine;
using RalmeTor.Studio.SerializerV8;
using xde_types;
namespace RalmeTor.Studio.SerializerV5 {
    public class LODGroupSerializer : ComponentSerializer<LODGroup> {

        public override int Size(LODGroup lodGroup) {
            int size = 0;
            int lodCount = lodGroup.lodCount;
            size += xde_int.size(ref lodCount);
            LOD[] lods = lodGroup.GetLODs();
            // Example: two levels with one renderer each give 1 + 2 × (1 + 1 + 1) = 7 fields, each
            // sized by its xde type.
            for (int i = 0; i < lods.Length; ++i) {
                float relTransHeight = lods[i].screenRelativeTransitionHeight;
                size += xde_float.size(ref relTransHeight);
                int rendCount = lods[i].renderers.Length;
                size += xde_int.size(ref rendCount);
                for (int j = 0; j < rendCount; ++j) {
                    int index = -1;
                    // A destroyed or missing renderer tests false, so its slot still takes an int
                    // (-1) to keep the count and the entries aligned.
                    if (lods[i].renderers[j]) {
                        index = lods[i].renderers[j].gameObject.GetInstanceID();
                    }
                    size += xde_int.size(ref index);
                }
            }
            return size;
        }

        public override int Serialize(byte[] dest, LODGroup lodGroup, int offset) {
            int initOffset = offset;
            offset += xde_int.serialize(dest, lodGroup.lodCount, offset);
            LOD[] lods = lodGroup.GetLODs();
            for (int i = 0; i < lods.Length; ++i) {
                offset += xde_float.serialize(dest, lods[i].screenRelativeTransitionHeight, offset);
                offset += xde_int.serialize(dest, lods[i].renderers.Length, offset);
                for (int j = 0; j < lods[i].renderers.Length; ++j) {
                    if (lods[i].renderers[j]) {
                        offset += xde_int.serialize(dest, lods[i].renderers[j].gameObject.GetInstanceID(), offset);                        
                    } else {
                        offset += xde_int.serialize(dest, -1, offset);                        
                    }
                }
            }
            return offset - initOffset;
        }

        public override int Deserialize(byte[] src, LODGroup lodGroup, int offset) {
            int initOffset = offset;
            int lodCount = 0;
            offset += xde_int.deserialize(src, ref lodCount, offset);
            LOD[] lods = new LOD[lodCount];
            for (int i = 0; i < lodCount; ++i) {
                float relTransHeight = 0f;
                offset += xde_float.deserialize(src, ref relTransHeight, offset);

                int rendCount = 0;
                offset += xde_int.deserialize(src, ref rendCount, offset);
                Renderer[] rends = new Renderer[rendCount];
                for (int j = 0; j < rendCount; ++j) {
                    int index = 0;
                    offset += xde_int.deserialize(src, ref index, offset);
                    if (index != -1) {
                        // The saved ID belongs to the renderer's GameObject, so the first Renderer
                        // component on the mapped object is taken. The result is null when that
                        // object has none.
                        rends[j] = SceneSerializer.oldUidToNewGO[index].GetComponent<Renderer>();
                    } else {
                        rends[j] = null;
                    }                    
                }
                lods[i] = new LOD(relTransHeight, rends);               
            }
            // RecalculateBounds runs after SetLODs so the group's bounds reflect the renderers
            // just assigned.
            lodGroup.SetLODs(lods);
            lodGroup.RecalculateBounds();
            return offset - initOffset;
        }
    }
}
