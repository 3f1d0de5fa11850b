namespace EvteTix.Triangulation
{
    /// <summary>
    /// Represents a triangle structure, pointing to its neighbors as well.
    /// Indices are used to reference the triangle's vertices.
    /// </summary>
    internal readonly struct Triangle
    {
        /// <summary>
        /// Marks a missing vertex or neighbour, so a neighbour slot holding it means that edge has
        /// no adjacent triangle.
        /// </summary>
        public const int NoIndex = -1;

        public int V0 { get; }
        public int V1 { get; }
        public int V2 { get; }
        /// <summary>
        /// Neighbour Ni sits across the edge that starts at vertex Vi: N0 across V0-V1, N1 across
        /// V1-V2, N2 across V2-V0.
        /// </summary>
        public int N0 { get; }
        public int N1 { get; }
        public int N2 { get; }

        public Triangle(int p_v0, int p_v1, int p_v2, int p_n0, int p_n1, int p_n2)
        {
            V0 = p_v0;
            V1 = p_v1;
            V2 = p_v2;
            N0 = p_n0;
            N1 = p_n1;
            N2 = p_n2;
        }

        public Triangle()
            : this(NoIndex, NoIndex, NoIndex, NoIndex, NoIndex, NoIndex)
        {
        }

        public bool ContainsVertex(int p_vertex)
            => V0 == p_vertex || V1 == p_vertex || V2 == p_vertex;

        /// <summary>
        /// Any index other than 0 or 1 maps to the third slot, so callers must keep indices in
        /// 0..2.
        /// </summary>
        public int Vertex(int p_index)
            => p_index switch
            {
                0 => V0,
                1 => V1,
                _ => V2,
            };

        public int Neighbor(int p_index)
            => p_index switch
            {
                0 => N0,
                1 => N1,
                _ => N2,
            };

        /// <summary>
        /// Returns a copy, since the struct is readonly; the caller has to store the result for the
        /// change to take effect.
        /// </summary>
        public Triangle WithNeighbor(int p_index, int p_value)
            => p_index switch
            {
                0 => new Triangle(V0, V1, V2, p_value, N1, N2),
                1 => new Triangle(V0, V1, V2, N0, p_value, N2),
                _ => new Triangle(V0, V1, V2, N0, N1, p_value),
            };

        /// <summary> Returns the next neighbor triangle and the vertex of the next vertex contained by that neighbor. </summary>
        public (int Neighbor, int NextVertex) Next(int p_vertex)
        {
            // A vertex not in the triangle falls through to the V2 case, so callers must pass one
            // of V0, V1 or V2.
            if (V0 == p_vertex)
            {
                return (N0, V1);
            }
            if (V1 == p_vertex)
            {
                return (N1, V2);
            }
            return (N2, V0);
        }

        /// <summary> Returns the prev neighbor triangle and the vertex of the prev vertex contained by that neighbor. </summary>
        public (int Neighbor, int PrevVertex) Prev(int p_vertex)
        {
            // Steps against the winding: from V0 the previous edge is V2-V0, which is shared with
            // N2.
            if (V0 == p_vertex)
            {
                return (N2, V2);
            }
            if (V1 == p_vertex)
            {
                return (N0, V0);
            }
            return (N1, V1);
        }
    }
}
