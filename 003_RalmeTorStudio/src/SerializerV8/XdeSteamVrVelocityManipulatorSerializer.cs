/*
 * Saves an XR input velocity manipulator as a msgpack array of 5 + DoF-count elements. It holds
 * the velocity provider id, the linear and angular scales and a counted list of velocity DoFs.
 * Size and Serialize share that sequence and store each DoF enum as an int. Deserialize reads the
 * version and picks one of two readers. Version 1 matches the current layout. Version 0 carries an
 * extra string after the provider, which is copied into an XdeIdentity component on the same game
 * object.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Studio;
namespace RalmeTor.Studio.SerializerV8
{
    public class XdeSteamVrVelocityManipulatorSerializer : ComponentSerializer<XdeXRInputVelocityManipulator>
    {
        
        //v1: using  XdeVelocityProvider, deprecated XdeNetworkIdentity removed;

        static int version = 1;
   
        public override int Size(XdeXRInputVelocityManipulator comp)
        {

            int size = 0;
            int velocityDofCount = comp.VelocityDoFs.Length;
            // Version, provider, the two scales and the count fill five slots, and each DoF adds
            // one; three DoFs give 5 + 3 = 8.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(5+velocityDofCount);

            // version
            size += xde_int.size(ref version);

            // velocity provider
            size += ComponentIdSerializer.Size(comp.velocityProvider);

            // scale
            size += xde_float.size(ref comp.linearScale);
            size += xde_float.size(ref comp.angularScale);
          

            size += xde_int.size(ref velocityDofCount);
            {
                for (int i = 0; i < velocityDofCount; i++)
                {
                    // Each DoF enum is sized as its int value, matching how Serialize writes it.
                    int velocityDofI= (int)comp.VelocityDoFs[i];
                    size += xde_int.size(ref velocityDofI);
                }
            }

            return size;
        }

        public override int Serialize(byte[] dest, XdeXRInputVelocityManipulator comp, int offset)
        {
            int start = offset;
 
            int velocityDofCount= comp.VelocityDoFs.Length;
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 5+ velocityDofCount, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // velocity provider
            offset += ComponentIdSerializer.Serialize(dest, comp.velocityProvider, offset);

            // scale
            offset += xde_float.serialize(dest, comp.linearScale, offset);
            offset += xde_float.serialize(dest, comp.angularScale, offset);

            offset += xde_int.serialize(dest, velocityDofCount, offset);
            {
                for (int i = 0; i < velocityDofCount; i++)
                {
                    int velocityDofI = (int)comp.VelocityDoFs[i];
                    offset += xde_int.serialize(dest, velocityDofI, offset);
                }
            }

            return offset - start;

        }

        public override int Deserialize(byte[] src, XdeXRInputVelocityManipulator comp, int offset)
        {
            int start = offset;
            int size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);


            // version
            int version = -1;
            offset += xde_int.deserialize(src, ref version, offset);


            // Unknown versions are logged with the component's type name, and nothing after the
            // version is read.
            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else if(version==1)
            {
                offset += DeserializeV1(src, comp, offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + version + " not supported");
            }



            return offset - start;

        }

        /// <summary>
        /// Reads provider, string, linear scale, angular scale, count and DoFs, in that order.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeXRInputVelocityManipulator comp, int offset)
        {
            int start = offset;
            // velocity provider
            offset += ComponentIdSerializer.Deserialize(src, ref comp.velocityProvider, offset);
            // node_name
            string gameObjName = "";
            // The string is read into a local and ends up as the identity's clientId.
            offset += xde_string.deserialize(src, ref gameObjName, offset);

            // update clientId
            // gameobject
            var identity = comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
            if (identity == null)
            {
                identity = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
            }
            identity.clientId = gameObjName;

            // scale
            offset += xde_float.deserialize(src, ref comp.linearScale, offset);
            offset += xde_float.deserialize(src, ref comp.angularScale, offset);

            int velocityDofCount = 0;
            offset += xde_int.deserialize(src, ref velocityDofCount, offset);
            // Replaces the DoF array with a new one sized from the stream count; a count of 0
            // gives an empty array.
            comp.VelocityDoFs = new XdeXRInputVelocityManipulator.VelocityDoF[velocityDofCount];
            int velocityDofTemp = 0;
            for (int i = 0; i < velocityDofCount; i++)
            {
                // Each int is cast to the DoF enum, and the temp variable is reused across
                // iterations.
                offset += xde_int.deserialize(src, ref velocityDofTemp, offset);                
                comp.VelocityDoFs[i] = (XdeXRInputVelocityManipulator.VelocityDoF)velocityDofTemp;
            }

            return offset - start;
        }

        /// <summary>
        /// Same as DeserializeV0 without the string or any XdeIdentity change; this is the order
        /// Serialize writes.
        /// </summary>
        static int DeserializeV1(byte[] src, XdeXRInputVelocityManipulator comp, int offset)
        {
            int start = offset;
            // change from nodename to ID
            offset += ComponentIdSerializer.Deserialize(src, ref comp.velocityProvider, offset);

            // scale
            offset += xde_float.deserialize(src, ref comp.linearScale, offset);
            offset += xde_float.deserialize(src, ref comp.angularScale, offset);

            int velocityDofCount = 0;
            offset += xde_int.deserialize(src, ref velocityDofCount, offset);
            comp.VelocityDoFs = new XdeXRInputVelocityManipulator.VelocityDoF[velocityDofCount];
            int velocityDofTemp = 0;
            for (int i = 0; i < velocityDofCount; i++)
            {
                offset += xde_int.deserialize(src, ref velocityDofTemp, offset);
                comp.VelocityDoFs[i] = (XdeXRInputVelocityManipulator.VelocityDoF)velocityDofTemp;
            }

            return offset - start;
        }


    }
}
