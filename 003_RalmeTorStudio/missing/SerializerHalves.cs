// The missing halves of partial component serializers: Size mirrors each Serialize field by
// field, and the reader of the current version mirrors it. Older layouts are inferred from the
// files (marked "inferred" below): the web-service publishers all went to version 1 when
// wrapInData appeared in every one of them, and the v7 fields marked "removed in V1" were kept
// as empty placeholders from then on.
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;
using RalmeTor.Core.Monitoring;
using UnityEngine;
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    public partial class XdeSweptVolumeSerializer
    {
        /// <summary>
        /// The header counts the entries that follow it, version included: version, meshRes,
        /// voxelRes, meshName, onlyConsiderTopPart and the three component ids make 8. Each size
        /// call must match a field the serializer writes, in the same order, or the buffer is sized
        /// wrong.
        /// </summary>
        public override int Size(XdeSweptVolume comp)
        {
            int size = xsm_headers.headerSize3(8);
            size += xde_int.size(ref version);
            size += xde_int.size(ref comp.meshRes);
            size += xde_float.size(ref comp.voxelRes);
            size += xde_string.size(ref comp.meshName);
            size += xde_bool.size(ref comp.onlyConsiderTopPart);
            size += ComponentIdSerializer.Size<XdeBody>(comp.target);
            size += ComponentIdSerializer.Size<MeshRenderer>(comp.sweptVolumeMeshRenderer);
            size += ComponentIdSerializer.Size<MeshFilter>(comp.sweptVolumeMeshFilter);
            return size;
        }

        /// <summary>
        /// Reads the fields that follow the version, in the order Size lists them. It returns the
        /// bytes consumed (offset - start), so the caller can move on to the next component.
        /// </summary>
        static int DeserializeV0(byte[] src, XdeSweptVolume comp, int offset)
        {
            int start = offset;
            offset += xde_int.deserialize(src, ref comp.meshRes, offset);
            offset += xde_float.deserialize(src, ref comp.voxelRes, offset);
            offset += xde_string.deserialize(src, ref comp.meshName, offset);
            offset += xde_bool.deserialize(src, ref comp.onlyConsiderTopPart, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.target, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.sweptVolumeMeshRenderer, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.sweptVolumeMeshFilter, offset);
            return offset - start;
        }
    }

    public partial class XdeWSRaycastPublisherSerializer
    {
        /// <summary>
        /// Seven entries: version, topicName, wrapInData, raycastLength, raycastDirection and the
        /// two colors.
        /// </summary>
        public override int Size(XdeWSRaycastPublisher comp)
        {
            int size = xsm_headers.headerSize3(7);
            size += xde_int.size(ref version);
            size += xde_string.size(ref comp.topicName);
            size += xde_bool.size(ref comp.wrapInData);
            size += xde_float.size(ref comp.raycastLength);
            size += xde_vector3f.size(ref comp.raycastDirection);
            size += ColorSerializer.Size(comp.raycastColor);
            size += ColorSerializer.Size(comp.raycastColorHit);
            return size;
        }

        /// <summary>Version 0 (inferred): as version 1 without wrapInData.</summary>
        static int DeserializeV0(byte[] src, XdeWSRaycastPublisher comp, int offset) => Read(src, comp, offset, false);

        /// <summary>
        /// Version 1 passes wrap as true, so wrapInData is read between topicName and
        /// raycastLength.
        /// </summary>
        static int DeserializeV1(byte[] src, XdeWSRaycastPublisher comp, int offset) => Read(src, comp, offset, true);

        /// <summary>
        /// Both versions share this reader. When wrap is false nothing is consumed for wrapInData:
        /// the component keeps the value it already had, and raycastLength is read from where the
        /// bool would have been. The returned count is then smaller by the bool's size.
        /// </summary>
        static int Read(byte[] src, XdeWSRaycastPublisher comp, int offset, bool wrap)
        {
            int start = offset;
            offset += xde_string.deserialize(src, ref comp.topicName, offset);
            if (wrap) offset += xde_bool.deserialize(src, ref comp.wrapInData, offset);
            offset += xde_float.deserialize(src, ref comp.raycastLength, offset);
            offset += xde_vector3f.deserialize(src, ref comp.raycastDirection, offset);
            offset += ColorSerializer.Deserialize(src, ref comp.raycastColor, offset);
            offset += ColorSerializer.Deserialize(src, ref comp.raycastColorHit, offset);
            return offset - start;
        }
    }

    public partial class XdeWSUnitJointPublisherSerializer
    {
        /// <summary>
        /// Five entries: version, the monitor id, topicName, wrapInData and triggerValue.
        /// </summary>
        public override int Size(XdeWSUnitJointPublisher comp)
        {
            int size = xsm_headers.headerSize3(5);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size<XdeUnitJointMonitor>(comp.monitor);
            size += xde_string.size(ref comp.topicName);
            size += xde_bool.size(ref comp.wrapInData);
            size += xde_double.size(ref comp.triggerValue);
            return size;
        }

        /// <summary>Version 0 (inferred): as version 1 without wrapInData.</summary>
        static int DeserializeV0(byte[] src, XdeWSUnitJointPublisher comp, int offset) => Read(src, comp, offset, false);

        static int DeserializeV1(byte[] src, XdeWSUnitJointPublisher comp, int offset) => Read(src, comp, offset, true);

        /// <summary>
        /// This uses the same scheme as the raycast reader, with the monitor id read first. Version
        /// 0 data goes straight from topicName to triggerValue, and wrapInData keeps its current
        /// value.
        /// </summary>
        static int Read(byte[] src, XdeWSUnitJointPublisher comp, int offset, bool wrap)
        {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize(src, ref comp.monitor, offset);
            offset += xde_string.deserialize(src, ref comp.topicName, offset);
            if (wrap) offset += xde_bool.deserialize(src, ref comp.wrapInData, offset);
            offset += xde_double.deserialize(src, ref comp.triggerValue, offset);
            return offset - start;
        }
    }

    public partial class XdeWSColliderPublisherSerializer
    {
        /// <summary>
        /// Four entries: version, the monitor id, topicName and wrapInData.
        /// </summary>
        public override int Size(XdeWSColliderPublisher comp)
        {
            int size = xsm_headers.headerSize3(4);
            size += xde_int.size(ref version);
            size += ComponentIdSerializer.Size<XdeColliderMonitor>(comp.monitor);
            size += xde_string.size(ref comp.topicName);
            size += xde_bool.size(ref comp.wrapInData);
            return size;
        }

        /// <summary>Version 0 (inferred): as version 1 without wrapInData.</summary>
        static int DeserializeV0(byte[] src, XdeWSColliderPublisher comp, int offset) => Read(src, comp, offset, false);

        static int DeserializeV1(byte[] src, XdeWSColliderPublisher comp, int offset) => Read(src, comp, offset, true);

        /// <summary>
        /// For version 0 only the monitor id and topicName are consumed, so the returned count is
        /// smaller and the caller's offset stops earlier.
        /// </summary>
        static int Read(byte[] src, XdeWSColliderPublisher comp, int offset, bool wrap)
        {
            int start = offset;
            offset += ComponentIdSerializer.Deserialize(src, ref comp.monitor, offset);
            offset += xde_string.deserialize(src, ref comp.topicName, offset);
            if (wrap) offset += xde_bool.deserialize(src, ref comp.wrapInData, offset);
            return offset - start;
        }
    }
}

