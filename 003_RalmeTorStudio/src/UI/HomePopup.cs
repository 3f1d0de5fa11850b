using UnityEngine;

namespace RalmeTor.Studio.UI
{
    public class HomePopup : Popup
    {
        ApplicationManager applicationManager;

        void Awake()
        {
            applicationManager = FindObjectOfType<ApplicationManager>();
        }
        
        public void OnGoBackHome()
        {
            applicationManager.GoBackHome();
            #if UNITY_EDITOR
            applicationManager.CloseApplication();
            #endif
        }

        public void OnCloseApplication()
        {
            applicationManager.CloseApplication();
        }
    }
}
