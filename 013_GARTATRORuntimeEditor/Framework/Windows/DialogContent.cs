using System;
using System.Linq;
using TMPro;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// Base of what a Dialog shows. m_parent is the dialog that holds it; InitDialog, called once
    /// when it starts, sets the dialog's buttons. Accepted, Rejected and Closed report the
    /// dialog's OK, Cancel and close.
    /// </summary>
    public abstract class DialogContent : MonoBehaviour
    {
        protected Dialog m_parent;

        public event Action<DialogContent> Accepted;
        public event Action<DialogContent> Rejected;
        public event Action<DialogContent> Closed;

        protected virtual void Start()
        {
            if (m_parent == null)
                m_parent = GetComponentInParent<Dialog>();
            if (m_parent != null)
                InitDialog();
            if (NeedValidation)
                foreach (TMP_InputField field in GetComponentsInChildren<TMP_InputField>(true))
                    field.onValueChanged.AddListener(_ => ValidateContent());
        }

        protected virtual void InitDialog() { }

        /// <summary>True for contents whose OK must wait until every input field is filled.</summary>
        protected virtual bool NeedValidation => false;

        /// <summary>With NeedValidation, makes OK usable only while no input field is empty.</summary>
        protected void ValidateContent()
        {
            if (!NeedValidation || m_parent == null)
                return;
            m_parent.IsOkInteractable = GetComponentsInChildren<TMP_InputField>(true).All(f => !string.IsNullOrEmpty(f.text));
        }

        protected virtual void OnDestroy() { }

        /// <summary>Closes the dialog that holds this content.</summary>
        protected virtual void Close()
        {
            if (m_parent != null)
                m_parent.Close();
        }

        /// <summary>Re-lays the dialog out at once after the content shows or hides parts.</summary>
        protected void ForceRebuildDialogLayout()
        {
            UIUtils.ForceRebuildLayoutsRecursive(m_parent != null ? m_parent.transform : transform);
        }

        internal void Attach(Dialog p_parent) => m_parent = p_parent;
        internal void RaiseAccepted() => Accepted?.Invoke(this);
        internal void RaiseRejected() => Rejected?.Invoke(this);
        internal void RaiseClosed() => Closed?.Invoke(this);
    }
}

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Content with its own confirm button; the owner attaches what confirming does.</summary>
    public interface IDialogConfirmable
    {
        void AttachConfirmationAction(System.Action p_action);
    }

    /// <summary>Content with its own close button.</summary>
    public interface IDialogCloseable
    {
        void AttachCloseAction(System.Action p_action);
    }

    /// <summary>Content with its own cancel button.</summary>
    public interface IDialogCancelable
    {
        void AttachCancelAction(System.Action p_action);
    }
}