namespace RalmeTor.Studio.SerializerV7
{
    public partial class SweptVolumeSerializer
    {
        /// <summary>
        /// V7 data has no array header, so the size starts with the version. The component ids use
        /// the non-generic Size of ComponentIdSerializer.
        /// </summary>
        public override int Size(XdeSweptVolume comp)
        {
            int size = xde_int.size(ref version);
            size += xde_int.size(ref comp.meshRes);
            size += xde_float.size(ref comp.voxelRes);
            size += xde_string.size(ref comp.meshName);
            size += xde_bool.size(ref comp.onlyConsiderTopPart);
            size += ComponentIdSerializer.Size(comp.target);
            size += ComponentIdSerializer.Size(comp.sweptVolumeMeshRenderer);
            size += ComponentIdSerializer.Size(comp.sweptVolumeMeshFilter);
            return size;
        }

        /// <summary>Version 0 (inferred): as version 1 without onlyConsiderTopPart.</summary>
        static int DeserializeV0(byte[] src, XdeSweptVolume comp, int offset) => Read(src, comp, offset, false);

        static int DeserializeV1(byte[] src, XdeSweptVolume comp, int offset) => Read(src, comp, offset, true);

        /// <summary>
        /// With topPart false, onlyConsiderTopPart keeps its current value and target is read right
        /// after meshName.
        /// </summary>
        static int Read(byte[] src, XdeSweptVolume comp, int offset, bool topPart)
        {
            int start = offset;
            offset += xde_int.deserialize(src, ref comp.meshRes, offset);
            offset += xde_float.deserialize(src, ref comp.voxelRes, offset);
            offset += xde_string.deserialize(src, ref comp.meshName, offset);
            if (topPart) offset += xde_bool.deserialize(src, ref comp.onlyConsiderTopPart, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.target, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.sweptVolumeMeshRenderer, offset);
            offset += ComponentIdSerializer.Deserialize(src, ref comp.sweptVolumeMeshFilter, offset);
            return offset - start;
        }
    }

    public partial class XdeWSRaycastPublisherSerializer
    {
        /// <summary>
        /// The layout keeps a string slot ahead of topicName. It is sized here from a local, so the
        /// reader, which always consumes one string first, stays aligned.
        /// </summary>
        public override int Size(XdeWSRaycastPublisher comp)
        {
            string invalidPublisherTopic = "";
            int size = xde_int.size(ref version);
            size += xde_string.size(ref invalidPublisherTopic);
            size += xde_string.size(ref comp.topicName);
            size += xde_bool.size(ref comp.wrapInData);
            size += xde_float.size(ref comp.raycastLength);
            size += xde_vector3f.size(ref comp.raycastDirection);
            size += MeshSerializer.Size(comp.raycastColor);
            size += MeshSerializer.Size(comp.raycastColorHit);
            return size;
        }

