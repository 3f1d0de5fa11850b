using EvteTix.GeoCore;
using EvteTix.Topology;
using EvteTix.Slicing;
using EvteTix.CircleFitting;
using EvteTix.ConnectedComponents;
using EvteTix.MeshOptimization;
using System.Numerics;

namespace EvteTix.MedialAxis;

// Computes a cable's medial axis by detecting two matching circular end caps and marching
// planar cross-sections from the start cap to the end cap.
public class CableMedialAxis
{
    private readonly GeoMesh m_mesh;

    /// <summary>
    /// Throws ArgumentNullException on a null mesh, so every other member may assume m_mesh is set.
    /// </summary>
    public CableMedialAxis(GeoMesh p_mesh)
    {
        m_mesh = p_mesh ?? throw new System.ArgumentNullException(nameof(p_mesh));
    }

    // Max residual of the fitted plane that an ordered boundary loop may have.
    public double MaxPlaneResidual { get; set; } = 0.01;

    // Max normalized circle residual for a boundary loop to be accepted as a cable cap,
    // and for a slice contour to be accepted as a cross-section.
    public double MaxNormalizedCircleResidual { get; set; } = 0.1;

    // Max allowed cap circle radius relative to the half-bbox-diagonal of the loop's own
    // projected points. Rejects loops whose points lie on a small arc of a much larger
    // circle (degenerate fits that just barely clear the residual gate). float.MaxValue
    // disables.
    public float MaxCircleRadiusBboxFactor { get; set; } = 2f;

    // Minimum arc coverage (radians, in [0, 2π]) that the cap loop's points must
    // span around the fitted center. 0 disables the check.
    public float MinArcCoverageRadians { get; set; } = 3.14159265f;

    // Symmetric relative tolerance for cap-pair radius matching: |r_a − r_b| / max(r_a, r_b) ≤ tol.
    // Default 5% suits well-tessellated tubes; raise (e.g. to 0.15) for coarse-tessellated cylinders
    // whose boundary loops may land on slightly different vertex rings per cap.
    public float CapRadiusRelativeTolerance { get; set; } = 0.05f;

    // Walk step as a multiple of the current cross-section radius.
    public float StepFactor { get; set; } = 0.5f;

    // Direction smoothing: weight of the previous travel direction (vs new one) per step.
    public float DirectionSmoothing { get; set; } = 0.3f;

    // |cosAngle| threshold for parallel cap pairs.
    public float CapAxisParallelThreshold { get; set; }

    // Max center distance, as a multiple of the outer contour's radius, for two cross-section
    // contours to count as concentric (the outer and inner wall of a tube).
    public float ConcentricCenterTolerance { get; set; } = 0.2f;

    // Angular threshold (degrees) between the vertex-normal cones of two regions when deciding whether
    // they should be separated before boundary-loop detection. Lower values split at silhouette creases
    // (e.g. squashed-cylinder edges); higher values keep creased surfaces connected.
    public float NormalAnglePatchThreshold { get; set; } = 45f;

    // Minimum medial axis length, as a multiple of the cable diameter, for a chain to count as a
    // genuine cable rather than a blob or a squashed shape.
    public float MinElongationFactor { get; set; } = 1.9f;

    // Max offset, as a multiple of the current cross-section radius, between the probe point and
    // the chosen contour's center; larger offsets are clamped to this distance.
    public float AlignedContourMaxOffsetFactor { get; set; } = 2f;

    // Min distance, as a multiple of the current cross-section radius, from the probe point to the
    // second-nearest contour that must hold for the nearest contour to be taken as the continuation.
    public float AlignedContourSeparationFactor { get; set; } = 4f;

    // Detects the two boundary-loop caps. No walk, no polyline.
    public CableCapResult DetectCaps()
    {
        return DetectCapsOnMesh(m_mesh);
    }

    // Traces the cable's medial axis. When the marching walk finds matching caps but its
    // result does not pass validation, falls back to the geodesic medial axis.
    public MedialAxisResult Trace()
    {
        MedialAxisResult firstAttempt = TraceMarching();

        if (IsCleanSuccess(firstAttempt)) return firstAttempt;

        // The geodesic fallback runs only when matching caps were found, so a mesh with no cap
        // pair keeps the marching rejection code.
        if (firstAttempt.Caps != null && firstAttempt.Caps.HasMatchingCaps)
        {
            GeodesicMedialAxis fallback = new GeodesicMedialAxis(m_mesh);
            MedialAxisResult fallbackResult = fallback.Trace();
            if (IsCleanSuccess(fallbackResult)) return fallbackResult;
        }

        // When neither attempt validates, the marching result is returned, including a cable that
        // failed validation.
        return firstAttempt;
    }

