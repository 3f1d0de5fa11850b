/*
 * Base for joint inspector panels. Derived panels bind their editors in Initialize, while this
 * class forwards restricted-mode and theme changes to two ComponentBehaviour objects: one for the
 * panel and one for the weld section.
 */
using GARTATRO.RuntimeEditor;
using System;
using UnityEngine;
using XRTwin.Data;

namespace XRTwin
{

	public abstract class PhysicsJoint : MonoBehaviour
	{
		[Header("Physics Joint")]
		[SerializeField] private ComponentBehaviour m_componentBehaviour;
		[SerializeField] private ComponentBehaviour m_isWeldBehaviour;

		public abstract void Initialize(RigidBodyHandler[] p_rigidBodyHandlers, RigidBodyHandler p_firstRigidBodyHandler, Action<object> p_focusOnClick);

		/// <summary>
		/// Set this behaviour in restricted mode
		/// </summary>
		public void SetMode(bool p_restricted, Theme p_theme)
		{
			m_componentBehaviour.SetMode(p_restricted, p_theme);
		}

		public void SetWeldedMode(bool p_restricted, Theme p_theme)
		{
			m_isWeldBehaviour.SetMode(p_restricted, p_theme);
		}

		/// <summary>
		/// Empty by default, so joints without a weld option need not override it; HingeJoint
		/// overrides both weld initializers.
		/// </summary>
		public virtual void InitWeldAtStart(RigidBodyHandler[] p_rigidBodyHandlers)
		{
			
		}

		public virtual void InitWeldMode(RigidBodyHandler[] p_rigidBodyHandlers)
		{
			
		}

		/// <summary>
		/// Public and virtual so derived panels can release their UI listeners when Unity destroys
		/// the object.
		/// </summary>
		public virtual void OnDestroy()
		{

		}
	}
}
