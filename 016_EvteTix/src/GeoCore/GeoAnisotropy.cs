/*
 * Stores anisotropy settings (strength, rotation, an optional texture and its texture-coordinate
 * index) with value equality: two instances are equal when all four fields match, and the hash
 * combines the same four.
 */
namespace EvteTix.GeoCore;

public sealed class GeoAnisotropy : System.IEquatable<GeoAnisotropy>
{
    public float AnisotropyStrength;
    public float AnisotropyRotation;
    public GeoTexture? AnisotropyTexture;
    public int AnisotropyTextureTexCoord;

    public bool Equals(GeoAnisotropy? other)
    {
        if (other is null)
        {
            return false;
        }

        // No == operator is defined here, so this is a reference check that returns early for the
        // same instance.
        if (this == other)
        {
            return true;
        }

        // Float == means a NaN strength or rotation makes an instance unequal to a copy of itself.
        // The static Equals treats two null textures as equal.
        return AnisotropyStrength == other.AnisotropyStrength
            && AnisotropyRotation == other.AnisotropyRotation
            && Equals(AnisotropyTexture, other.AnisotropyTexture)
            && AnisotropyTextureTexCoord == other.AnisotropyTextureTexCoord;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as GeoAnisotropy);
    }

    /// <summary>
    /// The fields are mutable, so changing one while the instance is a dictionary key changes its
    /// hash.
    /// </summary>
    public override int GetHashCode()
    {
        System.HashCode hash = default;
        hash.Add(AnisotropyStrength);
        hash.Add(AnisotropyRotation);
        hash.Add(AnisotropyTexture);
        hash.Add(AnisotropyTextureTexCoord);

        return hash.ToHashCode();
    }
}