    // A clean success is a cable whose polyline actually wraps the surface vertices within
    // radius + tolerance, as checked by CableMedialAxisValidator.Validate.
    private bool IsCleanSuccess(MedialAxisResult p_result)
    {
        if (!p_result.IsCable) return false;
        // The validator is run with a tolerance of 0.2 radii and needs 95% of vertices inside
        // radius plus tolerance; these match its own defaults.
        MedialAxisValidation validation = CableMedialAxisValidator.Validate(m_mesh, p_result, 0.2f, 0.95);
        return validation.IsValid;
    }

    // Runs the early-exit cascade on the original mesh and, on cap-related failures and closed inputs,
    // retries on the welded mesh (or patch unions).
    private MedialAxisResult TraceMarching()
    {
        GeoMesh welded = null;
        try
        {
            // An ArgumentException from welding is treated as "no welded mesh": the
            // split-component check and all retries are skipped.
            welded = VertexWelder.WeldByPosition(m_mesh);
        }
        catch (System.ArgumentException)
        {
            welded = null;
        }

        if (welded != null)
        {
            System.Collections.Generic.List<GeoMesh> originalComponents = MeshSplitter.Extract(welded);
            // Components whose bounding boxes overlap may still be one cable that welding left in
            // pieces; only fully separate boxes count as multiple cables.
            if (HasSpatiallySeparateComponents(originalComponents))
                return new MedialAxisResult
                {
                    IsCable     = false,
                    RejectionCode = CableRejectionCode.MultipleCablesDetected,
                    RejectionReason = "Multiple disconnected components detected; only single-cable meshes are supported"
                };
        }

        // The first attempt runs on the original mesh; the welded mesh is only a retry target.
        MedialAxisResult primary = TraceInternal(m_mesh, null);
        if (primary.IsCable) return primary;
        if (welded == null) return primary;

        // Failures after caps were found (elongation, ambiguity, loops) do not depend on welding,
        // so retrying would not change them.
        bool isCapFailure = IsCapRelatedFailure(primary.RejectionCode);
        if (!isCapFailure) return primary;

        MedialAxisResult weldedAttempt = TraceInternal(welded, null);
        if (weldedAttempt.IsCable) return weldedAttempt;

        // A closed welded mesh has no boundary loops, so caps can only come from splitting it into
        // patches by normal angle.
        if (!MeshTopologyUtils.IsMeshClosed(welded))
            return weldedAttempt;

        System.Collections.Generic.List<GeoMesh> normalPatches =
            MeshSplitter.ExtractByNormalAngle(welded, NormalAnglePatchThreshold);

        CableCapResult normalCaps = TryFindCapsFromPatches(normalPatches);
        if (!normalCaps.HasMatchingCaps) return weldedAttempt;

        // Caps from patches are traced on the original mesh, not on the welded mesh or the
        // patches.
        MedialAxisResult normalResult = TraceInternal(m_mesh, normalCaps);
        if (normalResult.IsCable) return normalResult;

        // When the patch route fails too, the welded attempt's rejection is reported rather than
        // the patch one.
        return weldedAttempt;
    }

    // True for failure codes that indicate cap-detection trouble — worth retrying on the welded mesh.
    private static bool IsCapRelatedFailure(CableRejectionCode p_code) =>
        p_code == CableRejectionCode.NoCircularBoundaryLoopsFound ||
        p_code == CableRejectionCode.OnlyOneCapFound ||
        p_code == CableRejectionCode.NoMatchingCapPair;

