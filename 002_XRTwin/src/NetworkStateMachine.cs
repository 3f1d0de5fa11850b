using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XRTwin.Network;


namespace XRTwin
{
    /// <summary>
    /// Specialization of the BaseStateMachine with a pre-made transition for NetworkState to transition using NetworkLobbyController while taking care of errors.
    /// This networkStateMachine is tightly coupled with NetworkState and NetworkTransiton 
    /// </summary>
    public class NetworkStateMachine : BaseStateMachine<NetworkState, NetworkTransition>
    {
        /// <summary>
        /// Dictionnary of available NetworkStates.
        /// </summary>
        private Dictionary<NetworkMode, NetworkState> m_states;
        private ConnectionState m_connectionState;
        private NetworkMode m_targetMode;

        /// <summary>
        /// Accessor of Networkstate.
        /// </summary>
        public NetworkState this[NetworkMode p_key]
        {
            get { return m_states[p_key]; }
        }
        /// <summary>
        /// Connection state.
        /// </summary>
        public ConnectionState ConnectionState { get { return m_connectionState; } }
        /// <summary>
        /// Target NetworkMode to reach when transitioning.
        /// </summary>
        public NetworkMode TargetMode { get { return m_targetMode; } set { m_targetMode = value; } }

        /// <summary>
        /// Setup the network state machine and provide access to modular states.
        /// </summary>
        /// <param name="p_connectionController">Connection controller used for modes (Solo, Connecting, Hosting, Client, Disconnecting).</param>
        public NetworkStateMachine(NetworkConnectionController p_connectionController, NetworkLobbyController p_lobbyController, NetworkEntitiesSynchronizer p_entitySynchronizer)
        {
            m_states = new Dictionary<NetworkMode, NetworkState>();

            // Losing the connection in any state forces a return to SOLO through
            // NetworkEvaluateAsync.
            p_connectionController.ClientEvent.ConnectionLost += OnConnectionLost;

            SoloState l_soloState = new SoloState(NetworkMode.SOLO);
            ConnectingState l_connectionState = new ConnectingState(NetworkMode.CONNECTING,this, p_connectionController, ConnectionStarted, ConnectionSuccesfull, ConnectionFailed);
            ClientState l_clientState = new ClientState(NetworkMode.CLIENT, p_connectionController);
            HostState l_hostState = new HostState(NetworkMode.HOST, p_connectionController, p_entitySynchronizer);
            DisconnectingState l_disconnectingState = new DisconnectingState(NetworkMode.DISCONNECTING);

            m_states = new Dictionary<NetworkMode, NetworkState>();
            m_states.Add(NetworkMode.SOLO, l_soloState);
            m_states.Add(NetworkMode.CONNECTING, l_connectionState);
            m_states.Add(NetworkMode.CLIENT, l_clientState);
            m_states.Add(NetworkMode.HOST, l_hostState);
            m_states.Add(NetworkMode.DISCONNECTING, l_disconnectingState);

            // Each state pair is created once. Inside a given origin state, IsStateTargeted and
            // the registration order decide which target wins.
            CreateTransition(l_soloState, l_connectionState);
            CreateTransition(l_connectionState, l_clientState);
            CreateTransition(l_connectionState, l_hostState);
            CreateTransition(l_connectionState, l_soloState);
            CreateTransition(l_clientState, l_disconnectingState);
            CreateTransition(l_hostState, l_disconnectingState);
            CreateTransition(l_disconnectingState, l_soloState);

            // Not awaited. SoloState's enter completes synchronously here, so CurrentState is set
            // before the constructor returns.
            StartWithInitialState(l_soloState);

            // Assigned after StartWithInitialState so the machine always begins in WAITING.
            m_connectionState = ConnectionState.WAITING;
        }

        private NetworkTransition CreateTransition(NetworkState p_origin, NetworkState p_target)
        {
            NetworkTransition l_transition = new NetworkTransition(p_origin, p_target, IsStateTargeted);
            AddTransition(l_transition);
            return l_transition;
        }

        private void ConnectionStarted()
        {
            m_connectionState = ConnectionState.WAITING;
        }

        private void ConnectionSuccesfull()
        {
            m_connectionState = ConnectionState.SUCCESS;
        }

        private void ConnectionFailed(Error.Code p_code)
        {
            m_connectionState = ConnectionState.FAIL;
        }

        private void OnConnectionLost()
        {
            // Setting SOLO as the target makes HOST or CLIENT go to DISCONNECTING and then SOLO in
            // one NetworkEvaluateAsync.
            m_targetMode = NetworkMode.SOLO;
            NetworkEvaluateAsync();
        }

        /// <summary>
        /// Callback used by NetworkTransition
        /// </summary>
        private bool IsStateTargeted(NetworkState p_origin, NetworkState p_target)
        {
            // Controlled disconnecting
            switch (m_targetMode)
            {
                case NetworkMode.SOLO:
                    {
                        //Set TargetMode will disconnect or stop the network
                        if (p_origin.Mode == NetworkMode.HOST || p_origin.Mode == NetworkMode.CLIENT)
                        {
                            if (p_target.Mode == NetworkMode.DISCONNECTING)
                            {
                                return true;
                            }
                        }
                        //Solo will be our destination after disconnecting
                        if (p_origin.Mode == NetworkMode.DISCONNECTING && p_target.Mode == m_targetMode)
                        {
                            return true;
                        }
                        // Connecting failed and we want to go back to solo
                        if (p_origin.Mode == NetworkMode.CONNECTING && p_target.Mode == m_targetMode && m_connectionState == ConnectionState.FAIL)
                        {
                            // Leaving CONNECTING for SOLO needs both the SOLO target and a
                            // recorded FAIL. Otherwise the machine waits in CONNECTING.
                            return true;
                        }
                        return false;
                    }
                case NetworkMode.HOST:
                case NetworkMode.CLIENT:
                    {
                        //When in solo we want to be able to Connect as Host or Client
                        if(p_origin.Mode == NetworkMode.SOLO)
                        {
                            if (p_target.Mode == NetworkMode.CONNECTING)
                            {
                                return true;
                            }
                        }
                        //Connecting can be successful and we then directly let the Network handle Connecting success and changing our state
                        if (p_origin.Mode == NetworkMode.CONNECTING && p_target.Mode == m_targetMode)
                        {
                            // Entering CONNECTING sets WAITING first, so a SUCCESS left from an
                            // earlier attempt cannot pass this check.
                            return m_connectionState == ConnectionState.SUCCESS;
                        }
                        return false;
                    }
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Evaluates again while the state reached is transitory. For example, HOST goes to
        /// DISCONNECTING and then straight to SOLO.
        /// </summary>
        public async Task NetworkEvaluateAsync()
        {
            await EvaluateAsync();
            if (CurrentState.IsTransitory)
            {
                // Recursion stops only when a non-transitory state is reached or no transition
                // applies. A transitory state with no valid exit would recurse without end.
                await NetworkEvaluateAsync();
            }
        }
    }
}
