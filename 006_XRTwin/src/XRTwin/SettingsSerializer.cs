/*
 * Stores the PhysicPreset value of a SettingsController as an array header, a version and one int,
 * and restores it through a version check that accepts only 0. IsSingleton reports true to the
 * ComponentSerializer base.
 */
using UnityEngine;
using RalmeTor.Studio.SerializerV8;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor.Assembly;
using XdeXML;
using XRTwin.Settings;

namespace XRTwin{
/// <summary>
/// Serializer of SettingsController
/// </summary>
    public class SettingsSerializer : ComponentSerializer<SettingsController>
    {
        /// <summary>
        /// Format version written after the header; Deserialize passes only 0 to DeserializeV0.
        /// </summary>
        static int s_version = 0;

		/// <summary>
		/// Returns true for every instance of this serializer.
		/// </summary>
		public override bool IsSingleton()
		{
			return true;
		}
        public override int Size(SettingsController  p_value)
        {
            // A header sized for 2 entries plus the version, then one int for PhysicPreset.
            int size = xsm_headers.headerSize3(2) + xde_int.size(ref s_version); 
			int PhysicPreset = p_value.PhysicPreset;
			size += xde_int.size(ref PhysicPreset);
            return size;
        }

        public override int Serialize(byte[] p_dest, SettingsController  p_value, int p_offset)
        {
            int beginOffset = p_offset;
			p_offset += xsm_headers.serializeArrayHeader(p_dest, 2, p_offset);
			p_offset += xde_int.serialize(p_dest, s_version, p_offset);
			int PhysicPreset = p_value.PhysicPreset;
			p_offset += xde_int.serialize(p_dest, PhysicPreset, p_offset);
            return p_offset - beginOffset;
        }

        /// <summary>
        /// For a version other than 0 an error is logged, the returned length covers only the
        /// header and version, and PhysicPreset is left unread and unchanged.
        /// </summary>
        public override int Deserialize(byte[] p_src, SettingsController  p_value, int p_offset)
        {
            int beginOffset = p_offset;
            int _size = 0;
            p_offset += xsm_headers.deserializeArrayHeader(p_src, p_offset, ref _size);
            int _version = 0;
            p_offset += xde_int.deserialize(p_src, ref _version, p_offset);

            if (_version == 0)
            {
                p_offset += DeserializeV0(p_src, p_value, p_offset);
            }
            else
            {
                Debug.LogError("Cannot deserialize CustomComponent : version " + _version + " not supported");
            }
            return p_offset - beginOffset;
        }

        /// <summary>
        /// Reads the single int written by Serialize, assigns it to PhysicPreset and returns the
        /// bytes it consumed.
        /// </summary>
        private static int DeserializeV0(byte[] p_src, SettingsController  p_value, int p_offset)
        {
            var beginOffset = p_offset;
			int PhysicPreset = 0;
			p_offset += xde_int.deserialize(p_src, ref PhysicPreset, p_offset);
			p_value.PhysicPreset = PhysicPreset;
			return p_offset - beginOffset;
        }
    }
}
