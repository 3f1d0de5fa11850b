/*
 * Stores a Texture2D as its format, dimensions and raw pixel bytes in a six-element array led by
 * the version, and rebuilds a new texture from them. The raw data comes from GetRawTextureData,
 * and its length is written as a separate field before the bytes. On load, DeserializeV0 creates a
 * Texture2D without a mip chain, loads the bytes and calls Apply.
 */
using System;
using UnityEngine;
using xsm.serialization.msgpack;
using xde_types;

namespace RalmeTor.Studio.SerializerV8
{
	public  class  Texture2DSerializer{
		private static int version = 0;

		//size
		public static int Size(Texture2D value )
		{
			int size = 0;
			size += xsm_headers.headerSize3( 6 );
			size += xde_int.size( ref version );

			// The TextureFormat enum is stored as its integer value and cast back on load.
			int textureFormat = (int)value.format;
			size += xde_int.size( ref textureFormat );

			int width = value.width;
			int height = value.height;
			size += xde_int.size(ref width);
			size += xde_int.size(ref height);

			// Both the length field and the byte block are counted, matching Serialize.
			byte[] rawTextureData = value.GetRawTextureData();
			int rawTextureLength = rawTextureData.Length ;
			size += xde_int.size(ref rawTextureLength);
			size += xde_bin.size(ref rawTextureData);

			return size;
		}
		
		//serialize
		public static int Serialize(byte[] dest, Texture2D value, int offset){
			int ori = offset;
			offset += xsm_headers.serializeArrayHeader( dest, 6, offset);
			offset += xde_int.serialize( dest, version, offset );

			int textureFormat = (int)value.format;
			offset += xde_int.serialize( dest, textureFormat, offset );

			offset += xde_int.serialize(dest, value.width, offset);
			offset += xde_int.serialize(dest, value.height, offset);

			byte[] rawTextureData = value.GetRawTextureData();
			int rawTextureLength = rawTextureData.Length ;
			offset += xde_int.serialize(dest, rawTextureLength, offset);
			offset += xde_bin.serialize( dest,rawTextureData,  offset);
			return offset - ori;
		}

		//deserialize
		public static int Deserialize(byte[] src, ref Texture2D value, int offset){
			int ori = offset;

			int array_size = 0;
			offset += xsm_headers.deserializeArrayHeader( src, offset, ref array_size );
			int version = 0;
			offset += xde_int.deserialize( src, ref version, offset );
			if(version == 0){
				offset += DeserializeV0( src,ref value, offset);
			} else {
				// Any other version is logged, leaves value as passed in, and consumes only the
				// header and version.
				Debug.LogError("Cannot deserialize Texture : version "+version+" not supported");
			}
			return offset - ori;
		}
		private static int DeserializeV0(byte[] src, ref Texture2D value, int offset){
			int ori = offset;

			int format = 0;
			int width = 0, height = 0;
			int rawTextureLength = 0;
			offset += xde_int.deserialize( src, ref format, offset );
			offset += xde_int.deserialize( src, ref width, offset );
			offset += xde_int.deserialize( src, ref height, offset );
			offset += xde_int.deserialize( src, ref rawTextureLength, offset );
			// Rejects a negative length or one larger than the bytes left; with 100 bytes
			// remaining, a length of 500 throws before the buffer is allocated.
			if (rawTextureLength < 0 || rawTextureLength > src.Length - offset) {
				throw new FormatException("Invalid texture data length " + rawTextureLength);
			}
			byte[] rawTextureData = new byte[rawTextureLength];
			offset += xde_bin.deserialize( src, ref rawTextureData, offset );

			// The false argument creates the texture without mipmaps; Apply after
			// LoadRawTextureData uploads the loaded bytes to the GPU.
			value = new Texture2D( width, height, (TextureFormat)format, false );
			value.LoadRawTextureData(rawTextureData);
			value.Apply();
			return offset - ori;
		}
    }
}
