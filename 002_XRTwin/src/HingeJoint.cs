/*
 * Builds an inspector panel for hinge joints that edits the same properties on every selected
 * RigidBodyHandler at once. Initialize binds each editor to one handler property through a
 * strongly typed member reference. The bool editors also get a trailing callback that re-reads the
 * first handler and then either enables and fills the matching numeric editor or swaps between the
 * mimic and non-mimic groups. The weld toggle is bound separately by one of two initializers, and
 * the axis-pick toggle forwards its state to a callback the caller supplies.
 */
using GARTATRO.RuntimeEditor;
using System;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;
using Utils = Battlehub.Utils;

namespace XRTwin
{

	public class HingeJoint : PhysicsJoint
	{
		[SerializeField] private Vector3Editor m_center;
		[SerializeField] private Vector3Editor m_axis;
		[SerializeField] private Toggle m_pickAxis;
		/// <summary>
		/// Chooses which group below is visible; ShowMimic shows m_isMimic when on and m_isNotMimic
		/// when off.
		/// </summary>
		[SerializeField] private BoolEditor m_mimicOtherHingeJoint;

		[Header("Is Not Mimic Hinge Joint")]
		[SerializeField] private GameObject m_isNotMimic;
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

		[Header("Is Mimic Hinge Joint")]
		[SerializeField] private GameObject m_isMimic;
		[SerializeField] private ObjectEditor m_controllingHingeJoint;
		[SerializeField] private FloatEditor m_multiplicationFactor;
		[SerializeField] private FloatEditor m_offset;

		public override void OnDestroy()
		{
			// Drops the listeners added by SetCanPickCallback, and also any other listener
			// attached to this toggle's onValueChanged.
			m_pickAxis.onValueChanged.RemoveAllListeners();
		}

		public override void Initialize(RigidBodyHandler[] p_rigidBodyHandlers, RigidBodyHandler p_firstRigidBodyHandler, Action<object> p_focusOnClick)
		{
			// The trailing callback reads IsMimic from the first handler only, so with a mixed
			// selection the visible group follows that handler.
			m_mimicOtherHingeJoint.Init(p_rigidBodyHandlers,
								 p_rigidBodyHandlers,
								 Utils.Strong.MemberInfo<RigidBodyHandler, bool>((x) => x.IsMimic),
								 null,
								 null,
								 null,
								 null,
								 () =>
								 {
									 ShowMimic(p_firstRigidBodyHandler.IsMimic);
								 });

			m_center.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, Vector3>((p_rigidBodyEntity) => p_rigidBodyEntity.Center));
			m_axis.Init(p_rigidBodyHandlers,
				Utils.Strong.MemberInfo<RigidBodyHandler, Vector3>((p_rigidBodyEntity) => p_rigidBodyEntity.Axis));

			m_useAxisMinValue.Init(p_rigidBodyHandlers, p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, bool>((x) => x.UseAxisMinValue),
					 null,
					 null,
					 null,
					 null,
					 () =>
					 {
						 OnUseAxisMinValue(p_firstRigidBodyHandler.UseAxisMinValue, p_firstRigidBodyHandler.MinAxisValue);
					 });
			m_axisMinValue.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, float>((p_rigidBodyEntity) => p_rigidBodyEntity.MinAxisValue));
			// Starts the min-value editor in the state given by the first handler's flag, so it
			// matches the toggle before any change. The max editor below gets the same call, but
			// the damping and friction value editors are not given one here.
			m_axisMinValue.SetState(p_firstRigidBodyHandler.UseAxisMinValue);

