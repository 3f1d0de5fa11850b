// Stands in for the RuntimeHierarchy Unity asset (RuntimeInspectorNamespace: a runtime hierarchy
// tree view of scenes and pseudo scenes, with search and drag-drop), with only the members
// Studio's StudioRuntimeHierarchy calls. Plain: it keeps its pseudo scenes, their objects, one
// drawer per pseudo scene with its expanded state, and the selected object. Each frame it refreshes
// its rows (objects under DrawArea): one per pseudo scene, whose click folds or unfolds it, then,
// while it is unfolded, one per object of it and each object below them; a click on an object's row
// selects it, the second click of a double-click raises OnItemDoubleClicked. Nothing is drawn, Unity
// scenes are not listed and the search finds nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RuntimeInspectorNamespace
{
    /// <summary>A drawer of one root of the tree (a scene or pseudo scene).</summary>
    public class HierarchyDrawerPseudoScene
    {
        public string Name { get; }
        public List<Transform> Objects { get; } = new List<Transform>();
        public bool IsExpanded { get; set; } = true;
        public HierarchyDrawerPseudoScene(string name) { Name = name; }
    }

    public class RuntimeHierarchy : MonoBehaviour
    {
        protected bool m_exposeUnityScenes = true;

        protected readonly List<HierarchyDrawerPseudoScene> sceneDrawers = new List<HierarchyDrawerPseudoScene>();
        protected readonly List<HierarchyDrawerPseudoScene> searchSceneDrawers = new List<HierarchyDrawerPseudoScene>();

        // The asset's prefab parts: the search results area (shown while a search runs), the
        // search bar and the selected object's path bar. Made here when the host sets none.
        protected RectTransform drawAreaSearchResults;
        protected LayoutElement searchBarLayoutElement;
        protected RectTransform selectedPathBackground;
        private Transform drawArea;
        private readonly List<HierarchyRow> rows = new List<HierarchyRow>();

        public event Action<Transform> OnSelectionChanged;
        public event Action<Transform> OnItemDoubleClicked;

        public Transform CurrentSelection { get; private set; }

        protected virtual void Awake()
        {
            if (drawAreaSearchResults == null)
            {
                drawAreaSearchResults = Part("SearchResults").AddComponent<RectTransform>();
                drawAreaSearchResults.gameObject.SetActive(false);
            }
            if (searchBarLayoutElement == null)
                searchBarLayoutElement = Part("SearchBar").AddComponent<LayoutElement>();
            if (selectedPathBackground == null)
                selectedPathBackground = Part("SelectedPath").AddComponent<RectTransform>();
            drawArea = Part("DrawArea").AddComponent<RectTransform>();
        }

        private GameObject Part(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go;
        }

        protected virtual void Start() { }

        private void Update() => Refresh();

        protected virtual void OnDestroy() { }

        /// <summary>Drops destroyed objects from the pseudo scenes and makes a row for each drawer and each object it shows.</summary>
        public virtual void Refresh()
        {
            foreach (var drawer in sceneDrawers)
                drawer.Objects.RemoveAll(t => t == null);
            var shown = sceneDrawers.SelectMany(d => new[] { (d, (Transform)null) }.Concat(d.IsExpanded ? d.Objects.SelectMany(Below).Select(t => (d, t)) : new (HierarchyDrawerPseudoScene, Transform)[0])).ToList();
            if (shown.SequenceEqual(rows.Select(r => (r.Drawer, r.Target)))) return;
            foreach (var row in rows) Destroy(row.gameObject);
            rows.Clear();
            foreach (var (drawer, target) in shown)
            {
                var row = new GameObject(target != null ? target.name : drawer.Name).AddComponent<HierarchyRow>();
                row.transform.SetParent(drawArea, false);
                row.Hierarchy = this;
                row.Drawer = drawer;
                row.Target = target;
                rows.Add(row);
            }
        }

        private static IEnumerable<Transform> Below(Transform t) => new[] { t }.Concat(t.Cast<Transform>().SelectMany(Below));

        internal void Clicked(Transform target, int clickCount)
        {
            if (target != CurrentSelection)
            {
                CurrentSelection = target;
                OnSelectionChanged?.Invoke(target);
            }
            if (clickCount > 1) OnItemDoubleClicked?.Invoke(target);
        }

        public void CreatePseudoScene(string scene)
        {
            if (!sceneDrawers.Exists(d => d.Name == scene))
                sceneDrawers.Add(new HierarchyDrawerPseudoScene(scene));
        }

        public void AddToPseudoScene(string scene, Transform transform)
        {
            CreatePseudoScene(scene);
            var drawer = sceneDrawers.Find(d => d.Name == scene);
            if (!drawer.Objects.Contains(transform))
                drawer.Objects.Add(transform);
        }

        /// <summary>Selects the object in the tree (as a click does, without raising OnSelectionChanged).</summary>
        public bool Select(Transform selection)
        {
            CurrentSelection = selection;
            return selection != null;
        }
    }

    /// <summary>A row of the tree: a pseudo scene's (Target null), which a click folds or unfolds, or an object's.</summary>
    public class HierarchyRow : MonoBehaviour, IPointerClickHandler
    {
        internal RuntimeHierarchy Hierarchy { get; set; }
        internal HierarchyDrawerPseudoScene Drawer { get; set; }
        internal Transform Target { get; set; }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Target == null) Drawer.IsExpanded = !Drawer.IsExpanded;
            else Hierarchy.Clicked(Target, eventData.clickCount);
        }
    }

    /// <summary>Takes objects dropped on the hierarchy; dropped objects with no parent go under defaultParent.</summary>
    public class HierarchyDragDropListener : MonoBehaviour
    {
        public Transform defaultParent;
    }
}
