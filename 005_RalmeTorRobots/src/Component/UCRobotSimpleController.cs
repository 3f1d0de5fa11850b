/*
 * Links an engine controller to a core robot and, only when they are enabled, to a gripper and a
 * gripper controller. It then offers async calls to swap either one, lock or unlock the gripper,
 * and start or stop the controller. Each call reaches the engine only once its component exists;
 * before that the methods return a local fallback.
 */
using System;

namespace RalmeTor.Robots.Component {
	using UnityEngine;

	using Core;
	using Core.Component;

	// Internal XDE class
	internal class UCRobotSimpleController : UnityComponent<xde.client.robots.RobotSimpleController, XdeRobotSimpleController> {

		public override void Configure()
		{
			m_icc.core = m_behaviour.core.Component;

			// A disabled gripper or controller is left unset rather than linked.
			if (XdeBehaviour.EnabledInHierarchy(m_behaviour.gripper))
				m_icc.gripper = m_behaviour.gripper.Component;
			if (XdeBehaviour.EnabledInHierarchy(m_behaviour.gripperController))
				m_icc.gripper_controller = m_behaviour.gripperController.Component;

			m_icc.p_connect_at_startup = m_behaviour.connectAtStartup;
		}

		//---

		public async System.Threading.Tasks.Task<bool> SetGripper(XdeRobot gripper)
		{
			if (m_icc != null)
			{
                // With an engine component, a null or disabled gripper, or one with no component,
                // is rejected with false before anything is sent.
                if (!(XdeBehaviour.EnabledInHierarchy(gripper) && gripper.Component != null))
                {
                    Debug.LogError("[" + m_behaviour.name + "] XdeRobotSimpleController : The assigned gripper " +
                        (gripper == null ? " is null" : " is disabled"), m_behaviour);
                    return false;
                }

				// The engine gets the gripper's id and decides the result.
				return await m_icc.call_set_gripperAsync(gripper.Component.getId());
			}

            // With no engine component nothing is sent; the result only reports whether the
            // gripper is enabled.
            bool gripperEnabled = XdeBehaviour.EnabledInHierarchy(gripper);
            if (!gripperEnabled)
            {
                Debug.LogError("[" + m_behaviour.name + "] XdeRobotSimpleController : The assigned gripper is null", m_behaviour);
            }
			return gripperEnabled;
		}

		//---

		public async System.Threading.Tasks.Task<bool> SetGripperController(XdeGripperController gc)
		{
			if (m_icc != null)
			{
				// An unusable controller is not rejected; -1 is sent in place of an id.
				bool controllerUsable = XdeBehaviour.EnabledInHierarchy(gc) && gc.Component != null;
				return await m_icc.call_set_gripper_controllerAsync(controllerUsable ? gc.Component.getId() : -1);
			}
            
			// With no engine component, only reports whether the controller is enabled.
			return XdeBehaviour.EnabledInHierarchy(gc);
		}

		//---

        public async System.Threading.Tasks.Task<bool> UnlockGripper()
        {
            // False when there is no engine component; otherwise the engine's answer.
            bool res = m_icc != null;
            if (res)
            {
                res = await m_icc.call_unlock_gripperAsync();
            }
            return res;
        }

        public async System.Threading.Tasks.Task<bool> LockGripper()
        {
            bool res = m_icc != null;
            if (res)
            {
                res = await m_icc.call_lock_gripperAsync();
            }
            return res;
        }

        public async System.Threading.Tasks.Task<bool> StartController()
		{
			bool res = m_icc != null;
            if (res)
            {
                res = await m_icc.call_startAsync();
            }
            return res;
		}

		public async System.Threading.Tasks.Task<bool> StopController()
		{
			// Unlike StartController, this returns true when there is no engine component;
			// otherwise it returns the engine's answer.
			bool res = m_icc == null;
			if (!res)
			{
                res = await m_icc.call_stopAsync();
            }
            return res;
		}
	}
}
