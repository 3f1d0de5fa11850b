/*
 * Saves a TrajectoryDisplayer as a version header, a reference to its data component, the line
 * width and its trajColor, which goes through MeshSerializer. Only version 0 can be read back, and
 * reading it finishes by redrawing the line.
 */
using UnityEngine;
using xde_types;

namespace RalmeTor.Studio.SerializerV7
{
    public class TrajectoryDisplayerSerializer : SerializerV8.ComponentSerializer<TrajectoryDisplayer>
    {
        public override int Size(TrajectoryDisplayer comp)
        {
            int size = 0;

            size += xde_int.size(ref version);
            // Each Size call mirrors a Serialize call field for field, so the reserved byte count
            // matches what is written.
            size += ComponentIdSerializer.Size(comp.data);
            size += xde_float.size(ref comp.trajWidth);
            size += MeshSerializer.Size(comp.trajColor);

            return size;
        }

        public override int Serialize(byte[] dest, TrajectoryDisplayer comp, int offset)
        {
            int offset_init = offset;

            offset += xde_int.serialize(dest, version, offset);
            offset += ComponentIdSerializer.Serialize(dest, comp.data, offset);
            offset += xde_float.serialize(dest, comp.trajWidth, offset);
            offset += MeshSerializer.Serialize(dest, comp.trajColor, offset);

            return offset - offset_init;
        }

        public override int Deserialize(byte[] src, TrajectoryDisplayer comp, int offset)
        {
            int offset_init = offset;

            int versionNumber = 0;
            offset += xde_int.deserialize(src, ref versionNumber, offset);

            if (versionNumber == 0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else
                Debug.LogError("Cannot deserialize " + comp.GetType() + ": version " + versionNumber + " not supported");

            // An unsupported version reads only the header and leaves the component untouched,
            // with no redraw.
            return offset - offset_init;
        }

        private static int DeserializeV0(byte[] src, TrajectoryDisplayer comp, int offset)
        {
            int offset_init = offset;

            offset += ComponentIdSerializer.Deserialize(src, ref comp.data, offset, null);
            offset += xde_float.deserialize(src, ref comp.trajWidth, offset);
            offset += MeshSerializer.Deserialize(src, ref comp.trajColor, offset);
            // UpdateTrajectoryLine runs only after data, width and color are all set, so the
            // redraw uses the loaded values.
            comp.UpdateTrajectoryLine();

            return offset - offset_init;
        }

        private static int version = 0;
    }
}
