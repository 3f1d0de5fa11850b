using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using EvteTix.GeoCore;

namespace EvteTix.MassProperties
{
    /// <summary>
    /// Holds mass properties of a closed solid, about its center of mass.
    ///
    /// Computed from a closed, consistently (outward) oriented triangular mesh. All inertia terms are referred to the
    /// center of mass.
    /// </summary>
    public readonly struct SolidProperties
    {
        /// <summary>
        /// Volume comes from the mesh and Mass is given by the caller, so Density = Mass / Volume.
        /// </summary>
        public readonly double Volume;
        public readonly double Mass;
        public readonly double Density;

        public readonly double CenterOfMassX;
        public readonly double CenterOfMassY;
        public readonly double CenterOfMassZ;

        /// <summary>
        /// Products of inertia are stored with the negative sign already applied, as tensor entries
        /// rather than raw integrals.
        /// </summary>
        public readonly double Ixx;
        public readonly double Iyy;
        public readonly double Izz;
        public readonly double Ixy;
        public readonly double Ixz;
        public readonly double Iyz;

        /// <summary>
        /// Gets the center of mass as a <see cref="Vector3"/> in float precision.
        /// </summary>
        public Vector3 CenterOfMass => new Vector3((float)CenterOfMassX, (float)CenterOfMassY, (float)CenterOfMassZ);

        /// <summary>
        /// Initializes a new instance of the <see cref="SolidProperties"/> struct.
        /// </summary>
        public SolidProperties(
            double volume,
            double mass,
            double density,
            double centerOfMassX, double centerOfMassY, double centerOfMassZ,
            double ixx, double iyy, double izz,
            double ixy, double ixz, double iyz)
        {
            Volume = volume;
            Mass = mass;
            Density = density;
            CenterOfMassX = centerOfMassX;
            CenterOfMassY = centerOfMassY;
            CenterOfMassZ = centerOfMassZ;
            Ixx = ixx; Iyy = iyy; Izz = izz;
            Ixy = ixy; Ixz = ixz; Iyz = iyz;
        }
    }

    /// <summary>
    /// Computes the volume, mass, center of mass, and 3x3 moment of inertia tensor of a closed triangular mesh.
    ///
    /// Each triangular face is decomposed into a tetrahedron connecting a reference point O to the face. O is the
    /// mesh centroid, so the edge differences in each tetrahedron's determinant stay small, avoiding catastrophic
    /// cancellation for meshes far from the coordinate origin.
    /// </summary>
    public static class SolidPropertiesComputer
    {
        /// <summary>
        /// Below this many triangles the serial loop is used, because the cost of setting up
        /// parallel work would outweigh the gain.
        /// </summary>
        private const int s_parallelThreshold = 4096;

