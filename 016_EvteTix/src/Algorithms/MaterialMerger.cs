using System;
using System.Collections.Generic;
using System.Numerics;
using EvteTix.GeoCore;
using EvteTix.ImageProcessing;

namespace EvteTix.Algorithms
{
	/// <summary>
	/// Merge result counting the number of unique material references before and after merging.
	/// </summary>
	public sealed class MaterialMergeResult
	{
		/// <summary>
		/// Count of distinct material references found before merging.
		/// </summary>
		public int MaterialCountBefore { get; init; }

		/// <summary>
		/// Count of distinct material references remaining after merging.
		/// </summary>
		public int MaterialCountAfter { get; init; }
	}

	/// <summary>
	/// Merges duplicate material references across nodes, unifying equal materials and,
	/// optionally, materials of close color.
	/// </summary>
	public static class MaterialMerger
	{
		/// <summary>
		/// Merge duplicate material references across the given nodes. Two primitive materials are
		/// considered duplicates if they are equal via GeoMaterial.Equals, or (optionally) if all
		/// other properties match AND their base-color factors fall within a CIEDE2000 tolerance.
		/// </summary>
		/// <param name="nodes">Nodes whose primitive materials are coalesced.</param>
		/// <param name="colorTolerance">
		/// CIEDE2000 delta-E tolerance. When 0 (default) only equal materials are
		/// coalesced. When greater than 0, materials with differing base-color factors
		/// within tolerance are also merged. Default: 0.
		/// </param>
		/// <returns>Counts of distinct material references before and after merging.</returns>
		public static MaterialMergeResult Merge(IReadOnlyList<GeoNode> nodes, double colorTolerance = 0.0)
		{
			// Negative tolerances are rejected; zero selects exact merging.
			if (colorTolerance < 0.0)
			{
				throw new ArgumentOutOfRangeException(nameof(colorTolerance), "Color tolerance must be >= 0.");
			}

			// Collect all primitive materials
			var l_allPrimitives = new List<GeoPrimitive>();
			foreach (GeoNode l_node in nodes)
			{
				if (l_node.Mesh is null)
				{
					continue;
				}
				foreach (GeoPrimitive l_prim in l_node.Mesh.Primitives)
				{
					// Primitives without a material are never counted or rewritten.
					if (l_prim.Material is not null)
					{
						l_allPrimitives.Add(l_prim);
					}
				}
			}

			// The count is by reference, so deep-equal copies held in separate objects count as
			// separate materials.
			int l_beforeCount = CountUniqueMaterials(l_allPrimitives);

			if (colorTolerance > 0.0)
			{
				// With tolerance, the first material seen becomes canonical for its cluster, so
				// the result depends on the order of nodes and primitives.
				MergeWithTolerance(l_allPrimitives, colorTolerance);
			}
			else
			{
				MergeExact(l_allPrimitives);
			}

			int l_afterCount = CountUniqueMaterials(l_allPrimitives);

			return new MaterialMergeResult
			{
				MaterialCountBefore = l_beforeCount,
				MaterialCountAfter = l_afterCount,
			};
		}

		/// <summary>
		/// Counts distinct material references among the given primitives
		/// (uses reference identity; two primitives sharing the same material object
		/// are counted once).
		/// </summary>
		/// <param name="primitives">Primitive materials to count over.</param>
		private static int CountUniqueMaterials(List<GeoPrimitive> primitives)
		{
			// Reference comparison is required here; structural Equals would count deep-equal
			// copies once and hide the merge.
			var l_seen = new HashSet<GeoMaterial>(ReferenceEqualityComparer.Instance);
			foreach (GeoPrimitive l_prim in primitives)
			{
				l_seen.Add(l_prim.Material);
			}
			return l_seen.Count;
		}

		/// <summary>
		/// Coalesces primitives that reference distinct material objects but are
		/// deep-equal via GeoMaterial.Equals. Mutates <c>primitives</c>.
		/// </summary>
		/// <param name="primitives">Primitive materials to mutate; duplicates are rewritten to a canonical reference.</param>
		private static void MergeExact(List<GeoPrimitive> primitives)
		{
			// Keyed by structural equality, so the first material instance seen becomes canonical
			// for all equal ones.
			var l_canonicalMap = new Dictionary<GeoMaterial, GeoMaterial>();

			foreach (GeoPrimitive l_prim in primitives)
			{
				GeoMaterial l_mat = l_prim.Material;

				// GeoMaterial implements Equals/GetHashCode structurally (record-style),
				// so dictionary lookup naturally catches deep-equal materials.
				if (!l_canonicalMap.TryGetValue(l_mat, out GeoMaterial? l_canonical))
				{
					l_canonical = l_mat;
					l_canonicalMap[l_mat] = l_canonical;
				}

				l_prim.Material = l_canonical;
			}
		}