        /// <summary>Versions 0 and 1 (inferred): as version 2 without wrapInData; the first
        /// string was the publisher topic in version 0 and is skipped.</summary>
        static int DeserializeV0(byte[] src, XdeWSRaycastPublisher comp, int offset) => Read(src, comp, offset, false);

        /// <summary>
        /// Version 1 takes the same path as version 0, so its files are read without wrapInData and
        /// raycastLength follows topicName directly.
        /// </summary>
        static int DeserializeV1(byte[] src, XdeWSRaycastPublisher comp, int offset) => Read(src, comp, offset, false);

        static int DeserializeV2(byte[] src, XdeWSRaycastPublisher comp, int offset) => Read(src, comp, offset, true);

        static int Read(byte[] src, XdeWSRaycastPublisher comp, int offset, bool wrap)
        {
            int start = offset;
            string publisherTopic = "";
            // publisherTopic only carries the offset past the first string and is never copied to
            // the component.
            offset += xde_string.deserialize(src, ref publisherTopic, offset);
            offset += xde_string.deserialize(src, ref comp.topicName, offset);
            if (wrap) offset += xde_bool.deserialize(src, ref comp.wrapInData, offset);
            offset += xde_float.deserialize(src, ref comp.raycastLength, offset);
            offset += xde_vector3f.deserialize(src, ref comp.raycastDirection, offset);
            offset += MeshSerializer.Deserialize(src, ref comp.raycastColor, offset);
            offset += MeshSerializer.Deserialize(src, ref comp.raycastColorHit, offset);
            return offset - start;
        }
    }

    public partial class XdeWSUnitJointPublisherSerializer
    {
        public override int Size(XdeWSUnitJointPublisher comp)
        {
            // The monitor is stored as its GameObject's instance id, an int, where the V8 layout
            // uses a component id. The reader maps it back through SceneSerializer.oldUidToNewGO.
            int monitorId = comp.monitor.gameObject.GetInstanceID();
            string invalidJointMonitorTopic = "";
            int size = xde_int.size(ref version);
            size += xde_int.size(ref monitorId);
            size += xde_string.size(ref invalidJointMonitorTopic);
            size += xde_string.size(ref comp.topicName);
            size += xde_bool.size(ref comp.wrapInData);
            size += xde_double.size(ref comp.triggerValue);
            return size;
        }

        // Inferred: version 0 holds the monitor's object id and its topic; each later version
        // appends one field (topicName, wrapInData, triggerValue); version 4 has the layout of 3.
        static int DeserializeV0(byte[] src, XdeWSUnitJointPublisher comp, int offset) => Read(src, comp, offset, 0);
        static int DeserializeV1(byte[] src, XdeWSUnitJointPublisher comp, int offset) => Read(src, comp, offset, 1);
        static int DeserializeV2(byte[] src, XdeWSUnitJointPublisher comp, int offset) => Read(src, comp, offset, 2);
        static int DeserializeV3(byte[] src, XdeWSUnitJointPublisher comp, int offset) => Read(src, comp, offset, 3);
        static int DeserializeV4(byte[] src, XdeWSUnitJointPublisher comp, int offset) => Read(src, comp, offset, 3);

        /// <summary>
        /// layout counts the optional fields read after the fixed id-and-topic pair. For example,
        /// layout 2 reads the id, the monitor topic, topicName and wrapInData, stops before
        /// triggerValue, and returns the bytes of those four.
        /// </summary>
        static int Read(byte[] src, XdeWSUnitJointPublisher comp, int offset, int layout)
        {
            int start = offset;
            int monitorId = -1;
            string jointMonitorTopic = "";
            offset += xde_int.deserialize(src, ref monitorId, offset);
            // The monitor topic is read only to advance the offset and is then dropped.
            offset += xde_string.deserialize(src, ref jointMonitorTopic, offset);
            // An id missing from the map leaves comp.monitor as it was. A found object with no
            // XdeUnitJointMonitor sets it to null, since GetComponent returns null in that case.
            if (SceneSerializer.oldUidToNewGO.TryGetValue(monitorId, out GameObject go))
            {
                comp.monitor = go.GetComponent<XdeUnitJointMonitor>();
            }
            // Each step needs the one before it, so a layout never reads a later field without the
            // earlier ones.
            if (layout >= 1) offset += xde_string.deserialize(src, ref comp.topicName, offset);
            if (layout >= 2) offset += xde_bool.deserialize(src, ref comp.wrapInData, offset);
            if (layout >= 3) offset += xde_double.deserialize(src, ref comp.triggerValue, offset);
            return offset - start;
        }
    }
}
