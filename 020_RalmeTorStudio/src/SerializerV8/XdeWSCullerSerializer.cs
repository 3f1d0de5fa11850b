/*
 * Saves an XdeWSCuller: its web-service getter reference, four filter settings and a list of
 * XdeWSComponent references. The list is written as its length followed by one reference per
 * element. The array header counts each element separately, so the header length grows with the
 * list. On load, references that cannot be resolved are skipped rather than stored as null. The
 * getter is then replaced by whichever XdeWebServiceGet a scene search finds.
 */
using System;
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8 {
public class XdeWSCullerSerializer : ComponentSerializer<XdeWSCuller> {
	static int version = 0;
	
	public override int Size( XdeWSCuller comp ) {
		int _size_ = 0;
		
		int num_wsComponents = comp.wsComponents.Count;
		
		// Seven fixed elements (version, getter, four filter fields, list length) plus one per
		// list entry; for example, 2 components give 9.
		_size_ += xsm_headers.headerSize3( 7 + num_wsComponents );
		_size_ += xde_int.size(ref version);
		_size_ += ComponentIdSerializer.Size<XdeWebServiceGet>( comp.webserviceGetter );
		_size_ += xde_int.size(ref comp.filterId);
		_size_ += xde_string.size(ref comp.filterPointer);
		_size_ += xde_int.size(ref comp.filterScale);
		_size_ += xde_int.size(ref comp.filterOffset);
		// DeserializeV0 uses this explicit count to know how many references follow.
		_size_ += xde_int.size(ref num_wsComponents);
		for( int i = 0; i < num_wsComponents; i++ ) {
			_size_ += ComponentIdSerializer.Size<XdeWSComponent>( comp.wsComponents[i] );
		}
		return _size_;
	}
	
	public override int Serialize( byte[] dest, XdeWSCuller comp, int offset ) {
		int _begin_offset_ = offset;
		
		int num_wsComponents = comp.wsComponents.Count;
		
		offset += xsm_headers.serializeArrayHeader( dest, 7 + num_wsComponents, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += ComponentIdSerializer.Serialize<XdeWebServiceGet>( dest, comp.webserviceGetter, offset );
		offset += xde_int.serialize( dest, comp.filterId, offset );
		offset += xde_string.serialize( dest, comp.filterPointer, offset );
		offset += xde_int.serialize( dest, comp.filterScale, offset );
		offset += xde_int.serialize( dest, comp.filterOffset, offset );
		offset += xde_int.serialize( dest, num_wsComponents, offset );
		for( int i = 0; i < num_wsComponents; i++ ) {
			offset += ComponentIdSerializer.Serialize<XdeWSComponent>( dest, comp.wsComponents[i], offset );
		}
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeWSCuller comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {nameof(XdeWSCuller)} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	private static int DeserializeV0( byte[] src, XdeWSCuller comp, int offset ) {
		int _begin_offset_ = offset;
		
		offset += ComponentIdSerializer.Deserialize<XdeWebServiceGet>( src, ref comp.webserviceGetter, offset );
		offset += xde_int.deserialize( src, out comp.filterId, offset );
		offset += xde_string.deserialize( src, out comp.filterPointer, offset );
		offset += xde_int.deserialize( src, out comp.filterScale, offset );
		offset += xde_int.deserialize( src, out comp.filterOffset, offset );
		
		int num_wsComponents = 0;
		offset += xde_int.deserialize( src, out num_wsComponents, offset );
		
		XdeWSComponent wsComponentRef = null;
		// Resolved components are appended to the list the component already holds, which is not
		// emptied first. A missing one only produces the message passed in.
		for( int i = 0; i < num_wsComponents; i++ ) {
			offset += ComponentIdSerializer.Deserialize<XdeWSComponent>( src, ref wsComponentRef, offset, "There was a missing wsComp reference when deserializing "+nameof(XdeWSCuller)+" "+comp.name );
			if( wsComponentRef != null )
				comp.wsComponents.Add( wsComponentRef );
		}
		// Overrides the getter read from the stream with an XdeWebServiceGet found by
		// FindObjectOfType, or null when the scene has none.
		comp.webserviceGetter = UnityEngine.Object.FindObjectOfType<XdeWebServiceGet>();
		
		return offset - _begin_offset_;
	}
}//~XdeWSCullerSerializer
}//~namespace
