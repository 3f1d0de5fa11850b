/*
 * Writes an XdeWSRaycastPublisher at format version 1: topic name, wrapInData flag, ray length and
 * direction, and the colors for a normal ray and a hit. The colors go through ColorSerializer, so
 * their encoding is decided there. Deserialize picks the reader that matches the stored tag, which
 * keeps version 0 data loadable.
 */
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8 {
public partial class XdeWSRaycastPublisherSerializer : ComponentSerializer<XdeWSRaycastPublisher> {
	/// <summary>
	/// The tag stored with new data. Deserialize must have a matching branch for it.
	/// </summary>
	static int version = 1;
	
	public override int Serialize( byte[] dest, XdeWSRaycastPublisher comp, int offset ) {
		int _begin_offset_ = offset;
		
		// Seven elements: the version plus the six fields written below, in this order.
		offset += xsm_headers.serializeArrayHeader( dest, 7, offset );
		offset += xde_int.serialize( dest, version, offset );
		offset += xde_string.serialize( dest, comp.topicName, offset );
		offset += xde_bool.serialize( dest, comp.wrapInData, offset );
		offset += xde_float.serialize( dest, comp.raycastLength, offset );
		offset += xde_vector3f.serialize( dest, comp.raycastDirection, offset );
		offset += ColorSerializer.Serialize( dest, comp.raycastColor, offset );
		offset += ColorSerializer.Serialize( dest, comp.raycastColorHit, offset );
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeWSRaycastPublisher comp, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			offset += DeserializeV0( src, comp, offset );
		} else if( version == 1 ) {
			offset += DeserializeV1( src, comp, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {nameof(XdeWSRaycastPublisher)} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
}//~XdeWSRaycastPublisherSerializer
}//~namespace
