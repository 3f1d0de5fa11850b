/*
 * Base class for toolbar menus. It owns a list of popups addressed by index and keeps at most one
 * open through OpenPopup. A selector marker is moved under the position transform with the same
 * index. Popup open and close events are relayed outward as MenuOpened. Popup freeze events enable
 * or disable every button that was active under the menu at Awake. Subclasses must call base
 * Awake, OnEnable and OnDisable, or none of this is wired up.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class Menu : MonoBehaviour
    {
        #region Variables
        public List<Popup> popups = new List<Popup>();
        /// <summary>
        /// Parallel to popups by index. A missing, null or inactive entry parks the selector under
        /// the menu itself, which keeps it hidden.
        /// </summary>
        public List<Transform> popupSelectorPositions = new List<Transform>();

        Transform popupSelector;
        List<Button> menuButtons = new List<Button>();
        #endregion

        #region Unity callbacks
        protected void Awake()
        {
            popupSelector = transform.Find("PopupSelector");
            // Collected once. GetComponentsInChildren skips inactive objects by default, so
            // buttons inactive at this point are never frozen or unfrozen.
            menuButtons.AddRange(transform.GetComponentsInChildren<Button>());
            // Starts with every popup closed.
            CloseAllPopups();
        }

        protected void OnEnable()
        {
            for (int i = 0; i < popups.Count; ++i)
            {
                if (popups[i])
                {
                    popups[i].PopupOpened += PopupOpened;
                    popups[i].PopupFreezed += FreezeMenu;
                }
            }
        }

        protected void OnDisable()
        {
            for (int i = 0; i < popups.Count; ++i)
            {
                if (popups[i])
                {
                    popups[i].PopupOpened -= PopupOpened;
                    popups[i].PopupFreezed -= FreezeMenu;
                }
            }
        }
        #endregion

        #region Menu management
        public virtual void FreezeMenu(bool freeze)
        {
            EnableMenuButtons(!freeze);
        }

        public void FreezeMenuAndClosePopups(bool freeze)
        {
            EnableMenuButtons(!freeze);
            // Only freezing closes the popups. Unfreezing leaves them as they are.
            if (freeze) { CloseAllPopups(); }
        }

        void EnableMenuButtons(bool activate)
        {
            for (int i = 0; i < menuButtons.Count; ++i)
            {
                // Toggles the Button component itself rather than its interactable flag.
                menuButtons[i].enabled = activate;
            }
        }

        public void CloseAllPopups()
        {
            for (int i = 0; i < popups.Count; ++i)
            {
                if (popups[i])
                {
                    popups[i].ClosePopup();
                }
            }
        }

        public void OpenOrClosePopup(int popupId)
        {
            // Ids outside the list do nothing here, while OpenPopup would still close everything.
            if (popupId < 0 || popupId >= popups.Count) { return; }
            // A null slot counts as closed and falls through to OpenPopup, which then does nothing
            // visible.
            if (popups[popupId] && popups[popupId].IsOpen)
            {
                popups[popupId].ClosePopup();
            }
            else
            {
                OpenPopup(popupId);
            }
        }

        public void OpenPopup(int popupId)
        {
            // Closing comes first, so an invalid id still closes every popup.
            CloseAllPopups();
            if (popupId < 0 || popupId >= popups.Count) { return; }
            SetPopupSelectorPosition(popupId);
            if (popups[popupId])
            {
                popups[popupId].OpenPopup();
            }
        }

        void PopupOpened(bool open)
        {
            // The selector is shown or hidden, and MenuOpened reports the same flag to listeners
            // such as ApplicationMenu.
            ShowPopupSelector(open);
            if (MenuOpened != null)
            {
                MenuOpened.Invoke(open);
            }
        }
        #endregion

        #region Popup selector management
        void ShowPopupSelector(bool show)
        {
            if (popupSelector != null)
            {
                // The selector shows only while the popup is open, it sits under a real position
                // rather than the menu, and that position is active.
                popupSelector.gameObject.SetActive(show && popupSelector.parent != transform && popupSelector.parent.gameObject.activeInHierarchy);
            }
        }

        void SetPopupSelectorPosition(int popupId)
        {
            if (popupSelector == null) { return; }
            if (popupId >= 0 && popupId < popupSelectorPositions.Count && popupSelectorPositions[popupId] != null && popupSelectorPositions[popupId].gameObject.activeInHierarchy)
            {
                popupSelector.SetParent(popupSelectorPositions[popupId]);
                popupSelector.localPosition = Vector3.zero;
            }
            else
            {
                popupSelector.SetParent(transform);
            }
        }
        #endregion

        #region Delegates & events
        public delegate void MenuOpenedHandler(bool open);
        public event MenuOpenedHandler MenuOpened;
        #endregion
    }
}
