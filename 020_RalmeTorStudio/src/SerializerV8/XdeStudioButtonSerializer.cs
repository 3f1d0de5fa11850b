/*
 * Saves an XdeStudioButton's monitor reference, trigger value and method caller as a four-element
 * array led by the version. Writing uses version 1. Version 0 streams also hold a client id string
 * between the trigger value and the method caller. DeserializeV0 stores that string on the
 * GameObject's XdeIdentity, creating the component when it is missing. Size, Serialize and
 * DeserializeV1 must keep the same member order.
 */
namespace RalmeTor.Studio.SerializerV8
{
    using xde_types;
    using XdeNetwork;
    using UnityEngine;
    using RalmeTor.Core;
    using xsm.serialization.msgpack;
    using RalmeTor.Core.UI;
    using RalmeTor.Core.Monitoring;

    /// <summary>
    /// <see cref="XdeStudioButton"></see> Serialiser
    /// </summary>
    public class XdeStudioButtonSerializer : ComponentSerializer<XdeStudioButton>
    {
        /// <summary>
        /// Current format version written by Serialize. Streams with version 0 or 1 are both still
        /// readable.
        /// </summary>
        static int version = 1;

        /// <summary>
        /// compute the size on serialisation
        /// </summary>
        public override int Size(XdeStudioButton button)
        {
            // The header counts four elements: version, monitor, triggerValue and methodCaller.
            int size = 0;

            // header
            size += xsm_headers.headerSize3(4);

            // version
            size += xde_int.size(ref version);

            // memebers
            size += ComponentIdSerializer.Size(button.monitor);
            // triggerValue is a double and goes through xde_double in every method. Using
            // xde_float on one side would change its size and shift every later read.
            size += xde_double.size(ref button.triggerValue);
            size += MethodCallerSerializer.Size(button.methodCaller);

            return size;
        }

        /// <summary>
        /// serialise a <see cref="XdeStudioButton"></see> on a byte array
        /// </summary>
        public override int Serialize(byte[] dest, XdeStudioButton button, int offset)
        {
            int firstOffset = offset;

            // header
            offset += xsm_headers.serializeArrayHeader(dest, 4, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // members
            offset += ComponentIdSerializer.Serialize(dest, button.monitor, offset);

            offset += xde_double.serialize(dest, button.triggerValue, offset);

            // The method caller is written last. Size counts it with MethodCallerSerializer.Size
            // so the buffer length agrees.
            offset += MethodCallerSerializer.Serialize(dest, button.methodCaller, offset);


            return offset - firstOffset;
        }

        /// <summary>
        /// deserialize a <see cref="XdeStudioButton"></see> from a byte array
        /// </summary>
        public override int Deserialize(byte[] src, XdeStudioButton button, int offset)
        {
            int firstOffset = offset;

            // header
            int arraySize = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref arraySize);

            // version
            int version = 0;
            // This local shadows the static field and holds the version found in the stream.
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, button, offset);
            }
            else if (version == 1)
            {
                offset += DeserializeV1(src, button, offset);
            }
            else
            {
                // An unsupported version reads no members, and the returned count covers only the
                // header and the version.
                Debug.LogError("Cannot deserialize XdeCardboardButton : version " + version + " not supported");
            }

            return offset - firstOffset;
        }

        // deserialize by version
        private static int DeserializeV0(byte[] src, XdeStudioButton button, int offset)
        {
            int firstOffset = offset;

            offset += ComponentIdSerializer.Deserialize(src, ref button.monitor, offset);

            offset += xde_double.deserialize(src, ref button.triggerValue, offset);

            // Version 0 placed the client id string before the method caller. Skipping it would
            // make the method caller read the string's bytes.
            string cid = "";
            offset += xde_string.deserialize(src, ref cid, offset);

            // clientId stuff
            XdeIdentity ident = button.gameObject.GetComponent<XdeIdentity>();
            // GetComponent returns null when no XdeIdentity is present, so one is added before
            // clientId is assigned.
            if (ident == null)
            {
                ident = button.gameObject.AddComponent<XdeIdentity>();
            }
            ident.clientId = cid;

            // method caller
            MethodCaller caller = new MethodCaller();
            // A new MethodCaller is decoded through a ref argument and then assigned, replacing
            // whatever caller the button held.
            offset += MethodCallerSerializer.Deserialize(src, ref caller, offset);
            button.methodCaller = caller;

            return offset - firstOffset;
        }
        /// <summary>
        /// Version 1 drops the client id string, so the method caller follows triggerValue directly
        /// and XdeIdentity is not touched.
        /// </summary>
        private static int DeserializeV1(byte[] src, XdeStudioButton button, int offset)
        {
            int firstOffset = offset;

            offset += ComponentIdSerializer.Deserialize(src, ref button.monitor, offset);

            offset += xde_double.deserialize(src, ref button.triggerValue, offset);

            // method caller
            MethodCaller caller = new MethodCaller();
            offset += MethodCallerSerializer.Deserialize(src, ref caller, offset);
            button.methodCaller = caller;

            return offset - firstOffset;
        }
    }
}
