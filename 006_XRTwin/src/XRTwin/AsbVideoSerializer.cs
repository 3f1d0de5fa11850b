/*
 * Converts an AsbVideo component to and from bytes with exactly the layout used for AsbAudio:
 * array header, version, dependency count and entries, then DisplayDuration, HideWhenCompete and
 * ScenePart. Size and Serialize walk the fields in the same order, one summing encoded lengths and
 * the other writing at a moving offset. Deserialize checks the version and passes version 0 to
 * DeserializeV0, which reads the same order back onto the component.
 */
using UnityEngine;
using RalmeTor.Studio.SerializerV8;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor.Assembly;
using XdeXML;

namespace XRTwin{
    public class AsbVideoSerializer : ComponentSerializer<AsbVideo>
    {
        /// <summary>
        /// Format version written right after the header; only 0 is accepted by Deserialize. Kept
        /// in a field so it can be passed by ref to the size helper.
        /// </summary>
        static int s_version = 0;

        /// <summary>
        /// Sums the encoded size of every value Serialize writes, in the same order; each scalar
        /// goes through a local because the size helpers take it by ref.
        /// </summary>
        public override int Size(AsbVideo  p_value)
        {
            int size = 0;
            int dependencies_length = p_value.dependencies.Count;
            // Header size is computed from the entry count, so three dependencies size it for 7
            // entries.
            size += xsm_headers.headerSize3(4 + dependencies_length);
            size += xde_int.size(ref s_version);
            size += xde_int.size(ref dependencies_length);
            for (int i = 0; i < dependencies_length; i++)
            {
                // Dependencies go through ComponentIdSerializer in Size, Serialize and
                // DeserializeV0 alike.
                size += RalmeTor.Studio.SerializerV8.ComponentIdSerializer.Size<RalmeTor.Assembly.XdeAsbStep>(p_value.dependencies[i]);
            }
            float DisplayDuration = p_value.DisplayDuration;
            size += xde_float.size(ref DisplayDuration);
            bool HideWhenCompete = p_value.HideWhenCompete;
            size += xde_bool.size(ref HideWhenCompete);
            int ScenePart = p_value.ScenePart;
            size += xde_int.size(ref ScenePart);
            return size;
        }

        /// <summary>
        /// Writes at p_offset and returns the bytes written as the final offset minus the start;
        /// p_dest must have room for Size(p_value) bytes from p_offset.
        /// </summary>
        public override int Serialize(byte[] p_dest, AsbVideo  p_value, int p_offset)
        {
            int beginOffset = p_offset;
            int dependencies_length = p_value.dependencies.Count;
            p_offset += xsm_headers.serializeArrayHeader(p_dest, 4 + dependencies_length, p_offset);
            p_offset += xde_int.serialize(p_dest, s_version, p_offset);
            p_offset += xde_int.serialize(p_dest, dependencies_length, p_offset);
            for (int i = 0; i < dependencies_length; i++)
            {
                p_offset += RalmeTor.Studio.SerializerV8.ComponentIdSerializer.Serialize<RalmeTor.Assembly.XdeAsbStep>(p_dest, p_value.dependencies[i], p_offset);
            }
            float DisplayDuration = p_value.DisplayDuration;
            p_offset += xde_float.serialize(p_dest, DisplayDuration, p_offset);
            bool HideWhenCompete = p_value.HideWhenCompete;
            p_offset += xde_bool.serialize(p_dest, HideWhenCompete, p_offset);
            int ScenePart = p_value.ScenePart;
            p_offset += xde_int.serialize(p_dest, ScenePart, p_offset);
            return p_offset - beginOffset;
        }
        
        /// <summary>
        /// Calls the base implementation and returns 0, discarding what the base returned.
        /// </summary>
        public override int Create(byte[] p_src, GameObject  p_value, int p_offset)
        {
            base.Create(p_src, p_value, p_offset);
            return 0;
        }

        /// <summary>
        /// Reads the header and version; any version but 0 is logged as an error, and the returned
        /// length then counts only the header and version.
        /// </summary>
        public override int Deserialize(byte[] p_src, AsbVideo  p_value, int p_offset)
        {
            int beginOffset = p_offset;
            int _size = 0;
            // The entry count read into _size is not used afterwards.
            p_offset += xsm_headers.deserializeArrayHeader(p_src, p_offset, ref _size);
            int _version = 0;
            p_offset += xde_int.deserialize(p_src, ref _version, p_offset);
            
            if(_version == 0){
                p_offset += DeserializeV0(p_src, p_value,  p_offset);
            }else{
                Debug.LogError("Cannot deserialize CustomComponent : version " + _version + " not supported");
            }
            return p_offset - beginOffset;
        }
        static int DeserializeV0(byte[] p_src, AsbVideo  p_value, int p_offset)
        { 
            var beginOffset = p_offset;
            int dependencies_length = 0;
            // Items read below are added onto p_value.dependencies as it stands; the list is not
            // cleared first.
            p_offset += xde_int.deserialize(p_src, ref dependencies_length, p_offset);
            for (int vind = 0; vind < dependencies_length; vind++)
            {
                RalmeTor.Assembly.XdeAsbStep item = null;
                p_offset += RalmeTor.Studio.SerializerV8.ComponentIdSerializer.Deserialize<RalmeTor.Assembly.XdeAsbStep>(p_src, ref item, p_offset);
                p_value.dependencies.Add(item);
            }
            float xde_DisplayDuration = 0;
            p_offset += xde_float.deserialize(p_src, ref xde_DisplayDuration, p_offset);
            bool HideWhenCompete = false;
            p_offset += xde_bool.deserialize(p_src, ref HideWhenCompete, p_offset);
            int ScenePart = 0;
            p_offset += xde_int.deserialize(p_src, ref ScenePart, p_offset);
            // The component is only touched after all reads, so fields keep their old values if a
            // read throws earlier.
            p_value.DisplayDuration = xde_DisplayDuration;
            p_value.HideWhenCompete = HideWhenCompete;
            p_value.ScenePart = ScenePart;
            return p_offset - beginOffset;
        }
    }
}
