using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;
using System.Text;
using RalmeTor.Core.UI;


namespace RalmeTor.Studio.Device
{
	[AddComponentMenu("XDE/Device/SteamVR Matcher")]
	public class SteamVRMatcher : MonoBehaviour
	{

		// ========
		// Internal classes
		// ========

		public enum SteamVRButton
		{
			/// <summary>
			/// The numeric values are used as indices into the buttons list, so they must stay
			/// contiguous from 0.
			/// </summary>
			Trigger = 0,
			Touchpad = 1,
			Grip = 2,
			DpadUp = 3,
			DpadDown = 4,
			DpadLeft = 5,
			DpadRight = 6,
		}

		public enum SteamVRButtonState
		{
			Down = 0,			// Was pressed down
			Pressed = 1,		// Was pressed
			Up = 2,				// Was released
			Released = 3,		// Was released
			Error = 4,
		}

		[System.Serializable]
		public class SteamVRCallback
		{
			[SerializeField]
			public RalmeTor.Core.UI.MethodCaller cbMatch; //!< MethodCaller provoked when keycode and eventcode match.
			public SteamVRButton buttonCode; //!< Steam VR button code sent from the device.
			public SteamVRButtonState eventCode; //!< Event sent from the device.

			public override string ToString()
			{
				return buttonCode.ToString() + "\t" + cbMatch.ToString();
			}
		}

		// ========
		// Public attributes
		// ========

		[HideInInspector][Tooltip("Name of the section in the help (optional)")]
		public string title;				//!< Name of the section in the help (optional).
		[HideInInspector]
		public SteamVRCallback[] m_callbacks;		//!< Array containing the callback functions. Use to add capabilities such as stop simulation upon Trigger, etc...

		[HideInInspector]
		public List<SteamVRButtonState> buttons = new List<SteamVRButtonState>();

		private float axisThreshold = 0.5f;

		// ========
		// Public methods
		// ========

		/// <summary>
		/// Displays information about the command.
		/// </summary>
		/// <returns>The text to be displayed.</returns>
		public override string ToString()
		{
			if (!enabled)
			{
				return "";
			}

			StringBuilder str = new StringBuilder();
			if (!string.IsNullOrEmpty(title))
				str.AppendLine(title);

			// m_callbacks is not checked for null, so this loop needs the array to be set.
			foreach (SteamVRCallback cb in m_callbacks)
			{
				str.AppendLine(cb.ToString());
			}

			return str.ToString();
		}

		/// <summary>
		/// Displays the help information in a GUILayout.
		/// </summary>
		public void Display()
		{
			GUILayout.Label(ToString());
		}

		// ========
		// Private methods
		// ========

		private void Awake()
		{
			// Creates one Released entry for each SteamVRButton value from 0 to 6. If more buttons
			// are added, this bound must grow with them.
			for (int i=0; i<=6; ++i)
				buttons.Add(SteamVRButtonState.Released);
		}

		private void UpdateButtonStates()
		{
			
		}

		private void UpdateAxisStates()
		{
			
		}

		/// <summary>
		/// Unity Start function
		/// </summary>
		void Start()
		{
			Debug.LogWarning("Warning ! You must add STEAM_VR_OLD or STEAM_VR scripting define symbol (Player Settings -> Other Settings) to use the SteamVRMatcher.");
		}

		/// <summary>
		/// Unity Update function
		/// </summary>
		void Update()
		{
			UpdateButtonStates();
			UpdateAxisStates();
			
			// Check the eventual callbacks to invoke
			for (int i = 0; i < m_callbacks.Length; ++i)
			{
				// Callbacks whose button has no state entry are skipped instead of indexing past
				// the end of the list.
				if ((int)m_callbacks[i].buttonCode >= buttons.Count)
					continue;

				// Callbacks fire on every frame the state matches. A Pressed or Released match
				// therefore repeats each frame rather than firing once.
				if (m_callbacks[i].eventCode == buttons[(int)m_callbacks[i].buttonCode])
					m_callbacks[i].cbMatch.Call();
			} // !for callbacks to check
		}
	} // !class SteamVRMatcher
} // !namespace RalmeTor.Studio.Device
