/*
 * Wraps a LibraryDialog for choosing a kinematics part type. Awake maps each list index to the
 * descriptor's part type at that index and subscribes to the dialog's events. As each item is
 * created, it gets its animator controller and title from the descriptor at the same index.
 * Selecting an item turns the "activate" flag off on the previous item's animator and on for the
 * new one, and accept or double-click reports the part type of the last selected index.
 */
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using RalmeTor.Studio;
using XRTwin.UI.Inspector;

namespace XRTwin.UI
{
    public class PartTypeDialog : MonoBehaviour
    {

        /// <summary>
        /// The hash is computed once from KEY; KEY is a const, so it is available here even though
        /// it is declared below.
        /// </summary>
        private static readonly int Activation = Animator.StringToHash(KEY);
        private const string KEY = "activate";
        public event System.Action<KinematicsManager.PartType> OkButtonClicked;
        public event System.Action<KinematicsManager.PartType> DoubleClicked;
        public event System.Action<PartTypeDialog> FinishedInitDialog; 

        [SerializeField]
        private LibraryDialog m_item;
        [SerializeField]
        private LibraryPartTypeDescriptor m_libraryPartType;

        private Dictionary<int, KinematicsManager.PartType> m_partType;
        private Dictionary<int, Animator> m_animators;
        /// <summary>
        /// Starts at 0, so the first SelectionChanged clears the flag on item 0 before setting the
        /// flag on the new item.
        /// </summary>
        int m_lastSelected;

        private void Awake()
        {
            m_partType = new Dictionary<int, KinematicsManager.PartType>();
            m_animators = new Dictionary<int, Animator>();

            for (int i = 0; i < m_libraryPartType.PartType.Count(); i++)
            {
                // The key is the position in the descriptor's PartType sequence, the same index
                // OnItemCreated uses to read the controller.
                m_partType.Add(i, m_libraryPartType.PartType.ElementAt(i).m_partType);
            }

            m_item.ItemCreated += OnItemCreated;
            m_item.FinishedInitDialog += OnFinishedInitDialog;
            m_item.SelectionChanged += OnSelectionChanged;
            m_item.Accepted += OnOkButtonClicked;
            m_item.DoubleClicked += OnDoubleClicked;
        }

        private void OnDestroy()
        {
            m_item.SelectionChanged -= OnSelectionChanged;
            m_item.FinishedInitDialog -= OnFinishedInitDialog;
            m_item.Accepted -= OnOkButtonClicked;
            m_item.ItemCreated -= OnItemCreated;
            m_item.DoubleClicked -= OnDoubleClicked;
        }

        public void InitDialog(KinematicsManager.PartType p_partType)
        {
            // Relies on the values coming out in insertion order, which holds for Dictionary when
            // no key is removed, so the array position equals the key. A part type not in the list
            // gives -1.
            int index = System.Array.IndexOf(m_partType.Values.ToArray(), p_partType);
            m_item.SetSelectedItemID(index);
        }

        private void OnItemCreated(int p_index, LibraryItem p_libraryItem)
        {
            Animator animator = p_libraryItem.Animator;
            animator.runtimeAnimatorController = m_libraryPartType.PartType.ElementAt(p_index).m_controller;
            p_libraryItem.Title.text = m_libraryPartType.LibraryItem.ElementAt(p_index)
                                                     .m_title;
            m_animators.Add(p_index, animator);
        }

        private void OnSelectionChanged(int p_index)
        {
            // Throws KeyNotFoundException if either index has no created item and therefore no
            // stored animator.
            m_animators[m_lastSelected].SetBool(Activation, false);
            m_animators[p_index].SetBool(Activation, true);
            m_lastSelected = p_index;
        }

        private void OnOkButtonClicked(DialogContent p_obj)
        {
            // The overloads keep the dialog's handler signature separate from the method that
            // raises the public event.
            OnOkButtonClicked(m_partType[m_lastSelected]);
        }

        private void OnDoubleClicked()
        {
            OnDoubleClicked(m_partType[m_lastSelected]);
        }
        private void OnOkButtonClicked(KinematicsManager.PartType p_partType)
        {
            OkButtonClicked?.Invoke(p_partType);
        }

        private void OnDoubleClicked(KinematicsManager.PartType p_obj)
        {
            DoubleClicked?.Invoke(p_obj);
        }

        private void OnFinishedInitDialog()
        {
           FinishedInitDialog?.Invoke(this);
        }
    }
}
