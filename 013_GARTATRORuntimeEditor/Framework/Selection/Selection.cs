using System;
using System.Collections;
using System.Linq;
using Battlehub.RTCommon;
using UnityEngine;

namespace GARTATRO.RuntimeEditor
{
    /// <summary>Shows objects as highlighted by moving them to the selectable layer (LayerLayout).</summary>
    public class ObjectHighlightService
    {
        private readonly LayerLayout m_layout;

        public ObjectHighlightService(LayerLayout p_layout)
        {
            m_layout = p_layout;
        }

        public void Highlight(GameObject p_object) => m_layout.Select(p_object);

        public void Unhighlight(GameObject p_object) => m_layout.Unselect(p_object);

        /// <summary>Blinks the object p_times (highlighted, then not, p_interval seconds each).</summary>
        public IEnumerator TiltCoroutine(GameObject p_object, int p_times, float p_interval)
        {
            for (int i = 0; i < p_times && p_object != null; i++)
            {
                Highlight(p_object);
                yield return new WaitForSeconds(p_interval);
                if (p_object == null)
                    yield break;
                Unhighlight(p_object);
                yield return new WaitForSeconds(p_interval);
            }
        }
    }

    /// <summary>
    /// Selection in a scene window: sets the editor's selection (while CanSelect), highlights the
    /// selected objects through HighlightService and removes the highlight of deselected ones.
    /// SelectInBox selects the rendered objects whose centre the window camera shows inside a
    /// screen rectangle, or for a click (a rectangle of no size) the object under it.
    /// </summary>
    public class SelectionController : MonoBehaviour
    {
        [SerializeField] private RuntimeWindow m_window = null;

        private IRTE m_editor;

        public RuntimeWindow Window => m_window;
        public bool CanSelect { get; set; } = true;
        public ObjectHighlightService HighlightService { get; set; }

        private IRTE Editor => m_editor ?? (m_editor = IOC.Resolve<IRTE>());

        private void OnEnable()
        {
            if (Editor != null)
                Editor.Selection.SelectionChanged += OnSelectionChanged;
            BoxSelectionInput input = GetComponentInChildren<BoxSelectionInput>(true);
            BoxSelection box = GetComponentInChildren<BoxSelection>(true);
            if (input != null && input.SelectGO == null)
                input.SelectGO = p_add =>
                {
                    if (box == null || box.IsSelecting)
                        SelectInBox(input.SelectionRect, p_add);
                };
        }

        private void OnDisable()
        {
            if (m_editor != null)
                m_editor.Selection.SelectionChanged -= OnSelectionChanged;
        }

        /// <summary>Selects p_objects, or adds them to the selection with p_add; not while an editor tool (a dragged handle) holds the pointer.</summary>
        public void Select(GameObject[] p_objects, bool p_add = false)
        {
            if (!CanSelect || Editor == null || Editor.Tools.ActiveTool != null)
                return;
            Editor.Selection.gameObjects = p_add ? Editor.Selection.gameObjects.Union(p_objects).ToArray() : p_objects;
        }

        /// <summary>A box of no size (a plain click) selects the object under its point, or nothing.</summary>
        public void SelectInBox(Rect p_screenRect, bool p_add)
        {
            Camera camera = m_window != null && m_window.Camera != null ? m_window.Camera : Camera.main;
            if (camera == null)
                return;
            if (p_screenRect.width == 0f && p_screenRect.height == 0f)
            {
                Select(Physics.Raycast(camera.ScreenPointToRay(new Vector3(p_screenRect.x, p_screenRect.y, 0f)), out RaycastHit hit) ? new[] { hit.collider.gameObject } : new GameObject[0], p_add);
                return;
            }
            GameObject[] inside = FindObjectsOfType<Renderer>()
                .Where(r => IsInside(camera.WorldToScreenPoint(r.bounds.center), p_screenRect))
                .Select(r => r.gameObject)
                .Distinct()
                .ToArray();
            Select(inside, p_add);
        }

        private static bool IsInside(Vector3 p_screenPoint, Rect p_rect) => p_screenPoint.z > 0f && p_rect.Contains(p_screenPoint);

        private void OnSelectionChanged(GameObject[] p_previous)
        {
            if (HighlightService == null)
                return;
            GameObject[] current = Editor.Selection.gameObjects;
            foreach (GameObject old in p_previous.Where(g => g != null).Except(current))
                HighlightService.Unhighlight(old);
            foreach (GameObject selected in current.Where(g => g != null))
                HighlightService.Highlight(selected);
        }
    }

    /// <summary>
    /// The rubber-band rectangle of a box selection, from where the pointer went down. None begins
    /// while the camera is navigated (the editor's Tools.IsViewing), and one begun by the press
    /// that starts a navigation (an Alt+left orbit) is dropped: it selects nothing.
    /// </summary>
    public class BoxSelection : MonoBehaviour
    {
        private Vector2 m_start;

        public IRTE Editor => IOC.Resolve<IRTE>();
        public bool IsSelecting { get; private set; }

        /// <summary>Screen rectangle between the start point and the pointer.</summary>
        public Rect SelectionRect
        {
            get
            {
                Vector2 end = Input.mousePosition;
                return Rect.MinMaxRect(Mathf.Min(m_start.x, end.x), Mathf.Min(m_start.y, end.y), Mathf.Max(m_start.x, end.x), Mathf.Max(m_start.y, end.y));
            }
        }

        public void BeginSelect()
        {
            m_start = Input.mousePosition;
            IsSelecting = !Editor.Tools.IsViewing;
        }

        private void Update()
        {
            if (IsSelecting && Editor.Tools.IsViewing)
                IsSelecting = false;
        }

        public void EndSelect() => IsSelecting = false;
    }

    /// <summary>
    /// Drives a BoxSelection from the pointer: press starts the box, release selects what it
    /// holds through SelectGO (true adds to the selection when a multiselect key is held).
    /// </summary>
    public class BoxSelectionInput : MonoBehaviour
    {
        [SerializeField] protected BoxSelection m_boxSelection;
        protected IRTE m_editor;

        public Action<bool> SelectGO;

        public Rect SelectionRect => m_boxSelection != null ? m_boxSelection.SelectionRect : default(Rect);

        protected virtual void Start()
        {
            m_editor = IOC.Resolve<IRTE>();
            if (m_boxSelection == null)
                m_boxSelection = GetComponent<BoxSelection>();
        }

        protected virtual void LateUpdate()
        {
            if (m_boxSelection == null || !m_boxSelection.enabled)
                return;
            if (Input.GetMouseButtonDown(0))
                m_boxSelection.BeginSelect();
            else if (Input.GetMouseButtonUp(0) && m_boxSelection.IsSelecting)
            {
                SelectGO?.Invoke(MultiselectAction());
                m_boxSelection.EndSelect();
            }
        }

        protected virtual bool MultiselectAction() =>
            Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftShift);
    }
}
