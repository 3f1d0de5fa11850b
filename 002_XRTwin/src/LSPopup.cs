/*
 * Base popup component that moves itself under the object tagged "GUI" when it wakes. Enter or
 * keypad Enter runs its UnityEvent and then removes the popup, and Escape removes it without
 * running the event. ExportMode switches the popup to a slider-only layout by hiding the message
 * and every button.
 */
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using UnityEngine.UI;

namespace XRTwin
{
    public class LSPopup : MonoBehaviour
    {
        public UnityEvent m_popupEvent;

        [Header("UI Elements")]
        public GameObject m_popupPanel;

        public Text m_popupTitle;

        public Text m_popupMessage;

        public Button m_applyButton;

        public Button m_cancelButton;

        public Button m_close;

        public Text m_applyText;

        public Text m_cancelText;

        public Slider m_slider;

        private void Awake()
        {
            // FindWithTag returns null when no object carries the "GUI" tag, and reading
            // .transform then throws. Passing false to SetParent keeps the popup's local position
            // and scale, so its layout is relative to the GUI parent.
            Transform l_popupParent = GameObject.FindWithTag("GUI").transform;
            transform.SetParent(l_popupParent, false);
        }

        public void ExportMode()
        {
            m_popupMessage.gameObject.SetActive(false);
            m_applyButton.gameObject.SetActive(false);
            m_cancelButton.gameObject.SetActive(false);
            m_close.gameObject.SetActive(false);
            m_slider.gameObject.SetActive(true);
        }
        
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown (KeyCode.KeypadEnter)) {
                InvokeEvent();
            }
            
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Destroy();
            }
        }
        
        public void InvokeEvent()
        {
            // Listeners run before the popup is destroyed, so they can still read its fields and
            // controls.
            m_popupEvent.Invoke();
            Destroy();
        }
        
        public void Destroy()
        {
            // DestroyImmediate removes the object at once instead of at the end of the frame, so
            // nothing on it runs after this call.
            DestroyImmediate(gameObject);
        }
    }
}
