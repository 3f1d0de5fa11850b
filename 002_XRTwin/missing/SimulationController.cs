using System.Collections;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using GARTATRO.RuntimeEditor;
using RalmeTor.Core;
using UnityEngine;
using XdeNetwork;

namespace XRTwin
{
    /// <summary>
    /// Whether the XDE physics server answers: its port on its address accepts a connection.
    /// ValidateXDEProcess also tells the user when it does not.
    /// </summary>
    public class XdeChecker
    {
        private readonly XRApplication m_application;
        private readonly XdeServer m_xdeServer;

        public XdeChecker(XRApplication p_application, XdeServer p_xdeServer)
        {
            m_application = p_application;
            m_xdeServer = p_xdeServer;
        }

        public bool IsXdeProcessReady()
        {
            if (m_xdeServer == null)
                return false;
            ConnectionDescription l_connection = m_xdeServer.ClientDescription.connection;
            try
            {
                using (var l_client = new TcpClient())
                    return l_client.ConnectAsync(l_connection.serverAddress, l_connection.serverPort).Wait(500) && l_client.Connected;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>True when the server answers; otherwise a warning titled p_failMessage says it does not.</summary>
        public bool ValidateXDEProcess(string p_failMessage)
        {
            if (IsXdeProcessReady())
                return true;
            Data.WarningManager.CreateWarningDialog(m_application, m_application.IconLibrary.FetchDialog("warning").icon, "Warning !",
                p_failMessage, "The physics server is not responding. \n Please restart XRTwin.", "OK");
            return false;
        }
    }

    /// <summary>
    /// Runs the physics of SIMULATION mode on the scene's XdeScene: it starts once the physics
    /// server answers (or goes back to design through the stop command when it never does), the
    /// scene objects, the puppet, the physical parts' grabs and the players joining it first, and
    /// stops when the mode is left, before they leave it.
    /// </summary>
    public class SimulationController : MonoBehaviour
    {
        private const float SERVER_WAIT_SECONDS = 10f;

        [SerializeField] private XRApplication m_application;
        [SerializeField] private XdeServer m_xdeServer;
        [SerializeField] private XdeScene m_xdeScene;
        [SerializeField] private SceneObjectController m_sceneController;
        [SerializeField] private PuppetController m_puppetController;
        [SerializeField] private Physics.UI.PhysicsController m_physicsController;
        [SerializeField] private PlayerController m_playerController;

        private XdeChecker m_xdeChecker;
        private string m_stopCommand;

        public XdeChecker XdeChecker => m_xdeChecker ?? (m_xdeChecker = new XdeChecker(m_application, m_xdeServer));

        /// <summary>The commands that enter and leave simulation mode.</summary>
        public void SetSimulationCmd(string p_startCommand, string p_stopCommand)
        {
            m_stopCommand = p_stopCommand;
        }

        public void StartSimulationWhenReady() => StartCoroutine(StartWhenReady());

        private IEnumerator StartWhenReady()
        {
            float l_end = Time.unscaledTime + SERVER_WAIT_SECONDS;
            while (!XdeChecker.IsXdeProcessReady())
            {
                if (Time.unscaledTime > l_end)
                {
                    Debug.LogError($"[{nameof(SimulationController)}] The physics server did not answer; leaving simulation.");
                    m_application.OnExecuteCommand(m_stopCommand);
                    yield break;
                }
                yield return null;
            }
            StartPhysic();
        }

        private async void StartPhysic()
        {
            m_sceneController.StartSimulation();
            m_puppetController.StartSimulation();
            m_physicsController.StartSimulation();
            m_playerController.StartSimulation();
            await m_xdeScene.StartPhysicAsync();
        }

        public async Task StopSimulation()
        {
            StopAllCoroutines();
            if (m_xdeScene != null)
                await m_xdeScene.StopPhysicAsync();
            await m_sceneController.StopSimulation();
            await m_puppetController.StopSimulation();
            m_physicsController.StopSimulation();
        }
    }
}
