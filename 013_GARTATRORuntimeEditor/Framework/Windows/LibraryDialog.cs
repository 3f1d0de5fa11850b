/*
 * Builds the entries of a library dialog and tracks which one is selected. InitDialog instantiates
 * one LibraryItem per Library entry, wires its click events to SetSelectedItemID using the item's
 * position in m_items, and then raises FinishedInitDialog. Selection is index based:
 * SetSelectedItemID turns on one item's selection object and reports that index through
 * SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Library = LS.XRSuite.UI.Library;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>One entry of a library dialog: title, preview animator, clicks.</summary>
    public class LibraryItem : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private TMP_Text m_title = null;
        [SerializeField] private GameObject m_selection = null;

        internal event Action<LibraryItem> Clicked;
        internal event Action<LibraryItem> DoubleClicked;

        public TMP_Text Title => m_title;
        /// <summary>
        /// Searched on every access, inactive children included.
        /// </summary>
        public Animator Animator => GetComponentInChildren<Animator>(true);

        internal void SetSelected(bool p_selected)
        {
            if (m_selection != null)
                m_selection.SetActive(p_selected);
        }

        public void OnPointerClick(PointerEventData p_eventData)
        {
            // The first click of a double click arrives with clickCount 1, so Clicked fires before
            // DoubleClicked.
            if (p_eventData != null && p_eventData.clickCount >= 2)
                DoubleClicked?.Invoke(this);
            else
                Clicked?.Invoke(this);
        }
    }

    /// <summary>
    /// Dialog content listing the entries of a Library asset, one LibraryItem each (ItemCreated
    /// lets the caller dress them). One entry is selected at a time (SelectionChanged);
    /// double-clicking an entry raises DoubleClicked, OK raises OkButtonClicked (and Accepted).
    /// </summary>
    public class LibraryDialog : DialogContent
    {
        [SerializeField] private Library m_library = null;
        [SerializeField] private LibraryItem m_itemPrefab = null;
        [SerializeField] private Transform m_itemsParent = null;

        private readonly List<LibraryItem> m_items = new List<LibraryItem>();

        public event Action<int> SelectionChanged;
        public event Action DoubleClicked;
        public event Action<int, LibraryItem> ItemCreated;
        public event Action FinishedInitDialog;
        /// <summary>Raised when the dialog's OK accepts the selection.</summary>
        public event Action OkButtonClicked;

        public Library Library => m_library;

        /// <summary>
        /// Relays the base Accepted event; the subscription is made once, in Awake.
        /// </summary>
        private void Awake() => Accepted += _ => OkButtonClicked?.Invoke();

        protected override void InitDialog()
        {
            m_parent.IsOkVisible = true;
            m_parent.IsCancelVisible = true;
            if (m_library != null && m_itemPrefab != null)
            {
                foreach (Library.ItemInfo info in m_library.LibraryItem)
                {
                    // Items are placed under m_itemsParent, or under the dialog itself when none
                    // is set.
                    LibraryItem item = Instantiate(m_itemPrefab, m_itemsParent != null ? m_itemsParent : transform);
                    // Activating the copy makes the entry visible even when the prefab is stored
                    // inactive.
                    item.gameObject.SetActive(true);
                    if (item.Title != null)
                        item.Title.text = info.m_title;
                    item.Clicked += p_item => SetSelectedItemID(m_items.IndexOf(p_item));
                    item.DoubleClicked += p_item =>
                    {
                        SetSelectedItemID(m_items.IndexOf(p_item));
                        DoubleClicked?.Invoke();
                    };
                    m_items.Add(item);
                    // The index passed equals the item's position in m_items, which is the value
                    // SetSelectedItemID expects.
                    ItemCreated?.Invoke(m_items.Count - 1, item);
                }
            }
            FinishedInitDialog?.Invoke();
        }

        public void SetSelectedItemID(int p_index)
        {
            // Negative indices are ignored, as are indices past the end, such as 3 with three
            // items. With no items, every non-negative index passes and SelectionChanged still
            // fires with it.
            if (p_index < 0 || (m_items.Count > 0 && p_index >= m_items.Count))
                return;
            for (int i = 0; i < m_items.Count; i++)
                m_items[i].SetSelected(i == p_index);
            SelectionChanged?.Invoke(p_index);
        }
    }
}
