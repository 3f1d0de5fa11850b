/*
 * Shows the CheckerManager's messages as instantiated rows in a scroll view, filtered by three
 * toggles. RefreshPanel destroys the old rows and rebuilds them: server logs and errors as
 * severity 0, warnings as 1 and infos as 2. It places each row at a fixed vertical step and
 * resizes the content to fit. Each row's CheckerPopupForwarder holds the related transform and,
 * when clicked, calls back into OnSelectTarget, which selects it through the ObjectManager.
 */
using RalmeTor.Studio.XdeAPI;
using Kinematics;
using Attributes;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


namespace RalmeTor.Studio.UI
{
	public class CheckerPopup : Popup
	{
		private ObjectManager objectManager;
		private CheckerManager checkerManager;

		public GameObject logPrefab;
		/// <summary>
		/// Vertical distance in pixels between consecutive rows.
		/// </summary>
		readonly int hspan = 50;
		List<GameObject> logs = new List<GameObject>();
		
		//--------------------------
		// Check panel
		private GameObject validPanel;
		private GameObject contentPanel;

		private Toggle	errorToggle;
		private Toggle	warningToggle;
		private Toggle	infosToggle;
		//--------------------------
		
		void Awake()
		{
			objectManager = GameObject.FindObjectOfType<ObjectManager>();
			checkerManager = GameObject.FindObjectOfType<CheckerManager>();
			validPanel = transform.Find("Valid").gameObject;
			contentPanel = validPanel.transform.Find("ComponentList").Find("Scroll View").Find("Viewport").Find("Content").gameObject;
			errorToggle = validPanel.transform.Find("ErrorToggle").GetComponent<Toggle>();
			warningToggle = validPanel.transform.Find("WarningToggle").GetComponent<Toggle>();
			infosToggle = validPanel.transform.Find("InfoToggle").GetComponent<Toggle>();
		}

		private void OnEnable() 
		{ 
			RefreshPanel();
		}
		
		// ----------------------------------------------
		// Main panel event management

		private void LogMessage(string msg)
		{
			// Added as error severity with no target, so the row has no select button.
			AddLog(msg, null, 0);
		}

		private void AddLog(string msg, Transform target, int severity)
		{
			GameObject g = Instantiate(logPrefab);
			g.GetComponent<CheckerPopupForwarder>().Initialize(this, msg, target, severity);
			g.transform.SetParent(contentPanel.transform, false);
			// Row n (0-based) is placed at y = -(50 + n * 50); for example, the third row sits at
			// -150.
			g.transform.localPosition = new Vector3(245, - (50  + logs.Count * hspan), 0);
			logs.Add(g);
		}

		public void OnCheckScene()
		{
			checkerManager.CheckScene(true);

			RefreshPanel();
		}
		
		public void OnClearMessages()
		{
			foreach(var g in logs)
				Destroy(g);

			// RefreshPanel afterwards destroys the remaining entries again and empties the list.
			checkerManager.ClearMessages();
			RefreshPanel();
		}

		private void RefreshPanel()
		{
			// Clear pop
			foreach(var g in logs)
				Destroy(g);
			// The list must be emptied so row positions restart from the top.
			logs.Clear();

			if (errorToggle.isOn)
			{
				// Server logs are plain strings with no target, so their rows get no select
				// button.
				foreach (var d in checkerManager.ServerLogs)
					AddLog(d, null, 0);

				if (checkerManager.Errors != null)
					foreach (var d in checkerManager.Errors)
						AddLog(d.message, d.obj?.transform, 0);
			}

			if (warningToggle.isOn)
			{
				if (checkerManager.Warnings != null)
					foreach (var d in checkerManager.Warnings)
						AddLog(d.message, d.obj?.transform, 1);
			}
	
			if (infosToggle.isOn)
			{
				if (checkerManager.Infos != null)
					foreach (var d in checkerManager.Infos)
						AddLog(d.message, d.obj?.transform, 2);
			}

			// Content height follows row placement: the top offset plus one span per row.
			contentPanel.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 50 + logs.Count * hspan);
		}

		// ----------------------------------------------
		// Button events management

		public void OnChangeToggle()
		{
			RefreshPanel();
		}

		public void OnSelectTarget(Transform target)
		{
			if (target != null)
				objectManager.SelectTarget(target);
		}
	}

	
	/// <summary>
	/// Send messages to the CheckerPopup
	/// </summary>
	public class CheckerPopupForwarder : MonoBehaviour
	{
		/// <summary>
		/// Set by Initialize.
		/// </summary>
		public CheckerPopup checker;

		private Transform target;

		private Text text;
		private GameObject buttonPanel;

		public void Initialize(CheckerPopup checker, string message, Transform target, int severity)
		{
			text = transform.Find("Message").gameObject.GetComponentInChildren<Text>();
			buttonPanel = transform.Find("Button").gameObject;

			Transform severityPanel = transform.Find("Level");
			// Exactly one icon shows for severities 0, 1 or 2; any other value shows none.
			severityPanel.Find("Error").gameObject.SetActive(severity == 0);
			severityPanel.Find("Warning").gameObject.SetActive(severity == 1);
			severityPanel.Find("Info").gameObject.SetActive(severity == 2);

			this.checker = checker;
			text.text = message;
			this.target = target;

			// Only validate if target set
			buttonPanel.SetActive(target != null);
		}

		// Pass event to checker
		public void OnSelectTarget()
		{
			if (target != null)
				checker.OnSelectTarget(target);
		}
	}
}
