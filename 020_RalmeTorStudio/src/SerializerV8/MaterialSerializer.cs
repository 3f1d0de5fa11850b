/*
 * Writes a Material's name, shader name, render queue, color, main texture, a fixed set of blend
 * properties and three alpha keywords, and rebuilds a material from them on load. Materials are
 * identified by ComputeCRC. The first time a pass meets a CRC it writes the full record; later
 * meetings write only the CRC. Size and Serialize each track seen CRCs in their own
 * SceneSerializer set, so both passes agree. On load, SceneSerializer.materialsCRC maps CRCs to
 * materials already built, so repeated records resolve to one shared instance. Deserialize
 * dispatches on the stored version, and version 0 records, which carry no CRC, stay readable.
 */
using System;
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
	public  class  MaterialSerializer{

        /// <summary>
        /// Version written by Serialize; Deserialize also reads version 0.
        /// </summary>
        private static int version = 1;

        //size
		public static int Size(Material value)
		{
			int size = 0;

			bool do_material = value != null;
			// Null materials get CRC -1, but it is never written, since the record ends after
			// do_material.
			int crc = do_material? value.ComputeCRC() : -1;
			bool unknown_material = do_material && !SceneSerializer.sizedMaterialCRC.Contains ( crc );

			// Element count by case: null gives 2 (version and flag); a CRC already seen in this
			// pass gives 4 (adding the unknown flag and the CRC); a new CRC gives 24, which is
			// those 4 plus 20 body fields.
			size += xsm_headers.headerSize3( do_material ? ( unknown_material ? 24 : 4 ) : 2);
			size += xde_int.size( ref version );

			// The presence flag comes before anything else, so a null material costs only the
			// version and this flag.
			size += xde_bool.size( ref do_material );
			if (!do_material)
			{
				return size;
			}

            // Known and new materials both carry the unknown flag and the CRC; a known one stops
            // here.
            size += xde_bool.size(ref unknown_material);
            size += xde_int.size(ref crc);
            if (!unknown_material)
				return size;

			// Recorded only in the sizing set, so the later Serialize pass, which checks
			// serializedMaterialCRC, still treats this CRC as new.
			SceneSerializer.sizedMaterialCRC.Add ( crc );
			string name = value.name;
			size += xde_string.size( ref name );
			name = value.shader.name;
			size += xde_string.size( ref name );

			int queue = value.renderQueue;
			size += xde_int.size( ref queue );
			bool use_color = value.HasProperty("_Color");
			size += xde_bool.size( ref use_color );
			// A white placeholder keeps the color slot present when the shader has no _Color.
			size += ColorSerializer.Size(use_color ? value.color : Color.white);

			// Only Texture2D main textures are kept; other texture kinds, a null texture or a
			// missing _MainTex count as no texture.
			bool use_main_texture = value.HasProperty("_MainTex") && value.mainTexture != null && value.mainTexture as Texture2D != null;
			size +=xde_bool.size(ref use_main_texture );

            if ( use_main_texture ) {
				Texture2D mainTexture = value.mainTexture as Texture2D;
                size += Texture2DSerializer.Size( mainTexture );
            } else
            {
				// A nil stands in for the texture, so the element count stays at 24.
				size += xmp_nil.size();
			}

			// Scale and offset are always written, as zero when there is no texture, and on load
			// they are applied only when the texture flag is set.
			Vector2 mainTextureScale = use_main_texture ? value.mainTextureScale : Vector2.zero;
			Vector2 mainTextureOffset = use_main_texture ? value.mainTextureOffset : Vector2.zero;
			size += xde_vector2f.size(ref mainTextureScale);
			size += xde_vector2f.size(ref mainTextureOffset);

			// Each optional property is written as a presence flag followed by a value, 0 when
			// absent, so the layout never varies.
			bool use_mode = value.HasProperty("_Mode");
			size += xde_bool.size( ref use_mode );
			float mode = use_mode? value.GetFloat("_Mode"):0;
			size += xde_float.size(ref mode);

			bool use_src_blend = value.HasProperty("_SrcBlend");
			size += xde_bool.size(ref use_src_blend);
			int src_bland =use_src_blend? value.GetInt("_SrcBlend"):0;
			size += xde_int.size(ref src_bland);

			bool use_dst_blend = value.HasProperty("_DstBlend");
			size += xde_bool.size(ref use_dst_blend);
			int dst_blend = use_dst_blend? value.GetInt("_DstBlend"):0;
			size += xde_int.size(ref dst_blend);

			bool use_zwrite = value.HasProperty("_ZWrite");
			size += xde_bool.size(ref use_zwrite);
			int zwrite = use_zwrite? value.GetInt("_ZWrite"):0;
			size += xde_int.size(ref zwrite);

			// The three alpha keyword states are stored without presence flags.
			bool keyword1 = value.IsKeywordEnabled("_ALPHATEST_ON");
			size += xde_bool.size(ref keyword1);
			bool keyword2 = value.IsKeywordEnabled("_ALPHABLEND_ON");
			size += xde_bool.size(ref keyword2);
			bool keyword3 = value.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON");
			size += xde_bool.size(ref keyword3);

			return size;
		}
		//serialize
		public static int Serialize(byte[] dest, Material value, int offset){
			// Each step writes exactly what the matching step in Size counted, so dest must hold
			// at least Size(value) bytes from offset.
			int ori = offset;
		
			
			bool do_material = value != null;
			int crc = do_material? value.ComputeCRC() : -1;
			// Must use the same test as Size, against the set kept for this pass, or the bytes
			// written would differ from the computed size.
			bool unknown_material = do_material && !SceneSerializer.serializedMaterialCRC.Contains ( crc );

			offset += xsm_headers.serializeArrayHeader( dest, do_material ? ( unknown_material ? 24 : 4 ) : 2, offset);
			offset += xde_int.serialize( dest, version, offset );

			offset += xde_bool.serialize( dest, do_material, offset );
			if (!do_material)
			{   	
				return offset - ori;
			}

            offset += xde_bool.serialize(dest, unknown_material, offset);
            offset += xde_int.serialize(dest, crc, offset);
            if (!unknown_material)
				return offset - ori;

			// Added before the body is written, so a later material with an equal CRC in this pass
			// is written as a 4-element back-reference.
			SceneSerializer.serializedMaterialCRC.Add ( crc );
			offset +=xde_string.serialize( dest,value.name,  offset);
			Shader shader = value.shader;
			offset += xde_string.serialize( dest,shader.name,  offset);

			int queue = value.renderQueue;
			offset += xde_int.serialize( dest,queue,  offset);
			bool use_color = value.HasProperty("_Color");
			offset += xde_bool.serialize( dest,use_color,  offset);
			offset += ColorSerializer.Serialize(dest, use_color? value.color : Color.white, offset);

			// Same condition as in Size, so the texture or the nil is written exactly where Size
			// counted it.
			bool use_main_texture = value.HasProperty("_MainTex") && value.mainTexture != null && value.mainTexture as Texture2D != null;
			offset +=xde_bool.serialize( dest,use_main_texture,  offset);

			if ( use_main_texture ) {
				Texture2D mainTexture = value.mainTexture as Texture2D;
				offset += Texture2DSerializer.Serialize( dest, mainTexture, offset );
            } else
            {
				offset += xmp_nil.serialize(dest, offset);
			}

			Vector2 mainTextureScale = use_main_texture ? value.mainTextureScale : Vector2.zero;
			Vector2 mainTextureOffset = use_main_texture ? value.mainTextureOffset : Vector2.zero;
			offset += xde_vector2f.serialize(dest, mainTextureScale,  offset);
			offset += xde_vector2f.serialize(dest, mainTextureOffset,  offset);

			bool use_mode = value.HasProperty("_Mode");
			offset += xde_bool.serialize(dest, use_mode,  offset);
			offset += xde_float.serialize(dest, use_mode? value.GetFloat("_Mode"):0,  offset);

			bool use_src_blend = value.HasProperty("_SrcBlend");
			offset += xde_bool.serialize(dest, use_src_blend,  offset);
			offset += xde_int.serialize(dest, use_src_blend? value.GetInt("_SrcBlend"):0,  offset);

			bool use_dst_blend = value.HasProperty("_DstBlend");
			offset += xde_bool.serialize(dest, use_dst_blend,  offset);
			offset += xde_int.serialize(dest, use_dst_blend? value.GetInt("_DstBlend"):0,  offset);

			bool use_zwrite = value.HasProperty("_ZWrite");
			offset += xde_bool.serialize(dest, use_zwrite,  offset);
			offset += xde_int.serialize(dest, use_zwrite? value.GetInt("_ZWrite"):0,  offset);

			offset +=xde_bool.serialize(dest, value.IsKeywordEnabled("_ALPHATEST_ON"),  offset);
			offset +=xde_bool.serialize(dest, value.IsKeywordEnabled("_ALPHABLEND_ON"),  offset);
			offset +=xde_bool.serialize(dest, value.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON"),  offset);

			return offset - ori;
		}

		//deserialize
		public static int Deserialize(byte[] src, ref Material value, int offset){
			int ori = offset;

			int array_size = 0;
			// array_size is read only to move past the header; the layout is decided by the
			// version and the flags.
			offset += xsm_headers.deserializeArrayHeader( src, offset, ref array_size );
			int version = 0;
			offset += xde_int.deserialize( src, ref version, offset );
			// Version 0 records have no unknown flag or CRC and carry a full body whenever the
			// material is present.
			if(version == 0){
				offset += DeserializeV0( src,ref value, offset);
			}else if(version == 1){
				offset += DeserializeV1( src,ref value, offset);
			} else {
				// Unknown versions are logged and leave value unchanged; only the header and
				// version are consumed.
				Debug.LogError("Cannot deserialize Material : version "+version+" not supported");
			}
			return offset - ori;
		}
		private static int DeserializeV0(byte[] src, ref Material value, int offset){
			int ori = offset;

			// The initial values are overwritten by the stream; for a null record, value stays as
			// passed in.
			bool do_material = true;
			offset += xde_bool.deserialize( src, ref do_material, offset );
			if (!do_material)
			{   	
				return offset - ori;
			}

			string name = "";
			string shader_name = "";
			int queue = 0;
			offset +=xde_string.deserialize( src, ref name,  offset);
			offset +=xde_string.deserialize( src, ref shader_name,  offset);
			offset +=xde_int.deserialize( src, ref queue,  offset);

			bool use_color = true;
			Color color = Color.white;
			offset +=xde_bool.deserialize( src, ref use_color,  offset);
			// The color is read even when use_color is false, because the writer always writes a
			// placeholder.
			offset += ColorSerializer.Deserialize(src, ref color, offset);

			bool use_main_texture = false;
			Texture2D mainTexture = null;
			Vector2 mainTextureScale = Vector2.zero;
			Vector2 mainTextureOffset = Vector2.zero;
			offset +=xde_bool.deserialize( src, ref use_main_texture,  offset);
			// The boolean decides whether a texture record or a nil follows, matching the writer.
			if ( use_main_texture ) {
                offset += Texture2DSerializer.Deserialize(src, ref mainTexture, offset);
            } else
			{
				offset += xmp_nil.deserialize(src, offset);
			}
			offset += xde_vector2f.deserialize(src, ref mainTextureScale,  offset);
			offset += xde_vector2f.deserialize(src, ref mainTextureOffset,  offset);

            bool use_mode = false;
            float mode = 0.0f;
			offset += xde_bool.deserialize(src, ref use_mode,  offset);
            offset += xde_float.deserialize(src, ref mode,  offset);

            bool use_src_blend = false;
            int src_bland = 0;
			offset += xde_bool.deserialize(src, ref use_src_blend,  offset);
            offset += xde_int.deserialize(src, ref src_bland,  offset);

            bool use_dst_blend = false;
            int dst_blend = 0;
			offset += xde_bool.deserialize(src, ref use_dst_blend,  offset);
            offset += xde_int.deserialize(src, ref dst_blend,  offset);

            bool use_zwrite = false;
            int zwrite = 0;
			offset += xde_bool.deserialize(src, ref use_zwrite,  offset);
            offset += xde_int.deserialize(src, ref zwrite,  offset);

            bool keyword1 = false;
			offset += xde_bool.deserialize(src,ref keyword1,  offset);
            bool keyword2 = false;
			offset += xde_bool.deserialize(src,ref keyword2,  offset);
            bool keyword3 = false;
			offset += xde_bool.deserialize(src,ref keyword3,  offset);

			//need shader
			Shader shader = Shader.Find(shader_name);
			if ( shader != null) {
				value = new Material( shader );
			} else {
				Debug.Log("Could not find shader "+shader_name + ". Using a standard shader instead.");
				value = new Material( Shader.Find("Legacy Shaders/Diffuse"));
			}
			// Stored values are applied only when their presence flag is set, so properties the
			// source shader lacked keep the new shader's defaults.
			if ( use_color ) {
				value.color = color;
			}
			value.name = name;
			value.renderQueue = queue;
			if ( use_main_texture ) {

				value.mainTexture = mainTexture;
				value.mainTextureScale = mainTextureScale;
				value.mainTextureOffset = mainTextureOffset;
			}

            if ( use_mode) {
                value.SetFloat( "_Mode", mode );
			}

            if ( use_src_blend ) {
                value.SetInt( "_SrcBlend", src_bland );
			}

            if ( use_dst_blend ) {
                value.SetInt( "_DstBlend", dst_blend );
			}

            if ( use_zwrite ) {
                value.SetInt( "_ZWrite", zwrite );
            }

			// Keywords are set both ways, so the result does not depend on the new shader's
			// default keyword state.
			if ( keyword1) {
				value.EnableKeyword("_ALPHATEST_ON");
			} else {
				value.DisableKeyword("_ALPHATEST_ON");
			}
			if ( keyword2) {
				value.EnableKeyword("_ALPHABLEND_ON");
			} else {
				value.DisableKeyword("_ALPHABLEND_ON");
			}
			if ( keyword3) {
				value.EnableKeyword("_ALPHAPREMULTIPLY_ON");
			} else {
				value.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			}

			// The CRC is recomputed from the rebuilt material; if an equal one was loaded before,
			// that instance replaces the new one, which is dropped.
			int crc = value.ComputeCRC();
			if ( SceneSerializer.materialsCRC.ContainsKey ( crc ) ) {
				value = SceneSerializer.materialsCRC[ crc ];
			} else {
				SceneSerializer.materialsCRC.Add ( crc, value );
			}
			return offset - ori;
		}
		private static int DeserializeV1(byte[] src, ref Material value, int offset){
			int ori = offset;

			bool do_material = true;
			offset += xde_bool.deserialize( src, ref do_material, offset );
			if (!do_material)
			{   	
				return offset - ori;
			}

			bool unknown_material = true;
			offset += xde_bool.deserialize( src, ref unknown_material, offset );

			int crc = 0;
			offset += xde_int.deserialize( src, ref crc, offset );
			// When the CRC is cached, value becomes the shared instance; a back-reference whose
			// CRC is not cached leaves value as passed in.
			if ( SceneSerializer.materialsCRC.ContainsKey ( crc ) ) {
				value = SceneSerializer.materialsCRC[ crc ];
			} 
			// A false flag marks a 4-element back-reference record with no body to read.
			if (!unknown_material)
			{   	
				return offset - ori;
			}

			string name = "";
			string shader_name = "";
			int queue = 0;
			offset +=xde_string.deserialize( src, ref name,  offset);
			offset +=xde_string.deserialize( src, ref shader_name,  offset);
			offset +=xde_int.deserialize( src, ref queue,  offset);

			bool use_color = true;
			Color color = Color.white;
			offset +=xde_bool.deserialize( src, ref use_color,  offset);
			offset += ColorSerializer.Deserialize(src, ref color, offset);

			bool use_main_texture = false;
			Texture2D mainTexture = null;
			Vector2 mainTextureScale = Vector2.zero;
			Vector2 mainTextureOffset = Vector2.zero;
			offset +=xde_bool.deserialize( src, ref use_main_texture,  offset);
			if ( use_main_texture ) {
                offset += Texture2DSerializer.Deserialize(src, ref mainTexture, offset);
            } else
			{
				offset += xmp_nil.deserialize(src, offset);
			}
			offset += xde_vector2f.deserialize(src, ref mainTextureScale,  offset);
			offset += xde_vector2f.deserialize(src, ref mainTextureOffset,  offset);

            bool use_mode = false;
            float mode = 0.0f;
			offset += xde_bool.deserialize(src, ref use_mode,  offset);
            offset += xde_float.deserialize(src, ref mode,  offset);

            bool use_src_blend = false;
            int src_bland = 0;
			offset += xde_bool.deserialize(src, ref use_src_blend,  offset);
            offset += xde_int.deserialize(src, ref src_bland,  offset);

            bool use_dst_blend = false;
            int dst_blend = 0;
			offset += xde_bool.deserialize(src, ref use_dst_blend,  offset);
            offset += xde_int.deserialize(src, ref dst_blend,  offset);

            bool use_zwrite = false;
            int zwrite = 0;
			offset += xde_bool.deserialize(src, ref use_zwrite,  offset);
            offset += xde_int.deserialize(src, ref zwrite,  offset);

            bool keyword1 = false;
			offset += xde_bool.deserialize(src,ref keyword1,  offset);
            bool keyword2 = false;
			offset += xde_bool.deserialize(src,ref keyword2,  offset);
            bool keyword3 = false;
			offset += xde_bool.deserialize(src,ref keyword3,  offset);

			//need shader
			Shader shader = Shader.Find(shader_name);
			if ( shader != null) {
				value = new Material( shader );
			} else {
				Debug.Log("Could not find shader "+shader_name + ". Using a standard shader instead.");
				value = new Material( Shader.Find("Legacy Shaders/Diffuse"));
			}
			if ( use_color ) {
				value.color = color;
			}
			value.name = name;
			value.renderQueue = queue;
			if ( use_main_texture ) {

				value.mainTexture = mainTexture;
				value.mainTextureScale = mainTextureScale;
				value.mainTextureOffset = mainTextureOffset;
			}

            if ( use_mode) {
                value.SetFloat( "_Mode", mode );
			}

            if ( use_src_blend ) {
                value.SetInt( "_SrcBlend", src_bland );
			}

            if ( use_dst_blend ) {
                value.SetInt( "_DstBlend", dst_blend );
			}

            if ( use_zwrite ) {
                value.SetInt( "_ZWrite", zwrite );
            }

			if ( keyword1) {
				value.EnableKeyword("_ALPHATEST_ON");
			} else {
				value.DisableKeyword("_ALPHATEST_ON");
			}
			if ( keyword2) {
				value.EnableKeyword("_ALPHABLEND_ON");
			} else {
				value.DisableKeyword("_ALPHABLEND_ON");
			}
			if ( keyword3) {
				value.EnableKeyword("_ALPHAPREMULTIPLY_ON");
			} else {
				value.DisableKeyword("_ALPHAPREMULTIPLY_ON");
			}

			// The key is the CRC read from the stream, not one recomputed from the rebuilt
			// material, so later back-references with that CRC resolve to this instance.
			SceneSerializer.materialsCRC.Add ( crc, value );
			return offset - ori;
		}

    }
}