    // Runs the full walk on the given mesh. p_capOverride short-circuits DetectCapsOnMesh when supplied.
    private MedialAxisResult TraceInternal(GeoMesh p_mesh, CableCapResult p_capOverride)
    {
        // An override skips detection, so the given caps must already have HasMatchingCaps set and
        // both caps filled.
        CableCapResult caps = p_capOverride ?? DetectCapsOnMesh(p_mesh);
        if (!caps.HasMatchingCaps)
            return new MedialAxisResult
            {
                IsCable       = false,
                Caps          = caps,
                RejectionCode = caps.RejectionCode,
                RejectionReason = caps.RejectionReason ?? "No matching caps found"
            };

        Vector3 startCenter = caps.StartCap.Center;
        Vector3 endCenter   = caps.EndCap.Center;
        // Diameter is the sum of both cap radii, so this is their mean, e.g. radii 2.0 and 2.2
        // give 2.1.
        float   capRadius   = caps.Diameter * 0.5f;

        if (capRadius <= 0f)
            return new MedialAxisResult
            {
                IsCable         = false,
                Caps            = caps,
                RejectionCode   = CableRejectionCode.DegenerateRadius,
                RejectionReason = "Degenerate cap radius"
            };

        // Start along the start cap's normal, oriented toward the end cap.
        Vector3 direction = Vector3.Normalize(caps.StartCap.Axis);
        if (Vector3.Dot(direction, endCenter - startCenter) < 0f)
            direction = -direction;

        System.Collections.Generic.List<Vector3> polyline =
            new System.Collections.Generic.List<Vector3> { startCenter };
        System.Collections.Generic.List<MedialAxisSample> samples =
            new System.Collections.Generic.List<MedialAxisSample>();

        Vector3 current       = startCenter;
        float   currentRadius = capRadius;
        bool    isTubular     = false;

        float capDistance = Vector3.Distance(startCenter, endCenter);
        // Floor on the step: 5% of the cap radius but never under 1e-6, which keeps steps positive
        // when radii shrink.
        float minStep     = System.MathF.Max(capRadius * 0.05f, 1e-6f);

        // Bound the walk by the longer of the straight cap distance and the length of a tube
        // of the cap radius with the mesh's surface area, so bent cables get enough steps.
        float lateralLength = EstimateLateralLength(p_mesh, capRadius);
        // Example: cap distance 10, lateral length 30, minStep 0.05 gives 30 / 0.05 + 50 = 650
        // steps at most.
        int   maxSteps      = (int)(System.MathF.Max(capDistance, lateralLength) / minStep) + 50;

        bool foundSection = false;
        int  emptySlices  = 0;

        for (int step = 0; step < maxSteps; step++)
        {
            float stepSize = System.MathF.Max(currentRadius * StepFactor, minStep);
            // Stops within 1.5 steps of the end cap; the end center is added after the loop, so
            // the last stretch is covered anyway.
            if (Vector3.Distance(current, endCenter) <= stepSize * 1.5f)
                break;

            Vector3 probe = current + direction * stepSize;
            // The slicing plane passes through the probe, with the travel direction as its normal.
            Plane3D plane = new Plane3D(direction, -Vector3.Dot(direction, probe), probe);

            System.Collections.Generic.List<SliceContour> contours = SliceContourExtractor.Extract(
                MeshSlicer.Slice(p_mesh, plane), 6, MaxNormalizedCircleResidual);

            if (contours.Count == 0)
            {
                // Only an empty first slice, before any section is found, flips the direction;
                // after that foundSection stays true and this never happens again.
                if (!foundSection && samples.Count == 0)
                {
                    // The cap normal may point out of the cable: try the opposite way once.
                    foundSection = true;
                    direction    = -direction;
                }
                else
                {
                    emptySlices++;
                    // Up to three empty slices in a row are bridged by steering toward the end
                    // cap; the fourth ends the walk.
                    if (emptySlices > 3)
                        break;

                    direction = Vector3.Normalize(
                        DirectionSmoothing * direction +
                        (1f - DirectionSmoothing) * Vector3.Normalize(endCenter - current));
                }
            }
            else
            {
                foundSection = true;
                // Any non-empty slice resets the empty-slice count, so only consecutive misses end
                // the walk.
                emptySlices  = 0;

                if (!SelectContour(contours, probe, currentRadius,
                        out SliceContour chosen, out bool contourIsTubular, out bool isLoop))
                {
                    return new MedialAxisResult
                    {
                        IsCable         = false,
                        Caps            = caps,
                        HasLoop         = isLoop,
                        Polyline        = polyline,
                        Samples         = samples,
                        Diameter        = caps.Diameter,
                        RejectionCode   = isLoop
                            ? CableRejectionCode.LoopOrBranchDetected
                            : CableRejectionCode.AmbiguousCrossSection,
                        RejectionReason = isLoop
                            ? "Loop or branch detected (multiple disjoint cross-sections); only open cables are supported"
                            : "Ambiguous cross-section during walk"
                    };
                }

                // Once one slice is seen as a hollow tube, the result stays tubular.
                isTubular |= contourIsTubular;

                // Clamp the new center to at most AlignedContourMaxOffsetFactor radii from the probe.
                Vector3 center    = chosen.Center;
                Vector3 offset    = center - probe;
                float   maxOffset = AlignedContourMaxOffsetFactor * currentRadius;
                if (offset.LengthSquared() > maxOffset * maxOffset)
                    center = probe + Vector3.Normalize(offset) * maxOffset;

                Vector3 travel = center - current;
                // A move shorter than 1% of minStep means the walk is stuck, so it ends instead of
                // using up maxSteps.
                if (travel.LengthSquared() < minStep * minStep * 0.0001f)
                    break;

                Vector3 travelDirection = Vector3.Normalize(travel);

                // Turning back near the end cap means the walk has arrived.
                if (Vector3.Dot(travelDirection, direction) < 0f &&
                    Vector3.Distance(current, endCenter) <= currentRadius * 6f)
                    break;

                direction = Vector3.Normalize(
                    DirectionSmoothing * direction + (1f - DirectionSmoothing) * travelDirection);
                current       = center;
                // The next step size and the next contour gates scale with the radius just
                // measured, not with the cap radius.
                currentRadius = chosen.Radius;

                polyline.Add(center);
                samples.Add(new MedialAxisSample(center, chosen.Radius, chosen.NormalizedResidual));
            }
        }

        // The end center is always added, so a valid polyline ends on the end cap even when the
        // walk stopped early.
        polyline.Add(endCenter);

        float effectiveDiameter = caps.Diameter;
        if (isTubular && samples.Count > 0)
        {
            // A hollow tube's caps are annuli; use the median walk radius instead.
            effectiveDiameter = 2f * MedianRadius(samples);
        }

        float polylineLength = CalculatePolylineLength(polyline);
        // Example: diameter 4 and factor 1.9 reject any polyline shorter than 7.6.
        if (polylineLength < MinElongationFactor * effectiveDiameter)
            return new MedialAxisResult
            {
                IsCable         = false,
                Caps            = caps,
                Polyline        = polyline,
                Samples         = samples,
                Diameter        = effectiveDiameter,
                RejectionCode   = CableRejectionCode.InsufficientElongation,
                RejectionReason = $"Medial axis length {polylineLength:F3} is less than {MinElongationFactor}x diameter {effectiveDiameter:F3} ({polylineLength / effectiveDiameter:F2}x required {MinElongationFactor}x)"
            };

        return new MedialAxisResult
        {
            IsCable    = true,
            Caps       = caps,
            Polyline   = polyline,
            Samples    = samples,
            Diameter   = effectiveDiameter,
            IsTubular  = isTubular
        };
    }