        /// <summary>
        /// Adds the signed contributions of the tetrahedron (O, a, b, c) to the accumulator.
        /// </summary>
        private static void AccumulateTriangle(Vector3 va, Vector3 vb, Vector3 vc, double ox, double oy, double oz, TriangleAccumulator acc)
        {
            // Coordinates are widened to double before subtracting, so the float inputs lose no
            // precision in the differences.
            double ax = va.X, ay = va.Y, az = va.Z;
            double bx = vb.X, by = vb.Y, bz = vb.Z;
            double cx = vc.X, cy = vc.Y, cz = vc.Z;

            double xa = ax - ox, ya = ay - oy, za = az - oz;
            double xb = bx - ox, yb = by - oy, zb = bz - oz;
            double xc = cx - ox, yc = cy - oy, zc = cz - oz;

            // c = cross(a - O, b - O)
            double cxX = ya * zb - za * yb;
            double cyY = za * xb - xa * zb;
            double czZ = xa * yb - ya * xb;

            // signed tetrahedron volume
            double detJ = cxX * xc + cyY * yc + czZ * zc;
            double signedVol = detJ / 6.0;
            acc.Volume += signedVol;

            // first moments (tetrahedron centroid times signed volume)
            acc.ComX += signedVol * (ox + ax + bx + cx) * 0.25;
            acc.ComY += signedVol * (oy + ay + by + cy) * 0.25;
            acc.ComZ += signedVol * (oz + az + bz + cz) * 0.25;

            // second moments: Tonon's diagonal sums
            double sxx = ax * ax + bx * (ax + bx) + cx * (ax + bx + cx) + ox * (ax + bx + cx + ox);
            double syy = ay * ay + by * (ay + by) + cy * (ay + by + cy) + oy * (ay + by + cy + oy);
            double szz = az * az + bz * (az + bz) + cz * (az + bz + cz) + oz * (az + bz + cz + oz);

            // inertia about the coordinate axes
            acc.Ix += detJ * (syy + szz);
            acc.Iy += detJ * (sxx + szz);
            acc.Iz += detJ * (sxx + syy);

            // per-axis sums of the four tetrahedron vertices
            double sumX = ax + bx + cx + ox;
            double sumY = ay + by + cy + oy;
            double sumZ = az + bz + cz + oz;

            // products: Tonon's offdiagonal sums
            double sxy = sumX * sumY + (ax * ay + bx * by + cx * cy + ox * oy);
            double sxz = sumX * sumZ + (ax * az + bx * bz + cx * cz + ox * oz);
            double syz = sumY * sumZ + (ay * az + by * bz + cy * cz + oy * oz);

            acc.Ixy += detJ * sxy;
            acc.Ixz += detJ * sxz;
            acc.Iyz += detJ * syz;
        }

        /// <summary>
        /// Compute mass properties from a mesh.
        /// </summary>
        public static SolidProperties Compute(GeoMesh mesh, double mass)
        {
            if (mesh.Positions == null)
            {
                throw new ArgumentException("Mesh must have positions.", nameof(mesh));
            }

            ReadOnlySpan<Vector3> positions = mesh.Positions.AsVector3Span();
            ReadOnlySpan<int> indices = mesh.Indices ?? throw new ArgumentException("Mesh must have indices.", nameof(mesh));

            return Compute(positions, indices, mass);
        }

        /// <summary>
        /// Compute mass properties from raw vertex and triangle index spans.
        /// </summary>
        internal static SolidProperties Compute(ReadOnlySpan<Vector3> p_vertices, ReadOnlySpan<int> p_indices, double p_mass)
        {
            if (p_vertices.Length == 0)
            {
                throw new ArgumentException("Vertices must be non-empty.", nameof(p_vertices));
            }

            if (p_indices.Length == 0 || p_indices.Length % 3 != 0)
            {
                throw new ArgumentException("Indices must be non-empty and a multiple of 3.", nameof(p_indices));
            }

            if (p_mass <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(p_mass), "Mass must be positive.");
            }

            // The spans are copied to arrays because the Parallel.For lambdas cannot capture a
            // span.
            return ComputeCore(p_vertices.ToArray(), p_indices.ToArray(), p_mass);
        }

        /// <summary>
        /// Compute mass properties from vertex and triangle index arrays.
        /// </summary>
        internal static SolidProperties Compute(Vector3[] p_vertices, int[] p_indices, double p_mass)
        {
            if (p_vertices.Length == 0)
            {
                throw new ArgumentException("Vertices must be non-empty.", nameof(p_vertices));
            }

            if (p_indices.Length == 0 || p_indices.Length % 3 != 0)
            {
                throw new ArgumentException("Indices must be non-empty and a multiple of 3.", nameof(p_indices));
            }

            if (p_mass <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(p_mass), "Mass must be positive.");
            }

