/*
 * Saves and restores a CollisionMonitorDisplayer as a three-element array of version, monitor
 * reference and display-at-start flag. Size, Serialize and Deserialize walk the same fields in the
 * same order. The monitor is stored as its GameObject's ID and resolved on load through the map of
 * rebuilt objects.
 */
using UnityEngine;
using xde_types;
using xsm.serialization.msgpack;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Studio.SerializerV7;

namespace RalmeTor.Studio.SerializerV8
{
    public class CollisionMonitorDisplayerSerializer : ComponentSerializer<CollisionMonitorDisplayer>
    {
        static int version = 0;
        public override int Size(CollisionMonitorDisplayer display)
        {
            int size = 0;
            // Size has to match what Serialize writes: the header for 3 elements, then the same
            // three fields.
            size += xsm_headers.headerSize3(3);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size(display.monitor);
            size += xde_bool.size(ref display.displayAtStart);
            return size;
        }

        public override int Serialize(byte[] dest, CollisionMonitorDisplayer display, int offset)
        {
            int offsetStart = offset;
            offset += xsm_headers.serializeArrayHeader(dest, 3, offset);
            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize(dest, display.monitor, offset);
            offset += xde_bool.serialize(dest, display.displayAtStart, offset);
            return offset - offsetStart;
        }

        public override int Deserialize(byte[] src, CollisionMonitorDisplayer display, int offset)
        {
            int offsetStart = offset;
            int size = 0;
            // The element count read here is not checked; the layout is chosen by the version
            // alone.
            offset += xsm_headers.deserializeArrayHeader(src, offset, ref size);
            int ver = 0;
            offset += xde_int.deserialize(src, ref ver, offset);
            if (ver == 0) // current version
            {
                offset += DeserializeV0(src, display, offset);
            }
            else
            {
                // An unknown version leaves the component unchanged and counts only the header and
                // version as consumed.
                UnityEngine.Debug.LogError("Cannot deserialize CollisionMonitorDisplayer : version " + ver + " not supported");
            }
            return offset - offsetStart;
        }

        private static int DeserializeV0(byte[] src, CollisionMonitorDisplayer display, int offset)
        {
            int offsetStart = offset;

            offset += ComponentIdSerializer.Deserialize(src, ref display.monitor, offset);
            offset += xde_bool.deserialize(src, ref display.displayAtStart, offset);

            return offset - offsetStart;
        }
    }
}
