// Stand-in for the maker's LS.XRSuite.Launcher library: a project's data as the launcher lists it
// and the panel that shows and edits it.
using System;
using TMPro;
using UnityEngine;

namespace LS.XRSuite.Launcher
{
    public class LauncherItemData
    {
        public string Name { get; set; }

        public string Author { get; set; }

        public string Description { get; set; }

        public string Tags { get; set; }

        public DateTime ModifyDate { get; set; }

        public string PreviewImagePath { get; set; }
    }

    /// <summary>Shows one launcher item's fields; they can be edited while the panel is editable.</summary>
    public class LauncherItemInfo : MonoBehaviour
    {
        [SerializeField]
        private TMP_InputField m_name;

        [SerializeField]
        private TMP_InputField m_author;

        [SerializeField]
        private TMP_InputField m_description;

        [SerializeField]
        private TMP_InputField m_tags;

        protected LauncherItemData m_itemData;

        protected bool m_isEditable;

        public TMP_InputField Name => m_name;

        public TMP_InputField Author => m_author;

        public TMP_InputField Description => m_description;

        public TMP_InputField Tags => m_tags;

        protected virtual void Start()
        {
            RefreshView();
        }

        public virtual void SetItemData(LauncherItemData p_itemData, bool p_setEditable)
        {
            m_itemData = p_itemData;
            RefreshView();
            SetEditable(p_setEditable);
        }

        public virtual void RefreshView()
        {
            m_name.text = m_itemData?.Name ?? string.Empty;
            m_author.text = m_itemData?.Author ?? string.Empty;
            m_description.text = m_itemData?.Description ?? string.Empty;
            m_tags.text = m_itemData?.Tags ?? string.Empty;
        }

        public virtual void SetEditable(bool p_editable)
        {
            m_isEditable = p_editable;
            m_name.interactable = p_editable;
            m_author.interactable = p_editable;
            m_description.interactable = p_editable;
            m_tags.interactable = p_editable;
        }
    }
}
