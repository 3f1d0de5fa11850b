using UnityEngine;

namespace cysario.unity.math
{
    /// <summary>
    /// Converts a frame given in a right-handed (direct) Y-up space, such as a body tracker's,
    /// into Unity's left-handed (indirect) Y-up space by mirroring the X axis.
    /// </summary>
    public static class YUpDirectToYUpIndirect
    {
        public static Displacement Convert(Displacement d)
        {
            return new Displacement(new Vector3(-d.position.x, d.position.y, d.position.z),
                new Quaternion(d.rotation.x, -d.rotation.y, -d.rotation.z, d.rotation.w));
        }
    }
}
