using System;
using UnityEngine;

namespace cysario.unity.math
{
    /// <summary>
    /// The double-precision displacement the engine exchanges; CastAndNormalize converts to and
    /// from the float Displacement, normalizing the rotation on the way.
    /// </summary>
    public struct Displacementd
    {
        public Vector3d position;
        public Quaterniond rotation;

        public Displacementd(Vector3d position, Quaterniond rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public static Displacementd CastAndNormalize(Displacement d)
        {
            Quaterniond q = new Quaterniond(d.rotation.x, d.rotation.y, d.rotation.z, d.rotation.w).normalized;
            return new Displacementd(new Vector3d(d.position.x, d.position.y, d.position.z), q);
        }

        public static Displacement CastAndNormalize(Displacementd d)
        {
            Quaterniond q = d.rotation.normalized;
            return new Displacement(new Vector3((float)d.position.x, (float)d.position.y, (float)d.position.z),
                new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w));
        }
    }
}
