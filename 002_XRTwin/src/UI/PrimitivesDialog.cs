/*
 * Wraps a LibraryDialog for choosing a primitive. Start maps each list index to the descriptor's
 * primitive type at that index and subscribes to the dialog's events. Once the dialog's list is
 * built, the item for the current type is selected. Each selection change updates the stored type,
 * and accept or double-click raises CreatePrimitive or DoubleClicked with that type.
 */
using System.Collections.Generic;
using System.Linq;
using GARTATRO.RuntimeEditor;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin.UI
{
    public class PrimitivesDialog : MonoBehaviour
    {
        public event System.Action<ModelManager.PrimitiveType> CreatePrimitive;

        public event System.Action<ModelManager.PrimitiveType> DoubleClicked;

        [SerializeField] private LibraryPrimitivesDescriptor m_primitivesDescriptor;

        [SerializeField] private LibraryDialog m_item;

        private ModelManager.PrimitiveType m_primitiveType;
        Dictionary<int, ModelManager.PrimitiveType> m_primitives;

        private void Start()
        {
            m_primitives = new Dictionary<int, ModelManager.PrimitiveType>();

            for (int i = 0; i < m_primitivesDescriptor.PrimitiveType.Count(); i++)
            {
                // If a type is listed twice, both indices are kept, and OnFinishedInitDialog
                // selects the first one found.
                m_primitives.Add(i, m_primitivesDescriptor.PrimitiveType.ElementAt(i).m_primitiveType);
            }

            // This is the value used if the user accepts before changing the selection; its item
            // is the one marked once the list is made.
            m_primitiveType = ModelManager.PrimitiveType.CAPSULE;
            m_item.FinishedInitDialog += OnFinishedInitDialog;
            m_item.SelectionChanged += OnSelectionChanged;
            m_item.Accepted += OnCreatePrimitive;
            m_item.DoubleClicked += OnDoubleClicked;
        }

        private void OnDestroy()
        {
            m_item.FinishedInitDialog -= OnFinishedInitDialog;
            m_item.SelectionChanged -= OnSelectionChanged;
            m_item.Accepted -= OnCreatePrimitive;
            m_item.DoubleClicked -= OnDoubleClicked;
        }

        private void OnFinishedInitDialog()
        {
            // First throws InvalidOperationException if the descriptor has no entry for the
            // current type, for example no CAPSULE at the start.
            m_item.SetSelectedItemID(m_primitives.First(p_pair => p_pair.Value == m_primitiveType).Key);
        }

        private void OnSelectionChanged(int p_index)
        {
            m_primitiveType = m_primitives[p_index];
        }

        private void OnDoubleClicked()
        {
            OnDoubleClicked(m_primitiveType);
        }

        private void OnCreatePrimitive(DialogContent p_obj)
        {
            OnCreatePrimitive(m_primitiveType);
        }

        /// <summary>
        /// Protected virtual so a subclass can change what accepting does; the base version only
        /// raises the event.
        /// </summary>
        protected virtual void OnCreatePrimitive(ModelManager.PrimitiveType p_obj)
        {
            CreatePrimitive?.Invoke(p_obj);
        }

        protected virtual void OnDoubleClicked(ModelManager.PrimitiveType p_obj)
        {
            DoubleClicked?.Invoke(p_obj);
        }
    }
}
