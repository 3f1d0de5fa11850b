/*
 * Binds the editor widgets of a prismatic joint panel to properties of one or more
 * RigidBodyHandler objects. Initialize hands every editor the same handler array and a member
 * selector, so each widget edits that member across all handlers. The callbacks passed to the
 * boolean editors re-read p_firstRigidBodyHandler to enable or fill their paired value editor, so
 * the panel's enabled state follows the first handler only. ShowMimic switches between the mimic
 * and non-mimic groups of widgets. The weld editor is bound separately through InitWeldAtStart or
 * InitWeldMode, and listeners added by SetCanPickCallback are removed in OnDestroy.
 */
using System;
using Battlehub.RTEditor;
using Battlehub.Utils;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using static Battlehub.Utils.Strong;

namespace XRTwin
{
    public class PrismaticJoint : PhysicsJoint
    {
        [SerializeField] private Vector3Editor m_axis;
        [SerializeField] private Toggle m_pickAxis;

        [SerializeField] private BoolEditor m_mimicOtherPrismaticJoint;
        /// <summary>
        /// Container activated by ShowMimic when the joint is not a mimic, holding the axis, limit,
        /// damping and friction widgets.
        /// </summary>
        [Header("Is Not Mimic Prismatic Joint")]
        [SerializeField] private GameObject m_isNotMimic;

        [SerializeField] private BoolEditor m_useAxisMinValue;
        [SerializeField] private FloatEditor m_axisMinValue;
        [SerializeField] private BoolEditor m_useAxisMaxValue;
        [SerializeField] private FloatEditor m_axisMaxValue;

        [SerializeField] private FloatEditor m_initialPosition;

        [SerializeField] private BoolEditor m_useTranslationDamping;
        [SerializeField] private FloatEditor m_translationDampingValue;

        [SerializeField] private BoolEditor m_useTranslationFriction;
        [SerializeField] private FloatEditor m_translationFrictionValue;

        [SerializeField] private BoolEditor m_welded;

        /// <summary>
        /// Container activated by ShowMimic when the joint is a mimic, holding the controlling
        /// joint, factor and offset widgets.
        /// </summary>
        [Header("Is Mimic Hinge Joint")]
        [SerializeField] private GameObject m_isMimic;

        [SerializeField] private ObjectEditor m_controllingPrismaticJoint;
        [SerializeField] private FloatEditor m_multiplicationFactor;
        [SerializeField] private FloatEditor m_offset;

        public override void OnDestroy()
        {
            // Removes every listener on the pick toggle, including all of those added through
            // SetCanPickCallback.
            m_pickAxis.onValueChanged.RemoveAllListeners();
        }

        public override void Initialize(RigidBodyHandler[] p_rigidBodyHandlers, RigidBodyHandler p_firstRigidBodyHandler, Action<object> p_focusOnClick)
        {
            // The trailing callback reads IsMimic from the first handler to decide which container
            // is visible.
            m_mimicOtherPrismaticJoint.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, bool>(p_x => p_x.IsMimic),
                null,
                null,
                null,
                null,
                () =>
                {
                    ShowMimic(p_firstRigidBodyHandler.IsMimic);
                }
            );

            // Sets the visible container once up front, so it matches the first handler before any
            // callback has run.
            ShowMimic(p_firstRigidBodyHandler.IsMimic);

            m_axis.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, Vector3>(p_rigidBodyEntity => p_rigidBodyEntity.Axis)
            );

