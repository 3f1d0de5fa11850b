/*
 * Lists the CameraOpenGLGenerator components found under objectManager.sceneObjects and lets the
 * user step through them by a 1-based index, edit the selected one's label, activation, size,
 * position, field of view and mono/stereo type, give it a parent target, and start or stop its
 * preview. OnEnable subscribes to the ObjectManager's target and selection-mode events, rebuilds
 * the camera list, selects camera 1 and redraws. RefreshPanels recomputes every panel and button
 * from three inputs: `current`, the ObjectManager selection mode and the application mode.
 * Choosing a parent switches the ObjectManager into SECONDARY mode, and the confirm handlers copy
 * the chosen transform into current.parent before returning to MAIN. Field edits write straight
 * into the selected camera's members.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeTor.Core;
using RalmeTor.Studio.XdeAPI;
using System.Globalization;

namespace RalmeTor.Studio.UI
{
	using Flux;
	using Kinematics;
	
	public class CameraPopup : Popup
	{
		// ----------------------------------------------
		// Additional structures

		private enum CameraSelectionMode
		{
			MAIN,
			PARENT
		}

		/// <summary>
		/// Depth-first pre-order search that checks the root itself before its children and returns
		/// the first match, or null when nothing in the subtree carries the tag.
		/// </summary>
		public static Transform FindChildWithTag(Transform root, string tag)
		{
			if (root.CompareTag(tag))
				return root;
			
			for (int i = 0; i < root.transform.childCount; i++)
			{
				Transform t = FindChildWithTag(root.transform.GetChild(i), tag);
				if (t != null)
					return t;
			}
			return null;
		}
		
		// ----------------------------------------------
		// Fields

		private NumberStyles numberStyle = NumberStyles.Number;
		private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		/// <summary>
		/// Reflects the list as of the last RefreshCameraCount, so cameras added or removed
		/// elsewhere are not counted until that runs again.
		/// </summary>
		public int CameraCount { get { return allCameras.Count; } }
		/// <summary>
		/// Kept in GetComponentsInChildren order; displayed index i refers to allCameras[i - 1].
		/// </summary>
		private List<CameraOpenGLGenerator> allCameras = new List<CameraOpenGLGenerator>();
		private ObjectManager objectManager;
		private CameraOpenGLManager cameraManager;
		
		// current (i.e. displayed) panels
		protected GameObject currentPanel, nonePanel, validPanel;
		protected Text currentValue, countValue;
		
		// default default/unused color
        private Color playerTypeSelectedButtonColor = new Color(46f / 255f, 134f / 255f, 125f / 255f);
        private Color playerTypeUnselectedButtonColor = new Color(211f / 255f, 211f / 255f, 211f / 255f);
        private Color playerTypeSelectedTextColor = new Color(255f / 255f, 255f / 255f, 255f / 255f);
        private Color playerTypeUnselectedTextColor = new Color(50f / 255f, 50f / 255f, 50f / 255f);

		// valid panels
		private GameObject cameraTypePanel;
		private Image cameraMonoImage;
		private Text cameraMonoText;
		private Image cameraStereoImage;
		private Text cameraStereoText;

		private GameObject namePanel;
		private InputField nameValue;
		private Toggle activeValue;

		private InputField widthValue;
		private InputField heightValue;
		private InputField leftValue;
		private InputField topValue;

		private InputField fieldOfViewValue;
		private Slider fieldOfViewSlider;

		// main panel buttons
		private GameObject closeButton;
        private GameObject deleteButton;
		private GameObject previewButton;
		private GameObject quitPreviewButton;
		private GameObject selectPreviewButton;

		/// <summary>
		/// Camera being edited; null until one is selected and whenever the displayed index is
		/// outside 1..CameraCount.
		/// </summary>
		private CameraOpenGLGenerator current;

		private GameObject targetIdlePanel;
		private GameObject TargetTiltPanel;
		private GameObject targetChoosePanel;
		private Text targetName;

		private GameObject recommendedPanel;
		private Text recommendedName;
		/// <summary>
		/// Written only in SECONDARY mode with a non-null secondary target, and read by the
		/// confirm-preferred and tilt handlers.
		/// </summary>
		private Transform recommendedCamera;

		// Misc.
		private bool fovMutex = false;
		
		// ----------------------------------------------
		// Edit panel events management

		void Awake()
		{
			// Every control is reached by a fixed hierarchy path; if a child is renamed, Find
			// returns null and the following .gameObject or GetComponent access throws.
			objectManager = GameObject.FindObjectOfType<ObjectManager>();
			cameraManager = GameObject.FindObjectOfType<CameraOpenGLManager>();

			if (objectManager == null)
				Debug.LogError("No object manager");

			currentPanel = transform.Find("Cameras").gameObject;
			currentValue = currentPanel.transform.Find("Id").GetComponent<Text>();
			nonePanel = currentPanel.transform.Find("None").gameObject;
			
			validPanel = currentPanel.transform.Find("Valid").gameObject;
			countValue = validPanel.transform.Find("Count").GetComponent<Text>();

			GameObject targetPanel = validPanel.transform.Find("Target").gameObject;
			targetIdlePanel = targetPanel.transform.Find("TargetIdle").gameObject;
			// Nested inside TargetIdle, so it can only be visible while the idle panel is shown.
			TargetTiltPanel = targetPanel.transform.Find("TargetIdle").Find("TargetTilt").gameObject;
			targetChoosePanel = targetPanel.transform.Find("TargetChoose").gameObject;
			// Shared by both selection modes: it shows the current parent in MAIN mode and the
			// candidate target in SECONDARY mode.
			targetName = targetPanel.transform.Find("TargetName").gameObject.GetComponentInChildren<Text>();

			recommendedPanel = validPanel.transform.Find("Recommanded").gameObject;
			recommendedName = recommendedPanel.transform.Find("Name").gameObject.GetComponentInChildren<Text>();

			cameraTypePanel = validPanel.transform.Find("Type").gameObject;
			cameraMonoImage = cameraTypePanel.transform.Find("Mono").GetComponent<Image>();
			cameraMonoText = cameraTypePanel.transform.Find("Mono").GetComponentInChildren<Text>();
			cameraStereoImage = cameraTypePanel.transform.Find("Stereo").GetComponent<Image>();
			cameraStereoText = cameraTypePanel.transform.Find("Stereo").GetComponentInChildren<Text>();

			namePanel = validPanel.transform.Find("Name").gameObject;
			nameValue = namePanel.transform.Find("Value").GetComponent<InputField>();
			
			GameObject activePanel = validPanel.transform.Find("Active").gameObject;
			activeValue = activePanel.transform.GetComponentInChildren<Toggle>();
			
			GameObject widthPanel = validPanel.transform.Find("Width").gameObject;
			widthValue = widthPanel.transform.Find("Value").GetComponent<InputField>();
			
			GameObject heightPanel = validPanel.transform.Find("Height").gameObject;
			heightValue = heightPanel.transform.Find("Value").GetComponent<InputField>();

			GameObject leftPanel = validPanel.transform.Find("Left").gameObject;
			leftValue = leftPanel.transform.Find("Value").GetComponent<InputField>();
			
			GameObject topPanel = validPanel.transform.Find("Top").gameObject;
			topValue = topPanel.transform.Find("Value").GetComponent<InputField>();

			GameObject fieldOfViewPanel = validPanel.transform.Find("FieldOfView").gameObject;
			fieldOfViewValue = fieldOfViewPanel.transform.Find("Value").GetComponent<InputField>();
			fieldOfViewSlider = fieldOfViewPanel.transform.Find("Slider").GetComponent<Slider>();
			
			closeButton = transform.Find("CloseButton").gameObject;
			
			// The three preview buttons sit under Valid/Preview, while the delete button is a
			// direct child of Valid.
			Transform optionPanelTransform = validPanel.transform.Find("Preview");
			deleteButton = validPanel.transform.Find("DeleteButton").gameObject;

			previewButton = optionPanelTransform.Find("CreatePreview").gameObject;
			quitPreviewButton = optionPanelTransform.Find("QuitPreview").gameObject;
			selectPreviewButton = optionPanelTransform.Find("SelectPreview").gameObject;
		}

		private void OnEnable() 
		{ 
			// Handlers are attached only while enabled and removed again in OnDisable, so the
			// popup stays subscribed only while enabled.
			objectManager.TargetChanged+=RefreshPanels;
			objectManager.SelectionModeChanged+=RefreshSelectionMode;

			// The list must be rebuilt before SetCurrentCamera, which indexes it; on a first
			// non-empty count RefreshCameraCount already selects camera 1, and the second call
			// repeats that choice.
			RefreshCameraCount();
			SetCurrentCamera(1);
            RefreshPanels();
		}

		private void OnDisable()
		{ 
			objectManager.TargetChanged-=RefreshPanels;
			objectManager.SelectionModeChanged-=RefreshSelectionMode;
		}

		private void RefreshSelectionMode()
		{
			RefreshPanels();
			// The menu is frozen whenever the user is picking a secondary target or the current
			// camera has a live preview object.
			FreezeMenu(objectManager.SelectMode 	!= ObjectManager.SelectionMode.MAIN || (current?.Preview 	!= null));
		}

		// Enables buttons according to main camera state
		private void RefreshPanels()
		{
			// Close button
			closeButton.SetActive(objectManager.SelectMode == ObjectManager.SelectionMode.MAIN && (ApplicationManager.CurrentMode != ApplicationManager.ApplicationMode.PREPARATION || (current?.Preview == null)));

			// Select a parent
			RefreshTargetPanel(objectManager.CurrentTarget, objectManager.SecondaryTarget, objectManager.SelectMode);

			// Type
			RefreshType();

			// Fields
			RefreshParams();

			// Preview buttons
			RefreshPreviewButtons();
		}

		/// <summary>
		/// A null camera is shown as mono, and the two buttons always get opposite color pairs, so
		/// exactly one looks selected.
		/// </summary>
		private void RefreshType()
		{
			// Mono/stereo
			bool mono = current == null || current.Mono;

			cameraMonoImage.color 			= mono ? playerTypeSelectedButtonColor 	: playerTypeUnselectedButtonColor;
			cameraMonoText.color 			= mono ? playerTypeSelectedTextColor 	: playerTypeUnselectedTextColor;
			cameraStereoImage.color 		= mono ? playerTypeUnselectedButtonColor: playerTypeSelectedButtonColor;
			cameraStereoText.color 			= mono ? playerTypeUnselectedTextColor 	: playerTypeSelectedTextColor;
		}
		
		protected void RefreshTargetPanel(Transform primaryTarget, Transform secondaryTarget, ObjectManager.SelectionMode selectionMode)
		{
			// The delete button appears only in preparation mode, in MAIN selection, and while the
			// camera has no preview object.
			bool isPreparation = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION;
			
			// generally 
			deleteButton.SetActive(isPreparation && selectionMode == ObjectManager.SelectionMode.MAIN && current?.Preview == null);
			
			switch (selectionMode)
			{
				case ObjectManager.SelectionMode.MAIN:
					targetIdlePanel.SetActive(isPreparation);
					targetChoosePanel.SetActive(false);
					
					recommendedPanel.SetActive(false);

					{
						// With no current camera or no parent, the tilt panel hides and the name
						// clears.
						bool tilted = current?.parent != null;
						TargetTiltPanel.SetActive(tilted);
						targetName.text = tilted ? current.parent.name : "";
					}
					break;
					
				case ObjectManager.SelectionMode.SECONDARY:
					targetIdlePanel.SetActive(false);
					targetChoosePanel.SetActive(isPreparation);

					// If secondaryTarget is null, the recommended panel and recommendedCamera keep
					// whatever state they had before.
					targetName.text = (secondaryTarget == null) ? "" : secondaryTarget.name;
					
					// Recommended camera
					if (secondaryTarget != null)
					{
						// The search includes secondaryTarget itself, so a tagged target
						// recommends itself.
						recommendedCamera = FindChildWithTag(secondaryTarget, "Camera");

						bool usable = recommendedCamera != null;
						recommendedName.text = usable ? recommendedCamera.name : "";
						recommendedPanel.SetActive(usable);
					}
					
					break;
			}
		}

		// ----------------------------------------------
		// Button events management

		private void RefreshCameraCount()
		{
			// Computed before the list is replaced. Only a transition from empty to non-empty
			// auto-selects camera 1; for example, with 0 cameras, creating one gives isFirstCount
			// true and count 1.
			bool isFirstCount = allCameras == null || allCameras.Count == 0;
			allCameras = new List<CameraOpenGLGenerator>();
			// Unity's parameterless GetComponentsInChildren skips inactive GameObjects, so cameras
			// on inactive objects are not listed.
			var allCamerasFound = objectManager.sceneObjects.GetComponentsInChildren<CameraOpenGLGenerator>();
			foreach(var c in allCamerasFound)
				allCameras.Add(c);
			
			countValue.text = allCameras.Count.ToString();
			nonePanel.SetActive(allCameras.Count == 0);
			validPanel.SetActive(allCameras.Count > 0);
			
			if (isFirstCount && allCameras.Count > 0)
				SetCurrentCamera(1);
		}
		
		private void RefreshParams()
		{
			// With no camera the fields keep their previous values.
			if (current == null)
				return;
			
			nameValue.text = current.label;
			activeValue.isOn = current.active;
			heightValue.text = current.height.ToString();
			widthValue.text = current.width.ToString();
			topValue.text = current.top.ToString();
			// The value goes through decimal and the invariant culture so the separator is always
			// a dot, matching the invariant parse in OnChangeFieldOfView. The slider is not
			// updated here.
			fieldOfViewValue.text = ((decimal)current.FieldOfView).ToString(cultureInfo);
			leftValue.text = current.left.ToString();
		}

		private void RefreshPreviewButtons()
		{
			bool isPreparation = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION;
    		bool isMain = objectManager.SelectMode == ObjectManager.SelectionMode.MAIN;

			// Outside preparation mode, create/quit preview are offered only when at most one
			// camera exists; for example, in simulation with 2 cameras neither button shows.
			// Create also requires the camera to be active and not yet created.
			previewButton.SetActive(isMain && current != null && current.active && !current.Created && (isPreparation || CameraCount <= 1));
			quitPreviewButton.SetActive(isMain && current != null && current.Created && (isPreparation || CameraCount <= 1));

			// Selecting the preview object is possible only in preparation mode and only once the
			// preview object actually exists.
			selectPreviewButton.SetActive(isMain && isPreparation && current != null && current.Created && current.Preview != null); 
		}

		// Used by the tilt panel to select a target
		public void OnSwitchSelectionModeAndConfirmPrefered(int mode)
		{
			// Only mode 0 acts. It adopts the tagged child found by RefreshTargetPanel as parent,
			// which may be null, and then leaves secondary selection.
			if (mode == 0)
			{
				current.parent = recommendedCamera;
				targetName.text = current?.parent == null ? "" : current.parent.name;
				objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
			}
		}

		public void OnSwitchSelectionModeAndConfirm(int mode)
		{
			// Mode values follow CameraSelectionMode. PARENT (1) enters secondary selection with
			// the current parent preselected, and MAIN (0) commits SecondaryTarget as parent,
			// where null clears it.
			if (mode == (int)CameraSelectionMode.PARENT)
			{
				objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.SECONDARY);
				objectManager.SelectTarget(current?.parent);
			}
			// mode == MAIN
			else if (mode == (int)CameraSelectionMode.MAIN)
			{
				current.parent = objectManager.SecondaryTarget;
				objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
			}
		}

		public void OnSwitchSelectionModeAndCancel(int mode)
		{
			// Ignores mode and leaves current.parent untouched, so the secondary pick is
			// discarded.
			objectManager.SwitchSelectionMode(ObjectManager.SelectionMode.MAIN);
		}

		public void OnTiltTarget(bool recommended)
		{
			// When the requested source is missing, CurrentTarget stays as it was, and the tilt
			// below still applies to the part parent of that target.
			if (recommended && recommendedCamera != null)
				objectManager.SelectTarget(recommendedCamera);
			else if (!recommended)
			{
				if (current?.parent != null)
					objectManager.SelectTarget(current.parent);
			}
			
			objectManager.TiltTarget(KinematicsManager.GetPartParent(objectManager.CurrentTarget), objectManager.SecondaryTargetColor);
		}
		
		public void OnCreateCamera()
		{
			// The object goes under sceneObjects so RefreshCameraCount picks it up.
			var go = new GameObject("Additional Camera");
			go.transform.parent = objectManager.sceneObjects.transform;
			var newCamera = go.AddComponent<CameraOpenGLGenerator>();
			
			newCamera.Mono = true;
			// Numbered from the count before refresh; for example, with 2 cameras the label is
			// "AdditionalCam 3".
			newCamera.label = "AdditionalCam " + (allCameras.Count + 1);

			RefreshCameraCount();

			// Set as primary camera
			SetCurrentCamera(allCameras.Count);
		}

		public void OnDeleteCamera()
		{
			// The preview is stopped before the component is removed.
			current.RPCKill();
			GameObject currentCamParent = current.gameObject;			
			// Only the component is destroyed at first; the GameObject stays unless the check
			// below removes it.
			DestroyImmediate(current);
				
			// if we are here and there is no other components, we destroy the parent	
			if (currentCamParent.transform.childCount == 0 && (!currentCamParent.CompareTag(objectManager.manipulationFilterTag)))
				DestroyImmediate(currentCamParent);

			// Refresh
			RefreshCameraCount();

			// Reset primary camera
			SetCurrentCamera(1);

			RefreshPanels();
		}

		public void OnCreatePreview()
		{
			if (current != null && !current.Created)
			{
				current.RPCGo();
				RefreshPanels();

				// Preparation mode locks the menu while a preview runs.
				FreezeMenu(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
			}
		}

		public void OnQuitPreview()
		{
			if (current != null && current.Created)
			{
				current.RPCKill();
				RefreshPanels();

				// The menu stays frozen only when a secondary selection is still in progress.
				FreezeMenu(ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION && objectManager.SelectMode != ObjectManager.SelectionMode.MAIN);
			}
		}

		public void OnChangeCurrentIncr()
		{
			// The index is read back from the displayed label, not from a stored field.
			int currentIndex = int.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
			int ignoreS = ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.SIMULATION ? 1 : 0;
			// In simulation, stepping stops at the last camera. Otherwise it may go one past it:
			// with 3 cameras at index 3, 3 + 0 > 3 is false, so index 4 selects nothing and shows
			// the none panel.
			if (currentIndex + ignoreS > allCameras.Count)
				return;
			
			SetCurrentCamera(currentIndex + 1);
		}

		public void OnChangeCurrentDecr()
		{
			int currentIndex = int.Parse(currentValue.text, CultureInfo.InvariantCulture.NumberFormat);
			// Never steps below 1.
			if (currentIndex > 1)
				SetCurrentCamera(currentIndex - 1);
		}

		private void SetCurrentCamera(int index)
		{
			// Unfreeze state
			if (objectManager.SelectMode != ObjectManager.SelectionMode.MAIN || ApplicationManager.CurrentMode != ApplicationManager.ApplicationMode.PREPARATION && current?.Preview != null)
				return;

			// Update View
			bool isInVFX = index > 0 && index <= allCameras.Count;
			if (isInVFX)
			{
				current = allCameras[index - 1];
				currentValue.text = index.ToString();
				RefreshPanels();
			}
			else
			{
				current = null;
				// The label still shows the out-of-range index so the increment and decrement
				// handlers can step back from it.
				currentValue.text = index.ToString();
			}
			
			// The none panel, where cameras can be created, is shown only in preparation mode.
			nonePanel.SetActive(!isInVFX && ApplicationManager.CurrentMode == ApplicationManager.ApplicationMode.PREPARATION);
			validPanel.SetActive(isInVFX);
		}

		public void OnChangeName()
		{
			current.label = nameValue.text;
		}

		public void OnChangeActivation()
		{
			current.active = activeValue.isOn;
			RefreshPreviewButtons();
		}

		public void OnChangeHeight()
		{
			// TryParse writes 0 to the out target on failure, so non-numeric text sets the height
			// to 0; the width, top and left handlers below behave the same way.
			Int32.TryParse(heightValue.text, numberStyle, cultureInfo, out current.height);
		}

		public void OnChangeWidth()
		{
			Int32.TryParse(widthValue.text, numberStyle, cultureInfo, out current.width);
		}

		public void OnChangeTop()
		{
			Int32.TryParse(topValue.text, numberStyle, cultureInfo, out current.top);
		}

		public void OnChangeLeft()
		{
			Int32.TryParse(leftValue.text, numberStyle, cultureInfo, out current.left);
		}
		
		public void OnChangeFieldOfViewSlider()
		{
			// Guards against re-entry while one field of view control updates the other.
			if (fovMutex)
				return;
			
			fovMutex = true;
			current.FieldOfView = fieldOfViewSlider.value;
			// The text mirrors the slider value directly, not current.FieldOfView.
			fieldOfViewValue.text = ((decimal)fieldOfViewSlider.value).ToString(cultureInfo);
			fovMutex = false;
		}
		
		public void OnChangeFieldOfView()
		{
			if (fovMutex)
				return;
			
			fovMutex = true;
			Single	value;
			if (Single.TryParse(fieldOfViewValue.text, numberStyle, cultureInfo, out value))
			{
				current.FieldOfView = value;
				// The text and slider are written back from current.FieldOfView, so they show the
				// value the camera holds after assignment; text that fails to parse changes
				// nothing.
				fieldOfViewValue.text = ((decimal)current.FieldOfView).ToString(cultureInfo);
				fieldOfViewSlider.value = current.FieldOfView;
			}
			fovMutex = false;
		}

		public void OnSelectPreview()
		{
			if (current != null && current.Preview != null)
				objectManager.SelectTarget(current.Preview.transform);
		}

		public void OnChangeCameraType(bool useMono)
		{
			// Colors are redrawn only when the type actually changes.
			if (current.Mono != useMono)
			{
				current.Mono = useMono;
				RefreshType();
			}
		}
	}
}
