using System.Collections.Generic;
using System.Linq;
using Battlehub.RTCommon;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>
    /// The editor's context menu (a hierarchy row's, an inspector panel's options): Open shows one
    /// entry (m_itemPrefab, its text the item's) per visible menu item at the pointer, enabled while
    /// the item validates; an entry clicked closes the menu and runs its item. A press outside the
    /// menu closes it. The views that open it find it through IOC.
    /// </summary>
    public class ContextMenuPanel : MonoBehaviour
    {
        [SerializeField] private RectTransform m_panel = null;
        [SerializeField] private Button m_itemPrefab = null;

        private readonly List<Button> m_entries = new List<Button>();

        public bool IsOpen => m_panel.gameObject.activeSelf;

        private void Awake() => IOC.Register(this);

        private void OnDestroy() => IOC.Unregister(this);

        public void Open(IEnumerable<IMenuItem> p_items)
        {
            Close();
            foreach (IMenuItem item in p_items.Where(p_item => p_item.Info.m_isVisible))
            {
                Button entry = Instantiate(m_itemPrefab, m_panel);
                entry.gameObject.SetActive(true);
                entry.GetComponentInChildren<TMP_Text>(true).text = item.Info.Text;
                entry.interactable = item.Validate();
                entry.onClick.AddListener(() =>
                {
                    Close();
                    item.Execute();
                });
                m_entries.Add(entry);
            }
            m_panel.position = Input.mousePosition;
            m_panel.gameObject.SetActive(m_entries.Count != 0);
        }

        public void Close()
        {
            foreach (Button entry in m_entries)
                Destroy(entry.gameObject);
            m_entries.Clear();
            m_panel.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (IsOpen && (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !RectTransformUtility.RectangleContainsScreenPoint(m_panel, Input.mousePosition))
                Close();
        }
    }
}
