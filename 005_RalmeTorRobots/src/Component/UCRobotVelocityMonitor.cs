/*
 * Reads a robot's joint velocities from the engine and exposes them on the monitor behaviour in
 * user units. Configure links the engine component to the robot and takes that robot's joint
 * scales. Each Read fetches the raw velocities and scales each one into currentVelocity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace RalmeTor.Robots.Component {

	using UnityEngine;

	using Core;
	using Core.Component;

	using Robots.Monitoring;

	//---

	// Internal XDE class
	internal class UCRobotVelocityMonitor : UnityComponent<xde.client.robots.RobotVelocityMonitor, XdeRobotVelocityMonitor> {
		private xde_types.vector_double velocity = new xde_types.vector_double();
		/// <summary>
		/// Stays empty if Configure found no enabled robot.
		/// </summary>
		private List<double> jointScales = new List<double>();

		//---

		public override void Configure()
		{
			if (XdeBehaviour.EnabledInHierarchy(m_behaviour.robot))
			{
				m_icc.robot = m_behaviour.robot.Component;
				jointScales = (m_behaviour.robot.UnityComponent as UCRobot).JointScales;
			}
			else
			{
				Debug.LogError("[" + m_behaviour.name + "] RobotVelocityMonitor does no refer to a valid robot", m_behaviour);
			}
		}

		/// <summary>
		/// Output length follows the incoming vector, not the scales, so jointScales needs at least
		/// that many entries. Raw 0.1 with scale 10 gives 1.0.
		/// </summary>
		private void Convert(xde_types.vector_double inData, ref double[] outData)
		{
			if (outData == null || outData.Length != inData.data.Count)
				outData = new double[inData.data.Count];
			for (int i = 0; i < inData.data.Count; i++)
				outData[i] = (inData.data[i] * jointScales[i]);
		}

		//---

		public override void Read()
		{
			// Here we can check if the behaviour is active
			if (!XdeBehaviour.EnabledInHierarchy(m_behaviour))
				return;

			// Refills the reused buffer in place.
			m_icc.read_velocity(ref velocity);
			Convert(velocity, ref m_behaviour.currentVelocity);
		}
	}
}
