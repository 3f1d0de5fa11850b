/*
 * Writes an XdeSweptVolume as a version int followed by mesh resolution, voxel resolution, mesh
 * name, the top-part flag and three component ids. It loads the record by reading the version and
 * passing the rest to DeserializeV1 or DeserializeV0.
 */
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public partial class SweptVolumeSerializer : ComponentSerializer<XdeSweptVolume>
    {
        /// <summary>
        /// Serialize always writes version 1, and Deserialize still reads versions 1 and 0.
        /// </summary>
        private static int version = 1;

        public override int Serialize(byte[] dest, XdeSweptVolume comp, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += xde_types.xde_int.serialize(dest, comp.meshRes, offset);
            offset += xde_types.xde_float.serialize(dest, comp.voxelRes, offset);
            offset += xde_types.xde_string.serialize(dest, comp.meshName, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.onlyConsiderTopPart, offset);
            // The three references are stored through ComponentIdSerializer, in the order target,
            // renderer, filter. Readers must consume them in that same order.
            offset += ComponentIdSerializer.Serialize(dest, comp.target, offset);
            offset += ComponentIdSerializer.Serialize(dest, comp.sweptVolumeMeshRenderer, offset);
            offset += ComponentIdSerializer.Serialize(dest, comp.sweptVolumeMeshFilter, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeSweptVolume comp, int offset)
        {
            var beginOffset = offset;
            
            int version = -1;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);

            if (version == 1)
            {
                offset += DeserializeV1(src, comp, offset);
            }
            else if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                // An unknown version is logged as an error, and the returned count covers only the
                // version int.
                UnityEngine.Debug.LogError("Cannot deserialize XdeSweptVolume : version " + version + " not supported");                
            }
            
            return offset - beginOffset;
        }
    }
}
