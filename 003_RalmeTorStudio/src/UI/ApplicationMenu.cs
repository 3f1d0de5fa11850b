/*
 * Keeps this menu and a list of sibling menus mutually exclusive, and forwards application mode
 * changes. When one of this menu's popups opens, the sibling menus close all their popups. When a
 * sibling opens one of its popups, this menu closes its own. Handlers are added in OnEnable and
 * removed in OnDisable, so they only act while the menu is active.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RalmeTor.Studio.UI
{
    public class ApplicationMenu : Menu
    {
        #region Variables
        ApplicationManager applicationManager;

        public List<Menu> otherMenus = new List<Menu>();
        #endregion

        #region Unity callbacks
        void Awake()
        {
            base.Awake();
            // Looked up once here; OnSwitchApplicationMode relies on it being found.
            applicationManager = FindObjectOfType<ApplicationManager>();
        }

        new void OnEnable()
        {
            base.OnEnable();
            MenuOpened += CloseOtherMenus;
            for (int i = 0; i < otherMenus.Count; ++i)
            {
                // Unity's null test skips both empty slots and destroyed menus.
                if (otherMenus[i]) { otherMenus[i].MenuOpened += CloseThisMenu; }
            }
        }

        new void OnDisable()
        {
            base.OnDisable();
            MenuOpened -= CloseOtherMenus;
            for (int i = 0; i < otherMenus.Count; ++i)
            {
                if (otherMenus[i]) { otherMenus[i].MenuOpened -= CloseThisMenu; }
            }
        }
        #endregion

        #region Other methods
        void CloseOtherMenus(bool menuOpened)
        {
            // Popups also raise MenuOpened when they close, with false. Only openings should
            // cascade.
            if (!menuOpened) { return; }
            for (int i = 0; i < otherMenus.Count; ++i)
            {
                if (otherMenus[i]) { otherMenus[i].CloseAllPopups(); }
            }
        }

        void CloseThisMenu(bool otherMenuOpened)
        {
            if (!otherMenuOpened) { return; }
            CloseAllPopups();
        }
        #endregion

        #region Callbacks
        public async void OnSwitchApplicationMode(int mode)
        {
            // The UI passes a plain int, so it must equal the underlying value of an
            // ApplicationMode member.
            await applicationManager.SwitchApplicationMode((ApplicationManager.ApplicationMode)mode);
        }
        #endregion
    }
}
