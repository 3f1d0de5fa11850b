/*
 * Writes the settings of an XdeSweptVolume as an eight-element array. The elements are a version,
 * the mesh and voxel resolutions, the mesh name, the top-part flag and component references to the
 * target body and to the swept-volume mesh renderer and mesh filter. Deserialize reads the header
 * and version, then passes version 0 data to DeserializeV0.
 */
using UnityEngine;
using RalmeTor.Core;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
    public partial class XdeSweptVolumeSerializer : ComponentSerializer<XdeSweptVolume>
    {
        static int version = 0; // current serialization version

        public override int Serialize(byte[] dest, XdeSweptVolume comp, int offset)
        {
            int offset0 = offset;

            // header
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 8, offset);

            // Together with the seven fields below, this makes the eight elements announced in the
            // array header; the count must change with them.
            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, comp.meshRes, offset);
            offset += xde_float.serialize(dest, comp.voxelRes, offset);
            offset += xde_string.serialize(dest, comp.meshName, offset);
            offset += xde_bool.serialize(dest, comp.onlyConsiderTopPart, offset);
            offset += ComponentIdSerializer.Serialize<XdeBody>(dest, comp.target, offset);
            offset += ComponentIdSerializer.Serialize<MeshRenderer>(dest, comp.sweptVolumeMeshRenderer, offset);
            offset += ComponentIdSerializer.Serialize<MeshFilter>(dest, comp.sweptVolumeMeshFilter, offset);

            return offset - offset0;
        }

        public override int Deserialize(byte[] src, XdeSweptVolume comp, int offset)
        {
            int offset0 = offset;
            int q = 0; // number of serialized params

            // header
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, out q);

            // The -1 start value is overwritten by the out argument before it is compared.
            int v = -1;
            offset += xde_int.deserialize(src, out v, offset);

            if (v == 0)
                offset += DeserializeV0(src, comp, offset);
            else
                Debug.LogError("Cannot deserialize XdeSweptVolume : version " + v + " not supported");

            return offset - offset0;
        }
    }
}
