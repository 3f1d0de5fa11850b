/*
 * Lets the user pick a scene entity by clicking it, limited to the entity types set in FilterType.
 * When the tools controller switches to OBJECTPICKER, the picker swaps the global outline color,
 * turns picking on and shows a tooltip. Hover callbacks then highlight the nearest matching object
 * under the mouse through the layer layout. A click raises EntityPicked on a match and hands
 * control back to selection. Any other tool, or disabling the component, runs Reset to restore the
 * outline color, the tooltip and the selection highlight.
 */
using UnityEngine;

using RalmeTor.Studio.Model;

using XRTwin.AppLogic.Scene.Cameras;
using XRTwin.Data;

namespace XRTwin.Tools
{
    public class ObjectPickerController : MonoBehaviour, IInteractiveTool
    {
        private static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");

        [SerializeField] private ToolsController m_toolsController;
        [SerializeField] private XRApplication m_application;
        [SerializeField] private LayerLayout m_layerLayout;
        [SerializeField] private Color m_pickerHighlightColor = new Color(0f, 0.75f, 1f, 1f);

        private bool m_picking;
        /// <summary>
        /// Global outline color read once in Start and written back by Reset when picking ends.
        /// </summary>
        private Color m_originalOutlineColor;
        private SceneEntity m_hoveredEntity;
        private MouseInteractions m_interactions;

        public InteractiveTool Tool => InteractiveTool.OBJECTPICKER;

        /// <summary>
        /// Bit flags. FindValidEntity accepts an entity whose type shares at least one bit with
        /// this value, and GetFilterLabel builds the tooltip text from the flags set here.
        /// </summary>
        public EntityType FilterType { get; set; }

        /// <summary>
        /// Raised only for a click that finds a matching entity. A click on anything else ends
        /// picking without raising it.
        /// </summary>
        public event System.Action<SceneEntity> EntityPicked;


        private void OnEnable()
        {
            m_toolsController.ToolChanged += OnToolChanged;
            // Null on the first enable, because Start has not run yet. After a disable and
            // re-enable, this puts back the handlers that OnDisable removed.
            if (m_interactions != null)
            {
                m_interactions.Hover.ActionOnClosestHit += OnHover;
                m_interactions.Click.ActionOnClosestHit += OnClick;
            }
            Battlehub.RTCommon.IOC.Register<ObjectPickerController>(this);
        }

        private void Start()
        {
            // Fetched here, after every Awake (ToolsController makes them in its own); OnEnable
            // subscribes again once they are fetched.
            m_interactions = m_toolsController.GetMouseInteractions(InteractiveTool.OBJECTPICKER);
            m_interactions.Hover.ActionOnClosestHit += OnHover;
            m_interactions.Click.ActionOnClosestHit += OnClick;
            m_originalOutlineColor = Shader.GetGlobalColor(OutlineColorId);
        }

        private void OnDisable()
        {
            m_toolsController.ToolChanged -= OnToolChanged;
            // Gets the interactions from the tools controller again instead of using the field,
            // then removes the handlers added in Start or OnEnable.
            MouseInteractions interactions = m_toolsController.GetMouseInteractions(InteractiveTool.OBJECTPICKER);
            interactions.Hover.ActionOnClosestHit -= OnHover;
            interactions.Click.ActionOnClosestHit -= OnClick;
            Battlehub.RTCommon.IOC.Unregister<ObjectPickerController>(this);
            Reset();
        }

        private void Update()
        {
            if (!m_picking)
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                EndPick();
            }
        }

        private void OnToolChanged(InteractiveTool p_tool)
        {
            if (p_tool == Tool)
            {
                // The color is global, so every shader that reads _OutlineColor draws in the
                // picker color until Reset restores the saved value.
                Shader.SetGlobalColor(OutlineColorId, m_pickerHighlightColor);
                m_picking = true;
                m_application.CursorSkinController.ToolTipText = "Click on " + GetFilterLabel() + " in the scene to pick it";
            }
            else
            {
                Reset();
            }
        }

