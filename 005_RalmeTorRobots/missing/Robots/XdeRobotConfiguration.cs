using UnityEngine;

// Studio's callers (ManipulatorManager, ManipulationPopup, XdeRobotsSerializer) share no import but
// RalmeTor.Studio, so the type lives in that namespace.
namespace RalmeTor.Studio
{
    /// <summary>
    /// A robot set up to be driven by a manipulator: the target it follows and the coupling gains
    /// (translation/rotation stiffness kt, kr and damping bt, br) and factors a haptic arm driving
    /// it takes on.
    /// </summary>
    [AddComponentMenu("XDE/Robots/Xde Robot Configuration")]
    public class XdeRobotConfiguration : MonoBehaviour
    {
        public Transform target;
        public double kt = 1000;
        public double kr = 10;
        public double bt = 10;
        public double br = 0.1;
        public double forceFactor = 1;
        public double speedFactor = 1;
    }
}