    // Picks the cross-section to continue the walk with. A single contour is taken as is; two
    // concentric contours are a hollow tube (the outer one is taken); anything else must pass
    // the aligned-contour test.
    private bool SelectContour(
        System.Collections.Generic.List<SliceContour> p_contours,
        Vector3 p_guess,
        float p_currentRadius,
        out SliceContour p_chosen,
        out bool p_isTubular,
        out bool p_isLoop)
    {
        p_isTubular = false;
        p_isLoop    = false;

        if (p_contours.Count == 1)
        {
            p_chosen = p_contours[0];
            return true;
        }

        if (p_contours.Count == 2)
        {
            // On equal radii, contour 0 is taken as the outer one.
            int outer = p_contours[0].Radius >= p_contours[1].Radius ? 0 : 1;
            int inner = 1 - outer;
            // Two contours that are not concentric fall through to the aligned-contour test.
            if (Vector3.Distance(p_contours[outer].Center, p_contours[inner].Center) <=
                ConcentricCenterTolerance * p_contours[outer].Radius)
            {
                p_chosen    = p_contours[outer];
                p_isTubular = true;
                return true;
            }
        }

        return TrySelectAlignedContour(p_contours, p_guess, p_currentRadius, out p_chosen, out p_isLoop);
    }

    // Accepts the contour nearest to the probe point when its radius matches the current one, it
    // lies close to the probe and every other contour is far away. Otherwise the slice is
    // treated as a loop or branch.
    private bool TrySelectAlignedContour(
        System.Collections.Generic.List<SliceContour> p_contours,
        Vector3 p_guess,
        float p_currentRadius,
        out SliceContour p_chosen,
        out bool p_isLoop)
    {
        p_chosen = default;
        // Starts as a loop, so every early false below reports a loop or branch, not an ambiguous
        // section.
        p_isLoop = true;

        int   nearestIdx     = -1;
        float nearestDist    = float.MaxValue;
        float secondNearest  = float.MaxValue;

        for (int i = 0; i < p_contours.Count; i++)
        {
            float dist = Vector3.Distance(p_contours[i].Center, p_guess);
            if (dist < nearestDist)
            {
                secondNearest = nearestDist;
                nearestDist   = dist;
                nearestIdx    = i;
            }
            else if (dist < secondNearest)
            {
                secondNearest = dist;
            }
        }

        // There are at least two contours here, so nearestIdx is always set unless a center
        // distance is NaN.
        SliceContour nearest = p_contours[nearestIdx];

        if (!RadiiMatch(nearest.Radius, p_currentRadius))
            return false;
        if (nearestDist > AlignedContourMaxOffsetFactor * p_currentRadius)
            return false;
        // With the default factors the nearest contour must lie within 2 radii of the probe and
        // the next one at least 4 radii away.
        if (secondNearest < AlignedContourSeparationFactor * p_currentRadius)
            return false;

        p_chosen = nearest;
        p_isLoop = false;
        return true;
    }

