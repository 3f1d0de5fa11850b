// Stands in for the XDE engine's MessagePack layer (xsm.serialization.msgpack): the byte-level
// reader and writer behind every xde_*/xmp_* primitive. Plain MessagePack, big-endian.
using System;
using System.IO;
using System.Text;

namespace xsm.serialization.msgpack
{
    /// <summary>Low-level MessagePack encoding over a byte array at an offset; every method returns the bytes used.</summary>
    public static class mp
    {
        public static int WriteNil(byte[] d, int o) { d[o] = 0xc0; return 1; }
        public static int WriteBool(byte[] d, int o, bool v) { d[o] = v ? (byte)0xc3 : (byte)0xc2; return 1; }

        public static int IntSize(long v)
        {
            if (v >= 0) return v < 128 ? 1 : v < 256 ? 2 : v < 65536 ? 3 : v <= uint.MaxValue ? 5 : 9;
            return v >= -32 ? 1 : v >= sbyte.MinValue ? 2 : v >= short.MinValue ? 3 : v >= int.MinValue ? 5 : 9;
        }

        /// <summary>Writes an integer in the shortest MessagePack form (as MessagePack writers do).</summary>
        public static int WriteInt(byte[] d, int o, long v)
        {
            if (v >= 0)
            {
                if (v < 128) { d[o] = (byte)v; return 1; }
                if (v < 256) { d[o] = 0xcc; d[o + 1] = (byte)v; return 2; }
                if (v < 65536) { d[o] = 0xcd; return 1 + BE(d, o + 1, (ulong)v, 2); }
                if (v <= uint.MaxValue) { d[o] = 0xce; return 1 + BE(d, o + 1, (ulong)v, 4); }
                d[o] = 0xcf; return 1 + BE(d, o + 1, (ulong)v, 8);
            }
            if (v >= -32) { d[o] = (byte)(sbyte)v; return 1; }
            if (v >= sbyte.MinValue) { d[o] = 0xd0; d[o + 1] = (byte)(sbyte)v; return 2; }
            if (v >= short.MinValue) { d[o] = 0xd1; return 1 + BE(d, o + 1, (ulong)v, 2); }
            if (v >= int.MinValue) { d[o] = 0xd2; return 1 + BE(d, o + 1, (ulong)v, 4); }
            d[o] = 0xd3; return 1 + BE(d, o + 1, (ulong)v, 8);
        }

        /// <summary>Writes an unsigned integer as a uint32 (0xce), whatever its value.</summary>
        public static int WriteUInt32(byte[] d, int o, uint v) { d[o] = 0xce; return 1 + BE(d, o + 1, v, 4); }

        public static int WriteFloat(byte[] d, int o, float v)
        {
            d[o] = 0xca;
            return 1 + BE(d, o + 1, (uint)BitConverter.ToInt32(BitConverter.GetBytes(v), 0), 4);
        }

        public static int WriteDouble(byte[] d, int o, double v)
        {
            d[o] = 0xcb;
            return 1 + BE(d, o + 1, (ulong)BitConverter.DoubleToInt64Bits(v), 8);
        }

        public static int StrHeaderSize(int n) => n < 32 ? 1 : n < 256 ? 2 : n < 65536 ? 3 : 5;
        public static int StringSize(string s) => s == null ? 1 : Size(StrHeaderSize, Encoding.UTF8.GetByteCount(s));

        public static int WriteString(byte[] d, int o, string s)
        {
            if (s == null) return WriteNil(d, o);
            int n = Encoding.UTF8.GetByteCount(s);
            int h;
            if (n < 32) { d[o] = (byte)(0xa0 | n); h = 1; }
            else if (n < 256) { d[o] = 0xd9; d[o + 1] = (byte)n; h = 2; }
            else if (n < 65536) { d[o] = 0xda; h = 1 + BE(d, o + 1, (ulong)n, 2); }
            else { d[o] = 0xdb; h = 1 + BE(d, o + 1, (ulong)n, 4); }
            return h + Encoding.UTF8.GetBytes(s, 0, s.Length, d, o + h);
        }

        public static int BinHeaderSize(int n) => n < 256 ? 2 : n < 65536 ? 3 : 5;
        public static int BinSize(byte[] b) => b == null ? 1 : Size(BinHeaderSize, b.Length);

