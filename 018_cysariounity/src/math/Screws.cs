using System.Globalization;
using UnityEngine;

namespace cysario.unity.math
{
    /// <summary>A velocity screw: angular velocity then linear velocity.</summary>
    public struct Twist
    {
        public Vector3 angularVelocity;
        public Vector3 linearVelocity;

        public Twist(Vector3 angularVelocity, Vector3 linearVelocity)
        {
            this.angularVelocity = angularVelocity;
            this.linearVelocity = linearVelocity;
        }

        public Twist(float rx, float ry, float rz, float vx, float vy, float vz)
            : this(new Vector3(rx, ry, rz), new Vector3(vx, vy, vz)) { }

        /// <summary>The six numbers, angular then linear, as the Studio shows velocities (F3); spaces, not commas, part them, so a CSV cell holds them.</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F3} {1:F3} {2:F3}) ({3:F3} {4:F3} {5:F3})",
            angularVelocity.x, angularVelocity.y, angularVelocity.z, linearVelocity.x, linearVelocity.y, linearVelocity.z);
    }

    /// <summary>Double-precision velocity screw: angular velocity then linear velocity.</summary>
    public struct Twistd
    {
        public Vector3d angularVelocity;
        public Vector3d linearVelocity;
    }

    /// <summary>A force screw: torque then force.</summary>
    public struct Wrench
    {
        public Vector3 torque;
        public Vector3 force;

        public Wrench(Vector3 torque, Vector3 force)
        {
            this.torque = torque;
            this.force = force;
        }

        public Wrench(float tx, float ty, float tz, float fx, float fy, float fz)
            : this(new Vector3(tx, ty, tz), new Vector3(fx, fy, fz)) { }
    }

    /// <summary>Double-precision force screw: torque then force.</summary>
    public struct Wrenchd
    {
        public Vector3d torque;
        public Vector3d force;
    }
}
