/*
 * Models glTF-style materials, textures, samplers and extension blocks with value equality. Each
 * class compares all of its rendering fields and recurses into nested textures, samplers and
 * extensions through object.Equals, which handles null on either side before calling the
 * overridden Equals. Hash codes mix only a subset of the compared fields, so equal objects always
 * hash alike, while objects that differ only in unhashed fields may collide.
 */
using System;
using System.Linq;
using System.Numerics;

namespace EvteTix.GeoCore
{
    /// <summary>glTF alpha modes; 017 names MASK "AlphaCutoff".</summary>
    public enum GeoAlphaMode
    {
        Opaque = 0,
        Mask = 1,
        /// <summary>
        /// AlphaCutoff shares Mask's value, so either name reads and compares as the same mode.
        /// </summary>
        AlphaCutoff = Mask,
        Blend = 2
    }

    /// <summary>Texture filters with their glTF (GL) values; 0 = unset.</summary>
    public enum GeoTextureFilter
    {
        /// <summary>
        /// Unset is the default of a new GeoSampler's filters.
        /// </summary>
        Unset = 0,
        Nearest = 9728,
        Linear = 9729,
        NearestMipmapNearest = 9984,
        LinearMipmapNearest = 9985,
        NearestMipmapLinear = 9986,
        LinearMipmapLinear = 9987
    }

    /// <summary>Texture wrap modes with their glTF (GL) values.</summary>
    public enum GeoTextureWrap
    {
        Repeat = 10497,
        ClampToEdge = 33071,
        MirroredRepeat = 33648
    }

    /// <summary>
    /// PBR metallic-roughness material (glTF model). Equality is structural over the rendering
    /// properties (the name is left out, as MaterialMerger's comparisons leave it out): Dedup and
    /// MaterialMerger merge deep-equal materials.
    /// </summary>
    public sealed class GeoMaterial : IEquatable<GeoMaterial>
    {
        /// <summary>
        /// Name is left out of Equals and GetHashCode, so materials that differ only in name count
        /// as equal.
        /// </summary>
        public string? Name;
        /// <summary>
        /// Defaults: white, opaque base colour, fully metallic and rough, cutoff 0.5, no emission,
        /// Opaque mode and single sided.
        /// </summary>
        public Vector4 BaseColorFactor = Vector4.One;
        public float MetallicFactor = 1f;
        public float RoughnessFactor = 1f;
        public float NormalScale = 1f;
        public float AlphaCutoff = 0.5f;
        public Vector3 EmissiveFactor;
        public GeoAlphaMode AlphaMode;
        public bool DoubleSided;

        public GeoTexture? BaseColorTexture;
        /// <summary>
        /// Each texture has its own texture-coordinate set index, which is compared along with the
        /// texture.
        /// </summary>
        public int BaseColorTextureTexCoord;
        public GeoTexture? MetallicRoughnessTexture;
        public int MetallicRoughnessTextureTexCoord;
        public GeoTexture? NormalTexture;
        public int NormalTextureTexCoord;
        public GeoTexture? OcclusionTexture;
        public int OcclusionTextureTexCoord;
        public GeoTexture? EmissiveTexture;
        public int EmissiveTextureTexCoord;

        /// <summary>
        /// Optional extensions; null means absent, and two nulls compare equal.
        /// </summary>
        public GeoIor? Ior;
        public GeoAnisotropy? Anisotropy;
        public GeoIridescence? Iridescence;

        public bool Equals(GeoMaterial? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Float fields are compared with ==, so a NaN factor makes two separate instances
            // unequal; the ReferenceEquals check above still makes an instance equal to itself.
            return BaseColorFactor == other.BaseColorFactor
                && MetallicFactor == other.MetallicFactor
                && RoughnessFactor == other.RoughnessFactor
                && NormalScale == other.NormalScale
                && AlphaCutoff == other.AlphaCutoff
                && EmissiveFactor == other.EmissiveFactor
                && AlphaMode == other.AlphaMode
                && DoubleSided == other.DoubleSided
                && Equals(BaseColorTexture, other.BaseColorTexture) && BaseColorTextureTexCoord == other.BaseColorTextureTexCoord
                && Equals(MetallicRoughnessTexture, other.MetallicRoughnessTexture) && MetallicRoughnessTextureTexCoord == other.MetallicRoughnessTextureTexCoord
                && Equals(NormalTexture, other.NormalTexture) && NormalTextureTexCoord == other.NormalTextureTexCoord
                && Equals(OcclusionTexture, other.OcclusionTexture) && OcclusionTextureTexCoord == other.OcclusionTextureTexCoord
                && Equals(EmissiveTexture, other.EmissiveTexture) && EmissiveTextureTexCoord == other.EmissiveTextureTexCoord
                && Equals(Ior, other.Ior)
                && Equals(Anisotropy, other.Anisotropy)
                && Equals(Iridescence, other.Iridescence);
        }

        public override bool Equals(object? obj) => Equals(obj as GeoMaterial);