        public static int WriteBin(byte[] d, int o, byte[] b)
        {
            if (b == null) return WriteNil(d, o);
            int n = b.Length, h;
            if (n < 256) { d[o] = 0xc4; d[o + 1] = (byte)n; h = 2; }
            else if (n < 65536) { d[o] = 0xc5; h = 1 + BE(d, o + 1, (ulong)n, 2); }
            else { d[o] = 0xc6; h = 1 + BE(d, o + 1, (ulong)n, 4); }
            Buffer.BlockCopy(b, 0, d, o + h, n);
            return h + n;
        }

        public static int ArrayHeaderSize(int n) => n < 16 ? 1 : n < 65536 ? 3 : 5;

        /// <summary>Shortest array header (fixarray below 16 entries).</summary>
        public static int WriteArrayHeader(byte[] d, int o, int n)
        {
            if (n < 16) { d[o] = (byte)(0x90 | n); return 1; }
            return WriteArrayHeader3(d, o, n);
        }

        /// <summary>Array header of fixed width: array16 (3 bytes), array32 above 65535 entries.</summary>
        public static int WriteArrayHeader3(byte[] d, int o, int n)
        {
            if (n < 65536) { d[o] = 0xdc; return 1 + BE(d, o + 1, (ulong)n, 2); }
            d[o] = 0xdd; return 1 + BE(d, o + 1, (ulong)n, 4);
        }

        public static bool IsNil(byte[] s, int o) => s[o] == 0xc0;

        public static int ReadBool(byte[] s, int o, out bool v)
        {
            if (s[o] == 0xc3) v = true;
            else if (s[o] == 0xc2) v = false;
            else throw Bad(s, o, "bool");
            return 1;
        }

        /// <summary>Reads an integer written in any MessagePack integer form.</summary>
        public static int ReadInt(byte[] s, int o, out long v)
        {
            byte b = s[o];
            if (b <= 0x7f) { v = b; return 1; }
            if (b >= 0xe0) { v = (sbyte)b; return 1; }
            switch (b)
            {
                case 0xcc: v = s[o + 1]; return 2;
                case 0xcd: v = (long)ReadBE(s, o + 1, 2); return 3;
                case 0xce: v = (long)ReadBE(s, o + 1, 4); return 5;
                case 0xcf: v = (long)ReadBE(s, o + 1, 8); return 9;
                case 0xd0: v = (sbyte)s[o + 1]; return 2;
                case 0xd1: v = (short)ReadBE(s, o + 1, 2); return 3;
                case 0xd2: v = (int)ReadBE(s, o + 1, 4); return 5;
                case 0xd3: v = (long)ReadBE(s, o + 1, 8); return 9;
            }
            throw Bad(s, o, "integer");
        }

        /// <summary>Reads a float32, a float64 or an integer as a double.</summary>
        public static int ReadDouble(byte[] s, int o, out double v)
        {
            if (s[o] == 0xca) { v = BitConverter.ToSingle(BitConverter.GetBytes((uint)ReadBE(s, o + 1, 4)), 0); return 5; }
            if (s[o] == 0xcb) { v = BitConverter.Int64BitsToDouble((long)ReadBE(s, o + 1, 8)); return 9; }
            int n = ReadInt(s, o, out long l);
            v = l;
            return n;
        }

        public static int ReadString(byte[] s, int o, out string v)
        {
            if (IsNil(s, o)) { v = null; return 1; }
            byte b = s[o];
            int n, h;
            if ((b & 0xe0) == 0xa0) { n = b & 0x1f; h = 1; }
            else if (b == 0xd9) { n = s[o + 1]; h = 2; }
            else if (b == 0xda) { n = (int)ReadBE(s, o + 1, 2); h = 3; }
            else if (b == 0xdb) { n = (int)ReadBE(s, o + 1, 4); h = 5; }
            else throw Bad(s, o, "string");
            v = Encoding.UTF8.GetString(s, o + h, n);
            return h + n;
        }

        public static int ReadBin(byte[] s, int o, out byte[] v)
        {
            if (IsNil(s, o)) { v = null; return 1; }
            int n, h;
            switch (s[o])
            {
                case 0xc4: n = s[o + 1]; h = 2; break;
                case 0xc5: n = (int)ReadBE(s, o + 1, 2); h = 3; break;
                case 0xc6: n = (int)ReadBE(s, o + 1, 4); h = 5; break;
                default: throw Bad(s, o, "bin");
            }
            v = new byte[n];
            Buffer.BlockCopy(s, o + h, v, 0, n);
            return h + n;
        }

