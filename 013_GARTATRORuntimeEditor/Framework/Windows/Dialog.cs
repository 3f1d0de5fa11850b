using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    public delegate void DialogAction<T>(Dialog p_sender, T p_args);

    /// <summary>Handed to OkAction/CancelAction; setting Cancel keeps the dialog open.</summary>
    public class DialogCancelArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// A popup window: header, content and OK/Cancel/close buttons. OK runs OkAction, then (unless
    /// cancelled) raises Accepted on the contents and closes; Cancel does the same with
    /// CancelAction and Rejected; the close button runs CancelAction, then (unless cancelled) closes
    /// as cancelled. Every close raises the contents' Closed once and destroys it.
    /// </summary>
    public class Dialog : MonoBehaviour
    {
        [SerializeField] private TMP_Text m_header = null;
        [SerializeField] private Transform m_contentParent = null;
        [SerializeField] private Button m_okButton = null;
        [SerializeField] private Button m_cancelButton = null;
        [SerializeField] private Button m_closeButton = null;
        [SerializeField] private TMP_Text m_okLabel = null;
        [SerializeField] private TMP_Text m_cancelLabel = null;

        private string m_headerText;
        private string m_okText = "OK";
        private string m_cancelText = "Cancel";
        private bool m_isOkVisible = true;
        private bool m_isCancelVisible = true;
        private bool m_isOkInteractable = true;
        private bool m_isCloseButtonInteractable = true;
        private bool m_isClosed;

        public DialogAction<DialogCancelArgs> OkAction;
        public DialogAction<DialogCancelArgs> CancelAction;

        /// <summary>Raised once when the dialog closes; p_cancelled tells Cancel and the close button from OK/Close().</summary>
        public event Action<Dialog, bool> Closed;

        public GameObject Content { get; private set; }
        public bool IsClosed => m_isClosed;

        /// <summary>The frame that holds the dialog in the window layout (moved as one).</summary>
        public Transform ParentRegion => transform;

        public string HeaderText
        {
            get => m_headerText;
            set { m_headerText = value; if (m_header != null) m_header.text = value; }
        }

        public string OkText
        {
            get => m_okText;
            set { m_okText = value; if (m_okLabel != null) m_okLabel.text = value; }
        }

        public string CancelText
        {
            get => m_cancelText;
            set { m_cancelText = value; if (m_cancelLabel != null) m_cancelLabel.text = value; }
        }

        public bool IsOkVisible
        {
            get => m_isOkVisible;
            set { m_isOkVisible = value; if (m_okButton != null) m_okButton.gameObject.SetActive(value); }
        }

        public bool IsCancelVisible
        {
            get => m_isCancelVisible;
            set { m_isCancelVisible = value; if (m_cancelButton != null) m_cancelButton.gameObject.SetActive(value); }
        }

        public bool IsOkInteractable
        {
            get => m_isOkInteractable;
            set { m_isOkInteractable = value; if (m_okButton != null) m_okButton.interactable = value; }
        }

        public bool IsCloseButtonInteractable
        {
            get => m_isCloseButtonInteractable;
            set { m_isCloseButtonInteractable = value; if (m_closeButton != null) m_closeButton.interactable = value; }
        }

        private void Awake()
        {
            if (m_okButton != null) m_okButton.onClick.AddListener(Ok);
            if (m_cancelButton != null) m_cancelButton.onClick.AddListener(Cancel);
            if (m_closeButton != null) m_closeButton.onClick.AddListener(() => { var args = new DialogCancelArgs(); CancelAction?.Invoke(this, args); if (!args.Cancel) Close(true); });
        }

        /// <summary>Puts p_content under the dialog and makes it the dialog's content.</summary>
        public void SetContent(GameObject p_content)
        {
            Content = p_content;
            p_content.transform.SetParent(m_contentParent != null ? m_contentParent : transform, false);
            foreach (DialogContent content in GetDialogContent<DialogContent>())
                content.Attach(this);
        }

        public IEnumerable<T> GetDialogContent<T>()
        {
            if (Content == null)
                return Enumerable.Empty<T>();
            return Content.GetComponentsInChildren<T>(true);
        }

        public void Ok()
        {
            if (m_isClosed || !m_isOkVisible || !m_isOkInteractable)
                return;
            var args = new DialogCancelArgs();
            OkAction?.Invoke(this, args);
            if (args.Cancel || m_isClosed)
                return;
            foreach (DialogContent content in GetDialogContent<DialogContent>())
                content.RaiseAccepted();
            Close(false);
        }

        public void Cancel()
        {
            if (m_isClosed)
                return;
            var args = new DialogCancelArgs();
            CancelAction?.Invoke(this, args);
            if (args.Cancel || m_isClosed)
                return;
            foreach (DialogContent content in GetDialogContent<DialogContent>())
                content.RaiseRejected();
            Close(true);
        }

        /// <summary>
        /// Closes the dialog (once): contents' Closed, then Closed (unless p_raiseEvents is false),
        /// then destroy (unless p_destroy is false).
        /// </summary>
        public void Close(bool? cancel = null, bool p_raiseEvents = true, bool p_destroy = true)
        {
            if (m_isClosed)
                return;
            m_isClosed = true;
            if (p_raiseEvents)
            {
                foreach (DialogContent content in GetDialogContent<DialogContent>())
                    content.RaiseClosed();
                Closed?.Invoke(this, cancel == true);
            }
            if (p_destroy)
                Destroy(gameObject);
        }
    }
}
