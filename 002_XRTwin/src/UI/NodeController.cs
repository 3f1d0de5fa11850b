/*
 * Handles the "createnode" command. It creates a node entity when the data model allows one, and
 * otherwise opens a warning dialog with the model's error and tips. The command is valid only in
 * design mode: the constructor subscribes to that mode's Entered and Exited events, which flip
 * m_enableCommands, and Dispose unsubscribes from them. The constructor also gives the node
 * manager a ScenePartCreator that makes an empty GameObject, named after the entity, under the
 * manager's Source.
 */
using System;
using XRTwin.Data;
using GARTATRO.RuntimeEditor;
using UnityEngine;

namespace XRTwin.UI
{
    public class NodeController : ICommandHandler, IDisposable
    {
        public string[] Commands
        {
            get
            {
                // Returns a new array on each read, so callers cannot alter the handler's command
                // list.
                return new string[] { NODE_CMD };
            }
        }

        private const string NODE_CMD = "createnode";

        private readonly XRApplication m_application;
        private readonly WarningManager m_warningManager;
        private NodeManager m_manager;
        /// <summary>
        /// Starts false and changes only on the design mode's Entered and Exited events.
        /// </summary>
        private bool m_enableCommands;

        public NodeController(XRApplication p_application)
        {
            m_application = p_application;
            m_warningManager = new WarningManager(m_application);
            m_manager = m_application.DataModel.Managers.Nodes;
            m_manager.ScenePartCreator = p_entity => { return CreateScenePart(p_entity); };

            SubscribeEvents();
        }

        public void SubscribeEvents()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered += OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited += OnDesignExited;
        }

        public void UnsubscribeEvents()
        {
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Entered -= OnDesignEntered;
            m_application.ApplicationModeMachine[XRApplicationMode.DESIGN].Exited -= OnDesignExited;
        }

        public bool Validate(MenuItemValidationArgs p_args)
        {
            return m_enableCommands;
        }

        public void Execute(string p_cmd)
        {
            // p_cmd is not checked, since Commands lists only one command.
            ResultHolder result = m_application.DataModel.CanAddEntityOfType(EntityType.NODE);
            if (result.Result)
            {
                m_manager.CreateNode(true, true);
                return;
            }

            m_warningManager.OpenWarningDialog(
                m_application.IconLibrary.FetchDialog("warning").icon,
                "Working Tree error",
                result.Error,
                result.Tips);
        }

        public void Dispose()
        {
            UnsubscribeEvents();
        }

        private void OnDesignEntered()
        {
            m_enableCommands = true;
        }

        private void OnDesignExited()
        {
            m_enableCommands = false;
        }

        private GameObject CreateScenePart(Entity p_entity)
        {
            GameObject node = new GameObject((p_entity as SceneEntity).Name);
            node.transform.SetParent(m_manager.Source);
            return node;
        }
    }
}
