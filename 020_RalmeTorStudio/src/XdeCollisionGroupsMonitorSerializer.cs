/*
 * Serializes a collision-group monitor: its enable flag, its monitor type and filter as integers,
 * then four variable-length lists. The lists are bodies, collision groups, body pairs and group
 * pairs, each written as a count followed by its items. Size and Serialize compute the four counts
 * the same way, treating a null array as length zero, and both must list the same elements in the
 * same order. Deserialize reads the header and version, and for version 0 rebuilds every array
 * from the counts in the stream, replacing what the monitor held. Each method returns the bytes it
 * covered from its starting offset.
 */
using xde_types;
using xde_types.core;
using xsm.serialization.msgpack;

using RalmeTor.Core;
using RalmeTor.Core.Collision;
using RalmeTor.Core.Collision.Monitoring;

namespace RalmeTor.Studio
{
    namespace SerializerV8
    {
        
        /// <summary>
        /// Body references are encoded through ComponentIdSerializer and group references through
        /// ScriptableObjectSerializer, so the two kinds of entry are written by different
        /// serializers.
        /// </summary>
        public class XdeCollisionGroupsMonitorSerializer : ComponentSerializer<XdeCollisionGroupsMonitor>
        {
            /// <summary>
            /// The only version this class writes and the only one Deserialize accepts.
            /// </summary>
            static int version = 0;
            
            /// <summary>
            /// Returns the byte count Serialize will produce for monitor, walking the same lists in
            /// the same order.
            /// </summary>
            public override int Size(XdeCollisionGroupsMonitor monitor)
            {
                // Accumulates each encoded length in the order Serialize writes it.
                int resp = 0;

                // A null array counts as zero items, so the header and list counts see an empty
                // list instead of dereferencing null.
                int bodyCount = (monitor.bodies != null ? monitor.bodies.Length : 0);
                int groupCount = (monitor.groups != null ? monitor.groups.Length : 0);
                int bodyPairCount = (monitor.bodyPairs != null ? monitor.bodyPairs.Length : 0);
                // The header count is 8 + bodies + groups + 2×bodyPairs + 2×groupPairs. The fixed
                // 8 are the version, the flag, the type, the filter and the four count integers,
                // and each pair adds its two members as separate elements. For example, 2 bodies,
                // 1 group, 1 body pair and no group pairs give 8 + 2 + 1 + 2 + 0 = 13.
                int groupPairCount = (monitor.groupPairs != null ? monitor.groupPairs.Length : 0);
                
                // define the object header
                resp += xsm_headers.headerSize3(8 + bodyCount + groupCount + 2*bodyPairCount + 2*groupPairCount);
                // version
                resp += xde_int.size(ref version);

                // enabled monitoring
                resp += xde_bool.size(ref monitor.enableMonitoring);

                // monitor type
                int monitorType = (int)monitor.type;
                // The enum is copied into a local int because xde_int.size needs a ref to an int.
                resp += xde_int.size(ref monitorType);
                // monitor filter
                int monitorFilter = (int)monitor.filter;
                // The filter is sized as an int in the same way as the type.
                resp += xde_int.size(ref monitorFilter);

                // bodies
                resp += xde_int.size(ref bodyCount);
                // Each body reference is sized on its own; the list costs its count integer plus
                // the sum of these.
                for (int i = 0; i < bodyCount; i++)
                {
                    // Only reached for indices below bodyCount, which is 0 when bodies is null.
                    resp += ComponentIdSerializer.Size(monitor.bodies[i]);
                }

                // groups
                resp += xde_int.size(ref groupCount);
                // Groups use the scriptable-object encoding, so they are sized with
                // ScriptableObjectSerializer.
                for (int i = 0; i < groupCount; i++)
                {
                    // Sized with the same serializer Serialize uses for groups.
                    resp += ScriptableObjectSerializer.Size(monitor.groups[i]);
                }

                // body pairs
                resp += xde_int.size(ref bodyPairCount);
                // Each body pair adds bodyA and then bodyB, the order in which Serialize writes
                // them and DeserializeV0 reads them.
                for(int i=0;i<bodyPairCount;i++)
                {
                    // bodyA is sized before bodyB, matching the write and read order.
                    resp += ComponentIdSerializer.Size(monitor.bodyPairs[i].bodyA);
                    // bodyB follows bodyA.
                    resp += ComponentIdSerializer.Size(monitor.bodyPairs[i].bodyB);
                }
                
                // group pairs
                resp += xde_int.size(ref groupPairCount);
                // Each group pair adds groupA and then groupB in the same fixed order.
                for (int i = 0; i < groupPairCount; i++)
                {
                    // groupA is sized before groupB.
                    resp += ScriptableObjectSerializer.Size(monitor.groupPairs[i].groupA);
                    // groupB follows groupA.
                    resp += ScriptableObjectSerializer.Size(monitor.groupPairs[i].groupB);
                }
            
                // The total must match what Serialize writes for the same monitor.
                return resp;
            }

