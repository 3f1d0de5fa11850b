// net48 lacks a few netstandard2.1 members that EvteTix calls; these internal extension members
// supply them, each in the namespace of the type it extends so the callers' usings find it.

namespace System
{
    internal static class MathPolyfills
    {
        extension(Math)
        {
            /// <summary>Math.Clamp: value limited to [min, max].</summary>
            public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        }

        extension(BitConverter)
        {
            /// <summary>BitConverter.TryWriteBytes: value's 4 bytes at the span's start; false when it is too short.</summary>
            public static bool TryWriteBytes(Span<byte> destination, float value)
            {
                if (destination.Length < 4) return false;
                BitConverter.GetBytes(value).CopyTo(destination);
                return true;
            }
        }

        extension(nint)
        {
            /// <summary>nint.Zero (net48's compiler hides IntPtr.Zero behind nint).</summary>
            public static nint Zero => 0;
        }

        extension(Array)
        {
            /// <summary>Array.Fill: sets every element to value.</summary>
            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }
        }
    }
}

namespace System.Collections.Generic
{
    internal static class CollectionPolyfills
    {
        /// <summary>Dictionary.TryAdd: adds unless the key is present.</summary>
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }

        /// <summary>KeyValuePair.Deconstruct, for <c>foreach (var (k, v) in dictionary)</c>.</summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}

namespace System.IO
{
    internal static class StreamPolyfills
    {
        /// <summary>Stream.Write(ReadOnlySpan&lt;byte&gt;).</summary>
        public static void Write(this Stream stream, ReadOnlySpan<byte> buffer)
        {
            byte[] l_copy = buffer.ToArray();
            stream.Write(l_copy, 0, l_copy.Length);
        }
    }
}

namespace System.Runtime.InteropServices
{
    internal static class MemoryMarshalPolyfills
    {
        extension(MemoryMarshal)
        {
            /// <summary>MemoryMarshal.CreateReadOnlySpan: a span over length values starting at reference.</summary>
            public static unsafe ReadOnlySpan<T> CreateReadOnlySpan<T>(ref T reference, int length) where T : unmanaged
            {
                // Callers pass locals, whose address does not move while the span is in use.
                fixed (T* l_ptr = &reference) return new ReadOnlySpan<T>(l_ptr, length);
            }
        }
    }
}

namespace System.Runtime.InteropServices
{
    internal static class MarshalPolyfills
    {
        extension(Marshal)
        {
            /// <summary>Marshal.PtrToStringUTF8: a null-terminated UTF-8 string; null for a null pointer.</summary>
            public static unsafe string? PtrToStringUTF8(IntPtr ptr)
            {
                if (ptr == IntPtr.Zero) return null;
                byte* l_bytes = (byte*)ptr;
                int l_length = 0;
                while (l_bytes[l_length] != 0) l_length++;
                return Text.Encoding.UTF8.GetString(l_bytes, l_length);
            }
        }
    }
}
