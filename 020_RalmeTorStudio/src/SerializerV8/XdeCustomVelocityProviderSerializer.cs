/*
 * Writes a custom velocity provider as [version 2, velocity provider id, velocity twist] and reads
 * versions 0, 1 and 2 back. Versions 0 and 1 also stored a client id string. Their readers make
 * sure the game object has an XdeNetwork.XdeIdentity component, adding one if it is missing, and
 * copy the id into its clientId. Version 0 held no velocity, so comp.velocity keeps its current
 * value on that path. Size and Serialize follow the version 2 layout only.
 */
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Studio.SerializerV8
{
	public class XdeCustomVelocityProviderSerializer : ComponentSerializer<XdeCustomVelocityProvider>
	{
		/// <summary>
		/// Only version 2 is written; the older numbers exist for reading.
		/// </summary>
		private static int version = 2;
		public override int Size( XdeCustomVelocityProvider comp )
		{
			int retval = 0;
			retval += xsm.serialization.msgpack.xsm_headers.headerSize3( 3 );
			retval += xde_types.xde_int.size( ref version );
			retval += ComponentIdSerializer.Size<XdeVelocityProvider>( comp.velocityProvider );
			// Velocity is sized by ref as a double twist, matching the encoder used in Serialize.
			retval += xde_types.xde_twistd.size( ref comp.velocity );
			return retval;
		}
		public override int Serialize( byte[]                       dest, XdeCustomVelocityProvider comp, int offset )
		{
			int start = offset;
			offset += xsm.serialization.msgpack.xsm_headers.serializeArrayHeader( dest, 3, offset );
			offset += xde_types.xde_int.serialize( dest, version, offset );
			offset += ComponentIdSerializer.Serialize<XdeVelocityProvider>( dest, comp.velocityProvider, offset );
			offset += xde_types.xde_twistd.serialize( dest, comp.velocity, offset );
			return offset - start;
		}

		public override int Deserialize( byte[]                       src, XdeCustomVelocityProvider comp, int offset )
		{
			int start = offset;
			int _dummy = 0;
			offset += xsm.serialization.msgpack.xsm_headers.deserializeArrayHeader( src, offset, ref _dummy );
			int version = 0;
			offset += xde_types.xde_int.deserialize( src, ref version, offset );

			if( version == 0 )
			{
				offset += DeserializeV0( src, comp, offset );
			}
			else if( version == 1 )
			{
				offset += DeserializeV1( src, comp, offset );
			}
			else if( version == 2 )
			{
				offset += DeserializeV2( src, comp, offset );
			}
			else
			{
				// An unsupported version is logged with the component's type, and the remaining
				// fields stay unread.
				Debug.LogError( "Cannot deserialize " + comp.GetType() + ": version " + version + " not supported" );
			}

			return offset - start;
		}

		private static int DeserializeV0( byte[]                       src, XdeCustomVelocityProvider comp, int offset )
		{
			int start = offset;
			offset += ComponentIdSerializer.Deserialize<XdeVelocityProvider>( src, ref comp.velocityProvider, offset );
			string mcid = "";
			offset += xde_types.xde_string.deserialize( src, ref mcid, offset );
			// Adds an identity only when none exists, so the GetComponent call below finds one to
			// receive the client id.
			XdeNetwork.XdeIdentity[] components = comp.gameObject.GetComponents<XdeNetwork.XdeIdentity>();
			if( components.Length == 0 )
			{
				XdeNetwork.XdeIdentity xdeIdentity = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
			}
			comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>().clientId = mcid;
			return offset - start;
		}

		private static int DeserializeV1( byte[]                       src, XdeCustomVelocityProvider comp, int offset )
		{
			int start = offset;
			offset += ComponentIdSerializer.Deserialize<XdeVelocityProvider>( src, ref comp.velocityProvider, offset );
			string client_id = "";
			// In version 1 the client id sits between the provider id and the velocity.
			offset += xde_types.xde_string.deserialize( src, ref client_id, offset );			
			XdeNetwork.XdeIdentity components = comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>();
			if( components == null )
			{
				XdeNetwork.XdeIdentity xdeIdentity = comp.gameObject.AddComponent<XdeNetwork.XdeIdentity>();
			}
			comp.gameObject.GetComponent<XdeNetwork.XdeIdentity>().clientId = client_id;
			// Velocity is read after the identity update, matching its place after the client id
			// in the data.
			offset += xde_types.xde_twistd.deserialize( src, ref comp.velocity, offset );
			return offset - start;
		}

		private static int DeserializeV2( byte[]                       src, XdeCustomVelocityProvider comp, int offset )
		{
			int start = offset;
			// Version 2 has no client id, so no identity component is touched here.
			offset += ComponentIdSerializer.Deserialize<XdeVelocityProvider>( src, ref comp.velocityProvider, offset );
			offset += xde_types.xde_twistd.deserialize( src, ref comp.velocity, offset );
			return offset - start;
		}
	}
}
