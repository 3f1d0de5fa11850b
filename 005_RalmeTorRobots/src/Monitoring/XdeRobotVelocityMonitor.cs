/*
 * Scene behaviour that names the robot to watch and holds its joint velocities, filled by the
 * injected component on each read. It registers with that component when injection runs, and only
 * if it is enabled in the hierarchy at that moment.
 */
using Zenject;
namespace RalmeTor.Robots.Monitoring {
	using UnityEngine;

	using Core;
	using Core.Component;

	using Robots.Component;

	//---

	[AddComponentMenu("XDE/Robots/Xde Robot Velocity Monitor")]
	public class XdeRobotVelocityMonitor : XdeBehaviour {

		[Inject] private UCRobotVelocityMonitor m_component;

		public XdeRobot robot;

		[ReadOnly] [Tooltip("Velocity of the robot (degrees or meters/sec)")]
		public double[] currentVelocity;

		[Inject]
		private void Register()
		{
			if (EnabledInHierarchy(this))
				m_component.RegisterBehaviour(this);
		}

		public override IUnityComponent UnityComponent { get { return m_component; } }

		public void OnEnable()
		{

		}

		private void Reset()
		{
			// Defaults to the robot on the same GameObject, or null if there is none.
			robot = GetComponent<XdeRobot>();
		}

	}
}