    // Median of per-sample walk radii. Robust to a single deep contraction (which would
    // skew any mean).
    private static float MedianRadius(System.Collections.Generic.IReadOnlyList<MedialAxisSample> p_samples)
    {
        System.Collections.Generic.List<float> radii =
            new System.Collections.Generic.List<float>(p_samples.Count);
        foreach (MedialAxisSample sample in p_samples) radii.Add(sample.Radius);
        radii.Sort();
        // Takes the upper middle for even counts, e.g. radii {1,2,3,4} give 3; the caller makes
        // sure the list is not empty.
        return radii[radii.Count / 2];
    }

    // Sum of the polyline's segment lengths.
    private static float CalculatePolylineLength(System.Collections.Generic.List<Vector3> p_polyline)
    {
        float length = 0f;
        for (int i = 0; i + 1 < p_polyline.Count; i++)
            length += Vector3.Distance(p_polyline[i], p_polyline[i + 1]);
        return length;
    }

    // Finds circular, planar boundary loops and picks the matching cap pair among them.
    private CableCapResult DetectCapsOnMesh(GeoMesh p_mesh)
    {
        if (p_mesh.Positions == null)
            return new CableCapResult
            {
                HasMatchingCaps = false,
                RejectionCode   = CableRejectionCode.NoPositions,
                RejectionReason = "Mesh has no positions"
            };

        var positions = p_mesh.Positions.AsVector3Span();

        System.Collections.Generic.List<System.Collections.Generic.List<int>> boundaryLoops =
            MeshBoundaryEdgeFinder.FindAndOrderBoundaryLoops(p_mesh);

        System.Collections.Generic.List<Shape> candidates = new System.Collections.Generic.List<Shape>();

        foreach (System.Collections.Generic.List<int> loop in boundaryLoops)
        {
            // Loops under 6 vertices are too few for the circle fit, which is called with 6 as its
            // minimum.
            if (loop.Count < 6) continue;

            System.Collections.Generic.List<Vector3> vertices3d =
                new System.Collections.Generic.List<Vector3>(loop.Count);

            foreach (int idx in loop)
            {
                if (idx >= 0 && idx < positions.Length)
                    vertices3d.Add(positions[idx]);
            }

            // Out-of-range indices are dropped, so the count is checked again after filtering.
            if (vertices3d.Count < 6) continue;

            // Fit a plane to the loop and reject loops that are not planar.
            PlaneFitting.FitResult planeFit = PlaneFitting.FitPlane(vertices3d);

            if (planeFit.Residual > MaxPlaneResidual) continue;

            System.Collections.Generic.List<Point2D> projected2d =
                PlaneFitting.ProjectPointsToPlane(vertices3d, planeFit.CoordinateSystem);

            FitResult circleFit = CircleFitter.FitCircleHyper(projected2d, 6, true);

            if (circleFit.NormalizedResidual > MaxNormalizedCircleResidual) continue;

            // The bbox and arc-coverage gates catch loops that pass the residual test but cover
            // only a short arc of a large circle.
            if (!CircleRadiusBboxAccepted(circleFit, projected2d)) continue;

            if (!CircleArcCoverageAccepted(circleFit, projected2d)) continue;

            // The circle center is lifted from plane coordinates back into 3D through the plane's
            // origin and U/V axes.
            Vector3 center3d = planeFit.Plane.Origin
                               + circleFit.Circle.Center.X * planeFit.CoordinateSystem.UAxis
                               + circleFit.Circle.Center.Y * planeFit.CoordinateSystem.VAxis;

            candidates.Add(new Shape
            {
                ShapeType    = Shape.Type.CIRCLE,
                Center       = center3d,
                Axis         = planeFit.Plane.Normal,
                Radius       = circleFit.Circle.Radius,
                VertexIndices = loop.ToArray(),
                PlaneFit     = planeFit,
                CircleFit    = circleFit
            });
        }

        // AllCircles is filled on this early rejection too, so the loops that were seen can still
        // be inspected.
        if (candidates.Count < 2)
        {
            // Attach the candidate list so a JSON dump describes which loops were seen before rejection.
            CableRejectionCode rejectionCode = candidates.Count == 0
                ? CableRejectionCode.NoCircularBoundaryLoopsFound
                : CableRejectionCode.OnlyOneCapFound;

            string rejectionReason = candidates.Count == 0
                ? "No circular boundary loops found"
                : "Only one circular boundary loop found (need at least 2)";

            return new CableCapResult
            {
                HasMatchingCaps = false,
                AllCircles      = candidates,
                RejectionCode   = rejectionCode,
                RejectionReason = rejectionReason
            };
        }

        Shape? bestStart = null;
        Shape? bestEnd   = null;
        float  bestDistance = -1f;
        float  bestAvgRadius = -1f;

        for (int i = 0; i < candidates.Count; i++)
        {
            for (int j = i + 1; j < candidates.Count; j++)
            {
                Shape a = candidates[i];
                Shape b = candidates[j];

                if (!RadiiMatch(a.Radius, b.Radius)) continue;
                if (!AxesAreParallel(a.Axis, b.Axis)) continue;

                float distance  = System.Numerics.Vector3.Distance(a.Center, b.Center);
                float avgRadius = 0.5f * (a.Radius + b.Radius);

                // Among pairs with matching radii and parallel axes, the pair farthest apart wins;
                // a tie keeps the earlier pair.
                if (IsPreferredCapPair(avgRadius, distance, bestAvgRadius, bestDistance))
                {
                    bestDistance  = distance;
                    bestAvgRadius = avgRadius;
                    bestStart     = a;
                    bestEnd       = b;
                }
            }
        }

        if (bestStart == null || bestEnd == null)
        {
            return new CableCapResult
            {
                HasMatchingCaps = false,
                AllCircles      = candidates,
                RejectionCode   = CableRejectionCode.NoMatchingCapPair,
                RejectionReason = $"No matching cap pair found among {candidates.Count} circle(s) " +
                                  "(radii or axes do not match within tolerance)"
            };
        }

        // The diameter is the sum of the two cap radii, which is their mean radius doubled.
        float diameter = bestStart.Radius + bestEnd.Radius;

        return new CableCapResult
        {
            HasMatchingCaps = true,
            AllCircles      = candidates,
            StartCap        = bestStart,
            EndCap          = bestEnd,
            Diameter        = diameter
        };
    }

