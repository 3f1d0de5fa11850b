/*
 * Saves a trajectory reader as a msgpack array of 3 + dependency-count elements. The array holds
 * the trajectory player's component id followed by a counted list of dependency step ids. The data
 * is read back for version 0 only. Size and Serialize walk the same sequence, and Deserialize
 * appends each decoded step to the component's dependency list.
 */
using UnityEngine;
using xde_types;
using RalmeTor.Assembly;
using RalmeTor.Robots;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeAsbTrajectoryReaderSerializer : ComponentSerializer<XdeAsbTrajectoryReader>
    {
        static int version = 0;


        public override int Size(XdeAsbTrajectoryReader comp)
        {

            int size = 0;
            int depCount = comp.dependencies.Count;
            // Version, trajectory player and count take three slots and each dependency one more;
            // two dependencies give 3 + 2 = 5.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(3 + depCount);
            // version
            size += xde_int.size(ref version);

            // trajector player
            size += ComponentIdSerializer.Size(comp.trajectoryPlayer);

            // dependencies;
     
            size += xde_int.size(ref depCount);
            {
                for (int i = 0; i < depCount; i++)
                {
                    size += ComponentIdSerializer.Size(comp.dependencies[i]);
                }
            }

            return size;
        }

        public override int Serialize(byte[] dest, XdeAsbTrajectoryReader comp, int offset)
        {
            int start = offset;


            int depCount = comp.dependencies.Count;
            // Same 3 + depCount count as Size, taken once so the loop below writes exactly that
            // many ids.
            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 3 + depCount, offset);

            // version
            offset += xde_int.serialize(dest, version, offset);

            // trajectory
            offset += ComponentIdSerializer.Serialize(dest, comp.trajectoryPlayer, offset);



            // dependencies

            offset += xde_int.serialize(dest, depCount, offset);
            {
                for (int i = 0; i < depCount; i++)
                {
                    offset += ComponentIdSerializer.Serialize(dest, comp.dependencies[i], offset);
                }
            }


            return offset - start;

        }

        public override int Deserialize(byte[] src, XdeAsbTrajectoryReader comp, int offset)
        {
            int start = offset;

            int size = 0;
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref size);

            // version
            int version = 0;
            offset += xde_int.deserialize(src, ref version, offset);

            if (version==0)
            {
                offset += DeserializeV0(src, comp, offset);
            }
            else

            {
                // Unknown versions are logged and nothing past the version is read, so the
                // component stays unchanged.
                Debug.LogError("Cannot deserialize XdeAsbTrajectoryReader : version " + version + " not supported");
            }

            return offset - start;

        }

        static int DeserializeV0(byte[] src, XdeAsbTrajectoryReader comp, int offset)
        {
            int start = offset;
            // trajectory
            offset += ComponentIdSerializer.Deserialize(src, ref comp.trajectoryPlayer, offset);

            // dependencies

            int depCount = 0;
            // The count read here, not the array header, decides how many ids are read.
            offset += xde_int.deserialize(src, ref depCount, offset);
            {
                for (int i = 0; i < depCount; i++)
                {
                    XdeAsbStep  step= null;
                    // Each id is resolved into an XdeAsbStep through ComponentIdSerializer and
                    // added after whatever the list already holds.
                    offset += ComponentIdSerializer.Deserialize(src, ref step, offset);
                    comp.dependencies.Add(step);
                }
            }


            return offset - start;
        }
    }
    
}
