// Stands in for Unity.Collections (NativeArray, NativeList, Allocator and the container attributes),
// Unity.Jobs (IJobParallelFor, JobHandle: jobs run at once, in order, on the calling thread)
// and Unity.Burst (BurstCompile, a marker). Native arrays live in unmanaged memory, so views of one
// buffer under another element type (Reinterpret, mesh data) share it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4, AudioKernel = 5 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed partial class ReadOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)] public sealed partial class WriteOnlyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class DeallocateOnJobCompletionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class NativeDisableParallelForRestrictionAttribute : Attribute { }

    public unsafe partial struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal IntPtr m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;
        /// <summary>
        /// Marshal.SizeOf sets the stride, so a bool element takes 4 bytes here against 1 in Unity.
        /// </summary>
        internal static readonly int s_Size = Marshal.SizeOf(typeof(T));

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Length = length;
            m_AllocatorLabel = allocator;
            m_Buffer = Marshal.AllocHGlobal(Math.Max(1, length * s_Size));
            if (options == NativeArrayOptions.ClearMemory) new Span(m_Buffer, length * s_Size).Clear();
        }
        internal NativeArray(IntPtr buffer, int length) { m_Buffer = buffer; m_Length = length; m_AllocatorLabel = Allocator.None; }

        public int Length => m_Length;
        public bool IsCreated => m_Buffer != IntPtr.Zero;
        public T this[int index]
        {
            get { Check(index); return (T)Marshal.PtrToStructure(m_Buffer + index * s_Size, typeof(T)); }
            set { Check(index); Marshal.StructureToPtr(value, m_Buffer + index * s_Size, false); }
        }
        void Check(int index) { if (m_Buffer == IntPtr.Zero) throw new ObjectDisposedException("NativeArray"); if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + m_Length + "' Length."); }

        public void Dispose()
        {
            if (m_Buffer != IntPtr.Zero && m_AllocatorLabel > Allocator.None) Marshal.FreeHGlobal(m_Buffer);
            m_Buffer = IntPtr.Zero; m_Length = 0;
        }

        /// <summary>
        /// Copies up to the shorter length, where Unity throws an ArgumentException when the
        /// lengths differ; the next overload does the same.
        /// </summary>
        public void CopyFrom(T[] array) { for (int i = 0; i < array.Length && i < m_Length; i++) this[i] = array[i]; }
        public void CopyFrom(NativeArray<T> array) => Copy(array.m_Buffer, m_Buffer, Math.Min(array.m_Length, m_Length) * s_Size);
        /// <summary>
        /// No range check, unlike Unity's safety checks.
        /// </summary>
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src.m_Buffer, dst.m_Buffer, length * s_Size);
        static void Copy(IntPtr from, IntPtr to, int bytes) => Buffer.MemoryCopy((void*)from, (void*)to, bytes, bytes);

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(length));
            return new NativeArray<T>(m_Buffer + start * s_Size, length);
        }
        /// <summary>
        /// Takes any element size that divides the byte count, where Unity's overload without an
        /// expected size throws unless T and U have the same size.
        /// </summary>
        public NativeArray<U> Reinterpret<U>() where U : struct
        {
            int bytes = m_Length * s_Size, us = NativeArray<U>.s_Size;
            if (bytes % us != 0) throw new InvalidOperationException("Types " + typeof(T) + " and " + typeof(U) + " cannot be aliased: the buffer size is not a multiple of the new element size.");
            return new NativeArray<U>(m_Buffer, bytes / us);
        }

        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public bool Equals(NativeArray<T> other) => m_Buffer == other.m_Buffer && m_Length == other.m_Length;
        public override bool Equals(object obj) => obj is NativeArray<T> o && Equals(o);
        public override int GetHashCode() => m_Buffer.GetHashCode() ^ m_Length;


        // Zeroes a byte range (net48 has no Span in mscorlib).
        readonly struct Span
        {
            readonly IntPtr p; readonly int n;
            public Span(IntPtr p, int n) { this.p = p; this.n = n; }
            public void Clear() { byte* b = (byte*)p; for (int i = 0; i < n; i++) b[i] = 0; }
        }
    }

    // Copies of a list share its storage, as Unity's do.
    public partial struct NativeList<T> : IDisposable, IEnumerable<T> where T : struct
    {
        sealed class Data { public NativeArray<T> Buffer; public int Length; }
        Data m_Data;
        public NativeList(Allocator allocator) : this(4, allocator) { }
        /// <summary>
        /// The allocator argument is ignored: the buffer is always Persistent.
        /// </summary>
        public NativeList(int initialCapacity, Allocator allocator) { m_Data = new Data { Buffer = new NativeArray<T>(Math.Max(1, initialCapacity), Allocator.Persistent) }; }
        public int Length { get => m_Data.Length; set { Capacity = Math.Max(Capacity, value); m_Data.Length = value; } }
        public int Capacity
        {
            get => m_Data.Buffer.Length;
            set
            {
                // Smaller requests are ignored, so capacity never shrinks, where Unity reallocates
                // smaller and throws below Length.
                if (value <= m_Data.Buffer.Length) return;
                var n = new NativeArray<T>(value, Allocator.Persistent);
                NativeArray<T>.Copy(m_Data.Buffer, n, m_Data.Length);
                m_Data.Buffer.Dispose(); m_Data.Buffer = n;
            }
        }
        public T this[int index]
        {
            get { if ((uint)index >= (uint)m_Data.Length) throw new IndexOutOfRangeException(); return m_Data.Buffer[index]; }
            set { if ((uint)index >= (uint)m_Data.Length) throw new IndexOutOfRangeException(); m_Data.Buffer[index] = value; }
        }
        public void Add(T value) { if (m_Data.Length == Capacity) Capacity = Capacity * 2; m_Data.Buffer[m_Data.Length++] = value; }
        public NativeArray<T> AsArray() => m_Data.Buffer.GetSubArray(0, m_Data.Length);
        public void Dispose() { if (m_Data != null) m_Data.Buffer.Dispose(); m_Data = null; }
        public IEnumerator<T> GetEnumerator() => AsArray().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class NativeDisableContainerSafetyRestrictionAttribute : Attribute { }

    public static unsafe partial class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct => (void*)nativeArray.m_Buffer;
    }
}

namespace Unity.Jobs
{
    public partial struct JobHandle
    {
        /// <summary>
        /// Does nothing because Schedule has already run the job, where Unity's waits for it.
        /// </summary>
        public void Complete() { }
    }

    public partial interface IJobParallelFor { void Execute(int index); }

    internal static class JobRunner
    {
        // Disposes the native containers a job marks [DeallocateOnJobCompletion], as Unity does.
        internal static void Finish(object job)
        {
            foreach (var f in job.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (f.IsDefined(typeof(Unity.Collections.DeallocateOnJobCompletionAttribute), false) && f.GetValue(job) is IDisposable d) d.Dispose();
        }
    }
    public static partial class IJobParallelForExtensions
    {
        /// <summary>
        /// innerloopBatchCount and dependsOn are ignored.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            JobRunner.Finish(jobData);
            return default;
        }
    }
}

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public partial class BurstCompileAttribute : Attribute
    {
        public BurstCompileAttribute() { }
        public bool CompileSynchronously { get; set; }
    }
}
