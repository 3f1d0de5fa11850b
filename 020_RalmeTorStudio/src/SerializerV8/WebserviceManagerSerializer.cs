/*
 * Saves and restores the list of web service command strings held by a WebserviceManager as one
 * array: version, command count, then each command. Size and Serialize compute the header from the
 * same count, which keeps them in step. Loading replaces the whole list.
 */
using UnityEngine;
using xde_types;
using xsm.serialization.msgpack;
using RalmeTor.Core;
using RalmeTor.Studio;

namespace RalmeTor.Studio.SerializerV8  
{ 
    public class WebserviceManagerSerializer : ComponentSerializer<WebserviceManager>
    {
        static int version = 0;

        public override bool IsSingleton()
        {
            return true;
        }

        public override int Size(WebserviceManager comp)
        {
            int size = 0;
            int nbCmd = comp.wsCommands.Count;
            // The array holds two fixed elements plus one per command; for example, three commands
            // give a header for 5 elements.
            size += xsm_headers.headerSize3(2+nbCmd);
            size += xde_int.size(ref version);
            size += xde_int.size(ref nbCmd);

            for (int cmdIdx = 0; cmdIdx < nbCmd; cmdIdx++)
            {
                string currentCmd = comp.wsCommands[cmdIdx];
                size += xde_string.size(ref currentCmd);
            }

            return size;
        }

        public override int Serialize(byte[] dest, WebserviceManager comp, int offset)
        {
            int offsetStart = offset;
            int nbCmd = comp.wsCommands.Count;
            offset += xsm_headers.serializeArrayHeader(dest, 2 + nbCmd, offset);
            offset += xde_int.serialize(dest, version, offset);

            offset += xde_int.serialize(dest, nbCmd, offset);

            for (int cmdIdx = 0; cmdIdx < nbCmd; cmdIdx++)
            {
                offset += xde_string.serialize(dest, comp.wsCommands[cmdIdx], offset);
            }

            return offset - offsetStart;
        }

        public override int Deserialize(byte[] src, WebserviceManager comp, int offset)
        {
            int offsetStart = offset;

            int size = 0;
            // The header count is read past but not used; the explicit count field drives the loop
            // in DeserializeV0.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            int ver = 0;
            offset += xde_int.deserialize(src, ref ver, offset);
            if (ver == 0) // current version
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
            {
                // Unsupported versions log an error and leave the command list untouched.
                UnityEngine.Debug.LogError("Cannot deserialize WebserviceManager : version " + ver + " not supported");
            }

            return offset - offsetStart;
        }

        private static int DeserializeV0(byte[] src, WebserviceManager comp, int offset)
        {
            int offsetStart = offset;

            int nbCmd = 0;
            offset += xde_int.deserialize(src, ref nbCmd, offset);

            // Clearing first makes the loaded commands replace the existing ones instead of being
            // appended; a count of zero leaves the list empty.
            comp.wsCommands.Clear();
            for(int cmdIdx=0; cmdIdx<nbCmd; cmdIdx++)
            {
                string currentCmd = "";
                offset += xde_string.deserialize(src, ref currentCmd, offset);
                comp.wsCommands.Add(currentCmd);
            }

            return offset - offsetStart;
        }
    }
}
