/*
 * Wraps a library dialog so that environments are picked by identifier rather than by list
 * position. Awake maps each list index to its environment identifier and subscribes to the inner
 * dialog's events. InitDialog turns an identifier back into an index to preselect it. Each
 * selection change stores the current identifier, and OK or a double-click re-raises it through
 * this component's own events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using LS.XRSuite.UI;
using UnityEngine;

namespace XRTwin.UI
{
    /// <inheritdoc />
    public class EnvironmentDialog : MonoBehaviour
    {
        [SerializeField] private LibraryDialog m_item;

        [SerializeField] private EnvironmentLibrary m_environmentLibrary;
        
        /// <summary>
        /// Keys are list indices as reported by the inner dialog; values are environment
        /// identifiers.
        /// </summary>
        private Dictionary<int, ushort> m_environments;

        private ushort m_id;
        /// <summary>
        /// Called when OkButton is clicked, passes index of selected item
        /// </summary>
        public event Action<ushort> OkButtonClicked;
        
        /// <summary>
        /// Called when an element is double clicked, passes index of selected item
        /// </summary>
        public event Action<ushort> DoubleClicked;

        /// <inheritdoc />
        public event Action<EnvironmentDialog> FinishedInitDialog;

        private void Awake()
        {
            m_environments = new Dictionary<int, ushort>();
            // The loop count comes from LibraryItem but the identifiers are read from
            // Environments, matched by position.
            for (int l_i = 0; l_i < m_environmentLibrary.LibraryItem.Count(); l_i++)
            {
                m_environments.Add(l_i, m_environmentLibrary.Environments.ElementAt(l_i).identifier);
            }

            // The default identifier is taken from index 1, so at least two entries are needed
            // here.
            m_id = m_environments[1];
            
            m_item.SelectionChanged += OnSelectionChanged;
            m_item.FinishedInitDialog += OnFinishedInitDialog;
            m_item.OkButtonClicked += OnOkButtonClicked;
            m_item.DoubleClicked += OnDoubleClicked;
        }
        
        /// <summary>
        /// Detaches exactly the handlers attached in Awake, so the inner dialog keeps no reference
        /// to this object.
        /// </summary>
        private void OnDestroy()
        {
            m_item.SelectionChanged -= OnSelectionChanged;
            m_item.FinishedInitDialog -= OnFinishedInitDialog;
            m_item.OkButtonClicked -= OnOkButtonClicked;
            m_item.DoubleClicked -= OnDoubleClicked;
        }

        /// <summary>
        /// Select the item matching the given environment identifier
        /// </summary>
        /// <param name="p_index">Identifier of the environment to select in this window</param>
        public void InitDialog(ushort p_index)
        {
            var l_arr = m_environments.Values.ToArray();
            // An identifier not in the map gives -1, which is passed on as it is.
            var l_index = Array.IndexOf(l_arr, p_index);
            m_item.SetSelectedItemID(l_index);
        }
        
        private void OnSelectionChanged(int p_index)
        {
            m_id = m_environments[p_index];
        }

        private void OnDoubleClicked()
        {
            // Forwards the identifier last stored by OnSelectionChanged, or the index-1 default if
            // nothing has been selected yet.
            OnDoubleClicked(m_id);
        }
        
        private void OnOkButtonClicked()
        {
            OnOkButtonClicked(m_id);
        }
        
        private void OnOkButtonClicked(ushort p_id)
        {
            OkButtonClicked?.Invoke(p_id);
        }

        /// <summary>
        /// Calls the <see cref="DoubleClicked"/> event.
        /// </summary>
        protected virtual void OnDoubleClicked(ushort p_arg1)
        {
            DoubleClicked?.Invoke(p_arg1);
        }
        
        private void OnFinishedInitDialog()
        {
            FinishedInitDialog?.Invoke(this);
        }
    }
}
