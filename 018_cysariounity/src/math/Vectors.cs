using System;

namespace cysario.unity.math
{
    /// <summary>Double-precision 2D vector.</summary>
    public struct Vector2d
    {
        public double x, y;
        public Vector2d(double x, double y) { this.x = x; this.y = y; }
    }

    /// <summary>Double-precision 3D vector.</summary>
    public struct Vector3d
    {
        public double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    }

    /// <summary>Double-precision quaternion (x, y, z vector part, w scalar part).</summary>
    public struct Quaterniond
    {
        public double x, y, z, w;
        public Quaterniond(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        /// <summary>Unit quaternion of the same direction; a zero quaternion gives the identity.</summary>
        public Quaterniond normalized
        {
            get
            {
                double n = Math.Sqrt(x * x + y * y + z * z + w * w);
                return n > 0 ? new Quaterniond(x / n, y / n, z / n, w / n) : new Quaterniond(0, 0, 0, 1);
            }
        }
    }
}