            m_useAxisMinValue.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, bool>(p_x => p_x.UseAxisMinValue),
                null,
                null,
                null,
                null,
                () =>
                {
                    // Enables the min value editor from the first handler's flag and, only when
                    // enabled, shows its MinAxisValue.
                    OnUseAxisMinValue(p_firstRigidBodyHandler.UseAxisMinValue, p_firstRigidBodyHandler.MinAxisValue);
                }
            );

            m_axisMinValue.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, float>(p_rigidBodyEntity => p_rigidBodyEntity.MinAxisValue)
            );

            // Sets the min editor's enabled state from the first handler at startup, mirroring
            // what the callback does later; for example, UseAxisMinValue false leaves the editor
            // disabled.
            m_axisMinValue.SetState(p_firstRigidBodyHandler.UseAxisMinValue);

            m_useAxisMaxValue.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, bool>(p_x => p_x.UseAxisMaxValue),
                null,
                null,
                null,
                null,
                () =>
                {
                    OnUseAxisMaxValue(p_firstRigidBodyHandler.UseAxisMaxValue, p_firstRigidBodyHandler.MaxAxisValue);
                }
            );

            m_axisMaxValue.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, float>(p_rigidBodyEntity => p_rigidBodyEntity.MaxAxisValue)
            );

            // Same startup enable step for the max limit, read from the first handler's
            // UseAxisMaxValue.
            m_axisMaxValue.SetState(p_firstRigidBodyHandler.UseAxisMaxValue);

            // This editor edits each handler's InitialAngle member.
            m_initialPosition.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, float>(p_rigidBodyEntity => p_rigidBodyEntity.InitialAngle)
            );

            // This toggle and the value editor below are bound to UseRotationDamping and
            // AxisDampingValue on the handlers.
            m_useTranslationDamping.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, bool>(p_x => p_x.UseRotationDamping),
                null,
                null,
                null,
                null,
                () =>
                {
                    OnUseRotationDamping(p_firstRigidBodyHandler.UseRotationDamping, p_firstRigidBodyHandler.AxisDampingValue);
                }
            );

            // Unlike the min and max editors, no SetState call follows here, so this editor's
            // enabled state is only set when the damping callback runs.
            m_translationDampingValue.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, float>(p_x => p_x.AxisDampingValue)
            );

            m_useTranslationFriction.Init(
                p_rigidBodyHandlers,
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, bool>(p_x => p_x.UseFriction),
                null,
                null,
                null,
                null,
                () =>
                {
                    OnUseRotationFriction(p_firstRigidBodyHandler.UseFriction, p_firstRigidBodyHandler.AxisFrictionValue);
                }
            );

            m_translationFrictionValue.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, float>(p_x => p_x.AxisFrictionValue)
            );

            // Edits each handler's MimicControllingJoint transform; p_focusOnClick is passed along
            // so a click on the field can report the object to the caller.
            m_controllingPrismaticJoint.Init
                (
                    p_rigidBodyHandlers,
                    MemberInfo<RigidBodyHandler, Transform>(p_x => p_x.MimicControllingJoint),
                    null,
                    p_focusOnClick
                );

            m_multiplicationFactor.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, float>(p_x => p_x.MultiplicationFactor)
            );

            m_offset.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, float>(p_x => p_x.Offset)
            );
        }

        /// <summary>
        /// Each call adds one more listener, so the toggle ends up invoking every callback
        /// registered so far; the toggle itself is passed so the receiver knows which control
        /// changed.
        /// </summary>
        public void SetCanPickCallback(Action<Toggle, bool> p_canPick)
        {
            m_pickAxis.onValueChanged.AddListener((p_isOn) =>
            {
                p_canPick(m_pickAxis, p_isOn);
            });
        }

        /// <summary>
        /// Binds the weld editor to WeldAtStart; InitWeldMode binds the same m_welded editor to
        /// IsWeld instead.
        /// </summary>
        public override void InitWeldAtStart(RigidBodyHandler[] p_rigidBodyHandlers)
        {
            m_welded.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, bool>(p_rigidBodyEntity => p_rigidBodyEntity.WeldAtStart)
            );
        }

        public override void InitWeldMode(RigidBodyHandler[] p_rigidBodyHandlers)
        {
            m_welded.Init(
                p_rigidBodyHandlers,
                MemberInfo<RigidBodyHandler, bool>(p_rigidBodyEntity => p_rigidBodyEntity.IsWeld)
            );
        }

        /// <summary>
        /// Exactly one of the two containers is active at a time.
        /// </summary>
        public void ShowMimic(bool p_isMimic)
        {
            m_isMimic.SetActive(p_isMimic);
            m_isNotMimic.SetActive(!p_isMimic);
        }

        /// <summary>
        /// When p_isUsed is false the editor is disabled and no value is pushed, so it keeps
        /// whatever it displayed before; with true and 2.5, it is enabled and shows 2.5.
        /// </summary>
        private void OnUseAxisMinValue(bool p_isUsed, float p_value)
        {
            m_axisMinValue.SetState(p_isUsed);
            if (p_isUsed)
            {
                m_axisMinValue.SetValue(p_value);
            }
        }

        private void OnUseAxisMaxValue(bool p_isUsed, float p_value)
        {
            m_axisMaxValue.SetState(p_isUsed);
            if (p_isUsed)
            {
                m_axisMaxValue.SetValue(p_value);
            }
        }

        /// <summary>
        /// Same enable-then-fill pattern, applied to the damping value editor.
        /// </summary>
        private void OnUseRotationDamping(bool p_isUsed, float p_value)
        {
            m_translationDampingValue.SetState(p_isUsed);
            if (p_isUsed)
            {
                m_translationDampingValue.SetValue(p_value);
            }
        }

        /// <summary>
        /// Same pattern for the friction value editor, driven by the first handler's UseFriction
        /// and AxisFrictionValue.
        /// </summary>
        private void OnUseRotationFriction(bool p_isUsed, float p_value)
        {
            m_translationFrictionValue.SetState(p_isUsed);
            if (p_isUsed)
            {
                m_translationFrictionValue.SetValue(p_value);
            }
        }
    }
}
