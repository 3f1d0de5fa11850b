using System;
using System.Numerics;

namespace EvteTix.GeoCore
{
    /// <summary>
    /// Numeric attribute with stride arity, backed by an array
    /// </summary>
    public sealed class GeoAttribute<T> where T : unmanaged
    {
        /// <summary>
        /// The array may hold several attributes. Offset and Count locate this one inside it.
        /// </summary>
        public T[] Backing; // shared array
        public int Offset;  // offset in backing array
        public int Count;   // number of logical elements (not bytes)
        public int Arity;   // 1 (scalar), 2 (vec2 ...)
        /// <summary>
        /// These are not set by the constructors and stay null unless assigned elsewhere.
        /// </summary>
        public T[] Min;     //component-wise
        public T[] Max;     //component-wise


        /// <summary>
        /// Creates a stride-aware attribute view over an existing backing array
        /// </summary>
        /// <param name="backing">Shared array that holds all attribute buffers for a topology</param>
        /// <param name="offset">Starting offset (in T elements) of this attribute inside backing</param>
        /// <param name="count">Number of logical values, must be a multiple of arity</param>
        /// <param name="arity">Number of components per element (1 scalar, 2 vec2, 3 vec3, 4 vec4)</param>
        public GeoAttribute(T[] backing, int offset, int count, int arity)
        {
            if (backing == null)
            {
                throw new ArgumentNullException(nameof(backing));
            }

            if (arity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(arity), "Arity must be positive.");
            }

            // Offset + Count is checked against the backing length so that AsSpan cannot run past
            // the array.
            if (offset < 0 || count < 0 || offset + count > backing.Length)
            {
                throw new ArgumentOutOfRangeException("Offset and count must be within backing array bounds.");
            }

            // Count counts components, not elements. For example, 3 vec3 values need Count = 9 and
            // Arity = 3.
            if (count % arity != 0)
            {
                throw new ArgumentException("Count must be a multiple of arity.", nameof(count));
            }

            Backing = backing;
            Offset = offset;
            Count = count;
            Arity = arity;
        }
        /// <summary>
        /// Convenience constructor that wraps an entire array as a single attribute buffer.
        /// </summary>
        public GeoAttribute(T[] data, int arity)
            : this(data ?? throw new ArgumentNullException(nameof(data)), 0, data.Length, arity)
        {
        }

        /// <summary>
        /// Gets a read-only span over the unpacked attribute data.
        /// </summary>
        public ReadOnlySpan<T> AsSpan() => Backing.AsSpan(Offset, Count);

        /// <summary>
        /// Gets a writable span over the unpacked attribute data.
        /// </summary>
        public Span<T> AsWritableSpan() => Backing.AsSpan(Offset, Count);

        /// <summary>
        /// Gets the number of logical elements in this attribute.
        /// For strided attributes (e.g. vec3), this equals Count / Arity.
        /// For scalar attributes (Arity == 1), this equals Count.
        /// </summary>
        /// <remarks>
        /// This is the correct way to get the vertex count for normals, tangents, or colors,
        /// since Count returns the total number of float/primitive values, not elements.
        /// </remarks>
        public int ElementCount => Count / Arity;
    }
}
