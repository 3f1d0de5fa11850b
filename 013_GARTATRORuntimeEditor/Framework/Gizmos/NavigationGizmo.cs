using System;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Turns the camera from one rotation to another in p_time seconds.</summary>
    public delegate void GoToRotation(Quaternion p_from, Quaternion p_to, float p_time, Action p_onCompleted);

    /// <summary>
    /// The viewport's orientation gizmo: the navigation sets GoTo (turns the camera to an axis) and
    /// SetOrthographicMode (its projection button) for it.
    /// </summary>
    public class NavigationGizmo : MonoBehaviour
    {
        public GoToRotation GoTo;
        public Action<bool> SetOrthographicMode;
    }
}
