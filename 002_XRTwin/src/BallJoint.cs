/*
 * Ball-joint inspector section that binds a center vector editor and a rotation damping editor to
 * the selected rigid-body handlers, and passes changes of its pick-axis toggle to a callback from
 * the owning panel.
 */
using System;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin
{
    public class BallJoint : PhysicsJoint
    {
        [Header("Ball Joint")] [SerializeField]
        Vector3Editor m_center;

        [SerializeField] FloatEditor m_rotationDampingValue;
        [SerializeField] Toggle m_pickAxis;

        public override void OnDestroy()
        {
            m_pickAxis.onValueChanged.RemoveAllListeners();
        }

        public override void Initialize(RigidBodyHandler[] p_rigidBodyHandlers, RigidBodyHandler p_firstRigidBodyHandler,
            Action<object> p_focusOnClick)
        {
            m_center.Init(p_rigidBodyHandlers, p_rigidBodyEntity => p_rigidBodyEntity.Center);
            m_rotationDampingValue.Init(p_rigidBodyHandlers, p_x => p_x.RotationDampingValue);
        }

        public void SetCanPickCallback(Action<Toggle, bool> p_canPick)
        {
            // The toggle is passed along with its state, so the owner can remember which toggle
            // started picking and switch it off later.
            m_pickAxis.onValueChanged.AddListener(p_isOn => { p_canPick.Invoke(m_pickAxis, p_isOn); });
        }
    }
}
