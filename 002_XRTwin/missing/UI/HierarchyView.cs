// XRTwin's own code, missing from the first commit: the hierarchy window's parts. The view
// controller binding the data model to the tree view (with keyboard moves of the selection), the
// hierarchy window's input actions, the entity-filter option panel and its tag cloud, and the
// reparenting done by dragging rows.
using System;
using System.Collections.Generic;
using System.Linq;
using Battlehub.UIControls;
using GARTATRO.RuntimeEditor;
using RalmeTor.Assembly;
using UnityEngine;
using UnityEngine.InputSystem;
using XRTwin.Data;

namespace XRTwin.UI
{
    /// <summary>
    /// Binds the scene's entities to the hierarchy tree view: each row shows its entity's name,
    /// is hovered in the theme's colours, and the rows selected are the data model's selection
    /// (a row clicked selects its entity, an entity selected elsewhere highlights its row). A row
    /// right-clicked opens its entity's context menu, the entries its manager gives
    /// (ContextMenuRequest), where its hierarchy configuration allows it.
    /// </summary>
    public class HierarchyViewController : MonoBehaviour
    {
        [SerializeField] private XRApplication m_application;
        [SerializeField] private GARTATRO.RuntimeEditor.TreeView m_treeView;
        [SerializeField] private CanvasGroup m_canvasGroup;
        [SerializeField] private UITheme m_theme;

        private HierarchyController m_controller;
        private EntitySelectionController m_selectionController;

        /// <summary>While false (the filter panel is open) the tree takes no input.</summary>
        public bool Interactable
        {
            set
            {
                if (m_canvasGroup != null)
                    m_canvasGroup.interactable = value;
            }
        }

        private void Start()
        {
            m_treeView.ItemDataBinding += ShowName;
            m_treeView.CanDrag = p_item => (p_item as Entity)?.HierarchyConfiguration.canDrag ?? true;
            foreach (IEntityManager l_manager in m_application.DataModel.Managers.All)
                l_manager.EntitiesNameChanged += p_name => m_treeView.Rows.ToList().ForEach(ShowName);
            m_controller = new HierarchyController(m_application.DataModel, m_treeView, m_application.DataModel.Filter);
            m_selectionController = new EntitySelectionController(m_treeView, m_theme);
            m_treeView.ItemClick += OnItemClick;
            m_treeView.SelectionChanged += (p_sender, p_args) => m_application.DataModel.Selection.Entities = p_args.Items.OfType<SceneEntity>().ToList();
            m_application.DataModel.Selection.SelectionChanged += () => m_treeView.Select(m_application.DataModel.Selection.Entities.ToArray<object>());
            m_treeView.Refresh();
        }

        private static void ShowName(AbstractTreeViewItem p_row) => p_row.Text = (p_row.Item as Entity)?.Name;

        private void OnItemClick(object p_sender, ItemArgs p_args)
        {
            if (p_args.PointerEventData?.button != UnityEngine.EventSystems.PointerEventData.InputButton.Right || !(p_args.Items[0] is SceneEntity l_entity)
                || l_entity.Manager == null || !l_entity.HierarchyConfiguration.canOpenContextMenu)
                return;
            var l_menu = new List<IMenuItem>();
            l_entity.Manager.ContextMenuRequest(l_entity, l_menu);
            Battlehub.RTCommon.IOC.Resolve<ContextMenuPanel>().Open(l_menu);
        }

        /// <summary>Up and down arrows select the previous or next row (on press only), not while a text field is focused.</summary>
        public void MoveSelection(InputAction.CallbackContext p_context)
        {
            float l_direction = p_context.ReadValue<Vector2>().y;
            if (l_direction == 0f || m_treeView.Rows.Count == 0 || Battlehub.RTCommon.IOC.Resolve<Battlehub.RTCommon.IRTE>().IsInputFieldFocused)
                return;
            List<object> l_items = m_treeView.Rows.Select(p_row => p_row.Item).ToList();
            SceneEntity l_current = m_application.DataModel.Selection.Entities.LastOrDefault();
            int l_index = l_current == null ? -1 : l_items.IndexOf(l_current);
            l_index = Mathf.Clamp(l_index + (l_direction > 0f ? -1 : 1), 0, l_items.Count - 1);
            if (l_items[l_index] is SceneEntity l_next)
            {
                m_application.DataModel.Selection.ClearSelection();
                m_application.DataModel.Selection.AddEntities(new[] { l_next });
            }
        }
    }

    /// <summary>The hierarchy window's input actions: the arrow keys (a 2DVector composite).</summary>
    public class HierarchyInputs
    {
        private readonly InputActionMap m_map = new InputActionMap("Hierarchy");

        public HierarchyInputs()
        {
            InputAction l_arrows = m_map.AddAction("Arrows", InputActionType.Value);
            l_arrows.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            Hierarchy = new HierarchyActions(l_arrows);
        }

        public HierarchyActions Hierarchy { get; }

        public void Enable() => m_map.Enable();

        public void Disable() => m_map.Disable();

        public class HierarchyActions
        {
            public HierarchyActions(InputAction p_arrows) => Arrows = p_arrows;

