// XRTwin's own binary data code, missing from the first commit: the reader of the files
// BinarySerializer writes, through Data/Binary's BinaryExplorer. Every chunk must lie inside its
// parent and the file; anything else (a cut or foreign file) is refused with InvalidDataException.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XRTwin.Data.Binary;
using FieldType = XRTwin.Data.Binary.FieldSpecialHeader.FieldType;

// In XRTwin.Data, where its caller SceneLoaderService finds it.
namespace XRTwin.Data
{
    /// <summary>An entity as read from the file, before the data model builds it.</summary>
    public class EntityData
    {
        public EntityType Type { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Behaviours arrive already filled from their FIELD chunks; Children are the nested ENTITY
        /// chunks in file order.
        /// </summary>
        public List<Behaviour> Behaviours { get; } = new List<Behaviour>();
        public List<EntityData> Children { get; } = new List<EntityData>();
    }

    public static class BinaryDeserializer
    {
        /// <summary>
        /// Holds one chunk as found in the file, before interpretation. Content holds only the
        /// bytes that are not nested chunks.
        /// </summary>
        private class RawChunk
        {
            public ChunkHeader Header;
            public ISpecialHeader Special;
            public byte[] Content;
            public readonly List<RawChunk> Nested = new List<RawChunk>();
        }

