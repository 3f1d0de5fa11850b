/*
 * Opens warning dialogs through the application's window manager, using the "warning" window
 * command. Each call creates a dialog window, sets its header and initialises the first
 * WarningDialog content found with an icon, button labels and messages. The instance overloads
 * forward the dialog's close signals to the single WarningDialogClosed event. The static helper
 * subscribes to nothing, so closing its dialog does not raise that event.
 */
using GARTATRO.RuntimeEditor;
using System;
using System.Linq;
using UnityEngine;

namespace XRTwin.Data
{
    public class WarningManager
    {
        private const string WARING_CMD = "warning";

        private readonly XRApplication m_application;

        public event Action WarningDialogClosed;

        public WarningManager(XRApplication p_application)
        {
            m_application = p_application;
        }

        /// <summary>
        /// Will only create an ok button.
        /// </summary>
        /// <param name="p_warningIcon"></param>
        /// <param name="p_title"></param>
        /// <param name="p_message"></param>
        /// <param name="p_secondMessage"></param>
        public void OpenWarningDialog(Sprite p_warningIcon, string p_title, string p_message, string p_secondMessage)
        {
            // Cancel text is empty here, and only Closed is forwarded, not Rejected.
            Dialog dialog = m_application.WindowManager.CreateDialogWindow(WARING_CMD);
            dialog.HeaderText = p_title;
            WarningDialog l_warningDialog = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            l_warningDialog.Init(p_warningIcon, "OK", string.Empty, p_message, string.Join(Environment.NewLine, p_secondMessage));
            l_warningDialog.Closed += OnWarningDialogClosed;
        }

        /// <summary>
        /// Closing and rejecting both raise WarningDialogClosed, and listeners cannot tell which
        /// one happened. The dialog is returned so callers can attach their own handlers. Cancel
        /// text defaults to an empty string.
        /// </summary>
        public WarningDialog OpenWarningDialog(Sprite p_warningIcon, string p_title, string p_message, string p_secondMessage, string p_okText, string p_cancelText = "")
        {
            Dialog dialog = m_application.WindowManager.CreateDialogWindow(WARING_CMD);
            dialog.HeaderText = p_title;
            WarningDialog warningDialog = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            warningDialog.Init(p_warningIcon, p_okText, p_cancelText, p_message, string.Join(Environment.NewLine, p_secondMessage));
            warningDialog.Closed += OnWarningDialogClosed;
            warningDialog.Rejected += OnWarningDialogClosed;
            return warningDialog;
        }

        private void OnWarningDialogClosed(DialogContent p_dialog)
        {
            WarningDialogClosed?.Invoke();
        }

        /// <summary>
        /// Needs no WarningManager instance. No close handlers are attached, and cancel text
        /// defaults to null rather than the empty string used by the instance overload.
        /// </summary>
        public static WarningDialog CreateWarningDialog(XRApplication p_application, Sprite p_warningIcon, string p_title, string p_message, string p_secondMessage, string p_okText, string p_cancelText = null)
        {
            Dialog dialog = p_application.WindowManager.CreateDialogWindow(WARING_CMD);
            dialog.HeaderText = p_title;
            WarningDialog warningDialog = dialog.GetDialogContent<WarningDialog>().FirstOrDefault();
            warningDialog.Init(p_warningIcon, p_okText, p_cancelText, p_message, string.Join(Environment.NewLine, p_secondMessage));
            return warningDialog;
        }
    }
}