            public InputAction Arrows { get; }
        }
    }

    /// <summary>
    /// The entity kinds the hierarchy can be filtered on, one toggle each (from m_optionTemplate,
    /// labelled from the icon library): choosing one raises FilterEnabled, dropping it (its toggle,
    /// a tag closed, a reset) FilterDisabled and turns its toggle off.
    /// </summary>
    public class OptionPanel : MonoBehaviour
    {
        [SerializeField] private UnityEngine.UI.Toggle m_optionTemplate;

        private readonly HashSet<EntityFilter> m_enabled = new HashSet<EntityFilter>();
        private readonly Dictionary<EntityFilter, UnityEngine.UI.Toggle> m_toggles = new Dictionary<EntityFilter, UnityEngine.UI.Toggle>();

        public event Action<EntityFilter> FilterEnabled;
        public event Action<EntityFilter> FilterDisabled;

        public IconLibrary Library { get; set; }

        private void Start()
        {
            foreach (EntityFilter l_filter in Enum.GetValues(typeof(EntityFilter)))
            {
                UnityEngine.UI.Toggle l_toggle = m_toggles[l_filter] = Instantiate(m_optionTemplate, transform);
                l_toggle.name = l_filter.ToString();
                l_toggle.gameObject.SetActive(true);
                TMPro.TMP_Text l_label = l_toggle.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (l_label != null)
                    l_label.text = Library?.FetchFilter(l_filter)?.label ?? l_filter.ToString();
                l_toggle.onValueChanged.AddListener(p_isOn => SetFilter(l_filter, p_isOn));
            }
        }

        /// <summary>Called by the panel's toggles.</summary>
        public void SetFilter(EntityFilter p_filter, bool p_enabled)
        {
            if (p_enabled && m_enabled.Add(p_filter))
                FilterEnabled?.Invoke(p_filter);
            else if (!p_enabled)
                DisableFilter(p_filter);
        }

        public void DisableFilter(EntityFilter p_filter)
        {
            if (m_toggles.TryGetValue(p_filter, out UnityEngine.UI.Toggle l_toggle))
                l_toggle.SetIsOnWithoutNotify(false);
            if (m_enabled.Remove(p_filter))
                FilterDisabled?.Invoke(p_filter);
        }

        public void ResetFilters()
        {
            foreach (EntityFilter l_filter in m_enabled.ToList())
                DisableFilter(l_filter);
        }
    }

    /// <summary>The tags of the active filters, each with its icon; closing a tag (its close button) raises FilterDisabled.</summary>
    public class CloudPanel : MonoBehaviour
    {
        [SerializeField] private UnityEngine.UI.Image m_tagPrefab;

        private readonly Dictionary<EntityFilter, GameObject> m_tags = new Dictionary<EntityFilter, GameObject>();

        public event Action<EntityFilter> FilterDisabled;

        public IconLibrary Library { get; set; }

        public void EnableFilter(EntityFilter p_filter)
        {
            if (m_tags.ContainsKey(p_filter) || m_tagPrefab == null)
                return;
            UnityEngine.UI.Image l_tag = Instantiate(m_tagPrefab, transform);
            l_tag.sprite = Library?.FetchFilter(p_filter)?.icon;
            l_tag.GetComponentInChildren<UnityEngine.UI.Button>(true)?.onClick.AddListener(() => CloseTag(p_filter));
            m_tags[p_filter] = l_tag.gameObject;
        }

        public void DisableFilter(EntityFilter p_filter)
        {
            if (m_tags.TryGetValue(p_filter, out GameObject l_tag))
            {
                Destroy(l_tag);
                m_tags.Remove(p_filter);
            }
        }

        /// <summary>Called by a tag's close button.</summary>
        public void CloseTag(EntityFilter p_filter) => FilterDisabled?.Invoke(p_filter);
    }

    /// <summary>
    /// A drag of hierarchy rows: Do runs the move (the tree's move, given with the model's
    /// insert and invalidate it is undone with by the editor's undo, which XRTwin does not use),
    /// then each part moved has its joint hang from the body it is now mounted on (unless another
    /// parent was picked), and each moved entity's transform data takes its scene object's new
    /// local pose (the object keeps its world pose under its new parent), which a save writes.
    /// </summary>
    public class ReparentAction
    {
        private readonly Action<SceneEntity, SceneEntity[], ItemDropAction> m_move;

        public ReparentAction(Action<SceneEntity, SceneEntity[], ItemDropAction> p_move, Action<SceneEntity, SceneEntity, int> p_insert, Action p_invalidate)
        {
            m_move = p_move;
        }

        public void Do(SceneEntity p_destination, SceneEntity[] p_items, ItemDropAction p_action)
        {
            m_move(p_destination, p_items, p_action);
            foreach (SceneEntity l_item in p_items)
            {
                if (l_item.ScenePart != null)
                    foreach (XdeAsbPart l_part in l_item.ScenePart.GetComponentsInChildren<XdeAsbPart>(true))
                        l_part.SetJointTypeAndParent();
                l_item.RefreshTransformHandler();
            }
        }
    }
}
