/*
 * Passes joint-space move commands for a group of robots to the engine. Configure sends the engine
 * the robots that are enabled in the hierarchy and gathers their joint scales in the same order.
 * The move methods divide each target by its joint's scale and then await the engine call. Read
 * copies the engine's moving flag every cycle. Configure must run before any move call, because
 * the scale list and the cached scene are only set there.
 */
using System;
using System.Collections.Generic;

namespace RalmeTor.Robots.Component {
	using UnityEngine;

	using Core;
	using Core.Component;

	// Internal XDE class
	internal class UCRobotMove : UnityComponent<xde.client.robots.RobotMove, XdeRobotMove> {

		/// <summary>
		/// Cached in Configure; only the duration-based move reads it, for the time step.
		/// </summary>
		private XdeScene scene;

		/// <summary>
		/// Overwritten from the engine on each Read and cleared on Destroy, so pollers see false
		/// after teardown.
		/// </summary>
		public bool moving;

		/// <summary>
		/// Holds the scale of every joint of every enabled robot in m_behaviour.robots, concatenated in
		/// list order, so index i of a move target maps to one joint.
		/// </summary>
		private System.Collections.Generic.List<double> jointScales;

		//---

		public override void Configure()
		{
			scene = XdeScene.Instance;
			// A fresh list replaces any earlier one, so configuring again does not add the robots
			// twice.
			m_icc.robots = new System.Collections.Generic.List<xde.client.robots.Robot>();

			foreach (XdeRobot r in m_behaviour.robots)
				if (XdeBehaviour.EnabledInHierarchy(r))
					m_icc.robots.Add(r.Component);

			jointScales = new List<double>();
			// Only the robots sent to the engine, so index i of a target maps to their joint i.
			foreach (XdeRobot rob in m_behaviour.robots)
			{
				if (XdeBehaviour.EnabledInHierarchy(rob))
				jointScales.AddRange((rob.UnityComponent as UCRobot).JointScales);
			}

			// Only a warning is logged; the trajectory reference is otherwise ignored.
			if (m_behaviour.trajectory != null)
			{
                Debug.LogWarning("[" + m_behaviour.name + "] The trajectory component is now useless and can be removed", m_behaviour);
			}
		}

		//---

		public override void Destroy()
		{
            moving = false;
		}

		//---

		public override void Read()
		{
            // Passed by ref so the engine writes straight into the field.
            m_icc.read_moving(ref moving);
		}

		//---

		public async System.Threading.Tasks.Task<int> MoveJointAsync(double[] pos, double timing)
		{
			if (m_icc != null)
			{
				// Durations shorter than one simulation step are raised to it, e.g. timeStep 0.01
				// and timing 0.004 give 0.01.
				if (timing < scene.timeStep)
					timing = scene.timeStep;

                xde_types.vector_double q = new xde_types.vector_double();
                q.data = new XSMList<double>(pos.Length);
                // pos must not be longer than jointScales, or the indexing throws; with scale 2, a
                // target of 10 is sent as 5.
                for (int i = 0; i < pos.Length; ++i)
                {
                    q.data.Add(pos[i] / jointScales[i]);
                }

                // The engine's integer result is passed back unchanged.
                return await m_icc.call_moveJ_durationAsync(q, timing);
			}

			// -1 means no engine component exists yet and nothing was sent.
			return -1;
		}

        /// <summary>
        /// Velocity-profile variant: no duration clamp, acc and vel are forwarded unscaled, same -1
        /// when there is no engine component.
        /// </summary>
        public async System.Threading.Tasks.Task<int> MoveJointAsync(double[] pos, double acc, double vel)
        {
            if (m_icc != null)
            {
                xde_types.vector_double q = new xde_types.vector_double();
                q.data = new XSMList<double>(pos.Length);
                for (int i = 0; i < pos.Length; ++i)
                {
                    q.data.Add(pos[i] / jointScales[i]);
                }

                return await m_icc.call_moveJ_velocityAsync(q, acc, vel);
            }

            return -1;
        }

        /// <summary>
        /// Does nothing until the engine component exists.
        /// </summary>
        public async System.Threading.Tasks.Task AbortMotionAsync()
        {
            if (m_icc != null)
            {
                await m_icc.call_abort_motionAsync();
            }
        }

    }

}
