using System;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XRTwin {
	/// <summary>
	/// Unity MonoBehaviour used to handle the buttons that allow to add a new component to an RalmeTor simulation.
	/// </summary>
	public class AddComponentButton : MonoBehaviour {
		[SerializeField]
		private Button m_button;
		[SerializeField]
		private TextMeshProUGUI m_label;
		[SerializeField]
		private Image m_btnImage;
		[SerializeField]
		private Image m_image;
		[SerializeField]
		private UIControl m_control;
		[SerializeField]
		private Tooltip m_tooltip;

		private bool m_isOpened;

		private Battlehub.RTCommon.IRTE m_editor;

		/// <summary>
		/// Method to configure the button with the relevant image and behaviour.
		/// </summary>
		/// <param name="p_label">Text that appears on the button.</param>
		/// <param name="p_sprite">Image that appears on the button.</param>
		/// <param name="p_action">Method to run when the button is used.</param>
        public void ConfigureButton (string p_label, Sprite p_sprite, Action p_action) {
            // Clearing first keeps a reconfigured button from running both the old and the new
            // actions on one click.
            m_button.onClick.RemoveAllListeners();
			// The action runs before the event is raised, so listeners to ComponentAdded see the
			// component already created. An exception in the action stops the event from being
			// raised.
			m_button.onClick.AddListener(() => { p_action(); AddedComponent(); });
			m_label.text = p_label;
            m_image.sprite = p_sprite;
		}

		private void OnDestroy () {
			m_button.onClick.RemoveAllListeners();
		}

		private void AddedComponent () {
			ComponentAdded?.Invoke();
		}

		/// <summary>
		/// Event to generate when a new component has been instantiated.
		/// </summary>
		public event Action ComponentAdded;

		public void SetRestrictedMode (bool p_isInteractable, string p_tooltip) {
			m_control.SetState(p_isInteractable);
			// The tooltip is shown only when text is given; null or empty hides it.
			m_tooltip.enabled = !string.IsNullOrEmpty(p_tooltip);
			m_tooltip.Text = p_tooltip;
		}
	}
}
