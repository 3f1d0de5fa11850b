/*
 * Concrete network states for the network state machine, one per NetworkMode. Each state logs its
 * entry and exit and raises the base events. ConnectingState attaches the machine's connection
 * callbacks and starts hosting or joining according to the owner's TargetMode. ClientState and
 * HostState disconnect when they are left. DisconnectingState is flagged transitory, so
 * NetworkStateMachine.NetworkEvaluateAsync evaluates again right away instead of waiting for
 * another trigger.
 */
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using XRTwin.Network;

namespace XRTwin
{
    /// <summary>
    /// Network states managing all network modes available.
    /// </summary>
    public class NetworkState : BaseState
    {
        /// <summary>
        /// Current NetworkMode.
        /// </summary>
        public NetworkMode Mode { get; }

        /// <summary>
        /// Indicates whether or not this state is transitory.
        /// </summary>
        public virtual bool IsTransitory { get { return false; } }

        /// <summary>
        /// Network State should be created usually by the NetworkStateMachine.
        /// </summary>
        /// <param name="p_mode">Network mode represented by this state.</param>
        public NetworkState(NetworkMode p_mode)
        {
            // The transition callback in NetworkStateMachine compares against Mode, so each state
            // must be built with the mode it is registered under in the machine's dictionary.
            Mode = p_mode;
        }

        public override async Task OnEnterAsync()
        {
            Debug.Log($"[XRTwin::NetworkState] {Mode.ToString()} entered.");
            base.OnEnterAsync();
        }

        public override async Task OnExitAsync()
        {
            Debug.Log($"[XRTwin::NetworkState] {Mode.ToString()} exited.");
            base.OnExitAsync();
        }
    }

    /// <summary>
    /// Solo NetworkState.
    /// </summary>
    public class SoloState : NetworkState
    {
        public SoloState(NetworkMode p_mode) : base(p_mode) { }
    }

    /// <summary>
    /// Connecting to lobby NetworkState.
    /// </summary>
    public class ConnectingState : NetworkState
    {
        /// <summary>
        /// Read on entry for its TargetMode, which picks between starting a host or a client.
        /// </summary>
        private NetworkStateMachine m_owner;
        private NetworkConnectionController m_connectionController;
        private System.Action m_connectionStartedCallback;
        private ClientEvent.ConnectionSucceedeedHandler m_connectionSucceedeedCallback;
        private ClientEvent.ConnectionRefusedHandler m_connectionRefusedHandler;
        
        public ConnectingState(
            NetworkMode p_mode, NetworkStateMachine p_owner, NetworkConnectionController p_connectionController,
            System.Action p_connectionStartedCallback, ClientEvent.ConnectionSucceedeedHandler p_connectionSucceedeedCallback, ClientEvent.ConnectionRefusedHandler p_connectionRefusedHandler)
            : base(p_mode)
        {
            m_owner = p_owner;
            m_connectionController = p_connectionController;
            m_connectionStartedCallback = p_connectionStartedCallback;
            m_connectionSucceedeedCallback = p_connectionSucceedeedCallback;
            m_connectionRefusedHandler = p_connectionRefusedHandler;
        }

        public override async Task OnEnterAsync()
        {
            base.OnEnterAsync();
            // With the callbacks NetworkStateMachine passes in, this resets its connection state
            // to WAITING before the new attempt can report SUCCESS or FAIL.
            m_connectionStartedCallback?.Invoke();
            // The success and refusal callbacks stay attached only while this state is current and
            // are removed in OnExitAsync, so later connection results no longer change the
            // machine's connection state.
            m_connectionController.ClientEvent.ConnectionSucceedeed += m_connectionSucceedeedCallback;
            m_connectionController.ClientEvent.ConnectionRefused += m_connectionRefusedHandler;
            // Only HOST and CLIENT start a connection; any other TargetMode leaves the state with
            // no attempt made.
            switch (m_owner.TargetMode)
            {
                case NetworkMode.HOST:
                    await m_connectionController.StartHost();
                    break;
                case NetworkMode.CLIENT:
                    await m_connectionController.StartClient();
                    break; 
            }
        }

        public override async Task OnExitAsync()
        {
            base.OnExitAsync();
            m_connectionController.ClientEvent.ConnectionSucceedeed -= m_connectionSucceedeedCallback;
            m_connectionController.ClientEvent.ConnectionRefused -= m_connectionRefusedHandler;

        }
    }
    /// <summary>
    /// Client on Server NetworkState.
    /// </summary>
    public class ClientState : NetworkState
    {
        private NetworkConnectionController m_connectionController;

        public ClientState(NetworkMode p_mode, NetworkConnectionController p_connectionController) : base(p_mode) {
            m_connectionController = p_connectionController;
        }

        public override async Task OnExitAsync()
        {
            // The machine leaves the client state only toward DISCONNECTING, so the connection is
            // closed here before Exited is raised.
            m_connectionController.Disconnect(false, Error.Code.UNKNOWN);
            base.OnExitAsync();
        }
    }

    /// <summary>
    /// Hosting NetworkState
    /// </summary>
    public class HostState : NetworkState
    {
        private NetworkConnectionController m_connectionController;
        private NetworkEntitiesSynchronizer m_entitySynchronizer;

        public HostState(NetworkMode p_mode, NetworkConnectionController p_connectionController, NetworkEntitiesSynchronizer p_entitySynchronizer) : base(p_mode) {
            m_entitySynchronizer = p_entitySynchronizer;
            m_connectionController = p_connectionController;
        }

        public override async Task OnExitAsync()
        {
            // Synchronization is reset before the connection is closed; the base call then logs
            // the exit and raises Exited.
            m_entitySynchronizer.ResetSynchronization();
            m_connectionController.Disconnect(false, Error.Code.UNKNOWN);
            base.OnExitAsync();
        }
    }

    /// <summary>
    /// Transitory state usually following HostState or ClientState used to disconnect.
    /// </summary>
    public class DisconnectingState: NetworkState
    {
        /// <summary>
        /// Returning true makes NetworkEvaluateAsync call itself again after a transition lands
        /// here, so the machine goes on to SOLO within the same call when TargetMode is SOLO.
        /// </summary>
        public override bool IsTransitory { get { return true; } }

        public DisconnectingState(NetworkMode p_mode) : base(p_mode) { }
    }
}
