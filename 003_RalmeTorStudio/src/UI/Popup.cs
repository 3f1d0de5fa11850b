/*
 * Base class for toggleable popups. Opening or closing activates or deactivates the GameObject and
 * then raises PopupOpened, while FreezeMenu only raises PopupFreezed for its listeners.
 */
using UnityEngine;

namespace RalmeTor.Studio.UI
{
    public class Popup : MonoBehaviour
    {
        #region DELEGATE

        public delegate void PopupOpenedHandler(bool open);

        public delegate void PopupFreezedHandler(bool freeze);

        #endregion DELEGATE

        #region EVENT

        public event PopupOpenedHandler PopupOpened;

        public event PopupFreezedHandler PopupFreezed;

        #endregion EVENT

        /// <summary>
        /// Uses activeSelf, so this can be true while an inactive parent keeps the popup hidden.
        /// </summary>
        public bool IsOpen { get { return gameObject.activeSelf; } }

        #region UTILS

        public void OpenOrClosePopup()
        {
            OpenPopup(!IsOpen);
        }

        public virtual void OpenPopup()
        {
            OpenPopup(true);
        }

        public virtual void ClosePopup()
        {
            OpenPopup(false);
        }

        private void OpenPopup(bool open)
        {
            // Activating first lets a subclass's OnEnable refresh run before listeners are told.
            // The event fires even when the state did not change.
            gameObject.SetActive(open);
            if (PopupOpened != null)
            {
                PopupOpened(open);
            }
        }

        protected virtual void FreezeMenu(bool freeze)
        {
            if (PopupFreezed != null)
            {
                PopupFreezed(freeze);
            }
        }

        #endregion UTILS
    }
}
