/*
 * Saves an XdeCustomKeyboard's velocity provider reference, linear and angular speeds, and seven
 * KeyCode bindings, storing each key as an int. Writing always produces version 1. Version 0
 * streams carry one extra string after the keys. DeserializeV0 copies it into the clientId of an
 * XdeIdentity on the same GameObject, adding that component when none exists. Size, Serialize and
 * DeserializeV1 must keep one member order.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using xde_types;
    using XdeNetwork;
    using UnityEngine;
    using RalmeTor.Core;
    using xsm.serialization.msgpack;

    /// <summary>
    /// <see cref="XdeCustomKeyboard"></see> Serialiser
    /// </summary>
    public class XdeCustomKeyboardSerializer : ComponentSerializer<XdeCustomKeyboard>
    {
        /// <summary>
        /// Current format version written by Serialize. Both 0 and 1 are still read, each by its
        /// own DeserializeVn.
        /// </summary>
        static int version = 1;

        /// <summary>
        /// compute the size on serialisation
        /// </summary>
        public override int Size(XdeCustomKeyboard comp)
        {
            // The header counts eleven elements: the version, velocityProvider, two speeds and
            // seven keys.
            int size = 0;

            // header
            size += xsm_headers.headerSize3(11);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += ComponentIdSerializer.Size(comp.velocityProvider);
            size += xde_float.size(ref comp.linearSpeed);
            size += xde_float.size(ref comp.angularSpeed);

            // Each KeyCode is cast to int into one reused local. xde_int.size takes its argument
            // by ref, and a cast expression cannot be passed by ref.
            int tmpM = (int)comp.upKey;
            size += xde_int.size(ref tmpM);
            tmpM = (int)comp.downKey;
            size += xde_int.size(ref tmpM);
            tmpM = (int)comp.leftKey;
            size += xde_int.size(ref tmpM);
            tmpM = (int)comp.rightKey;
            size += xde_int.size(ref tmpM);
            tmpM = (int)comp.backKey;
            size += xde_int.size(ref tmpM);
            tmpM = (int)comp.frontKey;
            size += xde_int.size(ref tmpM);
            tmpM = (int)comp.switchRotationTranslation;
            size += xde_int.size(ref tmpM);

            return size;
        }

        /// <summary>
        /// serialise a <see cref="XdeCustomKeyboard"></see> on a byte array
        /// </summary>
        public override int Serialize(byte[] dest, XdeCustomKeyboard comp, int offset)
        {
            int firstOffset = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 11, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += ComponentIdSerializer.Serialize(dest, comp.velocityProvider, offset);
            // The speeds come right after the velocity provider. Both readers take them in this
            // order.
            offset += xde_float.serialize(dest, comp.linearSpeed, offset);
            offset += xde_float.serialize(dest, comp.angularSpeed, offset);

            // Keys are written up, down, left, right, back, front, then switchRotationTranslation.
            // Both readers assign them in exactly this order.
            offset += xde_int.serialize(dest, (int)comp.upKey, offset);
            offset += xde_int.serialize(dest, (int)comp.downKey, offset);
            offset += xde_int.serialize(dest, (int)comp.leftKey, offset);
            offset += xde_int.serialize(dest, (int)comp.rightKey, offset);
            offset += xde_int.serialize(dest, (int)comp.backKey, offset);
            offset += xde_int.serialize(dest, (int)comp.frontKey, offset);
            offset += xde_int.serialize(dest, (int)comp.switchRotationTranslation, offset);


            return offset - firstOffset;
        }

        /// <summary>
        /// deserialize a <see cref="XdeCustomKeyboard"></see> from a byte array
        /// </summary>
        public override int Deserialize(byte[] src, XdeCustomKeyboard comp, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            // This local shadows the static field, so the branches test the version stored in the
            // stream.
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(src, comp, offset);
            }
            else
            {
                // An unsupported version reads no members, and the returned count covers only the
                // header and the version.
                Debug.LogError("Cannot deserialize XdeCustomKeyboard : version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, XdeCustomKeyboard comp, int offset)
        {
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref comp.velocityProvider, offset);
            offset += xde_float.deserialize(src, ref comp.linearSpeed, offset);
            offset += xde_float.deserialize(src, ref comp.angularSpeed, offset);

            // tmpM is overwritten by each read and cast back to KeyCode. Any stored int is
            // accepted, even one that matches no KeyCode member.
            int tmpM = 0;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.upKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.downKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.leftKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.rightKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.backKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.frontKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.switchRotationTranslation = (KeyCode)tmpM;

            // Version 0 data has a string after the keys. It must be read to advance the offset,
            // and it is stored on an XdeIdentity rather than on the keyboard.
            string cid = "";
            offset += xde_string.deserialize(src, ref cid, offset);

            // GetComponent returns null when the GameObject has no XdeIdentity, so one is added
            // before clientId is set.
            XdeIdentity ident = comp.gameObject.GetComponent<XdeIdentity>();
            if (ident == null)
            {
                ident = comp.gameObject.AddComponent<XdeIdentity>();
            }
            ident.clientId = cid;


            return offset - firstOffset;
        }
        /// <summary>
        /// This reads the current layout, the same fields as version 0 without the trailing client
        /// id string. Any existing XdeIdentity is left as it is.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeCustomKeyboard comp, int offset)
        {
            int firstOffset = offset;

            // members
            offset += ComponentIdSerializer.Deserialize(src, ref comp.velocityProvider, offset);
            offset += xde_float.deserialize(src, ref comp.linearSpeed, offset);
            offset += xde_float.deserialize(src, ref comp.angularSpeed, offset);

            int tmpM = 0;
            // The key reads follow the same order and int-to-KeyCode casts as in version 0.
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.upKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.downKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.leftKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.rightKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.backKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.frontKey = (KeyCode)tmpM;
            offset += xde_int.deserialize(src, ref tmpM, offset);
            comp.switchRotationTranslation = (KeyCode)tmpM;

            return offset - firstOffset;
        }
    }
}