		/// <summary>
		/// Coalesces primitive materials whose base-color factors fall within
		/// <paramref name="colorTolerance"/> CIEDE2000 of one another and which
		/// share every other material property. A greedy scan picks the first
		/// matching canonical material for each primitive and rewrites all
		/// referencing primitives to that canonical instance.
		/// </summary>
		/// <param name="primitives">Primitive materials to mutate; similar materials are rewritten to a shared canonical reference.</param>
		/// <param name="colorTolerance">Maximum CIEDE2000 delta-E accepted as "close enough" for the base-color factors.</param>
		private static void MergeWithTolerance(List<GeoPrimitive> primitives, double colorTolerance)
		{
			var l_canonicalMaterials = new List<GeoMaterial>();

			foreach (GeoPrimitive l_prim in primitives)
			{
				GeoMaterial l_mat = l_prim.Material;
				GeoMaterial? l_canonical = null;

				// Linear scan: O(primitives × canonicals). Similarity is not transitive, so A~B
				// and B~C does not put A and C together.
				foreach (GeoMaterial l_cand in l_canonicalMaterials)
				{
					if (AreSimilar(l_cand, l_mat, colorTolerance))
					{
						l_canonical = l_cand;
						break;
					}
				}

				if (l_canonical is null)
				{
					// With no similar candidate, this material starts a new cluster.
					l_canonical = l_mat;
					l_canonicalMaterials.Add(l_canonical);
				}

				l_prim.Material = l_canonical;
			}
		}

		/// <summary>
		/// Compares two materials: all properties other than BaseColorFactor must be equal,
		/// BaseColorFactor must have identical alpha channel, and RGB factors must fall within
		/// <paramref name="colorTolerance"/> CIEDE2000.
		/// </summary>
		/// <param name="a">First material in the comparison.</param>
		/// <param name="b">Second material in the comparison.</param>
		/// <param name="colorTolerance">Maximum CIEDE2000 delta-E accepted for the RGB portion of the base color.</param>
		/// <returns><c>true</c> if the materials are similar under the rules above, <c>false</c> otherwise.</returns>
		private static bool AreSimilar(GeoMaterial a, GeoMaterial b, double colorTolerance)
		{
			// Alpha must match exactly (transparency is a hard boundary)
			if (a.BaseColorFactor.W != b.BaseColorFactor.W)
			{
				// Alpha must match exactly, even within the colour tolerance.
				return false;
			}

			// All other material properties must be equal
			if (!EqualsIgnoringBaseColor(a, b))
			{
				return false;
			}

			// RGB: compare in sRGB space using CIEDE2000
			var l_colorA = RgbColor.FromLinear(a.BaseColorFactor.X, a.BaseColorFactor.Y, a.BaseColorFactor.Z);
			var l_colorB = RgbColor.FromLinear(b.BaseColorFactor.X, b.BaseColorFactor.Y, b.BaseColorFactor.Z);

			double l_delta = Ciede2000.ComputeDifference(in l_colorA, in l_colorB);
			// The bound is inclusive: a delta-E equal to the tolerance still merges.
			return l_delta <= colorTolerance;
		}

		/// <summary>
		/// Checks every material property except BaseColorFactor; a property left out of this list
		/// would be ignored during merging.
		/// </summary>
		private static bool EqualsIgnoringBaseColor(GeoMaterial a, GeoMaterial b)
		{
			return a.MetallicFactor == b.MetallicFactor
				&& a.RoughnessFactor == b.RoughnessFactor
				&& a.EmissiveFactor == b.EmissiveFactor
				&& a.AlphaMode == b.AlphaMode
				&& a.AlphaCutoff == b.AlphaCutoff
				&& a.DoubleSided == b.DoubleSided
				&& a.NormalScale == b.NormalScale
				&& Equals(a.BaseColorTexture, b.BaseColorTexture)
				&& Equals(a.MetallicRoughnessTexture, b.MetallicRoughnessTexture)
				&& Equals(a.NormalTexture, b.NormalTexture)
				&& Equals(a.OcclusionTexture, b.OcclusionTexture)
				&& Equals(a.EmissiveTexture, b.EmissiveTexture)
				&& Equals(a.Ior, b.Ior)
				&& Equals(a.Anisotropy, b.Anisotropy)
				&& Equals(a.Iridescence, b.Iridescence);
		}
	}
}
