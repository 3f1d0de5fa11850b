// Stands in for Unity.Collections' NativeArray<T> and Allocator, and
// Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr: elements in unmanaged
// memory at a fixed address (owned, or a view on a buffer owned by someone else, as
// Mesh.MeshData hands out).
using System;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        internal IntPtr m_Buffer;
        internal int m_Length;
        private readonly bool m_Owned;

        public NativeArray(int length, Allocator allocator)
        {
            m_Length = length;
            int l_bytes = Math.Max(1, length * Marshal.SizeOf(typeof(T)));
            m_Buffer = Marshal.AllocHGlobal(l_bytes);
            for (int i = 0; i < l_bytes; i++) Marshal.WriteByte(m_Buffer, i, 0);
            m_Owned = true;
        }

        internal NativeArray(IntPtr buffer, int length)
        {
            m_Buffer = buffer;
            m_Length = length;
            m_Owned = false;
        }

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != IntPtr.Zero;

        public T this[int index]
        {
            get => (T)Marshal.PtrToStructure(Element(index), typeof(T));
            set => Marshal.StructureToPtr(value, Element(index), false);
        }

        private IntPtr Element(int index)
        {
            if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException();
            return m_Buffer + index * Marshal.SizeOf(typeof(T));
        }

        public T[] ToArray()
        {
            var l_array = new T[m_Length];
            for (int i = 0; i < m_Length; i++) l_array[i] = this[i];
            return l_array;
        }

        public void Dispose()
        {
            if (m_Owned && m_Buffer != IntPtr.Zero) Marshal.FreeHGlobal(m_Buffer);
            m_Buffer = IntPtr.Zero;
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static class NativeArrayUnsafeUtility
    {
        public static unsafe void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => (void*)nativeArray.m_Buffer;
    }
}
