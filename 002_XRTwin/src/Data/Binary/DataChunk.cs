/*
 * Builds a tree of chunks in memory and serializes it into one byte buffer. Each chunk tracks its
 * own content size and the summed sizes of its children, so the root's TotalSize tells how large a
 * buffer GenerateRawData needs. Each chunk is written as header, optional special header and
 * content, followed by its nested chunks in list order.
 */
using System;
using System.Collections.Generic;

namespace XRTwin.Data.Binary
{
    public class DataChunk
    {
        public uint HeaderSize => ChunkHeader.HEADER_SIZE;

        public int SpecialHeaderSize => m_specialHeaderSize;
        
        public uint NestedSize => m_nestedSize;

        /// <summary>
        /// For example, a chunk with a 4-byte entity special header, 3 content bytes and one nested
        /// chunk of total 12 gives 6 + 4 + 3 + 12 = 25.
        /// </summary>
        public uint TotalSize => HeaderSize + (uint) SpecialHeaderSize + (uint)m_contentSize + NestedSize;

        public ISpecialHeader SpecialHeader
        {
            get => m_specialHeader;
            // Setting the special header also records its size, so replacing it, or clearing it to
            // size 0, keeps this chunk's TotalSize in step.
            set {
                m_specialHeader = value;
                m_specialHeaderSize = m_specialHeader?.Offset ?? 0;
            }
        }
        public byte[] Content => m_content;

        private readonly ChunkHeader.ChunkType m_type;
        private readonly List<DataChunk> m_nestedChunk;

        private ISpecialHeader m_specialHeader;
        private readonly byte[] m_content;
        private byte[] m_rawData;
        private uint m_nestedSize;
        private int m_specialHeaderSize;
        private readonly int m_contentSize;

        public DataChunk(ChunkHeader.ChunkType p_type, byte[] p_content = null)
        {
            m_type = p_type;
            m_content = p_content;
            m_nestedChunk = new List<DataChunk>();

            m_content = p_content;
            m_contentSize = m_content?.Length ?? 0;
        }

        /// <summary>
        /// The child's TotalSize is added to the running nested size at insertion time. A child
        /// must therefore be fully built, with its content, special header and own children, before
        /// it is added, because later changes to it are not counted here. This method puts the
        /// child first in write order.
        /// </summary>
        public void InsertNestChunk(DataChunk p_data)
        {
            m_nestedChunk.Insert(0, p_data);
            m_nestedSize += p_data.TotalSize;
        }

        public void AddNestedChunk(DataChunk p_data)
        {
            m_nestedChunk.Add(p_data);
            m_nestedSize += p_data.TotalSize;
        }

        /// <summary>
        /// Will fill the given buffer with this chunk and all its nested chunk hierarchy.
        /// </summary>
        /// <param name="p_targetRawData">raw buffer to be filled in.</param>
        /// <param name="p_root">chunk that will be transform into raw data.</param>
        /// <param name="p_offset">position in the given buffer, to know where the data should be inserted.</param>
        public static void GenerateRawData(ref byte[] p_targetRawData, DataChunk p_root, int p_offset = 0)
        {
            // Uses an explicit stack instead of recursion. Children are pushed in reverse so the
            // first child pops first, which writes each parent followed by its subtrees in list
            // order.
            var chunkPile = new Stack<DataChunk>();
            chunkPile.Push(p_root);
            var position = (uint) p_offset;
            while (chunkPile.Count > 0)
            {
                var chunk = chunkPile.Pop();
                // The buffer must hold p_offset + TotalSize bytes from the root, or CopyTo throws.
                var sizeRaw = BitConverter.GetBytes(Convert.ToUInt32(chunk.TotalSize));
                BitConverter.GetBytes(Convert.ToInt16(chunk.m_type)).CopyTo(p_targetRawData, position);
                sizeRaw.CopyTo(p_targetRawData, position + ChunkHeader.SIZE_OFFSET);
                
                chunk.SpecialHeader?.GenerateRaw(ref p_targetRawData, (int) position + ChunkHeader.HEADER_SIZE);

                position += chunk.HeaderSize + (uint) chunk.SpecialHeaderSize;

                chunk.m_content?.CopyTo(p_targetRawData, position);
                position += (uint) (chunk.m_content?.Length ?? 0);
                
                for (var i = chunk.m_nestedChunk.Count - 1; i >= 0; i--)
                {
                    chunkPile.Push(chunk.m_nestedChunk[i]);
                }
            }
        }
    }
}
