/*
 * Free-joint inspector section that binds damping and weld editors to the selected rigid-body
 * handlers. The use-damping editor gets a callback that shows or hides both damping value groups
 * based on the first handler's setting. The weld editor is rebound through one of two entry
 * points, chosen by whether editing is restricted.
 */
using System;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin
{
    public class FreeJoint : PhysicsJoint
    {
        [SerializeField] BoolEditor m_useDamping;
        [SerializeField] GameObject m_rotationDampingWrapper;
        [SerializeField] FloatEditor m_rotationDampingValue;
        [SerializeField] GameObject m_translationDampingWrapper;
        [SerializeField] FloatEditor m_translationDampingValue;
        [SerializeField] BoolEditor m_welded;

        public override void Initialize(RigidBodyHandler[] p_rigidBodyHandlers, RigidBodyHandler p_firstRigidBodyHandler,
            Action<object> p_focusOnClick)
        {
            // The callback reads only the first handler, so with a mixed selection the wrappers
            // follow that handler's UseDamping value.
            m_useDamping.Init(p_rigidBodyHandlers, null, p_x => p_x.UseDamping, default,
                () => OnUseDampingFreeJoint(p_firstRigidBodyHandler));
            m_translationDampingValue.Init(p_rigidBodyHandlers,
                p_rigidBodyEntity => p_rigidBodyEntity.TranslationDampingValue);
            m_rotationDampingValue.Init(p_rigidBodyHandlers, p_rigidBodyEntity => p_rigidBodyEntity.RotationDampingValue);
        }

        void OnUseDampingFreeJoint(RigidBodyHandler p_rigidBodyHandler)
        {
            m_rotationDampingWrapper.SetActive(p_rigidBodyHandler.UseDamping);
            m_translationDampingWrapper.SetActive(p_rigidBodyHandler.UseDamping);
        }

        public override void InitWeldAtStart(RigidBodyHandler[] p_rigidBodyHandlers)
        {
            // Both weld entry points reuse the same editor and label, so whichever ran last
            // decides whether it shows WeldAtStart or IsWeld.
            m_welded.Init(p_rigidBodyHandlers, p_rigidBodyEntity => p_rigidBodyEntity.WeldAtStart, "Welded");
        }

        public override void InitWeldMode(RigidBodyHandler[] p_rigidBodyHandlers)
        {
            m_welded.Init(p_rigidBodyHandlers, p_rigidBodyEntity => p_rigidBodyEntity.IsWeld, "Welded");
        }
    }
}