    // Single attempt at finding two caps from union-of-patches candidates. Returns the result
    // directly; does not retry. Called by TraceMarching() after the original-mesh attempt and the
    // welded-mesh attempt both fail with cap-related reasons.
    private CableCapResult TryFindCapsFromPatches(System.Collections.Generic.List<GeoMesh> p_patches)
    {
        System.Collections.Generic.List<Shape> candidates =
            new System.Collections.Generic.List<Shape>();

        foreach (GeoMesh patch in p_patches)
        {
            // Each patch is checked alone; its circles are then pooled so caps on different
            // patches can be paired.
            CableCapResult patchCaps = DetectCapsOnMesh(patch);
            foreach (Shape shape in patchCaps.AllCircles)
                candidates.Add(shape);
        }

        if (candidates.Count < 2)
        {
            // Forward the candidate list so the writer can dump every circle (geometry + vertex indices).
            CableRejectionCode rejectionCode = candidates.Count == 0
                ? CableRejectionCode.NoCircularBoundaryLoopsFound
                : CableRejectionCode.OnlyOneCapFound;

            string rejectionReason = candidates.Count == 0
                ? "No circular cap patches found after normal-angle split"
                : "Only one circular cap patch found (need at least 2)";

            return new CableCapResult
            {
                HasMatchingCaps = false,
                AllCircles      = candidates,
                RejectionCode   = rejectionCode,
                RejectionReason = rejectionReason
            };
        }

        Shape? bestStart    = null;
        Shape? bestEnd      = null;
        float  bestDistance = -1f;
        float  bestAvgRadius = -1f;

        for (int i = 0; i < candidates.Count; i++)
        {
            for (int j = i + 1; j < candidates.Count; j++)
            {
                Shape a = candidates[i];
                Shape b = candidates[j];
                if (!RadiiMatch(a.Radius, b.Radius))           continue;
                if (!AxesAreParallel(a.Axis, b.Axis))          continue;

                float distance  = System.Numerics.Vector3.Distance(a.Center, b.Center);
                float avgRadius = 0.5f * (a.Radius + b.Radius);

                if (IsPreferredCapPair(avgRadius, distance, bestAvgRadius, bestDistance))
                {
                    bestDistance  = distance;
                    bestAvgRadius = avgRadius;
                    bestStart     = a;
                    bestEnd       = b;
                }
            }
        }

        if (bestStart == null || bestEnd == null)
        {
            return new CableCapResult
            {
                HasMatchingCaps = false,
                AllCircles      = candidates,
                RejectionCode   = CableRejectionCode.NoMatchingCapPair,
                RejectionReason = $"No matching cap pair found among {candidates.Count} patch circle(s)"
            };
        }

        return new CableCapResult
        {
            HasMatchingCaps = true,
            AllCircles      = candidates,
            StartCap        = bestStart,
            EndCap          = bestEnd,
            Diameter        = bestStart.Radius + bestEnd.Radius
        };
    }

