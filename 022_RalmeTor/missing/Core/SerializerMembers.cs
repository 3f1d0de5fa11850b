// Members of RalmeTor.Core that the Studio's scene serializers use.
using cysario.unity.utils;

namespace RalmeTor.Core.Utils
{
    /// <summary>Where the xsm_studio*.dll plugin assemblies are looked for (the engine's plugin folder).</summary>
    public static class Assemblies
    {
        public static string Path => Plugins.Path;
    }
}

namespace RalmeTor.Core
{
    public partial class XdeRigidBody
    {
        /// <summary>Principal axes of the custom inertia (rows), used with momentsOfInertia.</summary>
        public Matrix3 inertiaAxes = Matrix3.identity();
        /// <summary>Full inertia matrix, used instead of axes and moments when defineFullInertiaMatrix is set.</summary>
        public Matrix3s inertiaMatrix = new Matrix3s();
    }
}
