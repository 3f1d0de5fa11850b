/*
 * Writes an XdeWSToSetColor: a web-service getter reference, the target part, a pointer string
 * with its scale and offset, and a list of colors. The list is stored as its length followed by
 * each color. The array header counts every color as its own element. Deserialize checks the
 * version tag before reading any fields.
 */
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8 {
public partial class XdeWSToSetColorSerializer : ComponentSerializer<XdeWSToSetColor> {
	static int version = 0;
	
	public override int Serialize( byte[] dest, XdeWSToSetColor comp, int offset ) {
		int _begin_offset_ = offset;
		
		int num_partColors = comp.partColors.Count;
		
		// Seven fixed elements plus one per color; for example, 4 colors give 11.
		offset += xsm_headers.serializeArrayHeader( dest, 7 + num_partColors, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += ComponentIdSerializer.Serialize<XdeWebServiceGet>( dest, comp.webserviceGetter, offset );
		// The part is saved as its instance ID, with -1 for none, rather than through
		// ComponentIdSerializer like the getter.
		offset += xde_int.serialize( dest, comp.part != null ? comp.part.GetInstanceID() : -1, offset );
		offset += xde_string.serialize( dest, comp.intPointer, offset );
		offset += xde_double.serialize( dest, comp.intScale, offset );
		offset += xde_double.serialize( dest, comp.intOffset, offset );
		offset += xde_int.serialize( dest, num_partColors, offset );
		for( int i = 0; i < num_partColors; i++ ) {
			offset += ColorSerializer.Serialize( dest, comp.partColors[i], offset );
		}
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeWSToSetColor comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {nameof(XdeWSToSetColor)} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
}//~XdeWSToSetColorSerializer
}//~namespace