            /// <summary>
            /// Writes the monitor at offset with the header counted as in Size, and returns the
            /// bytes written. dest needs Size(monitor) bytes free from offset.
            /// </summary>
            public override int Serialize(byte[] dest, XdeCollisionGroupsMonitor monitor, int offset)
            {
                // Start position kept so the result is the span written.
                int startOffset = offset;

                // The counts are recomputed with the same null rule as in Size. If these
                // expressions diverge, the header and count integers would disagree with the
                // length Size reported.
                int bodyCount = (monitor.bodies != null ? monitor.bodies.Length : 0);
                int groupCount = (monitor.groups != null ? monitor.groups.Length : 0);
                int bodyPairCount = (monitor.bodyPairs != null ? monitor.bodyPairs.Length : 0);
                // groupPairCount is null-guarded like the other counts.
                int groupPairCount = (monitor.groupPairs != null ? monitor.groupPairs.Length : 0);

                // write the object header
                offset += xsm_headers.serializeArrayHeader(dest, 8 + bodyCount + groupCount + 2*bodyPairCount + 2*groupPairCount, offset);
                // version
                offset += xde_int.serialize(dest, version, offset);

                // enabled monitoring
                offset += xde_bool.serialize(dest, monitor.enableMonitoring, offset);
                
                // monitor type
                offset += xde_int.serialize(dest, (int)monitor.type, offset);
                // monitor filter
                offset += xde_int.serialize(dest, (int)monitor.filter, offset);

                // bodies
                offset += xde_int.serialize(dest, bodyCount, offset);
                // The count integer is written before the items, so the reader can allocate the
                // array before filling it.
                for (int i = 0; i < bodyCount; i++)
                {
                    // Each body is written through the component id encoding.
                    offset += ComponentIdSerializer.Serialize(dest, monitor.bodies[i], offset);
                }
                
                // groups
                offset += xde_int.serialize(dest, groupCount, offset);
                // The group list is written after all bodies.
                for (int i = 0; i < groupCount; i++)
                {
                    // Each group is written through the scriptable-object encoding.
                    offset += ScriptableObjectSerializer.Serialize(dest, monitor.groups[i], offset);
                }
                
                // body pairs
                offset += xde_int.serialize(dest, bodyPairCount, offset);
                // Pairs are flattened as bodyA then bodyB, with no per-pair header.
                for(int i=0;i<bodyPairCount;i++)
                {
                    // bodyA is written first.
                    offset += ComponentIdSerializer.Serialize(dest, monitor.bodyPairs[i].bodyA, offset);
                    // bodyB follows bodyA.
                    offset += ComponentIdSerializer.Serialize(dest, monitor.bodyPairs[i].bodyB, offset);
                }

                // group pairs
                offset += xde_int.serialize(dest, groupPairCount, offset);
                // Group pairs come last, flattened as groupA then groupB.
                for (int i = 0; i < groupPairCount; i++)
                {
                    // groupA is written first.
                    offset += ScriptableObjectSerializer.Serialize(dest, monitor.groupPairs[i].groupA, offset);
                    // groupB follows groupA.
                    offset += ScriptableObjectSerializer.Serialize(dest, monitor.groupPairs[i].groupB, offset);
                }
                
                // Bytes written, for the caller to add to its own offset.
                return offset - startOffset;
            }

            /// <summary>
            /// Reads into the existing monitor. The header count is stored in count but is not used
            /// to check the element total.
            /// </summary>
            public override int Deserialize(byte[] src, XdeCollisionGroupsMonitor monitor, int offset)
            {
                // Start position kept so the result is the bytes consumed.
                int startOffset = offset;

                // Receives the header's element count.
                int count = 0;
                // Steps past the array header; its count only advances the offset.
                offset += xsm_headers.deserializeArrayHeader(src, offset, ref count);
                
                // deserialize the version
                int serVersion = 0;
                // The version selects the reader; only 0 is known.
                offset += xde_int.deserialize(src, ref serVersion, offset);

                // Only version 0 has a reader.
                if (serVersion == 0)
                {
                    // Reader for version 0, the layout Serialize writes.
                    offset += DeserializeV0(src, monitor, offset);
                }
                else
                {
                    // For other versions, only the header and version are consumed, and the
                    // monitor keeps its previous contents.
                    UnityEngine.Debug.LogError("Cannot deserialize XdeCollisionGroupsMonitor : version " + serVersion + " not supported");
                }
                
                // Bytes consumed from startOffset.
                return offset - startOffset;
            } 

