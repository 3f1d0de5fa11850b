// Stand-in for Unity's Collections package (Unity.Collections): NativeArray and NativeList over
// unmanaged memory, with sub-array and reinterpreted views sharing that memory, and the job
// safety attributes (which change nothing here).
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory,
        ClearMemory
    }

    /// <summary>
    /// A fixed-length array in unmanaged memory. Only the array that allocated the memory frees it
    /// on Dispose; sub-arrays and reinterpreted views share it.
    /// </summary>
    public unsafe struct NativeArray<T> : IDisposable, ITempMemory where T : unmanaged
    {
        private T* m_buffer;
        private int m_length;
        private bool m_owner;
        private Allocator m_allocator;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            long l_bytes = Math.Max(1L, (long)length * sizeof(T));
            m_buffer = (T*)Marshal.AllocHGlobal(new IntPtr(l_bytes));
            m_length = length;
            m_owner = true;
            m_allocator = allocator;
            if (options == NativeArrayOptions.ClearMemory)
            {
                for (long l_i = 0; l_i < l_bytes; l_i++)
                {
                    ((byte*)m_buffer)[l_i] = 0;
                }
            }
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory)
        {
            CopyFrom(array);
        }

        internal NativeArray(void* buffer, int length)
        {
            m_buffer = (T*)buffer;
            m_length = length;
            m_owner = false;
            m_allocator = Allocator.None;
        }

        public bool IsCreated => m_buffer != null;

        public int Length => m_length;

        public T this[int index]
        {
            get => m_buffer[CheckIndex(index)];
            set => m_buffer[CheckIndex(index)] = value;
        }

        internal void* Pointer => m_buffer;

        private int CheckIndex(int p_index)
        {
            if ((uint)p_index >= (uint)m_length)
            {
                throw new IndexOutOfRangeException($"Index {p_index} is out of range of '{m_length}' Length.");
            }
            return p_index;
        }

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_length)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }
            return new NativeArray<T>(m_buffer + start, length);
        }

        /// <summary>The same memory seen as elements of another type of the same total size.</summary>
        public NativeArray<U> Reinterpret<U>() where U : unmanaged
        {
            long l_bytes = (long)m_length * sizeof(T);
            if (l_bytes % sizeof(U) != 0)
            {
                throw new InvalidOperationException($"Cannot reinterpret {typeof(T)} as {typeof(U)}.");
            }
            return new NativeArray<U>(m_buffer, (int)(l_bytes / sizeof(U)));
        }

        public void CopyFrom(T[] array)
        {
            fixed (T* l_source = array)
            {
                Buffer.MemoryCopy(l_source, m_buffer, (long)m_length * sizeof(T), (long)array.Length * sizeof(T));
            }
        }

        public void CopyFrom(NativeArray<T> array)
        {
            if (array.Length != m_length)
            {
                throw new ArgumentException("Both arrays must have the same length.");
            }
            Buffer.MemoryCopy(array.m_buffer, m_buffer, (long)m_length * sizeof(T), (long)m_length * sizeof(T));
        }

        public T[] ToArray()
        {
            T[] l_array = new T[m_length];
            fixed (T* l_target = l_array)
            {
                Buffer.MemoryCopy(m_buffer, l_target, (long)m_length * sizeof(T), (long)m_length * sizeof(T));
            }
            return l_array;
        }

        bool ITempMemory.IsTemp => m_owner && m_buffer != null && m_allocator == Allocator.Temp;

        public void Dispose()
        {
            if (m_owner && m_buffer != null)
            {
                Marshal.FreeHGlobal((IntPtr)m_buffer);
            }
            m_buffer = null;
            m_length = 0;
        }
    }

    /// <summary>A container that owns memory allocated with Allocator.Temp, freed when its job ends.</summary>
    internal interface ITempMemory : IDisposable
    {
        bool IsTemp { get; }
    }

    /// <summary>A growable list in unmanaged memory.</summary>
    public struct NativeList<T> : IDisposable where T : unmanaged
    {
        private Holder m_holder;

        private sealed class Holder
        {
            public NativeArray<T> array;
            public int length;
        }

        public NativeList(Allocator allocator) : this(4, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            m_holder = new Holder { array = new NativeArray<T>(Math.Max(1, initialCapacity), allocator) };
        }

        public bool IsCreated => m_holder != null;

        public int Length => m_holder.length;

        public T this[int index]
        {
            get => AsArray()[index];
            set
            {
                NativeArray<T> l_array = AsArray();
                l_array[index] = value;
            }
        }

        public unsafe void Add(T value)
        {
            if (m_holder.length == m_holder.array.Length)
            {
                var l_grown = new NativeArray<T>(m_holder.array.Length * 2, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                Buffer.MemoryCopy(m_holder.array.Pointer, l_grown.Pointer, (long)l_grown.Length * sizeof(T), (long)m_holder.length * sizeof(T));
                m_holder.array.Dispose();
                m_holder.array = l_grown;
            }
            NativeArray<T> l_array = m_holder.array;
            l_array[m_holder.length++] = value;
        }

        public void Clear()
        {
            m_holder.length = 0;
        }

        /// <summary>A view of the list's current elements; it is invalid once the list grows.</summary>
        public NativeArray<T> AsArray()
        {
            return m_holder.array.GetSubArray(0, m_holder.length);
        }

        public void Dispose()
        {
            if (m_holder != null)
            {
                m_holder.array.Dispose();
                m_holder = null;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class WriteOnlyAttribute : Attribute { }

    /// <summary>The job system disposes a field with this attribute when its job completes.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DeallocateOnJobCompletionAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class NativeArrayUnsafeUtility
    {
        public static unsafe void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : unmanaged => nativeArray.Pointer;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute { }
}