        /// <summary>True when the file has a complete header announcing a data model that the file holds.</summary>
        public static bool HasDatamodel(string p_path)
        {
            try
            {
                // The explorer is opened without loading its window. Any failure, a missing or
                // unreadable file included, counts as no data model. The long cast keeps header
                // size plus data-model size from wrapping.
                using (var l_explorer = new BinaryExplorer(p_path, p_loadWindow: false))
                    return l_explorer.DataModelSize > 0 && BinaryExplorer.HEADER_SIZE + (long)l_explorer.DataModelSize <= l_explorer.FileSize;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The root entities of a data-model file, with their behaviours and children.</summary>
        public static List<EntityData> ReadEntities(string p_path)
        {
            // Every top-level chunk must be an ENTITY, or ToEntity throws; the file's version is
            // read but not used here.
            return ReadChunks(p_path, out _).Select(p_chunk => ToEntity(p_chunk)).ToList();
        }

        /// <summary>The fields of the first METADATA chunk of a file.</summary>
        public static List<FieldChunk> ReadMetadata(string p_path)
        {
            // Only top-level chunks are searched, and every chunk nested in the one found must be
            // a FIELD chunk, or ToField throws.
            RawChunk l_metadata = ReadChunks(p_path, out _).FirstOrDefault(p_chunk => p_chunk.Header.Type == ChunkHeader.ChunkType.METADATA)
                ?? throw new InvalidDataException($"{p_path} holds no metadata.");
            return l_metadata.Nested.Select(ToField).ToList();
        }

        private static List<RawChunk> ReadChunks(string p_path, out Version p_version)
        {
            using (var l_explorer = new BinaryExplorer(p_path))
            {
                p_version = l_explorer.SceneVersion;
                // Chunks are read only up to the end of the data model; bytes after it are never
                // read.
                long l_end = BinaryExplorer.HEADER_SIZE + (long)l_explorer.DataModelSize;
                if (l_end > l_explorer.FileSize)
                    throw new InvalidDataException($"{p_path} is cut short: {l_explorer.FileSize} bytes for {l_end}.");
                var l_chunks = new List<RawChunk>();
                // Each ReadChunk call moves past at least a chunk header or throws, so this loop
                // always ends.
                while (l_explorer.FilePosition < l_end)
                    l_chunks.Add(ReadChunk(l_explorer, l_end));
                return l_chunks;
            }
        }

        private static RawChunk ReadChunk(BinaryExplorer p_explorer, long p_end)
        {
            long l_start = p_explorer.FilePosition;
            Need(p_explorer, ChunkHeader.HEADER_SIZE, p_end);
            var l_chunk = new RawChunk { Header = p_explorer.ReadHeader() };
            // Size counts from the chunk's first byte, header included: a chunk starting at 100
            // with Size 40 ends at 140.
            long l_chunkEnd = l_start + l_chunk.Header.Size;
            if (!Enum.IsDefined(typeof(ChunkHeader.ChunkType), l_chunk.Header.Type) || l_chunkEnd > p_end)
                throw new InvalidDataException($"Bad chunk {l_chunk.Header.Type} of {l_chunk.Header.Size} bytes at {l_start}.");
            int l_specialSize = SpecialSize(l_chunk.Header.Type);
            // Need throws even for an amount of 0 when the position is already past the end, so a
            // Size smaller than the header is caught here.
            Need(p_explorer, l_specialSize, l_chunkEnd);
            l_chunk.Special = p_explorer.ReadSpecialHeader(l_chunk.Header.Type);
            long l_contentSize = 0;
            // Content is the entity's int id for ENTITY chunks, the rest of the chunk for
            // value-carrying FIELD chunks, and nothing for the rest, whose remaining bytes must be
            // nested chunks.
            if (l_chunk.Header.Type == ChunkHeader.ChunkType.ENTITY)
                l_contentSize = sizeof(int);
            else if (l_chunk.Special is FieldSpecialHeader l_field && !HasNestedFields(l_field.Type))
                l_contentSize = l_chunkEnd - p_explorer.FilePosition;
            Need(p_explorer, l_contentSize, l_chunkEnd);
            l_chunk.Content = p_explorer.ReadRawData((uint)l_contentSize).ToArray();
            // Each nested chunk is bounded by this chunk's end, so a child that runs past its
            // parent is refused.
            while (p_explorer.FilePosition < l_chunkEnd)
                l_chunk.Nested.Add(ReadChunk(p_explorer, l_chunkEnd));
            return l_chunk;
        }

        private static void Need(BinaryExplorer p_explorer, long p_amount, long p_end)
        {
            if (p_explorer.FilePosition + p_amount > p_end)
                throw new InvalidDataException($"Chunk cut short at {p_explorer.FilePosition}.");
        }

        private static int SpecialSize(ChunkHeader.ChunkType p_type)
        {
            switch (p_type)
            {
                case ChunkHeader.ChunkType.ENTITY: return EntitySpecialHeader.SIZE;
                case ChunkHeader.ChunkType.BEHAVIOUR: return BehaviourSpecialHeader.SIZE;
                case ChunkHeader.ChunkType.FIELD: return FieldSpecialHeader.SIZE;
                default: return 0;
            }
        }

        private static bool HasNestedFields(FieldType p_type)
        {
            return p_type == FieldType.OBJECT || p_type == FieldType.DYNAMIC_ARRAY || p_type == FieldType.DYNAMIC_COLLECTION;
        }

        private static EntityData ToEntity(RawChunk p_chunk)
        {
            if (p_chunk.Header.Type != ChunkHeader.ChunkType.ENTITY)
                throw new ChunkHeader.WrongChunkTypeException(p_chunk.Header.Type, ChunkHeader.ChunkType.ENTITY);
            // The id comes from the first 4 content bytes, in BitConverter's byte order.
            var l_entity = new EntityData { Type = ((EntitySpecialHeader)p_chunk.Special).Type, Id = BitConverter.ToInt32(p_chunk.Content, 0) };
            foreach (RawChunk l_nested in p_chunk.Nested)
            {
                // Nested ENTITY chunks become children, recursively; only BEHAVIOUR chunks may sit
                // beside them.
                if (l_nested.Header.Type == ChunkHeader.ChunkType.ENTITY)
                {
                    l_entity.Children.Add(ToEntity(l_nested));
                    continue;
                }
                if (l_nested.Header.Type != ChunkHeader.ChunkType.BEHAVIOUR)
                    throw new ChunkHeader.WrongChunkTypeException(l_nested.Header.Type, ChunkHeader.ChunkType.BEHAVIOUR);
                // A feature this version keeps no values for is passed over.
                Behaviour l_behaviour = Behaviour.CreateBehaviour(((BehaviourSpecialHeader)l_nested.Special).Type, l_entity.Type);
                if (l_behaviour == null)
                    continue;
                // Behaviour fields go through BinaryFields, so their ids and kinds follow its
                // numbering for the behaviour's type.
                BinaryFields.FromChunks(l_behaviour, l_nested.Nested.Select(ToField));
                l_entity.Behaviours.Add(l_behaviour);
            }
            return l_entity;
        }

        /// <summary>
        /// Converts a FIELD subtree recursively; any non-FIELD chunk inside it throws.
        /// </summary>
        private static FieldChunk ToField(RawChunk p_chunk)
        {
            if (p_chunk.Header.Type != ChunkHeader.ChunkType.FIELD)
                throw new ChunkHeader.WrongChunkTypeException(p_chunk.Header.Type, ChunkHeader.ChunkType.FIELD);
            var l_field = new FieldChunk((FieldSpecialHeader)p_chunk.Special, p_chunk.Content);
            l_field.Nested.AddRange(p_chunk.Nested.Select(ToField));
            return l_field;
        }
    }
}
