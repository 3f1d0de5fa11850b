/*
 * Attaches maxVelocity and maxTorque values to a GameObject that must carry an XdeUnitJoint, at
 * most once.
 */
using UnityEngine;
using RalmeTor.Core;

namespace RalmeTor.Robots
{
    [RequireComponent(typeof(XdeUnitJoint))]
    [DisallowMultipleComponent]
    public class XdeUnitJointAdditionalParameters : MonoBehaviour
    {
        public double maxVelocity;
        public double maxTorque;
    }
}
