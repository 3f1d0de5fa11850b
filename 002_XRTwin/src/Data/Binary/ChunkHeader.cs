/*
 * Describes the fixed 6-byte header at the start of every chunk: a 16-bit chunk type at offset 0,
 * followed by a 32-bit size at offset 2. Load parses this layout from a buffer, and
 * DataChunk.GenerateRawData writes the same layout.
 */
using System;

namespace XRTwin.Data.Binary
{
    public struct ChunkHeader
    {
        public enum ChunkType
        {
            METADATA = 0xBD,
            ENTITY = 0xFE,
            BEHAVIOUR = 0xED,
            FIELD = 0xDC
        }

        public class WrongChunkTypeException : Exception
        {
            public WrongChunkTypeException(ChunkType p_givenType, ChunkType p_exceptedType) : base ($"Wrong chunk type encountered. Expected {p_exceptedType} and got {p_givenType}.") {}
        }

        public const int HEADER_SIZE = 6;
        public const int CHUNKTYPE_OFFSET = 0;
        public const int SIZE_OFFSET = 2;

        private ChunkHeader(ChunkType p_type, uint p_size)
        {
            Type = p_type;
            Size = p_size;
        }
        
        /// <summary>
        /// As DataChunk writes it, this is the size of the whole chunk: this header, its special
        /// header, its content and all nested chunks.
        /// </summary>
        public uint Size { get; private set; }

        public ChunkType Type { get; private set; }

        public int Offset => HEADER_SIZE;

        public static ChunkHeader Load(ref byte[] p_raw, int p_offset = 0)
        {
            // Any 16-bit value is cast without a check, so an unknown type yields a ChunkType that
            // matches none of the named members.
            var chunkType = (ChunkType) BitConverter.ToInt16(p_raw, p_offset + CHUNKTYPE_OFFSET);
            var size = BitConverter.ToUInt32(p_raw, p_offset + SIZE_OFFSET);

            return new ChunkHeader(chunkType, size);
        }
    }
}
