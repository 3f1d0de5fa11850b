using RalmeTor.Studio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.Events;

namespace RuntimeInspectorNamespace
{
    /// <summary>
    /// Hierarchy panel that shows only the scene objects root and folds between a one-row bar and a
    /// full-height column; its size follows the root drawer's expanded state.
    /// </summary>
    public class StudioRuntimeHierarchy : RuntimeHierarchy
    {
        private ObjectManager objectManager;
        private RectTransform rectTransform;

        /// <summary>
        /// Last seen expanded state of the root drawer, so Refresh only resizes the panel when that
        /// state flips.
        /// </summary>
        private bool rootWasExpanded;

        /// <summary>
        /// Bottom offset read once at Start, before any resize, and used as the panel's fixed top
        /// reference in both layouts.
        /// </summary>
        private float initialPositionY;

        public int menuCompactHeight = 30;

        public delegate void ExpandToggledDelegate(bool value);
        public event ExpandToggledDelegate OnExpandToggled;

        protected override void Awake()
        {
            base.Awake();

            rectTransform = GetComponent<RectTransform>();
        }

        protected override void Start()
        {
            // Set before base.Start so only the pseudo scene holding the scene objects root is
            // listed, with no Unity scenes.
            m_exposeUnityScenes = false;

            base.Start();

            CreatePseudoScene("Hierarchy");

            objectManager = FindObjectOfType<ObjectManager>();

            // Make every potential ghost's parent into the ObjectManager's sceneObjects.transform
            HierarchyDragDropListener[] ghostDrags = FindObjectsOfType<HierarchyDragDropListener>();
            foreach (HierarchyDragDropListener ghostDrag in ghostDrags)
            {
                if (ghostDrag != null)
                {
                    ghostDrag.defaultParent = objectManager.sceneObjects.transform;
                }
            }

            // Show only the root correctly scaled with the hierarchy content maximized
            AddToPseudoScene("Hierarchy", objectManager.sceneObjects.transform);

            // Must be read before CompactHierarchy changes the anchors, or the stored offset would
            // come from the compact layout.
            initialPositionY = rectTransform.offsetMin.y;

            // The drawer starts collapsed and rootWasExpanded matches it, so the first Refresh
            // does not toggle the size.
            sceneDrawers[0].IsExpanded = false;
            rootWasExpanded = false;
            CompactHierarchy();

            OnSelectionChanged += ChangeObjectManagerSelection;
            OnItemDoubleClicked += RecenterCamera;

            OnExpandToggled += UpdateSelectionOnExpand;

            // Modified ObjectManager selection to update the Runtime Inspector's script hierarchy
            objectManager.TargetChanged += ChangeSelection;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (objectManager != null)
            {
                objectManager.TargetChanged -= ChangeSelection;
            }
        }

        /// <summary>
        /// Refresh the hierarchy and update its size according to the hierarchy root status
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();

            if (drawAreaSearchResults.gameObject.activeInHierarchy)
            {
                // While search results are shown, the search drawer's root decides the size
                // instead of the scene drawer.
                if (searchSceneDrawers.Count > 0 && (searchSceneDrawers[0].IsExpanded != rootWasExpanded))
                {
                    if (searchSceneDrawers[0].IsExpanded)
                    {
                        ExpandHierarchy();
                    }
                    else
                    {
                        CompactHierarchy();
                    }
                    rootWasExpanded = searchSceneDrawers[0].IsExpanded;
                    // Returns early so the scene drawer branch never resizes a second time in the
                    // same Refresh.
                    return;
                }
            }
            else
            {
                if (sceneDrawers.Count > 0 && (sceneDrawers[0].IsExpanded != rootWasExpanded))
                {
                    if (sceneDrawers[0].IsExpanded)
                    {
                        ExpandHierarchy();
                    }
                    else
                    {
                        CompactHierarchy();
                    }
                    rootWasExpanded = sceneDrawers[0].IsExpanded;
                }
            }
        }

        /// <summary>
        /// Expands the hierarchy
        /// </summary>
        public void ExpandHierarchy()
        {
            if (sceneDrawers.Count > 0)
            {
                sceneDrawers[0].IsExpanded = true;
            }

            searchBarLayoutElement.gameObject.SetActive(true);
            if (drawAreaSearchResults.gameObject.activeInHierarchy)
            {
                // The selected path bar is only shown again when search results are visible;
                // CompactHierarchy always hides it.
                selectedPathBackground.gameObject.SetActive(true);
            }

            // Stretch from the top to the bottom and keep the x margins
            rectTransform.anchorMin = new Vector2(0f, 0f);
            rectTransform.anchorMax = new Vector2(0f, 1f);
            rectTransform.offsetMin = new Vector2(rectTransform.offsetMin.x, 0);
            // The top edge sits menuCompactHeight above the stored offset, e.g. with offset -200
            // and height 30 the top inset is -170.
            rectTransform.offsetMax = new Vector2(rectTransform.offsetMax.x, initialPositionY + menuCompactHeight);

            OnExpandToggled?.Invoke(true);
        }

        /// <summary>
        /// Compacts the hierarchy
        /// </summary>
        public void CompactHierarchy()
        {
            if (sceneDrawers.Count > 0)
            {
                sceneDrawers[0].IsExpanded = false;
            }

            searchBarLayoutElement.gameObject.SetActive(false);
            selectedPathBackground.gameObject.SetActive(false);

            // Keep the y-placement and size from the top-left
            rectTransform.anchorMin = new Vector2(0f, 1f);
            rectTransform.anchorMax = new Vector2(0f, 1f);
            // The bottom edge is placed at -initialPositionY - menuCompactHeight from the parent's
            // bottom edge with a height of menuCompactHeight, so only one row is visible.
            rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Bottom, -initialPositionY - menuCompactHeight, menuCompactHeight);

            OnExpandToggled?.Invoke(false);
        }

        /// <summary>
        /// Event called when the Hierarchy selection is changed, this is used to refresh the object manager selection
        /// </summary>
        /// <param name="selection"></param>
        public void ChangeObjectManagerSelection(Transform selection)
        {
            objectManager.SelectTarget(selection);
        }

        /// <summary>
        /// Selects the target first so the camera centres on the item that is also selected; the
        /// camera is skipped when no MouseManager exists.
        /// </summary>
        public void RecenterCamera(Transform selection)
        {
            objectManager.SelectTarget(selection);

            // Recenter the camera at the target
            MouseManager mouseManager = FindObjectOfType<MouseManager>();
            if (mouseManager)
            {
                mouseManager.cameraTarget = selection;
                mouseManager.RecenterCamera();
            }
        }

        public void UpdateSelectionOnExpand(bool value)
        {
            if (value)
            {
                // The tree is not updated while folded, so on expand it catches up with the
                // ObjectManager's current target.
                Select(objectManager.CurrentTarget);
            }
        }

        /// <summary>
        /// Event called when the ObjectManager target is changed, this method updates the Hierarchy instance with the new target.<para />
        /// The selection is only updated when in Select Mode.
        /// </summary>
        public void ChangeSelection()
        {
            // While folded nothing is refreshed or selected; UpdateSelectionOnExpand covers the
            // catch-up later.
            if (rootWasExpanded)
            {
                Refresh();

                // Stay in the mode to choose the target
                if (objectManager.SelectMode == ObjectManager.SelectionMode.MAIN)
                {
                    Select(objectManager.CurrentTarget);
                }
            }
        }
    }
}
