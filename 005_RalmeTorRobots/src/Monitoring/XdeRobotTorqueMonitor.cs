/*
 * Abstract base for torque monitors; subclasses supply the robot and a settable current-torque
 * array.
 */
namespace RalmeTor.Robots.Monitoring {
	using UnityEngine;

	using Core;
	using Core.Component;

	using Robots.Component;

	[AddComponentMenu("XDE/Robots/Xde Robot Torque Monitor")]
	public abstract class XdeRobotTorqueMonitor : XdeBehaviour {
		public abstract XdeRobot Robot { get; }
		public abstract double[] CurrentTorque { get; set; }
	}
}
