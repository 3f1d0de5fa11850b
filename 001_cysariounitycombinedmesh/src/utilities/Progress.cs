/*
 * Progress report that pairs a fraction (Item1) with a result (Item2). Update and Complete return
 * new instances, and Update resets the result to default. The implicit float conversion yields the
 * fraction.
 */
using System;
#pragma warning disable 660,661

namespace cysario.unity.combinedmesh.utilities
{
    public class Progress<T> : Tuple<float, T>
    {
        public Progress() : this(0f, default){ }
        
        public string Description { get; private set; } = "";
        
        private Progress(float progress, T value) : base(progress, value){ }

        public static implicit operator float(Progress<T> p) => p.Item1;

        public T Result => Item2;
        
        public Progress<T> Update(float progress, string description="") => new(progress, default)
        {
            Description = description
        };

        public Progress<T> Complete(T value) => new(1f, value);
    }
}
