/*
 * Stores a LODGroup as its LOD list and rebuilds the group on load; each LOD is a screen-relative
 * transition height plus renderer references. A renderer is written as the instance ID of its
 * GameObject, or -1 when the slot is empty. On load each ID is mapped through
 * SceneSerializer.oldUidToNewGO to the newly created GameObject, so that map must be filled before
 * Deserialize runs. Size and the private Size(LOD) mirror Serialize and Serialize(LOD) field for
 * field. Deserialize checks the version and passes version 0 data to DeserializeV0, which reads
 * each LOD through the private Deserialize overload.
 */
using System;
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public class LODGroupSerializer : ComponentSerializer<LODGroup>
    {

        private static int version = 0;
        public override int Size(LODGroup value)
        {
            int size = 0;

            int _lodCount = value.lodCount;
            // The header holds the version, the count and one element per LOD; for three LODs it
            // is 5.
            size += xsm_headers.headerSize3(2 + _lodCount);
            size += xde_int.size(ref version);

            size += xde_int.size(ref _lodCount);
            LOD[] _lods = value.GetLODs();
            for (int i = 0; i < _lods.Length; ++i)
            {
                size += Size(_lods[i]);
            }

            return size;
        }

        private static int Size(LOD value)
        {
            int size = 0;

            int _rendererCount = value.renderers.Length;
            // Inner array: transition height, renderer count and one ID per renderer, so two
            // renderers give a header of 4.
            size += xsm_headers.headerSize3(2 + _rendererCount);

            float _screenRelativeTransitionHeight = value.screenRelativeTransitionHeight;
            size += xde_float.size(ref _screenRelativeTransitionHeight);

            size += xde_int.size(ref _rendererCount);
            for (int i = 0; i < _rendererCount; i++)
            {
                int rendererId = -1;
                // Unity's bool conversion is false both for null and for destroyed objects, and
                // both are written as -1.
                if (value.renderers[i])
                {
                    rendererId = value.renderers[i].gameObject.GetInstanceID();
                }
                size += xde_int.size(ref rendererId);
            }

            return size;
        }

        public override int Serialize(byte[] dest, LODGroup value, int offset)
        {
            int ori = offset;

            int _lodCount = value.lodCount;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + _lodCount, offset);
            offset += xde_int.serialize(dest, version, offset);

            offset += xde_int.serialize(dest, _lodCount, offset);
            LOD[] _lods = value.GetLODs();
            for (int i = 0; i < _lods.Length; ++i)
            {
                offset += Serialize(dest, _lods[i], offset);
            }

            return offset - ori;
        }

        private static int Serialize(byte[] dest, LOD value, int offset)
        {
            int ori = offset;

            int _rendererCount = value.renderers.Length;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + _rendererCount, offset);


            float _screenRelativeTransitionHeight = value.screenRelativeTransitionHeight;
            offset += xde_float.serialize(dest, _screenRelativeTransitionHeight, offset);


            offset += xde_int.serialize(dest, _rendererCount, offset);
            for (int i = 0; i < _rendererCount; ++i)
            {
                int rendererId = -1;
                if (value.renderers[i])
                {
                    rendererId = value.renderers[i].gameObject.GetInstanceID();
                }
                offset += xde_int.serialize(dest, rendererId, offset);
            }

            return offset - ori;
        }

        public override int Deserialize(byte[] src, LODGroup value, int offset)
        {
            int ori = offset;

            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            // Any other version is logged, and only the header and version are consumed.
            if (version == 0)
            {
                offset += DeserializeV0(src, value, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize LODGroup : version " + version + " not supported");
            }

            return offset - ori;
        }

        private static int DeserializeV0(byte[] src, LODGroup value, int offset)
        {
            int ori = offset;


            int _lodCount = 0;
            offset += xde_int.deserialize(src, ref _lodCount, offset);
            // Each LOD takes at least one byte, so a count above the bytes left cannot be valid;
            // with 20 bytes remaining, a count of 50 throws instead of allocating 50 entries.
            if (_lodCount < 0 || _lodCount > src.Length - offset)
            {
                throw new FormatException("Invalid LOD count " + _lodCount);
            }
            LOD[] _lod = new LOD[_lodCount];
            for (int i = 0; i < _lodCount; ++i)
            {
                offset += Deserialize(src, ref _lod[i], offset);
            }
            // SetLODs replaces the whole list, and RecalculateBounds then refits the group to the
            // assigned renderers.
            value.SetLODs(_lod);
            value.RecalculateBounds();

            return offset - ori;
        }

        private static int Deserialize(byte[] src, ref LOD value, int offset)
        {
            int ori = offset;

            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);


            float _screenRelativeTransitionHeight = 0;
            offset += xde_float.deserialize(src, ref _screenRelativeTransitionHeight, offset);

            int _rendererCount = 0;
            offset += xde_int.deserialize(src, ref _rendererCount, offset);
            // Same bound as the LOD count: every renderer ID takes at least one byte.
            if (_rendererCount < 0 || _rendererCount > src.Length - offset)
            {
                throw new FormatException("Invalid renderer count " + _rendererCount);
            }
            Renderer[] renderer = new Renderer[_rendererCount];
            for (int i = 0; i < _rendererCount; ++i)
            {
                int goId = 0;
                offset += xde_int.deserialize(src, ref goId, offset);
                // An ID of -1, or one not present in the map, leaves a null renderer slot; a
                // mapped GameObject without a Renderer also gives null from GetComponent.
                if (goId != -1 && SceneSerializer.oldUidToNewGO.ContainsKey(goId))
                {
                    renderer[i] = SceneSerializer.oldUidToNewGO[goId].GetComponent<Renderer>();
                }
                else
                {
                    renderer[i] = null;
                }
            }

            // LOD is a struct, so the result reaches the caller's array entry through the ref
            // parameter.
            value = new LOD(_screenRelativeTransitionHeight, renderer);

            return offset - ori;
        }
    }
}
