/*
 * Drives a per-joint PD controller for one robot. Configure records one scale per reducible hinge
 * or prismatic joint. It copies the behaviour's gains and enable flags into the engine parameters
 * and fills the desired-state buffers with zeros, one per scale. Each Write then refreshes those
 * buffers from the behaviour, divided by the scales, and sends them. SetGains and EnableControl
 * push runtime changes asynchronously.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace RalmeTor.Robots.Component {

	using UnityEngine;

	using Core;
	using Core.Component;

	//---

	internal class UCRobotPDController : UnityComponent<xde.client.robots.RobotPDController, XdeRobotPDController> {
		/// <summary>
		/// Reused on every Write rather than rebuilt; their length is fixed in Configure.
		/// </summary>
		private xde_types.vector_double desired_state = new xde_types.vector_double();
		private xde_types.vector_double desired_velocity = new xde_types.vector_double();

		/// <summary>
		/// Index i is the i-th reducible hinge or prismatic joint in robotBodies order, matching
		/// index i of the desired arrays.
		/// </summary>
		private System.Collections.Generic.List<double> scales = new System.Collections.Generic.List<double>();

        /// <summary>
        /// True once the engine component exists.
        /// </summary>
        public bool Created
        {
            get { return m_icc != null; }
        }

		//---

		public override void Configure()
		{
			scales = new System.Collections.Generic.List<double>();

			XdeRobot rob = m_behaviour.robot;
			for (int i = 0; i < rob.robotBodies.Length; ++i)
			{
				XdeJoint j = rob.robotBodies[i].body.GetComponent<XdeJoint>();
                // Bodies with no joint, or whose joint cannot be reduced, get no scale entry.
                if (j == null || !j.CanBeReduced)
					continue;

				XdeHingeJoint hj = j as XdeHingeJoint;
				if (hj != null)
				{
					scales.Add(hj.Scale);
					continue;
				}

				// Joints that are neither hinge nor prismatic also fall through without an entry.
				XdePrismaticJoint pj = j as XdePrismaticJoint;
				if (pj != null)
				{
					scales.Add(pj.Scale);
					continue;
				}
			}

			m_icc.robot = rob.Component;

			m_icc.p_derived_gain = new xde_types.vector_double();
			m_icc.p_derived_gain.data = new XSMList<double>(m_behaviour.derivedGain.Length);
			for (int i = 0; i < m_behaviour.derivedGain.Length; ++i)
				m_icc.p_derived_gain.data.Add(m_behaviour.derivedGain[i]);

			m_icc.p_proportional_gain = new xde_types.vector_double();
			m_icc.p_proportional_gain.data = new XSMList<double>(m_behaviour.proportionalGain.Length);
			for (int i = 0; i < m_behaviour.proportionalGain.Length; ++i)
				m_icc.p_proportional_gain.data.Add(m_behaviour.proportionalGain[i]);
			m_icc.p_enable_at_start = new xde_types.vector_bool();
			m_icc.p_enable_at_start.data = new XSMList<bool>(m_behaviour.enableOnStart.Length);
			for (int i = 0; i < m_behaviour.enableOnStart.Length; ++i)
				m_icc.p_enable_at_start.data.Add(m_behaviour.enableOnStart[i]);

			// Filled with zeros so that Write can assign by index; indexing an empty list would
			// throw.
			desired_state.data = new XSMList<double>(scales.Count);
			desired_velocity.data = new XSMList<double>(scales.Count);

			for (int i = 0; i < scales.Count; ++i)
			{
				desired_state.data.Add(0);
				desired_velocity.data.Add(0);
			}
		}



		/// <summary>
		/// Overwrites the configured gains in place: passing 3 values to a 6-joint list changes
		/// only the first 3, and longer arrays than configured throw.
		/// </summary>
		public async System.Threading.Tasks.Task SetGains(double[] proportionalGain, double[] derivedGain)
		{
			for (int i = 0; i < proportionalGain.Length; ++i) m_icc.p_proportional_gain.data[i] = proportionalGain[i];
			for (int i = 0; i < derivedGain.Length; ++i)      m_icc.p_derived_gain.data[i]      = derivedGain[i];

            // Sends the whole gain vectors, including entries not touched above.
            await m_icc.call_set_gainsAsync(m_icc.p_proportional_gain, m_icc.p_derived_gain);
		}

		//---

		public override void Write()
		{
			// Skipped until the engine component exists.
			if (m_icc == null)
				return;

			// Desired values are divided by the scales (degrees to radians), as for a move.
			// desiredPosition and desiredVelocity need at least scales.Count entries.
			for (int i = 0; i < scales.Count; ++i)
				desired_state.data[i] = m_behaviour.desiredPosition[i] / scales[i];
			for (int i = 0; i < scales.Count; ++i)
				desired_velocity.data[i] = m_behaviour.desiredVelocity[i] / scales[i];

			m_icc.write_desired_state(desired_state, false);
			m_icc.write_desired_velocity(desired_velocity, false);
		}

		/// <summary>
		/// Builds a new vector each call, as long as value; nothing is sent without an engine
		/// component.
		/// </summary>
		public async System.Threading.Tasks.Task EnableControl(bool[] value)
		{
			if (m_icc != null)
			{
				xde_types.vector_bool v = new xde_types.vector_bool();
				v.data = new XSMList<bool>(value.Length);
				for (int i = 0; i < value.Length; i++)
				{
					v.data.Add(value[i]);
				}

				await m_icc.call_enableAsync(v);
			}
		}
	}
}
