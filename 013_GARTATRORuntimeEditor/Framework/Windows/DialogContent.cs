using System;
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

        public Dialog ParentDialog => m_parent;

        protected virtual void Start()
        {
            if (m_parent == null)
                m_parent = GetComponentInParent<Dialog>();
            if (m_parent != null)
                InitDialog();
        }

        protected virtual void InitDialog() { }

        protected virtual void OnDestroy() { }

        /// <summary>Closes the dialog that holds this content.</summary>
        protected virtual void Close()
        {
            if (m_parent != null)
                m_parent.Close();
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
