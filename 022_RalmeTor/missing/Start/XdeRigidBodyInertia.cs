using cysario.unity.utils;

namespace RalmeTor.Core
{
    /// <summary>The body's moment of inertia as the Studio edits it (RigidBodyManager, RigidBodyPopup):
    /// the principal axes and the symmetric inertia matrix.</summary>
    public partial class XdeRigidBody
    {
        public Matrix3 inertiaAxes = Matrix3.identity();
        public Matrix3s inertiaMatrix;
    }
}