    // Symmetric relative radius check — robust on wide and narrow tubes alike.
    // Threshold is exposed via CapRadiusRelativeTolerance.
    private bool RadiiMatch(float p_rA, float p_rB)
    {
        float maxR = System.MathF.Max(p_rA, p_rB);
        // Two zero or negative radii never match, which also avoids dividing by zero.
        if (maxR <= 0f) return false;
        // Example: radii 2.0 and 2.08 give 0.08 / 2.08 ≈ 0.038, within the default 0.05.
        return System.MathF.Abs(p_rA - p_rB) / maxR <= CapRadiusRelativeTolerance;
    }

    // Selects the final cap pair among surviving candidates: the first pair is taken, then any
    // pair whose caps lie farther apart replaces it.
    private static bool IsPreferredCapPair(
        float p_newAvgRadius,
        float p_newDistance,
        float p_bestAvgRadius,
        float p_bestDistance)
    {
        // A negative best radius means no pair has been taken yet.
        if (p_bestAvgRadius < 0f) return true;
        return p_newDistance > p_bestDistance;
    }

    // abs(cos(theta)) must equal or exceed CapAxisParallelThreshold — abs handles either
    // winding of the cap normals.
    private bool AxesAreParallel(Vector3 p_axisA, Vector3 p_axisB)
    {
        float cos = Vector3.Dot(Vector3.Normalize(p_axisA), Vector3.Normalize(p_axisB));
        // With the default of 0, every pair of axes counts as parallel unless the property is set.
        return System.MathF.Abs(cos) >= CapAxisParallelThreshold;
    }

