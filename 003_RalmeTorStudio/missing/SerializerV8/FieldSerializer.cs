using System;
using UnityEngine;
using xde_types;
using xsm.serialization.msgpack;

namespace RalmeTor.Studio.SerializerV8
{
    /// <summary>
    /// Sizes, writes or reads a component's fields in one order, so Size, Serialize and Deserialize
    /// cannot drift apart. Component references are stored as ComponentIdSerializer does (the
    /// GameObject's instance id, -1 for none); arrays as VectorDoubleSerializer/VectorBoolSerializer do.
    /// </summary>
    public sealed class Fields
    {
        public enum Mode { Count, Size, Write, Read }

        public readonly Mode mode;
        readonly byte[] m_Buffer;
        public int offset;
        public int count;

        public Fields(Mode mode, byte[] buffer, int offset) { this.mode = mode; m_Buffer = buffer; this.offset = offset; }

        public bool Reading => mode == Mode.Read;

        void Add(Func<int> size, Func<int> write, Func<int> read)
        {
            count++;
            if (mode == Mode.Size) offset += size();
            else if (mode == Mode.Write) offset += write();
            else if (mode == Mode.Read) offset += read();
        }

        public void Int(ref int v) { int x = v; Add(() => xde_int.size(ref x), () => xde_int.serialize(m_Buffer, x, offset), () => xde_int.deserialize(m_Buffer, ref x, offset)); v = x; }
        public void Bool(ref bool v) { bool x = v; Add(() => xde_bool.size(ref x), () => xde_bool.serialize(m_Buffer, x, offset), () => xde_bool.deserialize(m_Buffer, ref x, offset)); v = x; }
        public void Float(ref float v) { float x = v; Add(() => xde_float.size(ref x), () => xde_float.serialize(m_Buffer, x, offset), () => xde_float.deserialize(m_Buffer, ref x, offset)); v = x; }
        public void Double(ref double v) { double x = v; Add(() => xde_double.size(ref x), () => xde_double.serialize(m_Buffer, x, offset), () => xde_double.deserialize(m_Buffer, ref x, offset)); v = x; }
        public void String(ref string v) { string x = v ?? ""; Add(() => xde_string.size(ref x), () => xde_string.serialize(m_Buffer, x, offset), () => xde_string.deserialize(m_Buffer, ref x, offset)); v = x; }
        public void Doubles(ref double[] v) { double[] x = v ?? new double[0]; Add(() => VectorDoubleSerializer.Size(x), () => VectorDoubleSerializer.Serialize(m_Buffer, x, offset), () => VectorDoubleSerializer.Deserialize(m_Buffer, ref x, offset)); v = x; }
        public void Bools(ref bool[] v) { bool[] x = v ?? new bool[0]; Add(() => VectorBoolSerializer.Size(x), () => VectorBoolSerializer.Serialize(m_Buffer, x, offset), () => VectorBoolSerializer.Deserialize(m_Buffer, ref x, offset)); v = x; }
        public void Ref<T>(ref T v) where T : Component { T x = v; Add(() => ComponentIdSerializer.Size(x), () => ComponentIdSerializer.Serialize(m_Buffer, x, offset), () => ComponentIdSerializer.Deserialize(m_Buffer, ref x, offset)); v = x; }

        /// <summary>A list: its length, then each item through item (which reads into index i of the array made for the length).</summary>
        public void List<T>(ref T[] v, Action<T[], int> item)
        {
            int n = v?.Length ?? 0;
            Int(ref n);
            if (Reading || v == null) v = new T[n];
            for (int i = 0; i < n; i++) item(v, i);
        }
    }

    /// <summary>
    /// A component serializer over Fields: V8 writes an array header (the field count), the version
    /// 0 and the fields; the V7/V6 readers read the same fields without a header (as the V7 files
    /// of this folder do).
    /// </summary>
    public abstract class FieldSerializer<T> : ComponentSerializer<T> where T : Component
    {
        protected virtual bool HasHeader => true;

        protected abstract void Visit(Fields f, T c);

        int Run(Fields.Mode mode, byte[] buffer, T c, int offset)
        {
            var f = new Fields(mode, buffer, offset);
            int version = 0;
            f.Int(ref version);
            if (mode == Fields.Mode.Read && version != 0)
                Debug.LogError("Cannot deserialize " + typeof(T).Name + " : version " + version + " not supported");
            else
                Visit(f, c);
            return f.offset - offset;
        }

        int Header(T c)
        {
            if (!HasHeader) return 0;
            var f = new Fields(Fields.Mode.Count, null, 0);
            int version = 0;
            f.Int(ref version);
            Visit(f, c);
            return f.count;
        }

        public override int Size(T c) => (HasHeader ? xsm_headers.headerSize3(Header(c)) : 0) + Run(Fields.Mode.Size, null, c, 0);

        public override int Serialize(byte[] dest, T c, int offset)
        {
            int start = offset;
            if (HasHeader) offset += xsm_headers.serializeArrayHeader(dest, Header(c), offset);
            offset += Run(Fields.Mode.Write, dest, c, offset);
            return offset - start;
        }

        public override int Deserialize(byte[] src, T c, int offset)
        {
            int start = offset;
            if (HasHeader) { int q = 0; offset += xsm_headers.deserializeArrayHeader(src, offset, ref q); }
            offset += Run(Fields.Mode.Read, src, c, offset);
            return offset - start;
        }
    }
}
