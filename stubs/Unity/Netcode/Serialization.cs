// Stands in for Unity Netcode for GameObjects' serialization (INetworkSerializable,
// BufferSerializer<T>, FastBufferWriter/FastBufferReader): values really are written to and read
// from a byte buffer, in call order (strings and arrays as int32 length, -1 for null, then items).
using System;
using System.IO;
using System.Text;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public interface IReaderWriter
    {
        bool IsWriter { get; }
        void SerializeValue(ref string s);
        void SerializeValue(ref bool b);
        void SerializeValue(ref byte b);
        void SerializeValue(ref ulong u);
        void SerializeValue(ref DateTime d);
        void SerializeValue(ref ulong[] a);
        void SerializeValue<TItem>(ref TItem[] a) where TItem : INetworkSerializable, new();
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter m_impl;
        public BufferSerializer(TReaderWriter impl) { m_impl = impl; }
        public bool IsWriter => m_impl.IsWriter;
        public void SerializeValue(ref string s) => m_impl.SerializeValue(ref s);
        public void SerializeValue(ref bool b) => m_impl.SerializeValue(ref b);
        public void SerializeValue(ref byte b) => m_impl.SerializeValue(ref b);
        public void SerializeValue(ref ulong u) => m_impl.SerializeValue(ref u);
        public void SerializeValue(ref DateTime d) => m_impl.SerializeValue(ref d);
        public void SerializeValue(ref ulong[] a) => m_impl.SerializeValue(ref a);
        public void SerializeValue<TItem>(ref TItem[] a) where TItem : INetworkSerializable, new() => m_impl.SerializeValue(ref a);
    }

    /// <summary>
    /// Needs no size, allocator or Dispose and grows as written, unlike Netcode's FastBufferWriter,
    /// which is created with a size and allocator and must be disposed.
    /// </summary>
    public class FastBufferWriter
    {
        internal readonly BinaryWriter Writer = new BinaryWriter(new MemoryStream(), Encoding.UTF8);
        public byte[] ToArray() { Writer.Flush(); return ((MemoryStream)Writer.BaseStream).ToArray(); }
        public void WriteNetworkSerializable<T>(in T value) where T : INetworkSerializable
            => value.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(new BufferSerializerWriter(this)));
    }

    public class FastBufferReader
    {
        internal readonly BinaryReader Reader;
        public FastBufferReader(byte[] buffer) { Reader = new BinaryReader(new MemoryStream(buffer), Encoding.UTF8); }
        public void ReadNetworkSerializable<T>(out T value) where T : INetworkSerializable, new()
        {
            value = new T();
            value.NetworkSerialize(new BufferSerializer<BufferSerializerReader>(new BufferSerializerReader(this)));
        }
    }

    public struct BufferSerializerWriter : IReaderWriter
    {
        private readonly FastBufferWriter m_buffer;
        public BufferSerializerWriter(FastBufferWriter buffer) { m_buffer = buffer; }
        public bool IsWriter => true;
        private BinaryWriter W => m_buffer.Writer;
        public void SerializeValue(ref string s)
        {
            // Strings go out as a UTF-8 byte count (-1 for null) then the bytes, whereas Netcode
            // writes a character count and UTF-16 characters by default, so these buffers do not
            // match the library's byte layout.
            if (s == null) { W.Write(-1); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            W.Write(bytes.Length); W.Write(bytes);
        }
        public void SerializeValue(ref bool b) => W.Write(b);
        public void SerializeValue(ref byte b) => W.Write(b);
        public void SerializeValue(ref ulong u) => W.Write(u);
        public void SerializeValue(ref DateTime d) => W.Write(d.ToBinary());
        public void SerializeValue(ref ulong[] a)
        {
            W.Write(a?.Length ?? -1);
            if (a != null) foreach (ulong u in a) W.Write(u);
        }
        public void SerializeValue<TItem>(ref TItem[] a) where TItem : INetworkSerializable, new()
        {
            W.Write(a?.Length ?? -1);
            if (a != null) foreach (TItem item in a) item.NetworkSerialize(new BufferSerializer<BufferSerializerWriter>(this));
        }
    }

    public struct BufferSerializerReader : IReaderWriter
    {
        private readonly FastBufferReader m_buffer;
        public BufferSerializerReader(FastBufferReader buffer) { m_buffer = buffer; }
        public bool IsWriter => false;
        private BinaryReader R => m_buffer.Reader;
        public void SerializeValue(ref string s)
        {
            int length = R.ReadInt32();
            s = length < 0 ? null : Encoding.UTF8.GetString(R.ReadBytes(length));
        }
        public void SerializeValue(ref bool b) => b = R.ReadBoolean();
        public void SerializeValue(ref byte b) => b = R.ReadByte();
        public void SerializeValue(ref ulong u) => u = R.ReadUInt64();
        public void SerializeValue(ref DateTime d) => d = DateTime.FromBinary(R.ReadInt64());
        public void SerializeValue(ref ulong[] a)
        {
            int length = R.ReadInt32();
            a = length < 0 ? null : new ulong[length];
            for (int i = 0; i < length; i++) a[i] = R.ReadUInt64();
        }
        public void SerializeValue<TItem>(ref TItem[] a) where TItem : INetworkSerializable, new()
        {
            int length = R.ReadInt32();
            a = length < 0 ? null : new TItem[length];
            for (int i = 0; i < length; i++)
            {
                a[i] = new TItem();
                a[i].NetworkSerialize(new BufferSerializer<BufferSerializerReader>(this));
            }
        }
    }
}