            return ComputeCore(p_vertices, p_indices, p_mass);
        }

        private static SolidProperties ComputeCore(Vector3[] p_vertices, int[] p_indices, double p_mass)
        {
            // local origin is the mesh centroid
            double ox = 0.0, oy = 0.0, oz = 0.0;
            for (int i = 0; i < p_vertices.Length; i++)
            {
                ox += p_vertices[i].X;
                oy += p_vertices[i].Y;
                oz += p_vertices[i].Z;
            }

            // Safe because callers reject an empty vertex array; unreferenced vertices still shift
            // the centroid, but the result does not depend on the choice of O.
            double inv = 1.0 / p_vertices.Length;
            ox *= inv;
            oy *= inv;
            oz *= inv;

            double totalVolume = 0.0;
            double comX = 0.0, comY = 0.0, comZ = 0.0;
            double accIx = 0.0, accIy = 0.0, accIz = 0.0;
            double accIxy = 0.0, accIxz = 0.0, accIyz = 0.0;

            int triangleCount = p_indices.Length / 3;

            if (triangleCount >= s_parallelThreshold)
            {
                // the local origin O is a constant for every tetrahedron
                // so the per tetra integrals are independent and safe for parallel summation
                object lockObj = new object();

                Parallel.For(
                    0,
                    triangleCount,
                    s_parallelOptions,
                    () => new TriangleAccumulator(),
                    (t, _, acc) =>
                    {
                        int i0 = t * 3;
                        Vector3 va = p_vertices[p_indices[i0]];
                        Vector3 vb = p_vertices[p_indices[i0 + 1]];
                        Vector3 vc = p_vertices[p_indices[i0 + 2]];
                        AccumulateTriangle(va, vb, vc, ox, oy, oz, acc);
                        return acc;
                    },
                    acc =>
                    {
                        lock (lockObj)
                        {
                            totalVolume += acc.Volume;
                            comX += acc.ComX;
                            comY += acc.ComY;
                            comZ += acc.ComZ;
                            accIx += acc.Ix;
                            accIy += acc.Iy;
                            accIz += acc.Iz;
                            accIxy += acc.Ixy;
                            accIxz += acc.Ixz;
                            accIyz += acc.Iyz;
                        }
                    });
            }
            else
            {
                TriangleAccumulator acc = new TriangleAccumulator();
                for (int t = 0; t < triangleCount; t++)
                {
                    int i0 = t * 3;
                    Vector3 va = p_vertices[p_indices[i0]];
                    Vector3 vb = p_vertices[p_indices[i0 + 1]];
                    Vector3 vc = p_vertices[p_indices[i0 + 2]];
                    AccumulateTriangle(va, vb, vc, ox, oy, oz, acc);
                }

                totalVolume = acc.Volume;
                comX = acc.ComX;
                comY = acc.ComY;
                comZ = acc.ComZ;
                accIx = acc.Ix;
                accIy = acc.Iy;
                accIz = acc.Iz;
                accIxy = acc.Ixy;
                accIxz = acc.Ixz;
                accIyz = acc.Iyz;
            }

            // A volume of at most 1e-12 in absolute terms is treated as zero, for example an open
            // sheet or a flat mesh, since density would then blow up.
            if (Math.Abs(totalVolume) <= 1e-12)
            {
                throw new ArgumentException(
                    "Mesh has zero volume and cannot produce mass properties.",
                    nameof(p_indices));
            }

            // For a closed mesh, inward winding throughout turns every contribution negative, so a
            // negative total is taken to mean the orientation is reversed.
            if (totalVolume < 0.0)
            {
                throw new InvalidOperationException(
                    "Mesh volume is negative, "
                    + "indicating inconsistent triangle winding (non-oriented mesh). "
                    + "Ensure all triangles have outward-facing normals before computing mass properties.");
            }

            // center of mass
            double comLocalX = comX / totalVolume;
            double comLocalY = comY / totalVolume;
            double comLocalZ = comZ / totalVolume;

            double density = p_mass / totalVolume;

            // inertia about the coordinate origin using signed detJ
            double ixL = density * accIx / 60.0;
            double iyL = density * accIy / 60.0;
            double izL = density * accIz / 60.0;
            double ixyL = -(density * accIxy / 120.0);
            double ixzL = -(density * accIxz / 120.0);
            double iyzL = -(density * accIyz / 120.0);

            // shift to center of mass via parallel axis theorem
            double ixx = ixL - p_mass * (comLocalY * comLocalY + comLocalZ * comLocalZ);
            double iyy = iyL - p_mass * (comLocalX * comLocalX + comLocalZ * comLocalZ);
            double izz = izL - p_mass * (comLocalX * comLocalX + comLocalY * comLocalY);
            double ixy = ixyL + p_mass * comLocalX * comLocalY;
            double ixz = ixzL + p_mass * comLocalX * comLocalZ;
            double iyz = iyzL + p_mass * comLocalY * comLocalZ;

            return new SolidProperties(
                totalVolume, p_mass, density,
                comLocalX, comLocalY, comLocalZ,
                ixx, iyy, izz,
                ixy, ixz, iyz);
        }

        /// <summary>
        /// Combine disjoint solids (density normalized to total mass).
        /// </summary>
        public static SolidProperties Combine(IReadOnlyList<SolidProperties> parts, double totalMass)
        {
            if (parts == null || parts.Count == 0)
            {
                throw new ArgumentException("At least one part is required.", nameof(parts));
            }

            if (totalMass <= 0.0)
            {
                throw new ArgumentOutOfRangeException(nameof(totalMass), "Mass must be positive.");
            }

            double totalVolume = 0.0;
            for (int i = 0; i < parts.Count; i++)
            {
                totalVolume += parts[i].Volume;
            }

            // The combined body is treated as uniform: each part is assigned mass in proportion to
            // its volume, not its own stored Mass.
            double density = totalMass / totalVolume;

            // combined center of mass (volume weighted)
            double comX = 0.0;
            double comY = 0.0;
            double comZ = 0.0;
            for (int i = 0; i < parts.Count; i++)
            {
                double partMass = density * parts[i].Volume;
                comX += partMass * parts[i].CenterOfMassX;
                comY += partMass * parts[i].CenterOfMassY;
                comZ += partMass * parts[i].CenterOfMassZ;
            }

            comX /= totalMass;
            comY /= totalMass;
            comZ /= totalMass;

            // assume disjoint volumes for new inertia tensor
            double ixx = 0.0, iyy = 0.0, izz = 0.0;
            double ixy = 0.0, ixz = 0.0, iyz = 0.0;

            for (int i = 0; i < parts.Count; i++)
            {
                SolidProperties p = parts[i];
                double partMass = density * p.Volume;
                // Rescales each part's stored inertia from its own mass to its new volume-based
                // share of the total mass. For example, a part stored with mass 2 whose share is
                // now 3 has its inertia scaled by 1.5.
                double partDensity = partMass / p.Mass;

                double dx = p.CenterOfMassX - comX;
                double dy = p.CenterOfMassY - comY;
                double dz = p.CenterOfMassZ - comZ;

                ixx += partDensity * p.Ixx + partMass * (dy * dy + dz * dz);
                iyy += partDensity * p.Iyy + partMass * (dx * dx + dz * dz);
                izz += partDensity * p.Izz + partMass * (dx * dx + dy * dy);
                // The product terms subtract m*dx*dy because they are stored already negated.
                ixy += partDensity * p.Ixy - partMass * dx * dy;
                ixz += partDensity * p.Ixz - partMass * dx * dz;
                iyz += partDensity * p.Iyz - partMass * dy * dz;
            }

            return new SolidProperties(
                totalVolume, totalMass, density,
                comX, comY, comZ,
                ixx, iyy, izz,
                ixy, ixz, iyz);
        }

        /// <summary>
        /// Sums signed tetrahedron contributions.
        /// </summary>
        private sealed class TriangleAccumulator
        {
            /// <summary>
            /// Fields are plain mutable fields so that AccumulateTriangle can update the instance
            /// in place; each instance is owned by a single thread.
            /// </summary>
            public double Volume;
            public double ComX, ComY, ComZ;
            public double Ix, Iy, Iz;
            public double Ixy, Ixz, Iyz;
        }

        private static readonly ParallelOptions s_parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };
    }
}
