using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.ConnectedComponents;
using EvteTix.Geodesics;
using EvteTix.GeoCore;
using EvteTix.MeshOptimization;
using EvteTix.Slicing;

namespace EvteTix.MedialAxis
{
    /// <summary>
    /// Traces the medial axis polyline of a cable mesh using geodesic distance fields.
    /// </summary>
    public class GeodesicMedialAxis
    {
        private readonly GeoMesh m_mesh;

        /// <summary>
        /// Step size in the gradient walk, expressed as a factor of the estimated cable radius.
        /// </summary>
        public float StepFactor { get; set; } = 0.5f;

        /// <summary>
        /// Threshold for detecting separation events between branch geodesic distance fields,
        /// passed to the centerline extractor.
        /// </summary>
        public float BranchDBSeparationFactor { get; set; } = 2.0f;

        /// <summary>
        /// Minimum number of vertices per bin, passed to the centerline extractor.
        /// </summary>
        public int MinBinPopulation { get; set; } = 3;

        /// <summary>
        /// Scalar applied to the heat-time parameter of the geodesic heat solve.
        /// </summary>
        public double HeatTimeScaleFactor { get; set; } = 1.0;

        /// <summary>
        /// Minimum allowed ratio of axis path length to local cross-section diameter.
        ///
        /// A genuine cable's medial axis is long relative to its diameter; a compact blob is not.
        /// </summary>
        public float MinElongationFactor { get; set; } = 1.9f;

        /// <summary>
        /// Initializes a new instance of the <see cref="GeodesicMedialAxis"/> class.
        /// </summary>
        /// <param name="p_mesh">Triangle mesh to analyze (assumed open cable tube).</param>
        public GeodesicMedialAxis(GeoMesh p_mesh)
        {
            m_mesh = p_mesh ?? throw new ArgumentNullException(nameof(p_mesh));
        }

        /// <summary>
        /// Detects the cable caps by matching boundary loops. Does not run any geodesic heat solve.
        /// </summary>
        public CableCapResult DetectCaps()
        {
            return DetectCapsOnMeshVariant(m_mesh);
        }

