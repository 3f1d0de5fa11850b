/*
 * Stores an environment singleton as a two-element msgpack array: version 0 followed by its
 * TemplateId. It reads the data back only when the version is 0. Size and Serialize walk the same
 * two values.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV8
{

    public class EnvironmentSingletonSerializer : ComponentSerializer<EnvironmentSingleton>
    {
        static int version = 0;
    

        public override int Size(EnvironmentSingleton env)
        {

            int size = 0;
            // size of array of size 2
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(2);
            
            //  version
            size += xde_int.size(ref version);
            // id
            int id = env.TemplateId;
            size += xde_int.size(ref id);

            return size;
        }

        public override int Serialize(byte[] dest, EnvironmentSingleton env, int offset)
        {
            int start = offset;

            // Two elements: the version and the template id.
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 2, offset);
     
            //  version
            offset += xde_int.serialize(dest, version, offset);

            // id
            int id = env.TemplateId;
            offset += xde_int.serialize(dest, id, offset);


            return offset - start;

        }

        public override int Deserialize(byte[] src, EnvironmentSingleton env, int offset)
        {
            int start = offset;
            int size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);


            // version0
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);
            // Any other version is logged and nothing after it is read, so TemplateId stays
            // unchanged.
            if (version == 0)
            {
                offset += DeserializeV0(src, env, offset);             
            }
            else
            {
                Debug.LogError("Cannot deserialize EnvironmentSingleton : version " + version + " not supported");
            }

            return offset - start;

        }

        static int DeserializeV0(byte[] src, EnvironmentSingleton env, int offset)
        {
            int start = offset;

            // id
            int id = 0;
            // Read into a local first because TemplateId is a property and cannot be passed by
            // ref.
            offset += xde_int.deserialize(src, ref id, offset);
            env.TemplateId = id;
            

            return offset - start;
        }
    }
}
