/*
 * Writes an XdeSpaceMouse's settings, angular and linear speed as doubles and three mode flags as
 * bools, after a version int. It reads them back in the same order through DeserializeV0.
 */
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public class XdeSpacemouseSerializer : ComponentSerializer<XdeSpaceMouse>
    {
        static int version = 0;

        public override int Size(XdeSpaceMouse comp)
        {
            // Sums the fields in their write order. For example, if the int took 4 bytes, each
            // double 8 and each bool 1, the record would be 4 + 16 + 3 = 23 bytes.
            return 0 + xde_types.xde_int.size(ref version) 
                     + xde_types.xde_double.size(ref comp.angularSpeed) 
                     + xde_types.xde_double.size(ref comp.linearSpeed)
                     + xde_types.xde_bool.size(ref comp.rotationOn)
                     + xde_types.xde_bool.size(ref comp.translationOn)
                     + xde_types.xde_bool.size(ref comp.dominatingModeOn)
                ;
        }

        public override int Serialize(byte[] dest, XdeSpaceMouse comp, int offset)
        {
            var beginOffset = offset;

            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += xde_types.xde_double.serialize(dest, comp.angularSpeed, offset);
            offset += xde_types.xde_double.serialize(dest, comp.linearSpeed, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.rotationOn, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.translationOn, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.dominatingModeOn, offset);

            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeSpaceMouse comp, int offset)
        {
            var beginOffset = offset;

            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            // Version 0 is the only layout read. Any other version is logged as an error and
            // consumes only the version int.
            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                UnityEngine.Debug.LogError("Cannot deserialize XdeSpacemouse : version " + version + " not supported");
            }

            return offset - beginOffset;
        }

        /// <summary>
        /// The reads must stay in the same order as the writes in Serialize.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeSpaceMouse comp, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_double.deserialize(src, ref comp.angularSpeed, offset);
            offset += xde_types.xde_double.deserialize(src, ref comp.linearSpeed, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.rotationOn, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.translationOn, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.dominatingModeOn, offset);

            return offset - beginOffset;
        }
    }
}
