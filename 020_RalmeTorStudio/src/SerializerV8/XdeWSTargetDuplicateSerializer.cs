/*
 * Saves and restores an XdeWSTargetDuplicate's target reference, copy count and duplicate mode
 * behind a version number. It reads both the current layout 1 and the older layout 0. The target
 * is stored as its GameObject's ID and resolved on load through the map of rebuilt objects, so
 * that object needs to have been loaded earlier.
 */
using UnityEngine;
using xde_types;
using xsm.serialization.msgpack;
using RalmeTor.Core;
using RalmeTor.Studio;
using RalmeTor.Studio.SerializerV7;

namespace RalmeTor.Studio.SerializerV8 
{ 
    public class XdeWSTargetDuplicateSerializer : ComponentSerializer<XdeWSTargetDuplicate>
    {
        /// <summary>
        /// Writing always uses version 1, whose array has 4 elements: version, target, copy count
        /// and mode.
        /// </summary>
        private static int version = 1;

        public override int Size(XdeWSTargetDuplicate comp)
        {
            int size = 0;
            size += xsm_headers.headerSize3(4);
            size += xde_int.size(ref version);

            size += ComponentIdSerializer.Size(comp.target);
            size += xde_int.size(ref comp.numCopies);

            // The mode enum is sized and written as its int value.
            int tmpMode = (int)comp.mode;
            size += xde_int.size(ref tmpMode);
            return size;
        }

        public override int Serialize(byte[] dest, XdeWSTargetDuplicate comp, int offset)
        {
            int offsetStart = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 4, offset);
            offset += xde_int.serialize(dest, version, offset);

            offset += ComponentIdSerializer.Serialize(dest, comp.target, offset);
            offset += xde_int.serialize(dest, comp.numCopies, offset);

            offset += xde_int.serialize(dest, (int)comp.mode, offset);

            return offset - offsetStart;
        }

        public override int Deserialize(byte[] src, XdeWSTargetDuplicate comp, int offset)
        {
            int offsetStart = offset;

            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            int ver = 0;
            offset += xde_int.deserialize(src, ref ver, offset);
            if (ver == 0) // V0
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else if (ver == 1) // V1
            {
                offset += DeserializeV1(src, comp, offset);
            }
            else
            {
                // Other versions log an error, and only the header and version are consumed.
                UnityEngine.Debug.LogError("Cannot deserialize XdeWSTargetDuplicate : version " + ver + " not supported");
            }

            return offset - offsetStart;
        }

        /// <summary>
        /// Version 0 data holds no mode, so the component's current mode is kept as it is.
        /// </summary>
        private static int DeserializeV0(byte[] src, XdeWSTargetDuplicate comp, int offset)
        {
            int offsetStart = offset;

            offset += ComponentIdSerializer.Deserialize(src, ref comp.target, offset);

            offset += xde_int.deserialize(src, ref comp.numCopies, offset);

            return offset - offsetStart;
        }

        private static int DeserializeV1(byte[] src, XdeWSTargetDuplicate comp, int offset)
        {
            int offsetStart = offset;

            offset += ComponentIdSerializer.Deserialize(src, ref comp.target, offset);
            offset += xde_int.deserialize(src, ref comp.numCopies, offset);
            int tmpMode = 0;
            offset += xde_int.deserialize(src, ref tmpMode, offset);
            // The int is cast straight to the enum; C# performs no range check here, so any stored
            // value is accepted.
            comp.mode = (XdeWSTargetDuplicate.DuplicateMode)tmpMode;

            return offset - offsetStart;
        }
    }
}
