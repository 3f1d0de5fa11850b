/*
 * Preparation toolbar that mirrors ObjectManager state and forwards editing commands to
 * ObjectManager, HistoryManager and MouseManager. Selection changes swap the hide/show and
 * disable/enable button pairs and point the camera at the new target. Manipulation mode changes
 * move a selector marker onto the button for that mode, or hide it. Freezing disables the menu's
 * buttons except the selection buttons, and freezes sibling menus and closes their popups. Both
 * refreshes run in OnEnable so the buttons match the state before any event arrives.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class PreparationMenu : Menu
    {
        #region Variables
        ObjectManager objectManager;
        HistoryManager historyManager;
        MouseManager mouseManager;

        Transform manipulationModeSelector;
        /// <summary>
        /// Indexed by the integer value of ObjectManager.ManipulationMode, so the order added in
        /// Awake must follow the enum. A mode beyond the last entry would throw.
        /// </summary>
        List<Transform> manipulationModeSelectorPositions = new List<Transform>();

        public List<Menu> otherMenus = new List<Menu>();

        List<Button> selectionButtons = new List<Button>();
        List<Button> manipulationButtons = new List<Button>();
        Transform hideButton;
        Transform showButton;
        Transform enableButton;
        Transform disableButton;
        #endregion

        #region Unity callbacks
        void Awake()
        {
            base.Awake();
            objectManager = FindObjectOfType<ObjectManager>();
            historyManager = FindObjectOfType<HistoryManager>();
            mouseManager = FindObjectOfType<MouseManager>();

            manipulationModeSelector = transform.Find("ManipulationButtons/ManipulationModeSelector");
            manipulationModeSelectorPositions.Add(transform.Find("ManipulationButtons/TranslationButton"));
            manipulationModeSelectorPositions.Add(transform.Find("ManipulationButtons/RotationButton"));
            manipulationModeSelectorPositions.Add(transform.Find("ManipulationButtons/ScaleButton"));
            manipulationModeSelectorPositions.Add(transform.Find("ManipulationButtons/MeasureButton"));
            manipulationModeSelectorPositions.Add(transform.Find("ManipulationButtons/TeleportButton"));
            // The sixth slot is null, so a mode with that value hides the selector instead of
            // moving it.
            manipulationModeSelectorPositions.Add(null);

            hideButton = transform.Find("ManipulationButtons/HideButton");
            showButton = transform.Find("ManipulationButtons/ShowButton");
            enableButton = transform.Find("ManipulationButtons/EnableButton");
            disableButton = transform.Find("ManipulationButtons/DisableButton");

            // Kept apart so FreezeMenu can turn these back on after the base class disables every
            // button.
            Transform sb = transform.Find("SelectionButtons");
            if (sb != null)
            {
                selectionButtons.AddRange(sb.GetComponentsInChildren<Button>());
            }

            Transform mb = transform.Find("ManipulationButtons");
            if (mb != null)
            {
                manipulationButtons.AddRange(mb.GetComponentsInChildren<Button>());
            }
        }

        new void OnEnable()
        {
            base.OnEnable();
            objectManager.TargetChanged += RefreshTarget;
            objectManager.ManipulationModeChanged += RefreshManipulationMode;
            // Applies the current target and mode immediately, because the events only report
            // later changes.
            RefreshTarget();
            RefreshManipulationMode();
        }

        new void OnDisable()
        {
            base.OnDisable();
            objectManager.TargetChanged -= RefreshTarget;
            objectManager.ManipulationModeChanged -= RefreshManipulationMode;
        }

        public override void FreezeMenu(bool freeze)
        {
            // The base call disables all collected buttons, including these selection buttons if
            // they are children of the menu. The loop that follows re-enables them in both
            // directions.
            base.FreezeMenu(freeze);
            for (int i = 0; i < selectionButtons.Count; ++i)
            {
                selectionButtons[i].enabled = true;
            }
            for (int i = 0; i < otherMenus.Count; ++i)
            {
                // Sibling menus get the stronger variant, which also closes their popups when
                // freezing.
                if (otherMenus[i]) { otherMenus[i].FreezeMenuAndClosePopups(freeze); }
            }
        }
        #endregion

        #region Callbacks
        void RefreshTarget()
        {
            // With no target, the Hide and Disable buttons are shown and their opposites hidden.
            ShowHideButton(objectManager.CurrentTarget == null || ObjectManager.IsObjectVisible(objectManager.CurrentTarget));
            ShowDisableButton(objectManager.CurrentTarget == null || objectManager.IsObjectEnabled(objectManager.CurrentTarget));
            // The camera target follows the selection, including being cleared to null.
            mouseManager.cameraTarget = objectManager.CurrentTarget;
        }

        void ShowHideButton(bool show)
        {
            if (hideButton)
            {
                // Each pair is driven by one flag, so exactly one of its two buttons is active
                // when both exist.
                hideButton.gameObject.SetActive(show);
            }
            if (showButton)
            {
                showButton.gameObject.SetActive(!show);
            }
        }

        void ShowDisableButton(bool show)
        {
            if (disableButton)
            {
                disableButton.gameObject.SetActive(show);
            }
            if (enableButton)
            {
                enableButton.gameObject.SetActive(!show);
            }
        }

        void RefreshManipulationMode()
        {
            SetManipulationModeSelectorPosition(objectManager.ManipMode);
        }

        void ShowManipulationModeSelector(bool show)
        {
            if (manipulationModeSelector != null)
            {
                manipulationModeSelector.gameObject.SetActive(show);
            }
        }

        void SetManipulationModeSelectorPosition(ObjectManager.ManipulationMode mode)
        {
            // For example, mode value 5 reads the null slot, so the selector is hidden.
            if (manipulationModeSelectorPositions[(int)mode] != null)
            {
                ShowManipulationModeSelector(true);
                manipulationModeSelector.transform.SetParent(manipulationModeSelectorPositions[(int)mode].transform);
                manipulationModeSelector.transform.localPosition = Vector3.zero;
            }
            else
            {
                ShowManipulationModeSelector(false);
            }
        }
        #endregion

        #region Buttons callbacks
        public void OnSwitchManipulationMode(int mode)
        {
            // Pressing the button of the mode already active switches to NONE, which makes each
            // mode button a toggle.
            if (mode != (int)objectManager.ManipMode)
            {
                objectManager.SwitchManipulationMode((ObjectManager.ManipulationMode)mode);
            }
            else
            {
                objectManager.SwitchManipulationMode(ObjectManager.ManipulationMode.NONE);
            }
        }

        public void OnUnselectCurrentObject()
        {
            objectManager.UnselectTarget();
        }

        public void OnDeleteCurrentObject()
        {
            objectManager.DeleteCurrentTarget();
        }

        public void OnDeleteAllObjects()
        {
            objectManager.DeleteAllObjects();
        }

        public void OnDuplicateCurrentObject()
        {
            objectManager.DuplicateCurrentTarget();
        }

        public void OnHideCurrentObject()
        {
            objectManager.HideCurrentTarget();
        }

        public void OnShowCurrentObject()
        {
            objectManager.ShowCurrentTarget();
        }

        public void OnShowOrHideCurrentObject()
        {
            objectManager.ShowOrHideCurrentTarget();
        }

        public void OnEnableCurrentObject()
        {
            objectManager.EnableCurrentTarget(true);
        }

        public void OnDisableCurrentObject()
        {
            objectManager.EnableCurrentTarget(false);
        }

        public void OnEnableOrDisableCurrentObject()
        {
            objectManager.EnableOrDisableCurrentTarget();
        }

        public void OnMoveUpInHierarchy()
        {
            objectManager.MoveUpInHierarchy();
        }

        public void OnMoveDownInHierarchy()
        {
            objectManager.MoveDownInHierarchy();
        }

        public void OnMoveLeftInHierarchy()
        {
            objectManager.MoveLeftInHierarchy();
        }

        public void OnMoveRightInHierarchy()
        {
            objectManager.MoveRightInHierarchy();
        }

        public void OnRevertLastHistoryItem()
        {
            historyManager.RevertAndRemoveLastHistoryItem();
        }

        public void OnRecenterCamera()
        {
            mouseManager.RecenterCamera();
        }

        public void OnCreatePrimitive(int primitiveType)
        {
            // The int from the UI is cast to Unity's PrimitiveType, so it must be one of that
            // enum's values.
            objectManager.CreatePrimitive((PrimitiveType)primitiveType);
        }

        public void OnRecenterTarget()
        {
            // Passes the current target, which may be null when nothing is selected.
            objectManager.RecenterTarget(objectManager.CurrentTarget);
        }
        #endregion
    }
}