        public static int ReadArrayHeader(byte[] s, int o, out int n)
        {
            byte b = s[o];
            if ((b & 0xf0) == 0x90) { n = b & 0x0f; return 1; }
            if (b == 0xdc) { n = (int)ReadBE(s, o + 1, 2); return 3; }
            if (b == 0xdd) { n = (int)ReadBE(s, o + 1, 4); return 5; }
            throw Bad(s, o, "array");
        }

        /// <summary>Size in bytes of the whole MessagePack item (with its nested items) at the offset.</summary>
        public static int ItemSize(byte[] s, int o)
        {
            int start = o;
            long pending = 1;
            while (pending-- > 0)
            {
                Head(s[o], i => s[o + i], out int head, out long body, out long children);
                o += head + (int)body;
                pending += children;
            }
            return o - start;
        }

        /// <summary>Reads the bytes of one whole MessagePack item from a stream.</summary>
        public static byte[] ReadItem(Stream stream)
        {
            var ms = new MemoryStream();
            long pending = 1;
            while (pending-- > 0)
            {
                int first = stream.ReadByte();
                if (first < 0) throw new EndOfStreamException();
                var head = new byte[9];
                head[0] = (byte)first;
                int got = 1;
                Head(head[0], i =>
                {
                    while (got <= i) { int c = stream.ReadByte(); if (c < 0) throw new EndOfStreamException(); head[got++] = (byte)c; }
                    return head[i];
                }, out int headLen, out long body, out long children);
                ms.Write(head, 0, headLen);
                var data = new byte[body];
                int read = 0;
                while (read < body) { int r = stream.Read(data, read, (int)body - read); if (r <= 0) throw new EndOfStreamException(); read += r; }
                ms.Write(data, 0, (int)body);
                pending += children;
            }
            return ms.ToArray();
        }

        // Decodes one item's header from its first byte: head length, payload length, and the
        // number of nested items that follow (arrays count n, maps 2n).
        static void Head(byte b, Func<int, byte> at, out int head, out long body, out long children)
        {
            head = 1; body = 0; children = 0;
            if (b <= 0x7f || b >= 0xe0 || b == 0xc0 || b == 0xc2 || b == 0xc3) return;
            if ((b & 0xe0) == 0xa0) { body = b & 0x1f; return; }
            if ((b & 0xf0) == 0x90) { children = b & 0x0f; return; }
            if ((b & 0xf0) == 0x80) { children = 2 * (b & 0x0f); return; }
            switch (b)
            {
                case 0xcc: case 0xd0: body = 1; return;
                case 0xcd: case 0xd1: body = 2; return;
                case 0xce: case 0xd2: case 0xca: body = 4; return;
                case 0xcf: case 0xd3: case 0xcb: body = 8; return;
                case 0xd4: body = 2; return;
                case 0xd5: body = 3; return;
                case 0xd6: body = 5; return;
                case 0xd7: body = 9; return;
                case 0xd8: body = 17; return;
                case 0xc4: case 0xd9: head = 2; body = at(1); return;
                case 0xc5: case 0xda: head = 3; body = (long)Be(at, 2); return;
                case 0xc6: case 0xdb: head = 5; body = (long)Be(at, 4); return;
                case 0xc7: head = 3; body = at(1) + 1; return;
                case 0xc8: head = 4; body = (long)Be(at, 2) + 1; return;
                case 0xc9: head = 6; body = (long)Be(at, 4) + 1; return;
                case 0xdc: head = 3; children = (long)Be(at, 2); return;
                case 0xdd: head = 5; children = (long)Be(at, 4); return;
                case 0xde: head = 3; children = 2 * (long)Be(at, 2); return;
                case 0xdf: head = 5; children = 2 * (long)Be(at, 4); return;
            }
            throw new FormatException($"Invalid MessagePack type byte 0x{b:x2}");
        }

        static ulong Be(Func<int, byte> at, int n)
        {
            ulong v = 0;
            for (int i = 1; i <= n; i++) v = (v << 8) | at(i);
            return v;
        }

        static int Size(Func<int, int> header, int n) => header(n) + n;

        static int BE(byte[] d, int o, ulong v, int n)
        {
            for (int i = n - 1; i >= 0; i--) { d[o + i] = (byte)v; v >>= 8; }
            return n;
        }

        static ulong ReadBE(byte[] s, int o, int n)
        {
            ulong v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | s[o + i];
            return v;
        }

        static FormatException Bad(byte[] s, int o, string what) =>
            new FormatException($"MessagePack: expected {what} at offset {o}, found type byte 0x{s[o]:x2}");
    }
}
