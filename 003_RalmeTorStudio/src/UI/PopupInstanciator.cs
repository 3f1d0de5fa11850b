/*
 * Creates one popup from a template on the first request, parented under the scene's popups root.
 * Later requests only reopen that same instance.
 */
using UnityEngine;

using RalmeTor.Core.Utils;

namespace RalmeTor.Studio.UI
{
    public class PopupInstanciator : MonoBehaviour
    {
        #region VARIABLE

        // Popup template and related instance
        public GameObject template;
        private GameObject instance;
        private Popup instancePopup;

        #endregion VARIABLE

        #region API

        public void ShowPopup()
        {
            if (instancePopup != null)
            {
                instancePopup.OpenPopup();
                return;
            }

            // Popups root
            GameObject popupsRoot = GameObject.Find("GUI/Popups");
            // Falls back to a second root path. If neither exists, nothing is created and the next
            // call tries again.
            if (popupsRoot == null)
            {
                popupsRoot = GameObject.Find("GUI/Poppups");
            }
            if (popupsRoot == null)
            {
                return;
            }

            // Instantiation
            instance = Instantiate(template, popupsRoot.transform);
            instancePopup = instance.GetComponent<Popup>();
            instancePopup.OpenPopup();
        }

        #endregion API
    }
}
