/*
 * Finds meshes that carry byte-identical vertex attributes or index arrays, or equal materials and
 * textures, and repoints them at one shared instance while counting elements before and after.
 * Both DeduplicateBuffers overloads lead into the mesh-list version. That version runs six
 * attribute passes, then indices, then materials, then textures, and each pass writes into its own
 * CountStats counter. Buffer passes group candidates by a truncated XxHash128 plus their sizes,
 * then split each group by exact byte comparison, so a hash collision never merges differing data.
 * Material and texture passes keep a list of canonical objects and compare by reference, then
 * Equals. Meshes are changed in place; the returned DedupResult only reports counts.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Runtime.InteropServices;
using EvteTix.GeoCore;

namespace EvteTix.Algorithms;

/// <summary>
/// Buffer deduplication - merges identical vertex buffers, index buffers,
/// and eliminates redundant references (Materials, Textures).
/// </summary>
public static class Dedup
{
    /// <summary>
    /// Runs every pass over the same list. The texture pass comes after the material pass and walks
    /// mesh.Material, so it sees the materials left after substitution.
    /// </summary>
    public static DedupResult DeduplicateBuffers(IReadOnlyList<GeoMesh> meshes)
    {
        // One counter pair per category. CountStats is a class, so each helper updates the same
        // instance that is read back into the result below.
        var stats = new AttributeStats();

        // Dedup each attribute type
        DeduplicateAttribute(meshes,
            m => m.Positions,
            (m, a) => m.Positions = a,
            stats.Positions);

        DeduplicateAttribute(meshes,
            m => m.Normals,
            (m, a) => m.Normals = a,
            stats.Normals);

        DeduplicateAttribute(meshes,
            m => m.TexCoords0,
            (m, a) => m.TexCoords0 = a,
            stats.TexCoords0);

        DeduplicateAttribute(meshes,
            m => m.TexCoords1,
            (m, a) => m.TexCoords1 = a,
            stats.TexCoords1);

        DeduplicateAttribute(meshes,
            m => m.Tangents,
            (m, a) => m.Tangents = a,
            stats.Tangents);

        DeduplicateAttribute(meshes,
            m => m.Colors0,
            (m, a) => m.Colors0 = a,
            stats.Colors0);

        // Indices are compared as whole int arrays, not views, so matching meshes end up holding
        // the very same array instance.
        DeduplicateIndices(meshes, stats.Indices);
        DeduplicateMaterials(meshes, stats.Materials);
        DeduplicateTextures(meshes, stats.Textures);

        // Attribute and index counts are in elements, not bytes or buffers. Material and texture
        // counts are in references visited.
        return new DedupResult
        {
            OriginalPositionCount = stats.Positions.OriginalCount,
            UniquePositionCount = stats.Positions.UniqueCount,
            OriginalNormalCount = stats.Normals.OriginalCount,
            UniqueNormalCount = stats.Normals.UniqueCount,
            OriginalTexCoords0Count = stats.TexCoords0.OriginalCount,
            UniqueTexCoords0Count = stats.TexCoords0.UniqueCount,
            OriginalTexCoords1Count = stats.TexCoords1.OriginalCount,
            UniqueTexCoords1Count = stats.TexCoords1.UniqueCount,
            OriginalTangentCount = stats.Tangents.OriginalCount,
            UniqueTangentCount = stats.Tangents.UniqueCount,
            OriginalColorCount = stats.Colors0.OriginalCount,
            UniqueColorCount = stats.Colors0.UniqueCount,
            OriginalIndexCount = stats.Indices.OriginalCount,
            UniqueIndexCount = stats.Indices.UniqueCount,
            OriginalMaterialCount = stats.Materials.OriginalCount,
            UniqueMaterialCount = stats.Materials.UniqueCount,
            OriginalTextureCount = stats.Textures.OriginalCount,
            UniqueTextureCount = stats.Textures.UniqueCount
        };
    }

    /// <summary>
    /// Collects each node's mesh and skips nodes without one. A mesh shared by two nodes is added
    /// twice; both entries then fall in the same equality subgroup, so its elements count twice in
    /// OriginalCount and once in UniqueCount.
    /// </summary>
    public static DedupResult DeduplicateBuffers(IReadOnlyList<GeoNode> nodes)
    {
        var meshes = new List<GeoMesh>();
        foreach (var node in nodes)
        {
            if (node.Mesh != null) meshes.Add(node.Mesh);
        }
        return DeduplicateBuffers(meshes);
    }

    /// <summary>
    /// Works on any one attribute slot through the getter and setter delegates. Example: meshes A,
    /// B and C each have 100-element positions, A and C are byte-identical in separate buffers, and
    /// B differs. OriginalCount becomes 300, UniqueCount becomes 200, and C's Positions is replaced
    /// by a view over A's backing.
    /// </summary>
    private static void DeduplicateAttribute(
        IReadOnlyList<GeoMesh> meshes,
        Func<GeoMesh, GeoAttribute<float>?> getter,
        Action<GeoMesh, GeoAttribute<float>> setter,
        CountStats stats)
    {
        // The key pairs the hash with arity and count, so only same-shaped attributes are ever
        // byte-compared. Each list keeps meshes in input order, which decides the canonical one.
        var hashGroups = new Dictionary<(int arity, int count, ulong hash), List<(GeoMesh mesh, GeoAttribute<float> attr)>>();

        foreach (var mesh in meshes)
        {
            var attr = getter(mesh);
            if (attr == null) continue;
            // Counted before grouping, so every non-null attribute contributes, including ones
            // that later turn out to be duplicates.
            stats.OriginalCount += attr.ElementCount;

            var hash = ComputeAttributeHash(attr);
            var key = (attr.Arity, attr.Count, hash);
            if (!hashGroups.TryGetValue(key, out var group))
            {
                group = new List<(GeoMesh, GeoAttribute<float>)>();
                hashGroups[key] = group;
            }
            group.Add((mesh, attr));
        }

        foreach (var kvp in hashGroups)
        {
            var group = kvp.Value;
            // An equal hash is only a candidate match. Splitting by exact bytes keeps data that
            // collides but differs apart.
            var subGroups = SplitAttributesByEquality(group);

            foreach (var subGroup in subGroups)
            {
                // The first mesh in input order within the subgroup becomes the canonical source,
                // and its attribute is never replaced.
                var canonical = subGroup[0].attr;
                stats.UniqueCount += canonical.ElementCount;

                if (subGroup.Count >= 2)
                {
                    var sharedBacking = canonical.Backing;
                    for (int i = 1; i < subGroup.Count; i++)
                    {
                        var (mesh, attr) = subGroup[i];
                        // Members that already use the canonical backing are left as they are.
                        // Others get a new attribute with the canonical offset, count and arity,
                        // so they read exactly the canonical range.
                        if (attr.Backing != sharedBacking)
                        {
                            setter(mesh, new GeoAttribute<float>(sharedBacking, canonical.Offset, canonical.Count, canonical.Arity));
                        }
                    }
                }
            }
        }
    }

    private static void DeduplicateIndices(IReadOnlyList<GeoMesh> meshes, CountStats stats)
    {
        // Keyed by array length plus hash, so only equal-length arrays are ever compared element
        // by element.
        var hashGroups = new Dictionary<(int len, ulong hash), List<(GeoMesh mesh, int[] indices)>>();

        foreach (var mesh in meshes)
        {
            if (mesh.Indices == null) continue;
            stats.OriginalCount += mesh.Indices.Length;

            var hash = ComputeIndicesHash(mesh.Indices);
            var key = (mesh.Indices.Length, hash);
            if (!hashGroups.TryGetValue(key, out var group))
            {
                group = new List<(GeoMesh, int[])>();
                hashGroups[key] = group;
            }
            group.Add((mesh, mesh.Indices));
        }

        foreach (var kvp in hashGroups)
        {
            var group = kvp.Value;
            var subGroups = SplitIndicesByEquality(group);

            foreach (var subGroup in subGroups)
            {
                var canonical = subGroup[0].indices;
                stats.UniqueCount += canonical.Length;

                if (subGroup.Count >= 2)
                {
                    for (int i = 1; i < subGroup.Count; i++)
                    {
                        var (mesh, indices) = subGroup[i];
                        // ReferenceEquals skips meshes that already hold the canonical array.
                        // After assignment the meshes share one int[], so an in-place edit to one
                        // mesh's indices shows up in all of them.
                        if (!ReferenceEquals(indices, canonical))
                        {
                            mesh.Indices = canonical;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each material is checked against every canonical found so far, first by reference and then
    /// with GeoMaterial's Equals, so the cost grows with meshes times distinct materials. The first
    /// equal material seen wins, and later meshes are repointed to it.
    /// </summary>
    private static void DeduplicateMaterials(IReadOnlyList<GeoMesh> meshes, CountStats stats)
    {
        var canonicals = new List<GeoMaterial>();
        foreach (var mesh in meshes)
        {
            if (mesh.Material == null) continue;
            stats.OriginalCount++;

            // Shortcut for the first material; the loop below would reach the same result with an
            // empty list.
            if (canonicals.Count == 0)
            {
                canonicals.Add(mesh.Material);
                stats.UniqueCount++;
                continue;
            }

            GeoMaterial? found = null;
            foreach (var c in canonicals)
            {
                if (ReferenceEquals(c, mesh.Material)) { found = c; break; }
                if (c.Equals(mesh.Material)) { found = c; break; }
            }

            if (found == null)
            {
                canonicals.Add(mesh.Material);
                stats.UniqueCount++;
            }
            else
            {
                mesh.Material = found;
            }
        }
    }

    /// <summary>
    /// One canonical list is shared across all materials and slots, so a texture object used as
    /// base color on one material and as normal on another counts once as unique. Meshes whose
    /// materials were merged above point to the same material, which is then visited once per mesh.
    /// Repeat visits match by reference and raise only OriginalCount.
    /// </summary>
    private static void DeduplicateTextures(IReadOnlyList<GeoMesh> meshes, CountStats stats)
    {
        var canonicals = new List<GeoTexture>();

        foreach (var mesh in meshes)
        {
            if (mesh.Material == null) continue;

            mesh.Material.BaseColorTexture = DeduplicateTexture(mesh.Material.BaseColorTexture, canonicals, stats);
            mesh.Material.MetallicRoughnessTexture = DeduplicateTexture(mesh.Material.MetallicRoughnessTexture, canonicals, stats);
            mesh.Material.NormalTexture = DeduplicateTexture(mesh.Material.NormalTexture, canonicals, stats);
            mesh.Material.EmissiveTexture = DeduplicateTexture(mesh.Material.EmissiveTexture, canonicals, stats);

            // Anisotropy and Iridescence are optional sub-objects; their textures are only
            // considered when the sub-object exists.
            if (mesh.Material.Anisotropy != null)
                mesh.Material.Anisotropy.AnisotropyTexture = DeduplicateTexture(mesh.Material.Anisotropy.AnisotropyTexture, canonicals, stats);

            if (mesh.Material.Iridescence != null)
            {
                mesh.Material.Iridescence.IridescenceTexture = DeduplicateTexture(mesh.Material.Iridescence.IridescenceTexture, canonicals, stats);
                mesh.Material.Iridescence.IridescenceThicknessTexture = DeduplicateTexture(mesh.Material.Iridescence.IridescenceThicknessTexture, canonicals, stats);
            }
        }
    }

    /// <summary>
    /// Null slots return null without touching the counters. A reference match returns the same
    /// object, and an Equals match returns the earlier canonical, which the caller writes back into
    /// the slot. An unmatched texture becomes canonical for later slots.
    /// </summary>
    private static GeoTexture? DeduplicateTexture(GeoTexture? texture, List<GeoTexture> canonicals, CountStats stats)
    {
        if (texture == null) return null;
        stats.OriginalCount++;

        foreach (var c in canonicals)
        {
            if (ReferenceEquals(c, texture)) return texture;
            if (c.Equals(texture)) return c;
        }

        canonicals.Add(texture);
        stats.UniqueCount++;
        return texture;
    }

    /// <summary>
    /// Hashes the attribute's span as raw bytes and keeps the first 8 of the 16 hash bytes. Because
    /// the hashing works on bytes, 0.0 and -0.0 hash and compare as different, while NaNs with
    /// identical bits match.
    /// </summary>
    private static ulong ComputeAttributeHash(GeoAttribute<float> attr)
    {
        var hasher = new XxHash128();
        hasher.Append(MemoryMarshal.AsBytes(attr.AsSpan()));
        Span<byte> hashBytes = stackalloc byte[16];
        hasher.GetCurrentHash(hashBytes);
        return MemoryMarshal.Read<ulong>(hashBytes);
    }

    /// <summary>
    /// Same scheme as ComputeAttributeHash, applied to the whole index array.
    /// </summary>
    private static ulong ComputeIndicesHash(int[] indices)
    {
        var hasher = new XxHash128();
        hasher.Append(MemoryMarshal.AsBytes(indices.AsSpan()));
        Span<byte> hashBytes = stackalloc byte[16];
        hasher.GetCurrentHash(hashBytes);
        return MemoryMarshal.Read<ulong>(hashBytes);
    }

    /// <summary>
    /// Greedy partition: each item joins the first subgroup whose head compares equal, or else
    /// starts a new one. Subgroups therefore keep input order, and each head is the canonical item.
    /// </summary>
    private static List<List<(GeoMesh mesh, GeoAttribute<float> attr)>> SplitAttributesByEquality(
        List<(GeoMesh mesh, GeoAttribute<float> attr)> hashGroup)
    {
        var result = new List<List<(GeoMesh, GeoAttribute<float>)>>();
        foreach (var item in hashGroup)
        {
            bool placed = false;
            foreach (var subGroup in result)
            {
                if (AttributesEqual(subGroup[0].Item2, item.attr))
                {
                    subGroup.Add(item);
                    placed = true;
                    break;
                }
            }
            if (!placed)
            {
                result.Add(new List<(GeoMesh, GeoAttribute<float>)> { item });
            }
        }
        return result;
    }

    private static List<List<(GeoMesh mesh, int[] indices)>> SplitIndicesByEquality(
        List<(GeoMesh mesh, int[] indices)> hashGroup)
    {
        var result = new List<List<(GeoMesh, int[])>>();
        foreach (var item in hashGroup)
        {
            bool placed = false;
            foreach (var subGroup in result)
            {
                if (IndicesEqual(subGroup[0].Item2, item.indices))
                {
                    subGroup.Add(item);
                    placed = true;
                    break;
                }
            }
            if (!placed)
            {
                result.Add(new List<(GeoMesh, int[])> { item });
            }
        }
        return result;
    }

    /// <summary>
    /// Identical backing objects count as equal at once. Otherwise the shapes must match and the
    /// viewed floats are compared byte for byte.
    /// </summary>
    internal static bool AttributesEqual(GeoAttribute<float> a, GeoAttribute<float> b)
    {
        if (ReferenceEquals(a.Backing, b.Backing)) return true;
        if (a.Arity != b.Arity || a.Count != b.Count) return false;
        return MemoryMarshal.AsBytes(a.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(b.AsSpan()));
    }

    /// <summary>
    /// No explicit length check is needed, because SequenceEqual over spans of different lengths
    /// returns false.
    /// </summary>
    internal static bool IndicesEqual(int[] a, int[] b)
    {
        if (ReferenceEquals(a, b)) return true;
        return MemoryMarshal.AsBytes(a.AsSpan()).SequenceEqual(MemoryMarshal.AsBytes(b.AsSpan()));
    }

    /// <summary>
    /// Filled by the helpers and read once by DeduplicateBuffers to build the result.
    /// </summary>
    private sealed class AttributeStats
    {
        public CountStats Positions = new();
        public CountStats Normals = new();
        public CountStats TexCoords0 = new();
        public CountStats TexCoords1 = new();
        public CountStats Tangents = new();
        public CountStats Colors0 = new();
        public CountStats Indices = new();
        public CountStats Materials = new();
        public CountStats Textures = new();
    }

    /// <summary>
    /// OriginalCount counts every occurrence seen and UniqueCount counts only canonical
    /// occurrences, so the difference is what was merged.
    /// </summary>
    private sealed class CountStats
    {
        public int OriginalCount;
        public int UniqueCount;
    }
}

/// <summary>
/// Result of a deduplication operation, containing the original and unique
/// counts of buffers, materials and textures.
/// </summary>
public sealed class DedupResult
{
    /// <summary>
    /// Every count is a required field, so the object initializer must set all of them.
    /// </summary>
    public required int OriginalPositionCount;
    public required int UniquePositionCount;
    public required int OriginalNormalCount;
    public required int UniqueNormalCount;
    public required int OriginalTexCoords0Count;
    public required int UniqueTexCoords0Count;
    public required int OriginalTexCoords1Count;
    public required int UniqueTexCoords1Count;
    public required int OriginalTangentCount;
    public required int UniqueTangentCount;
    public required int OriginalColorCount;
    public required int UniqueColorCount;
    public required int OriginalIndexCount;
    public required int UniqueIndexCount;
    public required int OriginalMaterialCount;
    public required int UniqueMaterialCount;
    public required int OriginalTextureCount;
    public required int UniqueTextureCount;
    /// <summary>
    /// Sums merged elements across the six attribute kinds; index savings are reported separately.
    /// </summary>
    public int TotalVerticesDeduplicated => (OriginalPositionCount - UniquePositionCount) +
                                            (OriginalNormalCount - UniqueNormalCount) +
                                            (OriginalTexCoords0Count - UniqueTexCoords0Count) +
                                            (OriginalTexCoords1Count - UniqueTexCoords1Count) +
                                            (OriginalTangentCount - UniqueTangentCount) +
                                            (OriginalColorCount - UniqueColorCount);
    public int TotalIndicesDeduplicated => OriginalIndexCount - UniqueIndexCount;
    /// <summary>
    /// Weights each merged element by a fixed byte size per kind, regardless of the attributes'
    /// actual Arity. For example, 10 merged positions and 6 merged indices give 10*12 + 6*4 = 144
    /// bytes. Materials and textures add nothing to this figure.
    /// </summary>
    public int EstimatedMemorySavedBytes => (OriginalPositionCount - UniquePositionCount) * 12 +
                                            (OriginalNormalCount - UniqueNormalCount) * 12 +
                                            (OriginalTexCoords0Count - UniqueTexCoords0Count) * 8 +
                                            (OriginalTexCoords1Count - UniqueTexCoords1Count) * 8 +
                                            (OriginalTangentCount - UniqueTangentCount) * 16 +
                                            (OriginalColorCount - UniqueColorCount) * 16 +
                                            (OriginalIndexCount - UniqueIndexCount) * 4;
}
