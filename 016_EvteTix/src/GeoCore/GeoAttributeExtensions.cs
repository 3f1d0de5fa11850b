/*
 * Gives typed, read-only views over float attributes and computes per-axis bounds. The span views
 * reinterpret the attribute's flat floats as vectors after checking that the arity matches the
 * vector width. ComputeVec3MinMax steps through elements by arity and reads only the first three
 * components of each.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace EvteTix.GeoCore
{
    /// <summary>Typed views over float attributes.</summary>
    public static class GeoAttributeExtensions
    {
        /// <summary>Views an arity-3 attribute as Vector3 values.</summary>
        public static ReadOnlySpan<Vector3> AsVector3Span(this GeoAttribute<float> attribute)
        {
            if (attribute.Arity != 3) throw new InvalidOperationException("Attribute arity must be 3.");
            // MemoryMarshal.Cast reinterprets the floats in place, so the returned span shares
            // storage with the attribute.
            return MemoryMarshal.Cast<float, Vector3>(attribute.AsSpan());
        }

        /// <summary>Views an arity-2 attribute as Vector2 values.</summary>
        public static ReadOnlySpan<Vector2> AsVector2Span(this GeoAttribute<float> attribute)
        {
            if (attribute.Arity != 2) throw new InvalidOperationException("Attribute arity must be 2.");
            return MemoryMarshal.Cast<float, Vector2>(attribute.AsSpan());
        }

        /// <summary>Component-wise min and max of the first three components of each element.</summary>
        public static void ComputeVec3MinMax(this GeoAttribute<float> attribute, out float[] min, out float[] max)
        {
            // Each axis starts at the opposite extreme so the first element sets both min and max;
            // with no element read, the arrays keep these extremes.
            min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
            max = new[] { float.MinValue, float.MinValue, float.MinValue };
            var l_span = attribute.AsSpan();
            // Stops before a trailing element with fewer than three floats: with arity 4 and
            // length 10, elements at 0 and 4 are read and 8 is skipped.
            for (int i = 0; i + 2 < l_span.Length; i += attribute.Arity)
            {
                for (int c = 0; c < 3; c++)
                {
                    float v = l_span[i + c];
                    if (v < min[c]) min[c] = v;
                    if (v > max[c]) max[c] = v;
                }
            }
        }
    }
}
