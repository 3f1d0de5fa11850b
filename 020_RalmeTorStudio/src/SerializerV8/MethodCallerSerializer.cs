/*
 * Saves and restores a MethodCaller: the scene object and component it targets, the method name,
 * and one stored argument of each supported kind. Object references cannot be written directly, so
 * the target is saved as its GameObject instance ID and the component as its type name. On load,
 * the ID is translated through SceneSerializer.oldUidToNewGO, which must already map saved IDs to
 * the newly created objects. The component is then looked up on that object by name. Size derives
 * the same ID and strings that Serialize does, so the byte counts agree.
 */
using UnityEngine;
using RalmeTor;
using RalmeTor.Studio.UI;
using RalmeTor.Core.UI;
using RalmeTor.Studio;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8 {
public class MethodCallerSerializer {
	static int version = 0;
	
	public static int Size(MethodCaller value) {
		int _size_ = 0;
		// Eleven elements: version, target ID, type name, method name, argument type name, and the
		// six argument slots.
		_size_ += xsm_headers.headerSize3(11);
		_size_ += xde_int.size(ref version);
		// -1 marks "no target". Serialize derives the same value, so the predicted size matches
		// what is written.
		int targetObject_uid = value.targetObject != null ? value.targetObject.gameObject.GetInstanceID() : -1;
		_size_ += xde_int.size(ref targetObject_uid);
		
		// The component is kept as its type's full name. An empty string stands for "none", so the
		// string size is always defined.
		string type_str = value.targetComponent != null ? value.targetComponent.GetType().ToString() : "";
		string method_str = value.targetMethod != null ? value.targetMethod : "";
		
		_size_ += xde_string.size(ref type_str);
		_size_ += xde_string.size(ref method_str);
		{
			string a_type = value.arg_type;
			_size_ += xde_string.size(ref a_type);
		}
		_size_ += xde_vector3f.size(ref value.a_Vector3);
		_size_ += xde_int.size(ref value.a_Int32);
		_size_ += xde_bool.size(ref value.a_Boolean);
		_size_ += xde_string.size(ref value.a_String);
		_size_ += xde_float.size(ref value.a_Single);
		_size_ += xde_displacementf.size(ref value.a_Displacement);
		return _size_;
	}
	
	public static int Serialize(byte[] dest, MethodCaller value, int offset) {
		int _begin_offset_ = offset;
		
		offset += xsm_headers.serializeArrayHeader( dest, 11, offset );
		offset += xde_int.serialize( dest, version, offset );
		int targetObject_uid = value.targetObject != null ? value.targetObject.gameObject.GetInstanceID() : -1;
		offset += xde_int.serialize( dest, targetObject_uid, offset );
		
		string type_str = value.targetComponent != null ? value.targetComponent.GetType().ToString() : "";
		string method_str = value.targetMethod != null ? value.targetMethod : "";
		offset += xde_string.serialize( dest, type_str, offset );
		offset += xde_string.serialize( dest, method_str, offset );
		{
			string a_type = value.arg_type;
			offset += xde_string.serialize( dest, a_type, offset );
		}
		offset += xde_vector3f.serialize( dest, value.a_Vector3, offset );
		offset += xde_int.serialize( dest, value.a_Int32, offset );
		offset += xde_bool.serialize( dest, value.a_Boolean, offset );
		offset += xde_string.serialize( dest, value.a_String, offset );
		offset += xde_float.serialize( dest, value.a_Single, offset );
		offset += xde_displacementf.serialize( dest, value.a_Displacement, offset );

		return offset - _begin_offset_;
	}
	
	/// <summary>
	/// value is passed by ref so the fields set in DeserializeV0 land in the caller's own variable.
	/// </summary>
	public static int Deserialize( byte[] src, ref MethodCaller value, int offset ) {
		int _begin_offset_ = offset;
		
		int size = 0;
		offset += xsm_headers.deserializeArrayHeader( src, offset, out size );
		
		int version = 0;
		offset += xde_int.deserialize( src, out version, offset );
		if( version == 0 ) {
			offset += DeserializeV0( src, ref value, offset );
		} else {
			Debug.LogError( $"Cannot deserialize {nameof(MethodCaller)} : version {version} not supported");
		}
		
		return offset - _begin_offset_;
	}
	
	private static int DeserializeV0( byte[] src, ref MethodCaller value, int offset ) {
		int _begin_offset_ = offset;
		// IDs from the saved scene are looked up in the old-to-new table to find the rebuilt
		// objects. A -1 or an unknown ID leaves targetObject as it was and only logs a message.
		int tagetObject_uid = -1;
		offset += xde_int.deserialize( src, out tagetObject_uid, offset );
		if( SceneSerializer.oldUidToNewGO.ContainsKey( tagetObject_uid ) ) {
			value.targetObject = SceneSerializer.oldUidToNewGO[tagetObject_uid];
		} else {
			Debug.Log( "There was a missing Target reference when deserializing MethodCaller" );
		}
		string type_str = "";
		string method_str = "";
		offset += xde_string.deserialize( src, out type_str, offset );
		offset += xde_string.deserialize( src, out method_str, offset );
		// Needs targetObject resolved first. With no target, or with no component of that type
		// name on it, targetComponent becomes null.
		value.targetComponent = value.targetObject != null ? value.targetObject.GetComponent( type_str ) : null;
		if( value.targetComponent == null ) {
			Debug.Log( "There was a missing ComponentRef reference when deserializing MethodCaller" );
		}
		// The method name is restored exactly as stored, even when the component could not be
		// found.
		value.targetMethod = method_str;
		{
			string a_type;
			a_type = "";
			offset += xde_string.deserialize( src, out a_type, offset );
			value.arg_type = a_type;
		}
		// Every argument slot is read whatever arg_type says, matching Serialize, which writes all
		// six.
		offset += xde_vector3f.deserialize( src, out value.a_Vector3, offset );
		offset += xde_int.deserialize( src, out value.a_Int32, offset );
		offset += xde_bool.deserialize( src, out value.a_Boolean, offset );
		offset += xde_string.deserialize( src, out value.a_String, offset );
		offset += xde_float.deserialize( src, out value.a_Single, offset );
		offset += xde_displacementf.deserialize( src, out value.a_Displacement, offset );

		return offset - _begin_offset_;
	}
}//~MethodCallerSerializer
}//namespace