    // Caps the loop's fitted circle radius relative to the half-AABB-diagonal of the
    // loop's own projected points. A real cap fits its own projection tightly, so the
    // fit radius is close to the half-extent (ratio ≤ 1 with margin for fit noise).
    // A degenerate loop whose points sample only a tiny portion of a much larger circle
    // can pass NormalizedResidual but yields a fit radius far exceeding its own extent —
    // this gate rejects that case without disturbing any legitimate well-fit cap. The
    // diagonal (vs. just width/height) is rotation-invariant: a circle of radius R fits
    // exactly into AABB ≥ 2R regardless of orientation, with noise margin for real caps.
    private bool CircleRadiusBboxAccepted(
        FitResult p_fit, System.Collections.Generic.List<Point2D> p_points)
    {
        // float.MaxValue turns the gate off.
        if (MaxCircleRadiusBboxFactor >= float.MaxValue) return true;

        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (Point2D point in p_points)
        {
            if (point.X < minX) minX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.X > maxX) maxX = point.X;
            if (point.Y > maxY) maxY = point.Y;
        }

        float dx   = maxX - minX;
        float dy   = maxY - minY;
        // Example: a full circle of radius 1 has a 2x2 box, so half the diagonal is √2 ≈ 1.41;
        // with factor 2 the radius may be up to ≈ 2.83.
        float half = 0.5f * System.MathF.Sqrt(dx * dx + dy * dy);
        return p_fit.Circle.Radius <= MaxCircleRadiusBboxFactor * half;
    }

    // Caps the loop by its angular arc coverage around the fitted circle center.
    // Total angular coverage = 2π − maxGap; reject when coverage is less than
    // MinArcCoverageRadians.
    private bool CircleArcCoverageAccepted(
        FitResult p_fit, System.Collections.Generic.List<Point2D> p_points)
    {
        if (MinArcCoverageRadians <= 0f) return true;

        Point2D center = p_fit.Circle.Center;
        float[] angles = new float[p_points.Count];
        for (int i = 0; i < p_points.Count; i++)
        {
            angles[i] = System.MathF.Atan2(p_points[i].Y - center.Y, p_points[i].X - center.X);
        }
        System.Array.Sort(angles);

        float maxGap = 0f;
        for (int i = 1; i < angles.Length; i++)
        {
            float gap = angles[i] - angles[i - 1];
            if (gap > maxGap) maxGap = gap;
        }
        // The gap across the ±π seam is counted too, so points on both sides of it are not seen as
        // a large gap.
        float wrapGap = angles[0] + 2 * System.MathF.PI - angles[angles.Length - 1];
        if (wrapGap > maxGap) maxGap = wrapGap;

        // Example: points on only one half circle leave a gap of about π, so coverage is about π,
        // right at the default minimum.
        float coverage = 2 * System.MathF.PI - maxGap;
        return coverage >= MinArcCoverageRadians;
    }

    // True when p_components contains at least two members whose AABBs are disjoint — a
    // single-component or co-located pair (no actually-separated branch) returns false.
    private static bool HasSpatiallySeparateComponents(
        System.Collections.Generic.List<GeoMesh> p_components)
    {
        if (p_components.Count < 2) return false;

        System.Collections.Generic.List<Aabb> bounds =
            new System.Collections.Generic.List<Aabb>(p_components.Count);

        foreach (GeoMesh component in p_components)
            bounds.Add(component.GetLocalAabb());

        for (int i = 0; i < bounds.Count; i++)
        {
            for (int j = i + 1; j < bounds.Count; j++)
            {
                if (!bounds[i].Intersects(bounds[j]))
                    return true;
            }
        }

        return false;
    }

    // Length of a tube of radius p_radius whose lateral area equals the mesh's surface area.
    // Returns 0 when the mesh has no geometry or the radius is not positive.
    private static float EstimateLateralLength(GeoMesh p_mesh, float p_radius)
    {
        if (p_mesh.Positions == null || p_mesh.Indices == null || p_radius <= 0f)
            return 0f;

        var   positions = p_mesh.Positions.AsVector3Span();
        int[] indices   = p_mesh.Indices;
        double area     = 0d;

        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int i0 = indices[i];
            int i1 = indices[i + 1];
            int i2 = indices[i + 2];
            if (i0 < 0 || i1 < 0 || i2 < 0 ||
                i0 >= positions.Length || i1 >= positions.Length || i2 >= positions.Length)
                continue;

            Vector3 edge1 = positions[i1] - positions[i0];
            Vector3 edge2 = positions[i2] - positions[i0];
            area += 0.5 * Vector3.Cross(edge1, edge2).Length();
        }

        // Area divided by the tube's circumference 2πr; the end caps and a hollow tube's inner
        // wall add to the area, so the length comes out too high.
        return (float)(area / (2.0 * System.Math.PI * p_radius));
    }
}
