// The missing half of XdeWSToSetColorSerializer: Size mirrors Serialize field by field and
// DeserializeV0 reads what Serialize writes after the version (the part is a GameObject instance id,
// resolved through SceneSerializer.oldUidToNewGO like ComponentIdSerializer does).
using RalmeTor.Core;
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public partial class XdeWSToSetColorSerializer
    {
        /// <summary>
        /// The entries are the version, six fixed fields (the color count among them) and one per
        /// color, so 3 colors give a header count of 7 + 3 = 10. The part is sized as an int, and
        /// -1 stands for no part.
        /// </summary>
        public override int Size(XdeWSToSetColor comp)
        {
            int count = comp.partColors.Count;
            int size = xsm_headers.headerSize3(7 + count);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size<XdeWebServiceGet>(comp.webserviceGetter);
            int part = comp.part != null ? comp.part.GetInstanceID() : -1;
            size += xde_int.size(ref part);
            size += xde_string.size(ref comp.intPointer);
            size += xde_double.size(ref comp.intScale);
            size += xde_double.size(ref comp.intOffset);
            size += xde_int.size(ref count);
            foreach (var c in comp.partColors) size += ColorSerializer.Size(c);
            return size;
        }

        /// <summary>
        /// Returns the bytes consumed after the version. The color count is read before the colors
        /// and decides how many follow.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeWSToSetColor comp, int offset)
        {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize(src, ref comp.webserviceGetter, offset);
            int part = -1;
            offset += xde_int.deserialize(src, ref part, offset);
            // Any id the map lacks sets part to null rather than keeping its previous value.
            comp.part = SceneSerializer.oldUidToNewGO.TryGetValue(part, out var go) ? go : null;
            offset += xde_string.deserialize(src, ref comp.intPointer, offset);
            offset += xde_double.deserialize(src, ref comp.intScale, offset);
            offset += xde_double.deserialize(src, ref comp.intOffset, offset);
            int count = 0;
            offset += xde_int.deserialize(src, ref count, offset);
            // The list is cleared first so loaded colors replace the current ones instead of being
            // appended. A count of 0 leaves it empty.
            comp.partColors.Clear();
            for (int i = 0; i < count; i++)
            {
                var c = new UnityEngine.Color();
                offset += ColorSerializer.Deserialize(src, ref c, offset);
                comp.partColors.Add(c);
            }
            return offset - start;
        }
    }
}
