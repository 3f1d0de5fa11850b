/*
 * Writes a LODGroup's levels into a byte buffer and rebuilds them from one. The layout is a
 * version int, the LOD count, then for each LOD its screen-relative transition height, its
 * renderer count and one int per renderer. Size counts the same fields Serialize writes so the
 * buffer can be sized first, and Deserialize reads the version and hands version 0 to
 * DeserializeV0. Each renderer is stored as its GameObject's instance ID and resolved on load
 * through SceneSerializer.oldUidToNewGO.
 */
using UnityEngine;
using RalmeTor.Studio.SerializerV8;
using xde_types;
using RalmeTor.Studio.Serializers;

namespace RalmeTor.Studio.SerializerV7
{
    public class LODGroupSerializer : ComponentSerializer<LODGroup>
    {
        /// <summary>
        /// Format version written ahead of every payload; Deserialize only accepts 0.
        /// </summary>
        private static int version = 0;
        public override int Size(LODGroup lodGroup)
        {
            int size = 0;

            size += xde_int.size(ref version);

            // The count written comes from lodCount while the loop walks GetLODs(); the reader
            // expects exactly lodCount entries, so the two must agree.
            int lodCount = lodGroup.lodCount;
            size += xde_int.size(ref lodCount);
            LOD[] lods = lodGroup.GetLODs();
            for(int i = 0; i < lods.Length; i++)
            {
                float trh = lods[i].screenRelativeTransitionHeight;
                size += xde_float.size(ref trh);
                int rendererCount = lods[i].renderers.Length;
                size += xde_int.size(ref rendererCount);
                for(int j = 0; j < rendererCount; j++)
                {
                    // A missing or destroyed renderer is recorded as -1, the sentinel
                    // DeserializeV0 turns back into a null slot.
                    int rendererId = -1;
                    if(lods[i].renderers[j])
                    {
                        rendererId = lods[i].renderers[j].gameObject.GetInstanceID();
                    }
                    size += xde_int.size(ref rendererId);
                }
            }
           

            return size;
        }
        public override int Serialize(byte[] dest, LODGroup lodGroup, int offset)
        {
            // Example: two LODs with three and one renderers, the first holding a null slot, are
            // written as version, 2, height, 3, id, id, -1, height, 1, id.
            int oldOffset = offset;
            offset += xde_int.serialize(dest, version, offset);
            // Values
            offset += xde_int.serialize(dest, lodGroup.lodCount, offset);
            LOD[] lods = lodGroup.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                offset += xde_float.serialize(dest, lods[i].screenRelativeTransitionHeight, offset);
                offset += xde_int.serialize(dest, lods[i].renderers.Length, offset);
                for (int j = 0; j < lods[i].renderers.Length; j++)
                {
                    if (lods[i].renderers[j])
                    {
                        offset += xde_int.serialize(dest, lods[i].renderers[j].gameObject.GetInstanceID(), offset);
                    }
                    else
                    {
                        offset += xde_int.serialize(dest, -1 , offset);
                    }
                }
            }
            return offset - oldOffset;
        }
        public override int Deserialize(byte[] src, LODGroup lodGroup, int offset)
        {
            int oldOffset = offset;
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            if (version == 0)
            {
                offset += DeserializeV0(src, lodGroup, offset);
            }
            else
            {
                // For any other version only this error is logged, and the returned count covers
                // just the version field.
                Debug.LogError("Cannot deserialize LODGroup : version " + version.ToString() + " not supported");
            }
            return offset - oldOffset;
        }

        private static int DeserializeV0(byte[] src, LODGroup lodGroup, int offset)
        {
            int oldOffset = offset;
            int lodCount = 0;
            offset += xde_int.deserialize(src, ref lodCount, offset);
            LOD[] newLods = new LOD[lodCount];
            for (int i = 0; i < lodCount; i++)
            {

                float trh = 0;
                offset += xde_float.deserialize(src, ref trh, offset);
                int rendererCount = 0;
                offset += xde_int.deserialize(src, ref rendererCount, offset);
                Renderer[] renderers = new Renderer[rendererCount];
                for (int j = 0; j < rendererCount; j++)
                {
                    int id = 0;
                    offset += xde_int.deserialize(src, ref id, offset);
                    if(id != -1)
                    {
                        // The ID is the renderer's GameObject instance ID at save time, so the
                        // scene's objects must already be recreated and registered in
                        // oldUidToNewGO; GetComponent then takes that object's Renderer.
                        renderers[j] = SceneSerializer.oldUidToNewGO[id].GetComponent<Renderer>();
                    }
                    else
                    {
                        renderers[j] = null;
                    }
                }
                newLods[i] = new LOD(trh, renderers);
            }
            // Bounds are recalculated after SetLODs so they cover the newly assigned renderers.
            lodGroup.SetLODs(newLods);
            lodGroup.RecalculateBounds();
            return offset - oldOffset;
        }
    }
}
