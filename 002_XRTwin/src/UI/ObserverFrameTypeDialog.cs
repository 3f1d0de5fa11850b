/*
 * Wraps a library dialog so that camera frames are picked by value rather than by list position.
 * Awake maps each list index to its camera frame and subscribes to the inner dialog. InitDialog
 * preselects the index holding a given frame. Selection changes only store the index, which is
 * later used to look up the frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interact;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin.UI
{
    /// <inheritdoc />
    public class ObserverFrameTypeDialog : MonoBehaviour
    {
        [SerializeField] private LibraryDialog m_item;

        [SerializeField] private ObserverModeLibrary m_libraryPartType;

        /// <summary>
        /// Keys are list indices as reported by the inner dialog.
        /// </summary>
        private Dictionary<int, ManipulatorComplement.CameraFrame> m_controllerType;
        private int m_lastSelected;

        /// <summary>
        /// Called when OkButton is clicked, passes index of selected item
        /// </summary>
        public event Action<ManipulatorComplement.CameraFrame> OkButtonClicked;

        /// <summary>
        /// Called when an element is double clicked, passes index of selected item
        /// </summary>
        public event Action<ManipulatorComplement.CameraFrame> DoubleClicked;

        /// <inheritdoc />
        public event Action<ObserverFrameTypeDialog> FinishedInitDialog;

        private void Awake()
        {
            m_controllerType = new Dictionary<int, ManipulatorComplement.CameraFrame>();
            for (var i = 0; i < m_libraryPartType.CameraFrames.Count(); i++)
            {
                m_controllerType.Add(i, m_libraryPartType.CameraFrames.ElementAt(i).m_cameraFrame);
            }

            m_item.SelectionChanged += OnSelectionChanged;
            m_item.FinishedInitDialog += OnFinishedInitDialog;
            m_item.Accepted += OnOkButtonClicked;
            m_item.DoubleClicked += OnDoubleClicked;
        }

        private void OnDestroy()
        {
            m_item.SelectionChanged -= OnSelectionChanged;
            m_item.FinishedInitDialog -= OnFinishedInitDialog;
            m_item.Accepted -= OnOkButtonClicked;
            m_item.DoubleClicked -= OnDoubleClicked;
        }

        /// <summary>
        /// Select the item matching the given camera frame
        /// </summary>
        /// <param name="p_cameraFrame">Camera frame to select in this window</param>
        public void InitDialog(ManipulatorComplement.CameraFrame p_cameraFrame)
        {
            var l_arr = m_controllerType.Values.ToArray();
            // A frame that is not present gives -1, which is passed on as it is.
            var l_index = Array.IndexOf(l_arr, p_cameraFrame);
            m_item.SetSelectedItemID(l_index);
        }

        private void OnSelectionChanged(int p_index)
        {
            // Only the index is stored; the frame is looked up later, when OK or a double-click
            // happens.
            m_lastSelected = p_index;
        }

        private void OnDoubleClicked()
        {
            // A double-click raises OkButtonClicked, the same as accepting, not DoubleClicked.
            OnOkButtonClicked(m_controllerType[m_lastSelected]);
        }

        private void OnOkButtonClicked(DialogContent p_obj)
        {
            // If nothing was selected, m_lastSelected is still 0 and the first frame is used.
            OnOkButtonClicked(m_controllerType[m_lastSelected]);
        }

        private void OnOkButtonClicked(ManipulatorComplement.CameraFrame p_cameraFrame)
        {
            OkButtonClicked?.Invoke(p_cameraFrame);
        }

        private void OnDoubleClicked(ManipulatorComplement.CameraFrame p_cameraFrame)
        {
            DoubleClicked?.Invoke(p_cameraFrame);
        }

        private void OnFinishedInitDialog()
        {
            FinishedInitDialog?.Invoke(this);
        }
    }
}
