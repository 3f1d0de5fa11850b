/*
 * Builds the inspector panel for a set-color behaviour. The pointer editor is bound to every
 * selected entity's subscriber handler, and two color editors show the false and true colors. The
 * color editors are filled from the first selected handler, while any edit the user makes is
 * written to every selected handler through OnFalseColorChanged and OnTrueColorChanged. The change
 * handlers and a color-picker dialog factory are attached in OnEnable and the handlers detached in
 * OnDisable. The factory uses the main window that Start resolves.
 */
using System.Linq;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using LS.Common.Data;
using GARTATRO.RuntimeEditor;
using UnityEngine;
using UnityEngine.UI;
using XRTwin.Data;

namespace XRTwin
{
    /// <summary>
    /// Inspector component for defining WebService setcolor state
    /// </summary>
    public class WSSetColorComponent : UI.Inspector.InspectorEditor
    {
        [SerializeField]
        private XRApplication     m_application;
        
        [SerializeField] 
        private Button m_openContextMenu;

        [SerializeField] 
        private Button m_removeComponent;

        [SerializeField]
        private ComponentBehaviour m_componentBehaviour;
        
        [Header("SetColor")] 
        [SerializeField] 
        private GameObject m_color;

        [SerializeField] 
        private StringEditor m_colorPointer;

        [SerializeField]
        private ColorEditor m_falseColorEditor;

        [SerializeField]
        private ColorEditor m_trueColorEditor;

        private int                  m_index;
        private MainWindow m_editor;

        private WebserviceController m_webserviceController;
        private SceneEntity[] m_entities;

        private NetworkSubscriberHandler[] m_subHandler;
        /// <summary>
        /// Entities were selected in the treeview and the inspector populates data
        /// </summary>
        /// <param name="p_entities">objects selected</param>
        protected override void OnActivation(System.Collections.Generic.IEnumerable<SceneEntity> p_entities, int p_index = 0)
        {
            // Matches on the exact runtime type, so a subclass instance would not be found.
            m_webserviceController = (WebserviceController)m_application.CommandHandlers.FirstOrDefault(m_p => m_p.GetType() == typeof(WebserviceController));

            var entities = p_entities as SceneEntity[] ?? p_entities.ToArray();
            if (entities.Any())
            {
                // Only do if something is selected
                m_index = p_index;
                m_entities = entities.ToArray();
                // Index-parallel with m_entities: handler i belongs to entity i.
                m_subHandler = m_entities.Select(p_sceneEntity => p_sceneEntity.NetworkSubscriberHandler).ToArray();

                m_colorPointer.Init(m_subHandler, Strong.MemberInfo((NetworkSubscriberHandler m_p) => m_p.ColorPointer));
                
                // Both color editors show the first handler's values even with several entities
                // selected; the non-notifying setter is used instead of one that would raise
                // ColorChanged, whose handlers copy a color onto every selected handler.
                m_falseColorEditor.SetColorWithoutNotify(m_subHandler.First().FalseColorValue);
                m_trueColorEditor.SetColorWithoutNotify(m_subHandler.First().TrueColorValue);
            }
            var componentOption = new ComponentOption(m_application, Feature.WS_SETCOLOR, m_openContextMenu);
            m_componentBehaviour.SetMode(true, Theme.Dark);
        }
        /// <summary>
        /// The entities were deselected and the inspector should empty its states
        /// </summary>
        protected override void OnDeactivation()
        {
            m_componentBehaviour.SetMode(false, Theme.Light);
        }

        private void OnEnable()
        {
            m_falseColorEditor.ColorChanged += OnFalseColorChanged;
            // The dialog factory is a delegate stored on the editor; it reads m_editor only when
            // invoked, which needs Start to have run.
            m_falseColorEditor.Dialog = CreateSelectColorDialog;

            m_trueColorEditor.ColorChanged += OnTrueColorChanged;
            m_trueColorEditor.Dialog = CreateSelectColorDialog;
        }

        private void OnDisable()
        {
            // Only the color events are detached; the Dialog delegates stay assigned and are set
            // again on the next OnEnable.
            m_falseColorEditor.ColorChanged -= OnFalseColorChanged;
            m_trueColorEditor.ColorChanged -= OnTrueColorChanged;
        }

        private void Start()
        {
            m_removeComponent.onClick.AddListener(RemoveComponent);

            // MainWindow comes from the IOC container and is used only by CreateSelectColorDialog
            // among the shown methods.
            m_editor = IOC.Resolve<MainWindow>();
        }

        private void OnDestroy()
        {
            m_removeComponent.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Remove Component's dynamic inspector
        /// </summary>
        private void RemoveComponent()
        {
            m_webserviceController.RemoveWSSetColor(m_entities);
        }
        
        protected override void OnRestrictionChanged(bool p_isRestricted)
        {
            if (p_isRestricted)
            {
                m_componentBehaviour.SetMode(false, Theme.Light);
                return;
            }
            m_componentBehaviour.SetMode(true, Theme.Dark);
        }

        /// <summary>
        /// Opens a "selectcolor" window from the main window and titles it. It returns the window
        /// and hands back through p_content the first IColorDialog that GetComponentInChildren
        /// finds on the content object or its children.
        /// </summary>
        private GARTATRO.RuntimeEditor.Dialog CreateSelectColorDialog(out GARTATRO.RuntimeEditor.IColorDialog p_content)
        {
            GARTATRO.RuntimeEditor.Dialog p_dialog = m_editor.CreateDialogWindow("selectcolor");
            p_dialog.HeaderText = "Select Color";
            p_content = p_dialog.Content.GetComponentInChildren<GARTATRO.RuntimeEditor.IColorDialog>();
            return p_dialog;
        }
        
        private void OnFalseColorChanged(Color p_color)
        {
            // One edit is applied to every selected handler; picking red with three entities
            // selected sets FalseColorValue to red on all three.
            foreach (var subHandler in m_subHandler)
            {
                subHandler.FalseColorValue = p_color;
            }
        }
        private void OnTrueColorChanged(Color p_color)
        {
            foreach (var subHandler in m_subHandler)
            {
                subHandler.TrueColorValue = p_color;
            }
        }

        private void EnableEditor()
        {
            m_editor.DeferUpdate(false);
        }
        private void DisableEditor()
        {
            m_editor.DeferUpdate();
            m_editor.DisableRaycasts();
        }
    }
}
