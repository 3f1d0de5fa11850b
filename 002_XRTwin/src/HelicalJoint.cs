/*
 * Builds the inspector panel for a helical joint by tying editor widgets to the properties of one
 * or more RigidBodyHandler objects. Initialize gives each editor the handler array and a typed
 * member reference. The four on/off flags (axis minimum, axis maximum, rotation damping, friction)
 * each get a callback that enables or disables their paired value editor from the first handler's
 * current state. The weld editor is bound separately by one of two methods, and the axis-picking
 * toggle is forwarded to an outside callback until OnDestroy clears it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

using Battlehub.Utils;

using GARTATRO.RuntimeEditor;

using XRTwin.Data;

using Object = System.Object;

namespace XRTwin
{
    public class HelicalJoint : PhysicsJoint
    {
        #region FIELDS

        /// <summary>
        /// Value editors that are driven by a BoolEditor flag only show as enabled while that flag
        /// is set on the first handler.
        /// </summary>
        [SerializeField] private Vector3Editor m_center;
        [SerializeField] private Vector3Editor m_axis;
        /// <summary>
        /// A plain Unity toggle rather than a property editor; its state reaches other code only
        /// through the listener added in SetCanPickCallback.
        /// </summary>
        [SerializeField] private Toggle m_pickAxis;
        [SerializeField] private FloatEditor m_screwThread;
        [SerializeField] private BoolEditor m_useAxisMinValue;
        [SerializeField] private FloatEditor m_axisMinValue;
        [SerializeField] private BoolEditor m_useAxisMaxValue;
        [SerializeField] private FloatEditor m_axisMaxValue;
        [SerializeField] private FloatEditor m_initialAngle;
        [SerializeField] private BoolEditor m_useRotationDamping;
        [SerializeField] private FloatEditor m_rotationDampingValue;
        [SerializeField] private BoolEditor m_useRotationFriction;
        [SerializeField] private FloatEditor m_rotationFrictionValue;
        [SerializeField] private BoolEditor m_welded;

        #endregion

        #region METHODS

         public override void OnDestroy()
        {
            // Drops every listener, including any added by repeated SetCanPickCallback calls.
            m_pickAxis.onValueChanged.RemoveAllListeners();
         }

        public override void Initialize(
            RigidBodyHandler[] p_rigidBodyHandlers,
            RigidBodyHandler p_firstRigidBodyHandler,
            Action<Object> p_focusOnClick)
        {
            //Center
            m_center.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_rigidBodyEntity) => p_rigidBodyEntity.Center));

            //Axis
            m_axis.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_rigidBodyEntity) => p_rigidBodyEntity.Axis));

            //Screw thread
            m_screwThread.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_x) => p_x.ScrewValue));

            // The lambda reads p_firstRigidBodyHandler when it runs, not when it is created, so it
            // sees the current flag and value. With several handlers selected, only the first
            // decides whether the minimum editor is enabled.
            m_useAxisMinValue.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                Strong.MemberInfo((RigidBodyHandler p_x) => p_x.UseAxisMinValue),
                null,
                null,
                null,
                null,
                () =>
                    OnUseAxisMinValue(
                        p_firstRigidBodyHandler.UseAxisMinValue,
                        p_firstRigidBodyHandler.MinAxisValue));

            m_axisMinValue.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_rigidBodyEntity) => p_rigidBodyEntity.MinAxisValue));
            // Sets the minimum editor's enabled state once at setup, so it matches the flag before
            // any toggle callback has run.
            m_axisMinValue.SetState(p_firstRigidBodyHandler.UseAxisMinValue);

            m_useAxisMaxValue.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                Strong.MemberInfo((RigidBodyHandler p_x) => p_x.UseAxisMaxValue),
                null,
                null,
                null,
                null,
                () =>
                    OnUseAxisMaxValue(
                        p_firstRigidBodyHandler.UseAxisMaxValue,
                        p_firstRigidBodyHandler.MaxAxisValue)
            );

            m_axisMaxValue.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_rigidBodyEntity) => p_rigidBodyEntity.MaxAxisValue));

            // Same setup-time enabling as the minimum editor. The damping and friction editors
            // below get no such call here.
            m_axisMaxValue.SetState(p_firstRigidBodyHandler.UseAxisMaxValue);

            m_initialAngle.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_rigidBodyEntity) => p_rigidBodyEntity.InitialAngle));

            m_useRotationDamping.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                Strong.MemberInfo((RigidBodyHandler p_x) => p_x.UseRotationDamping),
                null,
                null,
                null,
                null,
                () =>
                    OnUseRotationDamping(
                        p_firstRigidBodyHandler.UseRotationDamping,
                        p_firstRigidBodyHandler.AxisDampingValue)
            );

            m_rotationDampingValue.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_x) => p_x.AxisDampingValue));

            m_useRotationFriction.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                Strong.MemberInfo((RigidBodyHandler p_x) => p_x.UseFriction),
                null,
                null,
                null,
                null,
                () =>
                    OnUseRotationFriction(
                        p_firstRigidBodyHandler.UseFriction,
                        p_firstRigidBodyHandler.AxisFrictionValue)
            );

            m_rotationFrictionValue.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_x) => p_x.AxisFrictionValue));
        }

        public void SetCanPickCallback(Action<Toggle, bool> p_canPick)
        {
            // Each call adds another listener, so calling this twice makes every toggle change
            // invoke both callbacks.
            m_pickAxis.onValueChanged.AddListener(p_isOn =>
            {
                // Passes the toggle itself along with its new state, so the receiver can tell
                // which control asked to start or stop picking.
                p_canPick.Invoke(m_pickAxis, p_isOn);
            });
        }

        public override void InitWeldAtStart(RigidBodyHandler[] p_rigidBodyHandlers)
        {
            // Uses the same m_welded editor as InitWeldMode. Here it is bound to WeldAtStart;
            // InitWeldMode binds it to IsWeld.
            m_welded.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_rigidBodyEntity) => p_rigidBodyEntity.WeldAtStart));
        }

        public override void InitWeldMode(RigidBodyHandler[] p_rigidBodyHandlers)
        {
            m_welded.Init(p_rigidBodyHandlers, Strong.MemberInfo((RigidBodyHandler p_rigidBodyEntity) => p_rigidBodyEntity.IsWeld));
        }

        private void OnUseAxisMinValue(bool p_isUsed, float p_value)
        {
            // The enabled state always follows the flag. A value is written only when the flag is
            // on, so a disabled editor keeps whatever it last showed. Example: with
            // UseAxisMinValue true and MinAxisValue 0.5, the editor is enabled and set to 0.5.
            m_axisMinValue.SetState(p_isUsed);

            if (p_isUsed)
                m_axisMinValue.SetValue(p_value, -1);
        }

        private void OnUseAxisMaxValue(bool p_isUsed, float p_value)
        {
            // Mirrors OnUseAxisMinValue for the upper axis limit.
            m_axisMaxValue.SetState(p_isUsed);

            if (p_isUsed)
                m_axisMaxValue.SetValue(p_value, -1);
        }

        private void OnUseRotationDamping(bool p_isUsed, float p_value)
        {
            // Same enable-then-fill pattern, applied to the damping amount.
            m_rotationDampingValue.SetState(p_isUsed);

            if (p_isUsed)
                m_rotationDampingValue.SetValue(p_value, -1);
        }

        private void OnUseRotationFriction(bool p_isUsed, float p_value)
        {
            // Same pattern for the friction amount, which is stored as AxisFrictionValue on the
            // handler.
            m_rotationFrictionValue.SetState(p_isUsed);

            if (p_isUsed)
                m_rotationFrictionValue.SetValue(p_value, -1);
        }

        #endregion
    }
}
