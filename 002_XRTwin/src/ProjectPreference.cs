/*
 * MonoBehaviour holding an inspector-set list of GameObjects and the current project type, which
 * can be restored from PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XRTwin
{
	public class ProjectPreference : MonoBehaviour
	{
		[SerializeField] private List<GameObject> m_gameObjectsToHideUnide;
		

		public List<GameObject> GameObjectsToHideUnide
		{
			get { return m_gameObjectsToHideUnide; }
		}

		public enum Projects { XRTwin, Robotics }
		public Projects m_project = Projects.XRTwin;

		private void LoadProjectPreference()
		{
			// Defaults to XRTwin when no "Project" key exists. The stored string must match an
			// enum member name, or Enum.Parse throws.
			string t_name = PlayerPrefs.GetString("Project", Projects.XRTwin.ToString());
			m_project = (Projects)Enum.Parse(typeof(Projects), t_name);

		}
	}
}