            /// <summary>
            /// Reads the fields in exactly the order Serialize writes them, replacing each array on
            /// monitor with a new one sized from the stream.
            /// </summary>
            private static int DeserializeV0(byte[] src, XdeCollisionGroupsMonitor monitor, int offset)
            {
                // Start position kept so the result is this reader's byte span.
                int startOffset = offset;
                
                // enabled monitoring
                offset += xde_bool.deserialize(src, ref monitor.enableMonitoring, offset);

                // monitor type
                int monitorType = -1;
                // The -1 start value is always overwritten by the stream value.
                offset += xde_int.deserialize(src, ref monitorType, offset);
                // C# converts any int to an enum, so a number with no named member is stored as
                // that number.
                monitor.type = (monitoring_type)monitorType;
                // monitor filter
                int monitorFilter = -1;
                // The filter is read the same way as the type.
                offset += xde_int.deserialize(src, ref monitorFilter, offset);
                // The filter is cast back to monitoring_filter in the same way.
                monitor.filter = (monitoring_filter)monitorFilter;

                // bodies
                int bodyCount = 0;
                // The stream's count sets the new array length.
                offset += xde_int.deserialize(src, ref bodyCount, offset);
                // The old array is replaced. A count of 0 gives an empty array, so a monitor saved
                // with null bodies comes back with an empty array rather than null.
                monitor.bodies = new XdeBody[bodyCount];
                // Fills the new array slot by slot.
                for (int i = 0; i < bodyCount; i++)
                {
                    // Each slot is filled through a ref into the new array.
                    offset += ComponentIdSerializer.Deserialize(src, ref monitor.bodies[i], offset, null);
                }
                
                // groups
                int groupCount = 0;
                // The group count follows all body entries in the stream.
                offset += xde_int.deserialize(src, ref groupCount, offset);
                // A new group array replaces the old one, sized from the stream.
                monitor.groups = new XdeCollisionGroup[groupCount];
                // Fills the new group array slot by slot.
                for (int i = 0; i < groupCount; i++)
                {
                    // Groups are read back with the scriptable-object encoding they were written
                    // with.
                    offset += ScriptableObjectSerializer.Deserialize(src, ref monitor.groups[i], offset);
                }
                
                // body pairs
                int bodyPairCount = 0;
                // The body-pair count follows the groups.
                offset += xde_int.deserialize(src, ref bodyPairCount, offset);
                // A new pair array is sized from the stream before its members are read.
                monitor.bodyPairs = new XdeCollisionGroupsMonitor.BodyPair[bodyPairCount];
                // Each pair is read back as bodyA then bodyB.
                for(int i=0;i<bodyPairCount;i++)
                {
                    // bodyA is read first, matching the write order.
                    offset += ComponentIdSerializer.Deserialize(src, ref monitor.bodyPairs[i].bodyA, offset, null);
                    // bodyB follows bodyA.
                    offset += ComponentIdSerializer.Deserialize(src, ref monitor.bodyPairs[i].bodyB, offset, null);
                }

                // group pairs
                int groupPairCount = 0;
                // The group-pair count is the last count in the stream.
                offset += xde_int.deserialize(src, ref groupPairCount, offset);
                // A new group-pair array is sized from the stream before its members are read.
                monitor.groupPairs = new XdeCollisionGroupsMonitor.GroupPair[groupPairCount];
                // Each group pair is read back as groupA then groupB.
                for (int i = 0; i < groupPairCount; i++)
                {
                    // groupA is read first.
                    offset += ScriptableObjectSerializer.Deserialize(src, ref monitor.groupPairs[i].groupA, offset);
                    // groupB follows groupA.
                    offset += ScriptableObjectSerializer.Deserialize(src, ref monitor.groupPairs[i].groupB, offset);
                }
                
                // Bytes consumed by this reader, added by Deserialize to its offset.
                return offset - startOffset;
            }
        }
    }
}