        private string GetFilterLabel()
        {
            if (FilterType == EntityType.ALL || FilterType == 0)
            {
                return "an object";
            }

            // gather the human-readable name of every type set in the filter
            var labels = new System.Collections.Generic.List<string>();
            // HasFlag is true only when all bits of a member are set in FilterType. A multi-bit
            // member other than ALL is therefore listed only if it is fully covered.
            foreach (EntityType type in System.Enum.GetValues(typeof(EntityType)))
            {
                if (type == EntityType.ALL || type == 0 || !FilterType.HasFlag(type))
                {
                    continue;
                }
                labels.Add(ToFriendlyName(type));
            }

            if (labels.Count == 0)
            {
                return "an object";
            }
            if (labels.Count == 1)
            {
                return "a " + labels[0];
            }
            // The article goes only before the first name: labels Abc and Def give "a Abc or Def".
            return "a " + string.Join(" or ", labels);
        }

        /// <summary>
        /// Example: a member named MY_TYPE becomes "my type" and then "My Type". The invariant
        /// culture keeps the result the same on every machine locale.
        /// </summary>
        private static string ToFriendlyName(EntityType p_type)
        {
            // replace the underscore
            // make it so everything is lowercase
            // uppercase the first letter in every word
            return System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p_type.ToString().Replace("_", " ").ToLower());
        }
        private void OnHover(GARTATRO.RuntimeEditor.UniversalRaycastHit p_hit)
        {
            // Removes the previous hover highlight first, so at most one hovered part is
            // highlighted. A hit on nothing leaves no highlight.
            ClearHoverHighlight();

            if (p_hit.transform == null)
            {
                return;
            }

            var se = FindValidEntity(p_hit.transform);

            if (se != null && se.ScenePart != null)
            {
                m_hoveredEntity = se;
                m_layerLayout.Select(se.ScenePart);
            }
        }

        private void OnClick(GARTATRO.RuntimeEditor.UniversalRaycastHit p_hit)
        {
            var se = p_hit.transform != null ? FindValidEntity(p_hit.transform) : null;
            if (se != null)
            {
                EntityPicked?.Invoke(se);
            }
            // Ends picking whether or not an entity was found. Cleanup happens in Reset if the
            // tool controller then raises ToolChanged with a different tool.
            EndPick();
        }

        private void EndPick()
        {
            m_toolsController.BackToSelection();
        }

        private void Reset()
        {
            ClearHoverHighlight();

            // This guard stops the saved outline color from being written, and the tooltip from
            // being cleared, when picking never started.
            if (m_picking)
            {
                Shader.SetGlobalColor(OutlineColorId, m_originalOutlineColor);
                m_picking = false;
                m_application.CursorSkinController.ToolTipText = "";
            }

            // highlight again the parts of the current selection
            foreach (var entity in m_application.DataModel.Selection.Entities)
            {
                // ClearHoverHighlight may have unselected a part that also belongs to the
                // selection, so every selected entity's part is selected again.
                if (entity.ScenePart != null)
                    m_layerLayout.Select(entity.ScenePart);
            }
        }

        private void ClearHoverHighlight()
        {
            if (m_hoveredEntity != null && m_hoveredEntity.ScenePart != null)
            {
                m_layerLayout.Unselect(m_hoveredEntity.ScenePart);
            }
            m_hoveredEntity = null;
        }

        /// <summary>
        /// Find the entity to pick, climbing up the hierarchy to the first ancestor
        /// whose type matches the filter. Returns null if no ancestor matches the filter.
        /// </summary>
        private SceneEntity FindValidEntity(Transform p_transform)
        {
            // Walks from the hit transform up to the root, and the first match wins. Example: a
            // click on a child mesh with no entity returns its parent's entity when the parent's
            // type passes the filter.
            for (Transform current = p_transform; current != null; current = current.parent)
            {
                var entity = m_application.DataModel.GetEntityFromObject(current.gameObject);
                if (entity != null && (FilterType & entity.EntityType) != 0)
                {
                    return entity;
                }
            }
            return null;
        }

        #region IToolController

        public void OnViewportSpawned(IViewport p_viewport)
        {
        }

        public void OnViewportDestroyed()
        {
        }

        public void OnDesignEntered()
        {
        }

        public void OnDesignExited()
        {
            EndPick();
        }

        public void OnSimulationEntered()
        {
        }

        public void OnSimulationExited()
        {
        }

        #endregion
    }
}
