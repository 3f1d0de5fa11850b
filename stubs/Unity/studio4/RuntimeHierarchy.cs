// Stands in for the RuntimeHierarchy Unity asset (RuntimeInspectorNamespace: a runtime hierarchy
// tree view of scenes and pseudo scenes, with search and drag-drop), with only the members
// Studio's StudioRuntimeHierarchy calls. Plain: it keeps its pseudo scenes, their objects, one
// drawer per pseudo scene with its expanded state, and the selected object; nothing is drawn and
// no pointer input reaches it, so its selection and double-click events never fire.
using System;
using System.Collections.Generic;
using UnityEngine;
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
        }

        private GameObject Part(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            return go;
        }

        protected virtual void Start() { }

        protected virtual void OnDestroy() { }

        /// <summary>Drops destroyed objects from the pseudo scenes.</summary>
        public virtual void Refresh()
        {
            foreach (var drawer in sceneDrawers)
                drawer.Objects.RemoveAll(t => t == null);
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

    /// <summary>Takes objects dropped on the hierarchy; dropped objects with no parent go under defaultParent.</summary>
    public class HierarchyDragDropListener : MonoBehaviour
    {
        public Transform defaultParent;
    }
}
