namespace EvteTix.Triangulation.Internal
{
    // Point in Triangle predicates and utilities, these are exact
    internal static class GeometricPredicates
    {
        /// <summary>
        /// Argument order differs from RobustPredicates: the line points come first and the tested
        /// point last, so a positive result means p_p is left of v1-&gt;v2.
        /// </summary>
        public static double Orient2D(Vec2d p_p, Vec2d p_v1, Vec2d p_v2)
            => RobustPredicates.Orient2D(p_v1.X, p_v1.Y, p_v2.X, p_v2.Y, p_p.X, p_p.Y);

        // Determine whether a point is to the left, right, or on a line (defined by two points)
        public static PtLineLocation LocatePointLine(Vec2d p_p, Vec2d p_v1, Vec2d p_v2, double p_orientationTolerance)
        {
            double orientation = Orient2D(p_p, p_v1, p_v2);
            return ClassifyOrientation(orientation, p_orientationTolerance);
        }

        /// <summary>
        /// Values within the tolerance count as on the line; a tolerance of 0 gives the exact sign
        /// of the predicate.
        /// </summary>
        public static PtLineLocation ClassifyOrientation(double p_orientation, double p_orientationTolerance)
        {
            if (p_orientation < -p_orientationTolerance)
            {
                return PtLineLocation.Right;
            }
            if (p_orientation > p_orientationTolerance)
            {
                return PtLineLocation.Left;
            }
            return PtLineLocation.OnLine;
        }

        /// <summary>
        /// Determines whether a point is inside, outside or on the edge(s) of a triangle, potentially even on a vertex.
        /// </summary>
        public static PtTriLocation LocatePointTriangle(Vec2d p_p, Vec2d p_v1, Vec2d p_v2, Vec2d p_v3)
        {
            // Assumes counter-clockwise vertices; with clockwise input every interior point would
            // test as Right and be reported Outside.
            var ret = PtTriLocation.Inside;

            PtLineLocation location = LocatePointLine(p_p, p_v1, p_v2, 0);
            if (location == PtLineLocation.Right)
            {
                return PtTriLocation.Outside;
            }
            if (location == PtLineLocation.OnLine)
            {
                ret = PtTriLocation.OnEdge1;
            }

            location = LocatePointLine(p_p, p_v2, p_v3, 0);
            if (location == PtLineLocation.Right)
            {
                return PtTriLocation.Outside;
            }
            if (location == PtLineLocation.OnLine)
            {
                // A second edge test returning OnLine means the point lies on two edge lines at
                // once, and that only happens at their shared vertex.
                ret = (ret == PtTriLocation.Inside) ? PtTriLocation.OnEdge2 : PtTriLocation.OnVertex;
            }

            location = LocatePointLine(p_p, p_v3, p_v1, 0);
            if (location == PtLineLocation.Right)
            {
                return PtTriLocation.Outside;
            }
            if (location == PtLineLocation.OnLine)
            {
                ret = (ret == PtTriLocation.Inside) ? PtTriLocation.OnEdge3 : PtTriLocation.OnVertex;
            }

            return ret;
        }

        /// <summary>
        /// Determines if the specified point is strictly inside the circumcircle of a triangle.
        /// </summary>
        public static bool IsInCircumcircle(Vec2d p_p, Vec2d p_v1, Vec2d p_v2, Vec2d p_v3)
            => RobustPredicates.InCircle(p_v1.X, p_v1.Y, p_v2.X, p_v2.Y, p_v3.X, p_v3.Y, p_p.X, p_p.Y) > 0;

        public static bool IsOnEdge(PtTriLocation p_location)
            => p_location is PtTriLocation.OnEdge1 or PtTriLocation.OnEdge2 or PtTriLocation.OnEdge3;

        /// <summary>
        /// Relies on OnEdge1..OnEdge3 being consecutive enum values: OnEdge1 gives 0 and OnEdge3
        /// gives 2, which matches the neighbour index across that edge.
        /// </summary>
        public static int EdgeNeighborIndex(PtTriLocation p_onEdgeLocation)
            => (int)p_onEdgeLocation - (int)PtTriLocation.OnEdge1;
    }
}