        public override int GetHashCode()
        {
            // Normal scale, cutoff, texture coordinates, the other textures and the extensions are
            // compared but not hashed; this keeps equal materials on equal hashes.
            HashCode l_hash = default;
            l_hash.Add(BaseColorFactor);
            l_hash.Add(MetallicFactor);
            l_hash.Add(RoughnessFactor);
            l_hash.Add(EmissiveFactor);
            l_hash.Add(AlphaMode);
            l_hash.Add(DoubleSided);
            l_hash.Add(BaseColorTexture);
            l_hash.Add(NormalTexture);
            return l_hash.ToHashCode();
        }
    }

    /// <summary>An image (embedded bytes or URI) with its sampler. Equality compares content.</summary>
    public sealed class GeoTexture : IEquatable<GeoTexture>
    {
        public string? Uri;
        public string? MimeType;
        public byte[]? ImageData;
        /// <summary>
        /// A null sampler and a default-valued sampler are not equal, because GeoSampler.Equals
        /// rejects null.
        /// </summary>
        public GeoSampler? Sampler;

        public bool Equals(GeoTexture? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Image bytes match when both arrays are the same object (including both null) or both
            // are non-null with equal contents; a null array and an empty array differ. The
            // sampler is compared but not hashed.
            return Uri == other.Uri
                && MimeType == other.MimeType
                && Equals(Sampler, other.Sampler)
                && (ReferenceEquals(ImageData, other.ImageData)
                    || (ImageData != null && other.ImageData != null && ImageData.AsSpan().SequenceEqual(other.ImageData)));
        }

        public override bool Equals(object? obj) => Equals(obj as GeoTexture);

        public override int GetHashCode()
        {
            HashCode l_hash = default;
            l_hash.Add(Uri);
            l_hash.Add(MimeType);
            // Length -1 stands for no data, so null and empty arrays hash differently.
            l_hash.Add(ImageData?.Length ?? -1);
            if (ImageData != null)
                for (int i = 0; i < ImageData.Length; i += Math.Max(1, ImageData.Length / 64)) l_hash.Add(ImageData[i]);
            return l_hash.ToHashCode();
        }
    }

    /// <summary>Texture sampling state.</summary>
    public sealed class GeoSampler : IEquatable<GeoSampler>
    {
        public GeoTextureFilter MagFilter;
        public GeoTextureFilter MinFilter;
        /// <summary>
        /// Wrap modes default to Repeat.
        /// </summary>
        public GeoTextureWrap WrapS = GeoTextureWrap.Repeat;
        public GeoTextureWrap WrapT = GeoTextureWrap.Repeat;

        public bool Equals(GeoSampler? other) =>
            other is not null && MagFilter == other.MagFilter && MinFilter == other.MinFilter
            && WrapS == other.WrapS && WrapT == other.WrapT;

        public override bool Equals(object? obj) => Equals(obj as GeoSampler);

        public override int GetHashCode() => HashCode.Combine(MagFilter, MinFilter, WrapS, WrapT);
    }

    /// <summary>KHR_materials_ior.</summary>
    public sealed class GeoIor : IEquatable<GeoIor>
    {
        public float Ior = 1.5f;

        public bool Equals(GeoIor? other) => other is not null && (ReferenceEquals(this, other) || Ior == other.Ior);

        public override bool Equals(object? obj) => Equals(obj as GeoIor);

        public override int GetHashCode() => Ior.GetHashCode();
    }

    /// <summary>KHR_materials_iridescence.</summary>
    public sealed class GeoIridescence : IEquatable<GeoIridescence>
    {
        public float IridescenceFactor;
        public float IridescenceIor = 1.3f;
        public float IridescenceThicknessMinimum = 100f;
        public float IridescenceThicknessMaximum = 400f;
        public GeoTexture? IridescenceTexture;
        public int IridescenceTextureTexCoord;
        public GeoTexture? IridescenceThicknessTexture;
        public int IridescenceThicknessTextureTexCoord;

        public bool Equals(GeoIridescence? other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Compares every field, with the two textures going through GeoTexture's content
            // equality.
            return IridescenceFactor == other.IridescenceFactor
                && IridescenceIor == other.IridescenceIor
                && IridescenceThicknessMinimum == other.IridescenceThicknessMinimum
                && IridescenceThicknessMaximum == other.IridescenceThicknessMaximum
                && Equals(IridescenceTexture, other.IridescenceTexture)
                && IridescenceTextureTexCoord == other.IridescenceTextureTexCoord
                && Equals(IridescenceThicknessTexture, other.IridescenceThicknessTexture)
                && IridescenceThicknessTextureTexCoord == other.IridescenceThicknessTextureTexCoord;
        }

        public override bool Equals(object? obj) => Equals(obj as GeoIridescence);

        public override int GetHashCode() =>
            HashCode.Combine(IridescenceFactor, IridescenceIor, IridescenceThicknessMinimum, IridescenceThicknessMaximum, IridescenceTexture);
    }
}
