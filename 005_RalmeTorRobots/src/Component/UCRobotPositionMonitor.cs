/*
 * Reads a robot's joint positions from the engine and exposes them on the monitor behaviour in
 * user units. Configure links the engine component to the robot and takes that robot's joint
 * scales. Each Read fetches the raw positions and multiplies each one by its scale into
 * currentPosition.
 */
using System;
using System.Collections.Generic;
namespace RalmeTor.Robots.Component {
	using UnityEngine;

	using Core;
	using Core.Component;

	using Robots.Monitoring;

	//---

	internal class UCRobotPositionMonitor : UnityComponent<xde.client.robots.RobotPositionMonitor, XdeRobotPositionMonitor> {
		private xde_types.vector_double state = new xde_types.vector_double();
		/// <summary>
		/// Stays empty if Configure found no enabled robot, so Convert then yields a zero-length
		/// array.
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
				Debug.LogError("[" + m_behaviour.name + "] RobotPositionMonitor does no refer to a valid robot", m_behaviour);
			}
		}

		/// <summary>
		/// Output length follows the scale count, and an array of the right length is reused;
		/// inData needs at least that many entries. Raw 0.5 with scale 2 gives 1.0.
		/// </summary>
		private void Convert(xde_types.vector_double inData, ref double[] outData)
		{
			int n = jointScales.Count;
			if (outData == null || outData.Length != n)
				outData = new double[n];
			for (int i = 0; i < n; i++)
				outData[i] = (inData.data[i] * jointScales[i]);
		}

		//---

		public override void Read()
		{
			// Here we can check if the behaviour is active
			if (!XdeBehaviour.EnabledInHierarchy(m_behaviour))
				return;

			// Refills the reused buffer in place.
			m_icc.read_position(ref state);
			Convert(state, ref m_behaviour.currentPosition);
		}
	}
}
