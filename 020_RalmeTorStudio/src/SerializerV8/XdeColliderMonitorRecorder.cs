/*
 * Records how many colliders each body entry of an XdeColliderMonitor holds. The data is an array
 * of a version tag followed by one unsigned count per entry. On load, the collider objects
 * themselves are not restored: each list is emptied and, if its saved count was nonzero, gets a
 * single null placeholder.
 */
using System;
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;
using RalmeTor;
using RalmeTor.Core;
using RalmeTor.Core.Collision.Monitoring;

namespace RalmeTor.Studio.SerializerV8 {
public class XdeColliderMonitorRecorder : ComponentSerializer<XdeColliderMonitor> {
	static int version = 0;
	
	public override int Size( XdeColliderMonitor monitor ) {
		int _size_ = 0;
		
		int num_bodyColliders = monitor.BodyColliders.Count;
		// The header count is 1 for the version plus one per body entry; for example, 3 entries
		// give 4.
		_size_ += xsm_headers.headerSize3( 1 + num_bodyColliders );
		{
			int _version_ = version;
			_size_ += xde_int.size(ref _version_);
		}

		for( int i = 0; i < num_bodyColliders; i++ ) {
			uint num_colliders = (uint)monitor.BodyColliders[i].colliders.Count;
			_size_ += xde_uint32.size( ref num_colliders );
		}
		return _size_;
	}
	
	public override int Serialize( byte[] dest, XdeColliderMonitor monitor, int offset ) {
		int _begin_offset_ = offset;
		
		int num_bodyColliders = monitor.BodyColliders.Count;
		offset += xsm_headers.serializeArrayHeader( dest, 1 + num_bodyColliders, offset );
		offset += xde_int.serialize( dest, version, offset );
		
		for( int i = 0; i < num_bodyColliders; i++ ) {
			offset += xde_uint32.serialize( dest, (uint)monitor.BodyColliders[i].colliders.Count, offset );
		}
		
		return offset - _begin_offset_;
	}
	
	public override int Deserialize( byte[] src, XdeColliderMonitor monitor, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			offset += DeserializeV0( src, monitor, offset );
		} else {
			Debug.LogError( $"Cannot deserialize XdeDistanceMonitor : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	private static int DeserializeV0( byte[] src, XdeColliderMonitor monitor, int offset ) {
		int _begin_offset_ = offset;
		// Loops over the entries the monitor already has. BodyColliders must therefore hold as
		// many entries as when it was saved, or the counts will not line up.
		for( int i = 0; i < monitor.BodyColliders.Count; i++ ) {
			uint num_colliders = 0;
			offset += xde_uint32.deserialize( src, out num_colliders, offset );
			monitor.BodyColliders[i].colliders.Clear();
			// Example: saved counts of 3 and 0 give the lists [null] and []. Only whether an entry
			// had colliders survives, not how many.
			if( num_colliders > 0 )
				monitor.BodyColliders[i].colliders.Add(null); // don't know the body at this time (the body can not be created yet).
		}
		return offset - _begin_offset_;
	}
}//~XdeColliderMonitorRecorder
}//~namespace
