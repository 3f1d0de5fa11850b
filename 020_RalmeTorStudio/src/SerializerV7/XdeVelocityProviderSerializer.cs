/*
 * Stores an XdeVelocityProvider as nothing but a version int, so the component is recorded without
 * any of its fields.
 */
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Studio.SerializerV8;

namespace RalmeTor.Studio.SerializerV7
{
    public class XdeVelocityProviderSerializer : ComponentSerializer<XdeVelocityProvider>
    {
        static int version = 0;

        public override int Size(XdeVelocityProvider comp)
        {
            // The record size is just the version int.
            var size = 0 + xde_types.xde_int.size(ref version);
            
            return size;
        }

        public override int Serialize(byte[] dest, XdeVelocityProvider comp, int offset)
        {
            var beginOffset = offset;
            
            offset += xde_types.xde_int.serialize(dest, version, offset);
            
            return offset - beginOffset;
        }

        public override int Deserialize(byte[] src, XdeVelocityProvider comp, int offset)
        {
            var beginOffset = offset;
            
            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);
            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                // The message uses the runtime type, so a subclass is reported under its own name.
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + version + " not supported");
            }

            return offset - beginOffset;
        }
        
        /// <summary>
        /// Version 0 has no payload after the version, so this reader consumes nothing and returns
        /// 0.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeVelocityProvider comp, int offset)
        {
            var beginOffset = offset;

            return offset - beginOffset;
        }
    }
}
