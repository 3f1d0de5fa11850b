/*
 * Stores the settings of an XdeMeshCollider component as a fixed msgpack array: a dilation value
 * and six boolean options. Serialize writes the version 2 layout, and Size adds up the same eight
 * fields in the same order. Deserialize reads the version and sends the rest to the reader for
 * that layout. Each reader first calls Reset on the component and then overwrites the dilation and
 * flags directly through ref.
 */
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8
{
    public class XdeMeshColliderSerializer : ComponentSerializer<XdeMeshCollider>
    {
        /// <summary>
        /// Version written by Serialize; Deserialize accepts 2, 1 and 0 and logs anything else.
        /// </summary>
        static int version = 2;

        public override int Size(XdeMeshCollider comp)
        {
            int size = 0;

            // Eight elements: the version, the dilation double and the six flags.
            size += xsm.serialization.msgpack.xsm_headers.headerSize3(8);  // Array header guard

            size += xde_types.xde_int.size(ref version);
            // The field order here must match Serialize and DeserializeV2 field for field, or the
            // sized length and the read positions drift.
            size += xde_types.xde_double.size(ref comp.dilation);
            size += xde_types.xde_bool.size(ref comp.removeDuplicatedTriangles);
            size += xde_types.xde_bool.size(ref comp.removeDuplicatedVertices);
            size += xde_types.xde_bool.size(ref comp.removeFlatTriangles);
            size += xde_types.xde_bool.size(ref comp.removeIsolatedVertices);
            size += xde_types.xde_bool.size(ref comp.removeZeroLengthEdges);
            size += xde_types.xde_bool.size(ref comp.watertightOptimization);

            return size;
        }

        public override int Serialize(byte[] dest, XdeMeshCollider comp, int offset)
        {
            int start = offset;

            offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader(dest, 8, offset);

            offset += xde_types.xde_int.serialize(dest, version, offset);
            offset += xde_types.xde_double.serialize(dest, comp.dilation, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.removeDuplicatedTriangles, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.removeDuplicatedVertices, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.removeFlatTriangles, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.removeIsolatedVertices, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.removeZeroLengthEdges, offset);
            offset += xde_types.xde_bool.serialize(dest, comp.watertightOptimization, offset);

            return offset - start;
        }

        public override int Deserialize(byte[] src, XdeMeshCollider value, int offset)
        {
            int start = offset;
            int count = 0;
            // The count is only stepped over; which fields follow is decided by the version.
            offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader(src, offset, ref count);

            int version = 0;
            offset += xde_types.xde_int.deserialize(src, ref version, offset);

            // Each branch returns the bytes it consumed, so the total covers the header, the
            // version and that layout's payload.
            if (version == 2)
                offset += DeserializeV2(src, value, offset);
            else  if (version == 1)
                offset += DeserializeV1(src, value, offset);
            else  if (version == 0)
                offset += DeserializeV0(src, value, offset);
            else
                UnityEngine.Debug.LogError("Cannot deserialize XdeMeshCollider : version " + version + " not supported");


            return offset - start;
        }

        private static int DeserializeV2(byte[] src, XdeMeshCollider comp, int offset)
        {
            int start = offset;

            // Reset comes first, and every field after it is then overwritten from the data.
            comp.Reset();

            offset += xde_types.xde_double.deserialize(src, ref comp.dilation, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedTriangles, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedVertices, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeFlatTriangles, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeIsolatedVertices, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeZeroLengthEdges, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.watertightOptimization, offset);

            return offset - start;
        }

        private static int DeserializeV1(byte[] src, XdeMeshCollider comp, int offset)
        {
            int start = offset;

            comp.Reset();

            // Version 1 has one extra int ahead of the dilation; it is read into a throwaway local
            // only to move the offset past it.
            int dummy = 0;
            offset += xde_types.xde_int.deserialize(src, ref dummy, offset);

            offset += xde_types.xde_double.deserialize(src, ref comp.dilation, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedTriangles, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedVertices, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeFlatTriangles, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeIsolatedVertices, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeZeroLengthEdges, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.watertightOptimization, offset);

            return offset - start;
        }


        private static int DeserializeV0(byte[] src, XdeMeshCollider comp, int offset)
        {
            int start = offset;

            comp.Reset();

            // Version 0 starts with the same extra int as version 1, read and discarded the same
            // way.
            int dummy = 0;
            offset += xde_types.xde_int.deserialize(src, ref dummy, offset);

            offset += xde_types.xde_double.deserialize(src, ref comp.dilation, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedTriangles, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeDuplicatedVertices, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeFlatTriangles, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeIsolatedVertices, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.removeZeroLengthEdges, offset);
            offset += xde_types.xde_bool.deserialize(src, ref comp.watertightOptimization, offset);
 
            // Version 0 also ends with an extra double, read and discarded so the returned length
            // spans the whole version 0 payload.
            double dummyMesh = 0.0;
            offset += xde_types.xde_double.deserialize(src, ref dummyMesh, offset);

            return offset - start;
        }


    }
}
