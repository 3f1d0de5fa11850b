/*
 * Writes and reads the per-body control effort ratios of an XdeControlEffortsViewer as one msgpack
 * array: a version int followed by one float per entry of bodyRatios. Size computes the byte count
 * that Serialize writes. Deserialize reads the version, then the version-0 reader fills the
 * viewer's existing ratio objects in place. Both directions walk bodyRatios.Values, so each float
 * lands on whichever entry occupies that position when reading.
 */
using UnityEngine;
using RalmeTor.Core.Scene;
using RalmeTor.Control;
using xde.serialization.msgpack;
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeControlEffortsViewerRecorder : ComponentSerializer<XdeControlEffortsViewer>
    {
        private static int version = 0;

        override public int Size(XdeControlEffortsViewer ratios)
        {
            int size = 0;
            int bodySize = ratios.bodyRatios.Values.Count;
            // The header counts 1 + bodySize elements, the version plus one float per body; for
            // example, 3 bodies give a 4-element array.
            size += xsm_headers.headerSize3(1 + bodySize);

            size += xde_int.size(ref version);

            foreach (XdeControlEffortsViewer.XdeControlRatio ratio in ratios.bodyRatios.Values)
            {
                size += xde_float.size(ref ratio.ratio);
            }
            return size;
        }

        override public int Serialize(byte[] dest, XdeControlEffortsViewer ratios, int offset)
        {
            int initOffset = offset;
            int bodySize = ratios.bodyRatios.Values.Count;

            offset += xsm_headers.serializeArrayHeader(dest, 1 + bodySize, offset);
            offset += xde_int.serialize(dest, version, offset);

            foreach (XdeControlEffortsViewer.XdeControlRatio ratio in ratios.bodyRatios.Values)
            {
                offset += xde_float.serialize(dest, ratio.ratio, offset);
            }

            // Returns the number of bytes written, not the final offset.
            return offset - initOffset;
        }

        override public int Deserialize(byte[] src, XdeControlEffortsViewer ratios, int offset)
        {
            int initOffset = offset;

            int size = 0;
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);

            int version = -1;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version == 0)
            {
                offset += DeserializeV0(src, ratios, offset);
            }
            else
            {
                // For an unknown version, only the header and version bytes count toward the
                // returned length.
                Debug.LogError("Cannot deserialize XdeControlEffortsViewer : version " + version + " not supported");
            }

            return offset - initOffset;
        }

        static int DeserializeV0(byte[] src, XdeControlEffortsViewer ratios, int offset)
        {
            int initOffset = offset;
            foreach (XdeControlEffortsViewer.XdeControlRatio ratio in ratios.bodyRatios.Values)
            {
                // Overwrites each existing ratio in place; entries are never added or removed.
                offset += xde_float.deserialize(src, ref ratio.ratio, offset);
            }
            return offset - initOffset;
        }
    }
}