			m_useAxisMaxValue.Init(p_rigidBodyHandlers, p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, bool>((x) => x.UseAxisMaxValue),
					 null,
					 null,
					 null,
					 null,
					 () =>
					 {
						 OnUseAxisMaxValue(p_firstRigidBodyHandler.UseAxisMaxValue, p_firstRigidBodyHandler.MaxAxisValue);
					 });
			m_axisMaxValue.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, float>((p_rigidBodyEntity) => p_rigidBodyEntity.MaxAxisValue));
			m_axisMaxValue.SetState(p_firstRigidBodyHandler.UseAxisMaxValue);

			m_initialAngle.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, float>((p_rigidBodyEntity) => p_rigidBodyEntity.InitialAngle));

			m_useRotationDamping.Init(p_rigidBodyHandlers, p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, bool>((x) => x.UseRotationDamping), null, "Rotation damping", null, null,
					 () =>
					 {
						 OnUseRotationDamping(p_firstRigidBodyHandler.UseRotationDamping, p_firstRigidBodyHandler.AxisDampingValue);
					 });

			m_rotationDampingValue.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, float>((p_rigidBodyEntity) => p_rigidBodyEntity.AxisDampingValue));

			m_useRotationFriction.Init(p_rigidBodyHandlers, p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, bool>((x) => x.UseFriction), null, "Rotation friction", null, null,
				() =>
				{
					OnUseRotationFriction(p_firstRigidBodyHandler.UseFriction, p_firstRigidBodyHandler.AxisFrictionValue);

				});

			m_rotationFrictionValue.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, float>((p_rigidBodyEntity) => p_rigidBodyEntity.AxisFrictionValue));

			// The controlling joint is held as a Transform, and p_focusOnClick is passed to this
			// editor alone.
			m_controllingHingeJoint.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, Transform>((p_x) => p_x.MimicControllingJoint), null, p_focusOnClick);

			m_multiplicationFactor.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, float>((p_x) => p_x.MultiplicationFactor));

			m_offset.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, float>((p_x) => p_x.Offset));

			m_center.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, Vector3>((p_x) => p_x.Center));
			m_axis.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, Vector3>((p_x) => p_x.Axis));

		}

		/// <summary>
		/// Each call adds another listener, so calling it twice invokes p_canPick twice per toggle
		/// change until OnDestroy clears them; the toggle is passed along with its new state.
		/// </summary>
		public void SetCanPickCallback(Action<Toggle, bool> p_canPick)
		{
			m_pickAxis.onValueChanged.AddListener((bool p_isOn) =>
			{
				p_canPick(m_pickAxis, p_isOn);
			});
		}

		/// <summary>
		/// Binds the shared m_welded editor to WeldAtStart, while InitWeldMode binds the same
		/// editor to IsWeld, so the caller picks one of the two meanings.
		/// </summary>
		public override void InitWeldAtStart(RigidBodyHandler[] p_rigidBodyHandlers)
		{
			m_welded.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, bool>((p_rigidBodyEntity) => p_rigidBodyEntity.WeldAtStart), "Welded");
		}

		public override void InitWeldMode(RigidBodyHandler[] p_rigidBodyHandlers)
		{
			m_welded.Init(p_rigidBodyHandlers, Utils.Strong.MemberInfo<RigidBodyHandler, bool>((p_rigidBodyEntity) => p_rigidBodyEntity.IsWeld), "Welded");
		}

		/// <summary>
		/// The two groups are always set to opposite states: for true, m_isMimic is shown and
		/// m_isNotMimic is hidden.
		/// </summary>
		public void ShowMimic(bool p_isMimic)
		{
			m_isMimic.SetActive(p_isMimic);
			m_isNotMimic.SetActive(!p_isMimic);
		}

		/// <summary>
		/// The editor's enabled state tracks the flag, and the value is pushed only when the flag
		/// is on, so turning the limit off leaves the old number in place. For example, (true, 30)
		/// enables the editor and shows 30, while (false, 30) only disables it.
		/// </summary>
		private void OnUseAxisMinValue(bool p_isUsed, float p_value)
		{
			this.m_axisMinValue.SetState(p_isUsed);
			if (p_isUsed)
			{
				m_axisMinValue.SetValue(p_value, -1);
			}
		}

		private void OnUseAxisMaxValue(bool p_isUsed, float p_value)
		{
			m_axisMaxValue.SetState(p_isUsed);
			if (p_isUsed)
			{
				m_axisMaxValue.SetValue(p_value, -1);
			}
		}

		/// <summary>
		/// Same pattern as the axis limits, applied to the damping value editor.
		/// </summary>
		private void OnUseRotationDamping(bool p_isUsed, float p_value)
		{
			m_rotationDampingValue.SetState(p_isUsed);
			if (p_isUsed)
			{
				m_rotationDampingValue.SetValue(p_value, -1);
			}
		}

		/// <summary>
		/// Same pattern again, applied to the friction value editor.
		/// </summary>
		private void OnUseRotationFriction(bool p_isUsed, float p_value)
		{
			this.m_rotationFrictionValue.SetState(p_isUsed);
			if (p_isUsed)
			{
				this.m_rotationFrictionValue.SetValue(p_value, -1);
			}
		}
	}
}
