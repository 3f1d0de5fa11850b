/*
 * Writes and reads a TextManager as a version header followed by a reference to its text object
 * and the minValue and maxValue floats. Size must report exactly the bytes Serialize writes.
 * Deserialize reads the header first and dispatches on it, understanding only version 0.
 */
using UnityEngine;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
    public class TextManagerSerializer : SerializerV8.ComponentSerializer<TextManager>
    {
        public override int Size(TextManager textManager)
        {
            int size = 0;

            size += xde_int.size(ref version);
            // When text is null the reference slot holds -1; otherwise it holds the instance ID of
            // the text's GameObject, so Size counts one int either way.
            int textUid = (textManager.text != null) ? textManager.text.gameObject.GetInstanceID() : -1;
            size += xde_int.size(ref textUid);
            size += xde_float.size(ref textManager.minValue);
            size += xde_float.size(ref textManager.maxValue);

            return size;
        }

        public override int Serialize(byte[] dest, TextManager textManager, int offset)
        {
            int offset_init = offset;

            offset += xde_int.serialize(dest, version, offset);
            offset += xde_int.serialize(dest, (textManager.text != null) ? textManager.text.gameObject.GetInstanceID() : -1, offset);
            offset += xde_float.serialize(dest, textManager.minValue, offset);
            offset += xde_float.serialize(dest, textManager.maxValue, offset);

            // Returns the number of bytes written, which the caller adds to its own offset to
            // reach the next field.
            return offset - offset_init;
        }

        public override int Deserialize(byte[] src, TextManager textManager, int offset)
        {
            int offset_init = offset;

            int versionNumber = 0;
            offset += xde_int.deserialize(src, ref versionNumber, offset);

            // On an unknown version nothing past the header is read, so the returned count covers
            // only the version int.
            if (versionNumber == 0)
            {
                offset += DeserializeV0(src, textManager, offset);
            }
            else
                Debug.LogError("Cannot deserialize TextManager : version " + versionNumber + " not supported");

            return offset - offset_init;
        }

        private static int DeserializeV0(byte[] src, TextManager textManager, int offset)
        {
            int offset_init = offset;

            // The text reference is resolved through ComponentIdSerializer with a null message,
            // and the two floats follow in the same order Serialize wrote them.
            offset += ComponentIdSerializer.Deserialize(src, ref textManager.text, offset, null);
            offset += xde_float.deserialize(src, ref textManager.minValue, offset);
            offset += xde_float.deserialize(src, ref textManager.maxValue, offset);

            return offset - offset_init;
        }

        private static int version = 0;
    }
}
