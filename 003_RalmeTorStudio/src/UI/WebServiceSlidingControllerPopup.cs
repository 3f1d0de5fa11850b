/*
 * Lets the user attach, remove and configure a webservice-driven sliding-velocity controller on
 * the object manager's current target. Awake caches the managers, the scene's webservice getter
 * and the popup's widgets by fixed child paths. OnEnable subscribes to TargetChanged, fills the
 * topics dropdown and refreshes the panels, and OnDisable unsubscribes. The public handlers write
 * through static WebserviceManager calls for the current target, and most then call RefreshPanels
 * to re-read the stored values. Numbers are parsed and formatted with the invariant culture, so
 * the text written and read back uses the same format.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

using RalmeTor.Core;


namespace RalmeTor.Studio.UI
{
	public class WebServiceSlidingControllerPopup : Popup
	{
		/// <summary>
		/// With the invariant culture this accepts a sign, surrounding whitespace, '.' as decimal
		/// point and ',' as group separator, so "1,234.5" parses to 1234.5.
		/// </summary>
		private NumberStyles numberStyle = NumberStyles.Number;
		private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		
		private ObjectManager				objectManager;
		private WebserviceManager			webserviceManager;

		private GameObject							targetPanel;
		private GameObject								controllerPanel;
		private GameObject									controllerNonePanel;
		private GameObject									controllerValidPanel;

		private Text								targetName;
		private Text								targetInfo;

		// velocity
		private InputField							velocityPointerValue;
		private Dropdown							velocityPointerTopics;
		private InputField							velocityScaleValue;
		private InputField							velocityOffsetValue;

		// webservice getter
		private XdeWebServiceGet					webserviceGetter;


		//=============================================================================//
		// MONO																		   //
		//=============================================================================//

		private void Awake()
		{
			// managers
			webserviceGetter = FindObjectOfType<XdeWebServiceGet>();

			objectManager = FindObjectOfType<ObjectManager>();
			webserviceManager = FindObjectOfType<WebserviceManager>();

			// panels
			targetPanel = transform.Find("Target").gameObject;
			controllerPanel = transform.Find("Controller").gameObject;
			controllerNonePanel = controllerPanel.transform.Find("ControllerNone").gameObject;
			controllerValidPanel = controllerPanel.transform.Find("ControllerValid").gameObject;

			targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();
			targetInfo = targetPanel.transform.Find("TargetInfo").gameObject.GetComponentInChildren<Text>();

			// velocity
			GameObject velocity = controllerValidPanel.transform.Find("VelocityControl").gameObject;

			// The child names must match the prefab hierarchy exactly; if Find returns null, the
			// chained call throws in Awake.
			velocityPointerValue = velocity.transform.Find("Pointer").Find("Value").GetComponent<InputField>();
			velocityPointerTopics = velocity.transform.Find("Pointer").Find("Registered").GetComponent<Dropdown>();
			velocityScaleValue = velocity.transform.Find("Scale").Find("Value").GetComponent<InputField>();
			velocityOffsetValue = velocity.transform.Find("Offset").Find("Value").GetComponent<InputField>();
		}

		private void OnEnable()
		{
			// Subscribing here and unsubscribing in OnDisable keeps a hidden popup from refreshing
			// and stops repeat enables from adding duplicate handlers.
			objectManager.TargetChanged += RefreshPanels;

			RefreshTopicsPanel();
			RefreshPanels();
		}

		private void OnDisable()
		{
			objectManager.TargetChanged -= RefreshPanels;
		}

		//=============================================================================//
		// PRIVATE																	   //
		//=============================================================================//

		private void RefreshPanels()
		{
			// main
			RefreshTargetPanel();
			RefreshControllerPanel();
		}

		private void RefreshTopicsPanel()
		{
			// Index 0 is a blank option that stands for no selection.
			// OnSetWSControllerVelocityPointer resets the dropdown to it, and the empty-text check
			// in OnSetWSSlidingControllerVelocityPointerFromList ignores it. Topics are read only
			// on enable, so topics added while the popup is open appear after it is re-enabled.
			velocityPointerTopics.options = new List<Dropdown.OptionData>();
			velocityPointerTopics.options.Add(new Dropdown.OptionData());

			if (webserviceManager?.topics != null)
			{
				foreach (string topic in webserviceManager?.topics)
				{
					velocityPointerTopics.options.Add(new Dropdown.OptionData(topic));
				}
			}
		}

		private void RefreshTargetPanel()
		{
			Transform target = objectManager.CurrentTarget;
			// With no target, the panel is hidden and both texts are cleared.
			bool enabled = target == null ? false : true;
			
			targetPanel.SetActive(enabled);

			targetName.text = enabled ? target.name : "";
			// The hint appears only when a target exists but lacks the sliding velocity part.
			targetInfo.text = enabled && !ObjectManager.IsPartValid<XdeRigidBodySlidingVelocity>(target) ?              // if target is valid and part is not
												"Target must contain a RB sliding velocity to enable this functionality" : "";	 // display informative text
		}
		
		private void RefreshControllerPanel()
		{
			Transform target = objectManager.CurrentTarget;

			controllerPanel.SetActive(ObjectManager.IsPartValid<XdeRigidBodySlidingVelocity>(target));

			// The result decides which of the two sub-panels is shown.
			bool controllerFound = WebserviceManager.IsPartValid<XdeWSToRigidBodySlidingVelocity>(target, out XdeWSToRigidBodySlidingVelocity controller);

			controllerNonePanel.SetActive(!controllerFound);
			controllerValidPanel.SetActive(controllerFound);

			// The fields are filled even when the valid panel is hidden.
			velocityPointerValue.text = WebserviceManager.GetPartWSSlidingControllerVelocityPointer(target);
			// Formatting with the invariant culture turns 0.5 into "0.5", which the parse in the
			// scale and offset handlers reads back as the same value.
			velocityScaleValue.text = WebserviceManager.GetPartWSSlidingControllerVelocityScale(target).ToString(cultureInfo.NumberFormat);
			velocityOffsetValue.text = WebserviceManager.GetPartWSSlidingControllerVelocityOffset(target).ToString(cultureInfo.NumberFormat);
		}


		//=============================================================================//
		// PUBLIC																	   //
		//=============================================================================//

		// webservice
		public void OnAddWSController()
		{
			// The getter is looked up once in Awake; without one in the scene, nothing is added.
			if (webserviceGetter != null)
			{
				WebserviceManager.AddWSSlidingControllerToTarget(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());
				RefreshPanels();
			}
		}

		public void OnRemoveWSController()
		{
			WebserviceManager.RemoveWSSlidingControllerFromTarget(objectManager.CurrentTarget);

			RefreshPanels();
		}

		public void OnSetWSControllerWebserviceGetter()
		{
			WebserviceManager.SetTargetWSSlidingControllerWebserviceGetter(objectManager.CurrentTarget, webserviceGetter?.GetComponent<XdeWebServiceGet>());

			RefreshPanels();
		}

		// velocity
		public void OnSetWSControllerVelocityPointer()
		{
			WebserviceManager.SetTargetWSSlidingControllerVelocityPointer(objectManager.CurrentTarget, velocityPointerValue.text);

			// Returning to the blank entry keeps the dropdown from showing a topic that no longer
			// matches the typed pointer.
			velocityPointerTopics.value = 0;

			RefreshPanels();
		}

		public void OnSetWSSlidingControllerVelocityPointerFromList()
		{
			if (!string.IsNullOrEmpty(velocityPointerTopics.options[velocityPointerTopics.value].text))
			{
				WebserviceManager.SetTargetWSSlidingControllerVelocityPointer(objectManager.CurrentTarget, velocityPointerTopics.options[velocityPointerTopics.value].text);

				RefreshPanels();
			}
		}

		public void OnSetWSSlidingControllerVelocityScale()
		{
			// Text that fails to parse, such as "abc", is ignored, and with no refresh the field
			// keeps what was typed.
			if (double.TryParse(velocityScaleValue.text, numberStyle, cultureInfo, out double value))
				WebserviceManager.SetTargetWSSlidingControllerVelocityScale(objectManager.CurrentTarget, value);
		}

		public void OnSetWSSlidingControllerVelocityOffset()
		{
			// Same parsing rule as the scale; on success the value is stored without refreshing
			// the panels.
			if (double.TryParse(velocityOffsetValue.text, numberStyle, cultureInfo, out double value))
				WebserviceManager.SetTargetWSSlidingControllerVelocityOffset(objectManager.CurrentTarget, value);
		}
	}
}
