/*
 * Converts an AsbAudio component to and from a byte buffer as a flat sequence: an array header, a
 * format version, the dependency count, one entry per XdeAsbStep dependency, then DisplayDuration,
 * HideWhenCompete and ScenePart. Size adds up the encoded length of each value in the same order
 * Serialize writes them, so the two must change together. Deserialize reads the header and
 * version, then hands the rest to DeserializeV0, which reads the fields in write order and copies
 * them onto the component.
 */
using UnityEngine;
using RalmeTor.Studio.SerializerV8;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor.Assembly;
using XdeXML;

namespace XRTwin{
    public class AsbAudioSerializer : ComponentSerializer<AsbAudio>
    {
        /// <summary>
        /// Written as the first value after the header, and Deserialize dispatches on it; only 0 is
        /// understood there. It is a field rather than a literal because the size helpers take
        /// their argument by ref.
        /// </summary>
        static int s_version = 0;

        /// <summary>
        /// Returns the byte count Serialize will produce for p_value by summing the size of each
        /// encoded value; scalars are copied to locals because the size helpers take them by ref.
        /// </summary>
        public override int Size(AsbAudio  p_value)
        {
            int size = 0;
            int dependencies_length = p_value.dependencies.Count;
            // The header size depends on the entry count, so with two dependencies it is computed
            // for 6 entries.
            size += xsm_headers.headerSize3(4 + dependencies_length);
            size += xde_int.size(ref s_version);
            size += xde_int.size(ref dependencies_length);
            for (int i = 0; i < dependencies_length; i++)
            {
                // Each dependency is sized through ComponentIdSerializer, the same helper
                // Serialize and DeserializeV0 use for it, so the three stay in step.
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
        /// Writes p_value into p_dest from p_offset and returns the bytes written, found by
        /// advancing p_offset after each value; p_dest needs room for Size(p_value) bytes from
        /// p_offset.
        /// </summary>
        public override int Serialize(byte[] p_dest, AsbAudio  p_value, int p_offset)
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
        /// Forwards to the base implementation and returns 0 whatever the base returned.
        /// </summary>
        public override int Create(byte[] p_src, GameObject  p_value, int p_offset)
        {
            base.Create(p_src, p_value, p_offset);
            return 0;
        }

        /// <summary>
        /// Version 0 goes to DeserializeV0; for any other version an error is logged and the
        /// returned length covers only the header and version.
        /// </summary>
        public override int Deserialize(byte[] p_src, AsbAudio  p_value, int p_offset)
        {
            int beginOffset = p_offset;
            int _size = 0;
            // _size receives the header's entry count; nothing below uses it.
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
        static int DeserializeV0(byte[] p_src, AsbAudio  p_value, int p_offset)
        { 
            var beginOffset = p_offset;
            int dependencies_length = 0;
            // Dependencies read here are appended to p_value.dependencies without clearing it, so
            // entries it already holds stay in front.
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
            // Every value is read into a local first and assigned to the component only after the
            // last read.
            p_value.DisplayDuration = xde_DisplayDuration;
            p_value.HideWhenCompete = HideWhenCompete;
            p_value.ScenePart = ScenePart;
            return p_offset - beginOffset;
        }
    }
}
