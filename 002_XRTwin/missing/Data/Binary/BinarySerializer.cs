// XRTwin's own binary data code, missing from the first commit: the writer of the data-model file
// (.xrdata) and of other chunk files. A file is the 10-byte header BinaryExplorer reads (uint32
// size of what follows, ushort major, minor, patch) then chunks written by DataChunk. An entity is
// an ENTITY chunk (special header: its EntityType; content: its int32 id) holding one BEHAVIOUR
// chunk per behaviour (special header: its Feature; nested: its fields, see BinaryFields), then
// its child entities' ENTITY chunks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XRTwin.Data.Binary
{
    public static class BinarySerializer
    {
        /// <summary>Version written in the headers: the files of this version keep media with their current prefab transform (SceneLoaderService migrates files before 26.2.0).</summary>
        public static readonly Version FileVersion = new Version(26, 2, 0);

        public static DataChunk EntityChunk(Entity p_entity)
        {
            var l_chunk = new DataChunk(ChunkHeader.ChunkType.ENTITY, BitConverter.GetBytes(p_entity.Id));
            l_chunk.SpecialHeader = new EntitySpecialHeader(p_entity.EntityType);
            foreach (Behaviour l_behaviour in p_entity.Behaviours)
            {
                var l_behaviourChunk = new DataChunk(ChunkHeader.ChunkType.BEHAVIOUR);
                l_behaviourChunk.SpecialHeader = new BehaviourSpecialHeader(l_behaviour.Feature);
                foreach (DataChunk l_field in BinaryFields.ToChunks(l_behaviour))
                    l_behaviourChunk.AddNestedChunk(l_field);
                l_chunk.AddNestedChunk(l_behaviourChunk);
            }
            foreach (Entity l_child in p_entity.Children)
                l_chunk.AddNestedChunk(EntityChunk(l_child));
            return l_chunk;
        }

        /// <summary>A METADATA chunk holding an object's fields.</summary>
        public static DataChunk MetadataChunk(object p_metadata)
        {
            var l_chunk = new DataChunk(ChunkHeader.ChunkType.METADATA);
            foreach (DataChunk l_field in BinaryFields.ToChunks(p_metadata))
                l_chunk.AddNestedChunk(l_field);
            return l_chunk;
        }

        /// <summary>Writes the header and the chunks, replacing the file.</summary>
        public static void Write(string p_path, IReadOnlyList<DataChunk> p_chunks)
        {
            uint l_size = (uint)p_chunks.Sum(p_chunk => (long)p_chunk.TotalSize);
            var l_raw = new byte[BinaryExplorer.HEADER_SIZE + l_size];
            BitConverter.GetBytes(l_size).CopyTo(l_raw, 0);
            BitConverter.GetBytes((ushort)FileVersion.Major).CopyTo(l_raw, 4);
            BitConverter.GetBytes((ushort)FileVersion.Minor).CopyTo(l_raw, 6);
            BitConverter.GetBytes((ushort)FileVersion.Build).CopyTo(l_raw, 8);
            int l_offset = BinaryExplorer.HEADER_SIZE;
            foreach (DataChunk l_chunk in p_chunks)
            {
                DataChunk.GenerateRawData(ref l_raw, l_chunk, l_offset);
                l_offset += (int)l_chunk.TotalSize;
            }
            File.WriteAllBytes(p_path, l_raw);
        }
    }
}