        /// <summary>
        /// Trace polyline of the medial axis of a cable mesh and collect sample data.
        /// </summary>
        public MedialAxisResult Trace()
        {
            // Caps are detected on the mesh as given first; the welded variant is tried only when
            // that fails, so a mesh that already matches keeps its own vertex indices.
            CableCapResult caps = DetectCapsOnMeshVariant(m_mesh);
            GeoMesh workMesh = m_mesh;
            // Welding runs even when the original caps match, because the geodesic solve below
            // needs the welded mesh in every case; a null result means welding threw
            // ArgumentException.
            GeoMesh? welded = TryWeld(m_mesh);

            if (!caps.HasMatchingCaps && welded != null)
            {
                CableCapResult weldedCaps = DetectCapsOnMeshVariant(welded);
                if (weldedCaps.HasMatchingCaps)
                {
                    caps = weldedCaps;
                    workMesh = welded;
                }
            }

            if (!caps.HasMatchingCaps)
            {
                return new MedialAxisResult
                {
                    IsCable = false,
                    Caps = caps,
                    RejectionCode = caps.RejectionCode,
                    RejectionReason = caps.RejectionReason ?? "No matching caps found"
                };
            }

            // Reached with matching caps but no welded mesh, which can only happen when the
            // original mesh matched and welding failed.
            if (welded == null)
            {
                return new MedialAxisResult
                {
                    IsCable = false,
                    Caps = caps,
                    RejectionCode = CableRejectionCode.NoPositions,
                    RejectionReason = "Mesh could not be welded by position for the geodesic solve"
                };
            }

            // A cable is one connected shell, so the geodesic field must be computed over a
            // spatially contiguous set of vertices. Spatially separate sub-tubes in the welded
            // mesh would form separate distance fields and read as a spurious branch, so report
            // them as the connectivity reason rather than the downstream branch reason.
            if (HasSpatiallySeparateComponents(MeshSplitter.Extract(welded)))
            {
                return new MedialAxisResult
                {
                    IsCable = false,
                    Caps = caps,
                    RejectionCode = CableRejectionCode.MultipleCablesDetected,
                    RejectionReason = "Multiple disconnected components detected; only single-cable meshes are supported"
                };
            }

            // Caps with zero or negative diameter give no usable radius, and the step size below
            // depends on it.
            float radius = caps.Diameter * 0.5f;
            if (radius <= 0f)
            {
                return new MedialAxisResult
                {
                    IsCable = false,
                    Caps = caps,
                    RejectionCode = CableRejectionCode.DegenerateRadius,
                    RejectionReason = "Degenerate cap radius"
                };
            }

            // If the welded mesh repeats a position, the last index wins, so every cap vertex maps
            // to exactly one welded vertex.
            Dictionary<Vector3, int> positionToWeldedIndex = BuildPositionIndex(welded);
            // Cap indices refer to workMesh, which may be the original mesh or the welded one, so
            // they are resolved by exact position rather than used directly.
            int[]? sourceIndices = MapVertexIndices(workMesh, caps.StartCap.VertexIndices, positionToWeldedIndex);
            int[]? targetIndices = MapVertexIndices(workMesh, caps.EndCap.VertexIndices, positionToWeldedIndex);
            if (sourceIndices == null || targetIndices == null)
            {
                return new MedialAxisResult
                {
                    IsCable = false,
                    Caps = caps,
                    RejectionCode = CableRejectionCode.NoCircularBoundaryLoopsFound,
                    RejectionReason = "Could not resolve cap vertices onto the welded mesh"
                };
            }

            MeshAdjacency adjacency = MeshAdjacency.Build(welded);
            CotangentLaplacian.Result laplacian = CotangentLaplacian.Build(welded);

            // The extent is estimated from the first start-cap vertex only, and both solves share
            // it so the two distance fields use the same heat time.
            float estimatedExtent = HeatMethodSolver.EstimateGeodesicExtent(welded, adjacency, sourceIndices[0]);
            GeodesicDistanceField fieldA = HeatMethodSolver.Compute(welded, adjacency, laplacian, sourceIndices, HeatTimeScaleFactor,
                estimatedExtent);
            GeodesicDistanceField fieldB = HeatMethodSolver.Compute(welded, adjacency, laplacian, targetIndices, HeatTimeScaleFactor,
                estimatedExtent);
            ReadOnlySpan<Vector3> positions = welded.Positions!.AsVector3Span();
            // The step is clamped to at least 1e-6 so that a very small radius or StepFactor
            // cannot produce a zero or near-zero step.
            float stepSize = MathF.Max(radius * StepFactor, 1e-6f);

            GeodesicCenterlineExtractor.Result medial =
                GeodesicCenterlineExtractor.Extract(positions, fieldA.Distances, fieldB.Distances,
                    stepSize, MinBinPopulation, BranchDBSeparationFactor);

            // The polyline runs start-cap centre, interior centreline, end-cap centre, so it
            // always has at least two points even when the extractor returns none.
            List<Vector3> polyline = new List<Vector3>
            {
                caps.StartCap.Center
            };

            polyline.AddRange(medial.Polyline);
            polyline.Add(caps.EndCap.Center);

            // Samples cover only the interior points, so Samples.Count is Polyline.Count - 2; the
            // residual is 0 because these come from 3D sampling, not from a slice fit.
            List<MedialAxisSample> samples = new List<MedialAxisSample>(medial.Polyline.Count);
            for (int i = 0; i < medial.Polyline.Count; i++)
            {
                samples.Add(new MedialAxisSample(medial.Polyline[i], medial.Radii[i], 0.0));
            }

            // A branch result still carries the polyline and samples, so callers can inspect where
            // the ambiguity arose.
            if (medial.HasUnresolvedBranch)
            {
                return new MedialAxisResult
                {
                    IsCable = false,
                    Caps = caps,
                    HasLoop = true,
                    Polyline = polyline,
                    Samples = samples,
                    Diameter = caps.Diameter,
                    RejectionCode = CableRejectionCode.LoopOrBranchDetected,
                    RejectionReason = "Loop or branch detected (ambiguous geodesic continuation); only open cables are supported"
                };
            }

            // Median rather than mean so that a few outlier radii near branches or caps do not
            // skew the diameter; for example, radii {1, 1.1, 5} give a diameter of 2.2.
            float localCrossDiameter = medial.Radii.Count > 0
                ? 2.0f * MedianRadius(medial.Radii)
                : caps.Diameter;
            float pathLength = CalculatePolylineLength(polyline);
            // Example: with the default factor 1.9 and a diameter of 2.0, the path must be at
            // least 3.8 long.
            if (pathLength < MinElongationFactor * localCrossDiameter)
            {
                return new MedialAxisResult
                {
                    IsCable = false,
                    Caps = caps,
                    Polyline = polyline,
                    Samples = samples,
                    Diameter = localCrossDiameter,
                    RejectionCode = CableRejectionCode.InsufficientElongation,
                    RejectionReason = $"Medial axis length {pathLength:F3} is less than {MinElongationFactor}x diameter " +
                                      $"{localCrossDiameter:F3} ({pathLength / localCrossDiameter:F2}x required {MinElongationFactor}x)"
                };
            }

            return new MedialAxisResult
            {
                IsCable = true,
                Caps = caps,
                Polyline = polyline,
                Samples = samples,
                Diameter = localCrossDiameter
            };
        }

        private static CableCapResult DetectCapsOnMeshVariant(GeoMesh p_mesh)
        {
            CableMedialAxis cap = new CableMedialAxis(p_mesh);
            return cap.DetectCaps();
        }

        /// <summary>
        /// Only ArgumentException is turned into null; any other exception from welding propagates
        /// to the caller.
        /// </summary>
        private static GeoMesh? TryWeld(GeoMesh p_mesh)
        {
            try
            {
                return VertexWelder.WeldByPosition(p_mesh);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static Dictionary<Vector3, int> BuildPositionIndex(GeoMesh p_mesh)
        {
            ReadOnlySpan<Vector3> positions = p_mesh.Positions!.AsVector3Span();
            Dictionary<Vector3, int> map = new Dictionary<Vector3, int>(positions.Length);
            for (int i = 0; i < positions.Length; i++)
            {
                map[positions[i]] = i;
            }

            return map;
        }

        /// <summary>
        /// Resolves cap vertex indices (which refer to <paramref name="p_sourceMesh"/>) onto the welded mesh by position.
        /// Returns null if no vertex can be resolved.
        /// </summary>
        /// <param name="p_sourceMesh">The mesh the cap vertex indices originally refer to.</param>
        /// <param name="p_indices">Cap vertex indices into <paramref name="p_sourceMesh"/>.</param>
        /// <param name="p_positionToWeldedIndex">Position-to-index map built from the welded mesh.</param>
        private static int[]? MapVertexIndices(
            GeoMesh p_sourceMesh,
            int[] p_indices,
            Dictionary<Vector3, int> p_positionToWeldedIndex)
        {
            ReadOnlySpan<Vector3> sourcePositions = p_sourceMesh.Positions!.AsVector3Span();
            List<int> mapped = new List<int>(p_indices.Length);
            foreach (int idx in p_indices)
            {
                // Indices outside the source mesh are skipped rather than failing the whole
                // mapping.
                if (idx < 0 || idx >= sourcePositions.Length)
                {
                    continue;
                }

                if (p_positionToWeldedIndex.TryGetValue(sourcePositions[idx], out int weldedIdx))
                {
                    mapped.Add(weldedIdx);
                }
            }

            // A partial mapping is accepted; only a cap with no resolvable vertex yields null.
            return mapped.Count > 0 ? mapped.ToArray() : null;
        }

        /// <summary>
        /// Median of the (unsorted) per-step radii; the upper median for an even count.
        /// </summary>
        private static float MedianRadius(List<float> p_radii)
        {
            List<float> sorted = new List<float>(p_radii);
            sorted.Sort();
            // Count / 2 picks the upper median for an even count, for example index 2 of 4. The
            // caller only uses this when the list is non-empty.
            return sorted[sorted.Count / 2];
        }

        private static float CalculatePolylineLength(List<Vector3> p_polyline)
        {
            float total = 0.0f;
            // Returns 0 for a polyline with fewer than two points.
            for (int i = 0; i + 1 < p_polyline.Count; i++)
            {
                total += Vector3.Distance(p_polyline[i], p_polyline[i + 1]);
            }

            return total;
        }

        /// <summary>
        /// True when any two components' vertex AABBs are disjoint, which indicates spatially separate sub-tubes welded into one mesh only by face adjacency and not contiguous in space.
        /// </summary>
        /// <param name="p_components">Connected components of the welded mesh.</param>
        private static bool HasSpatiallySeparateComponents(List<GeoMesh> p_components)
        {
            // A single component, or none, is never reported as separate.
            if (p_components.Count < 2)
            {
                return false;
            }

            List<Aabb> aabbs = new List<Aabb>(p_components.Count);
            foreach (GeoMesh component in p_components)
            {
                aabbs.Add(component.GetLocalAabb());
            }

            for (int i = 0; i < aabbs.Count; i++)
            {
                for (int k = i + 1; k < aabbs.Count; k++)
                {
                    // One disjoint pair is enough; components whose boxes all overlap each other
                    // pair by pair are not reported.
                    if (!aabbs[i].Intersects(aabbs[k]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
