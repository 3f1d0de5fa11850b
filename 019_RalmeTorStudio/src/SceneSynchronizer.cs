using UnityEngine;
using Zenject;
using RalmeTor.Core;
using XdeProject;
using XdeNetwork;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalmeTor.Studio
{
    /// <summary>
    /// Both components are fetched with GetComponent in Awake and used without null checks in the
    /// RPC paths, so they must sit on the same GameObject as this synchronizer.
    /// </summary>
    [RequireComponent(typeof(XdeIdentity))]
    [RequireComponent(typeof(XdeRPCApi))]
    public class SceneSynchronizer : SceneSerializer 
    {
        private XdeIdentity xdeIdentity;

        private XdePeersMonitor xdePeersMonitor;

        private XdeRPCApi rpcApi;

        [Inject]
        private ClientConfig xdeClientConfig;

        private const string rpc_begin_sync_data = "sync.rpc_begin_sync_data";

        /// <summary> 
        /// Scene to synchronize with Clients.
        /// </summary>
        public GameObject sceneObjects;

        /// <summary> 
        /// Client requesting synchronization, or empty for all clients.
        /// </summary>
        private string sceneSynchronizingClient;

        /// <summary> 
        /// Scene data to send to the client or all clients.
        /// </summary>
        private List<byte[]> sceneSynchronizingData = new List<byte[]>();

        /// <summary> 
        /// Number of batches in the scene data
        /// </summary>
        private int sceneSynchronizingDataNumBatches;

        /// <summary> 
        /// Current batch synchronized.
        /// </summary>
        private int sceneSynchronizingDataCurrentBatches;

        /// <summary> 
        /// Number of clients to synchronize with, if sceneSynchronizingClient is empty.
        /// </summary>
        private int numClientsToSynchronize;

        /// <summary> 
        /// Number of clients that have been successfully synchronized.
        /// </summary>
        private int numSynchronizedClients;

        /// <summary> 
        /// True when a client is waiting for synchronization data to arrive.
        /// </summary>
        private bool isWaitingForMaster;

        /// <summary> 
        /// True when Master is waiting for clients to finish their synchronization.
        /// </summary>
        private bool isWaitingForClients;

        /// <summary>
        /// Synchronization started event.
        /// </summary>
        public event SynchronizationStartedHandler SynchronizationStarted;

        /// <summary>
        /// Synchronization ended event.
        /// </summary>
        public event SynchronizationEndedHandler SynchronizationEnded;

        /// <summary>
        /// True when a client is waiting for synchronization data from the master.
        /// </summary>
        public bool IsWaitingForMaster { get { return isWaitingForMaster; } }

        /// <summary>
        /// True when the master is waiting for clients to finish their synchronization.
        /// </summary>
        public bool IsWaitingForClients { get { return isWaitingForClients; } }

        /// <summary> 
        /// Synchronization started event handler.
        /// </summary>
        public delegate void SynchronizationStartedHandler();

        /// <summary> 
        /// Synchronization ended event handler.
        /// </summary>
        public delegate void SynchronizationEndedHandler();

        /// <summary>
        /// Scene check Ended event.
        /// </summary>
        public event CheckSceneSynchronizationEndedHandler CheckSceneSynchronizationEnded;

        /// <summary>
        /// Scene check sync ended event.
        /// </summary>
        public delegate void CheckSceneSynchronizationEndedHandler(bool isSceneSynchronized);

        /// <summary> 
        /// True when the system is checking the scene (meaning that the scene must not be modified).
        /// </summary>
        private bool isCheckingSceneSynchronization;

        public bool IsCheckingSceneSynchronization { get { return isCheckingSceneSynchronization; } }

        /// <summary> 
        /// True if systems are waiting or operating.
        /// </summary>
        public bool IsWaitingOrOperating { get { return IsOperating || isWaitingForClients || isWaitingForMaster || IsCheckingSceneSynchronization; } }

        void Awake()
        {
            xdeIdentity = GetComponent<XdeIdentity>();
            // Only the first XdePeersMonitor in the scene is used; its peerList length sets how
            // many replies the master waits for.
            xdePeersMonitor = FindObjectOfType<XdePeersMonitor>();

            rpcApi = GetComponent<XdeRPCApi>();
            if (rpcApi == null) Debug.LogError("Missing rpcAPI", this);

            SavingStarted += MasterSynchronizationStarted;
            // The scene is saved before anything is sent, so the batches go out only once saving
            // has ended and sceneSynchronizingData holds the saved bytes. A failed save can end
            // before its result is stored, and sends nothing.
            SavingEnded += async (bool v) => { if (v) await MasterSynchronizationEnded(); };
            // On a client, loading the received bytes ends in PostLoadingEnded, and that is what
            // sends the completion report back to the master.
            PostLoadingEnded += ClientSynchronizationEnded;
        }

        private async void Start()
        {
            // Begin-sync goes through a synchronized RPC so that every peer has allocated its
            // batch slots before any RPCAppendSyncData arrives; a batch that comes before the
            // slots exist is dropped by the range check.
            await rpcApi.BindSynchronizedRPCAsync<int, string>(rpc_begin_sync_data, async (numBatches, clientId) =>
            {
                BeginSyncData(numBatches, clientId);
                await Task.FromResult(0);
            });
        }

        private async void OnDestroy()
        {
            await rpcApi.UnbindSynchronizedRPCAsync(rpc_begin_sync_data);
        }

        /// <summary>
        /// Check it's possible to synchronize the scene.
        /// </summary>
        private async Task<bool> CheckSceneSynchronizer()
        {
            // Check scene serializer is not operating.
            if (await CheckSceneSerializerAsync(false, false, true, false) != PluginState.ready)
                return false;

            // A new synchronization is refused while any save, load, wait or scene check is still
            // running, because they share the same counters and buffers.
            if (IsWaitingOrOperating)
                return false;

            if (sceneObjects == null)
            {
                Debug.Log("Scene Synchronizer scene is not specified.");
                return false;
            }

            return true;
        }

        // To be called by both, Master and Clients //

        /// <summary>
        /// Synchronize all Clients with this instance.
        /// </summary>
        public void SynchronizeAllClients()
        {
            // Query Master State and synchronize with this instance.
            RPCSynchronizeMaster("");
        }

        /// <summary>
        /// Synchronize this Client with the Master.
        /// </summary>
        public void SynchronizeClient()
        {
            // The broadcast reaches every peer, but only the primary node acts on it, and it
            // receives this client's id so that only this client is resynchronized.
            xdeIdentity.CallRPC("RPCSynchronizeMaster", XdeRPCMode.Broadcast, null, xdeClientConfig.desc.id);
        }

        // Only executed by Master //

        [XdeRPC]
        private async void RPCSynchronizeMaster(string clientId)
        {
            if (!xdeClientConfig.desc.isPrimary)
                return;

            if (!await CheckSceneSynchronizer())
                return;

            // Get number of connected clients.
            numClientsToSynchronize = xdePeersMonitor.peerList.Length;
            // With no peers, no save is started, so no SynchronizationStarted event fires and
            // nothing waits.
            if (numClientsToSynchronize == 0)
                return;

            // Synchronize a specific client (clientId will never be the client owning the master).
            if (clientId.Length > 0)
                numClientsToSynchronize = 1;

            // Prepare context.
            numSynchronizedClients = 0;
            // These values are set before the save begins, because the SavingStarted and
            // SavingEnded handlers read sceneSynchronizingClient and sceneSynchronizingData.
            sceneSynchronizingClient = clientId;
            scenePart = sceneObjects;
            sceneSynchronizingData = await SaveSceneAsBytes();
        }

        // Called on all Clients and master //
        private void MasterSynchronizationStarted()
        {
            if (SynchronizationStarted != null) SynchronizationStarted();
            // An empty sceneSynchronizingClient is sent as-is, and receivers treat an empty id as
            // meaning every client.
            xdeIdentity.CallRPC("RPCMasterSynchronizationStarted", XdeRPCMode.BroadcastOthers, null, sceneSynchronizingClient);
        }

        [XdeRPC]
        private void RPCMasterSynchronizationStarted(string clientId)
        {
            // Ignore synchronization starting for other clients.
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId)
                return;

            isWaitingForMaster = true;
            if (SynchronizationStarted != null) SynchronizationStarted();
        }

        // End of common MasterSynchronizationStarted //

        /// <summary>
        /// Called by Master only to synchronize clients.
        /// </summary>
        private async Task MasterSynchronizationEnded()
        {
            // The master enters the waiting state before sending, so IsWaitingOrOperating blocks a
            // second synchronization while clients are still loading.
            isWaitingForClients = true;

            // Send data to client/all clients in batches.
            await SendSyncData(sceneSynchronizingClient);
        }

        // Only Executed by Master //

        private async Task SendSyncData(string clientId)
        {
            // One RPC is sent per byte array, so the list count is the batch count; for example, 3
            // arrays lead to a begin call with 3 and then batches 0, 1 and 2.
            int numBatches = sceneSynchronizingData.Count;

            // First do a consensus to starts sync data call before sending all.

            await rpcApi.CallSynchronizedRPCAsync(rpc_begin_sync_data, false, numBatches, clientId);

            for (int i = 0; i < numBatches; ++i)
            {
                // BroadcastOthers keeps the master from overwriting its own saved list with its
                // own batches.
                xdeIdentity.CallRPC("RPCAppendSyncData", XdeRPCMode.BroadcastOthers, null, sceneSynchronizingData[i], i, clientId);
            }
        }

        // Only executed by clients //

        private void BeginSyncData(int numBatches, string clientId)
        {
            // Ignore synchronization starting for other clients.
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId)
                return;

            // A zero batch count allocates nothing, so no RPCAppendSyncData can complete it and
            // the client stays waiting until it is aborted.
            if (numBatches < 0)
                return;

            // This replaces any earlier buffer, so batches left over from an interrupted
            // synchronization are thrown away.
            sceneSynchronizingData = new List<byte[]> ();
            // Alloc batches.
            for (int i = 0; i < numBatches; ++i)
            {
                sceneSynchronizingData.Add(new byte[0]);
            }

            sceneSynchronizingDataNumBatches = numBatches;
            sceneSynchronizingDataCurrentBatches = 0;
        }

        /// <summary>
        /// Append a part of scene data so that the client can perform the synchronization.
        /// </summary>
        [XdeRPC]
        private void RPCAppendSyncData(byte[] data, int batchId, string clientId)
        {
            // Ignore synchronization intended to other clients.
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId)
                return;

            // Out-of-range ids are ignored, so batches that arrive before BeginSyncData or for
            // another buffer size are dropped.
            if (batchId < 0 || batchId >= sceneSynchronizingData.Count)
                return;

            sceneSynchronizingData[batchId] = data;
            // Every accepted call is counted, not every distinct slot, so a batch received twice
            // would count twice toward completion.
            ++sceneSynchronizingDataCurrentBatches;
            // Loading starts only when the count reaches the number announced by BeginSyncData;
            // batches may arrive in any order because each goes to its own slot.
            if (sceneSynchronizingDataCurrentBatches == sceneSynchronizingDataNumBatches)
                SynchronizeClient(clientId);
        }

        /// <summary>
        /// Execute synchronization for clients.
        /// </summary>
        private async void SynchronizeClient(string clientId)
        {
            // Ignore synchronization intended to other clients.
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId)
                return;

            // The waiting flag is cleared before the check, otherwise IsWaitingOrOperating would
            // make CheckSceneSynchronizer refuse the load.
            isWaitingForMaster = false;

            // Final check before reloading.
            if (!await CheckSceneSynchronizer())
                return;

            // Destroy all children.
            List<Transform> destroyed = new List<Transform>();
            // Children are gathered first and destroyed afterwards, because DestroyImmediate
            // changes childCount and the child indices during iteration.
            for (int i = 0; i < sceneObjects.transform.childCount; ++i)
            {
                destroyed.Add(sceneObjects.transform.GetChild(i));
            }
            for (int i = 0; i < destroyed.Count; ++i)
            {
                DestroyImmediate(destroyed[i].gameObject);
            }

            scenePart = sceneObjects;
            // The received bytes are loaded into the emptied sceneObjects; completion is reported
            // through PostLoadingEnded.
            LoadSceneFromBytes(sceneSynchronizingData);
        }

        // Post loading and Master Synchronization are related, interactions are needed //

        /// <summary>
        /// Called when synchronization ends, to send RPC to Master in order to precise client have synchronized or not.
        /// </summary>
        private void ClientSynchronizationEnded()
        {
            isWaitingForClients = true;
            // Broadcast is used because the client does not know which peer is the master;
            // non-primary peers ignore the call.
            xdeIdentity.CallRPC("RPCClientSynchronizationEnded", XdeRPCMode.Broadcast, null);
        }

        /// <summary>
        /// Called by a client node when scene synchronization went well.
        /// </summary>
        [XdeRPC]
        private void RPCClientSynchronizationEnded()
        {
            // Only needed on the master node.
            if (!xdeClientConfig.desc.isPrimary)
                return;

            ++numSynchronizedClients;
            // A single-client synchronization completes after one reply, and a full
            // synchronization completes after one reply per peer counted when it started.
            if (numSynchronizedClients == numClientsToSynchronize)
            {
                isWaitingForClients = false;
                if (SynchronizationEnded != null) SynchronizationEnded();

                // Notify all that synchronisation is done on all, as clients stop listeneing as Join and restarts per simulation stop only.
                xdeIdentity.CallRPC("RPCSynchronizationEnded", XdeRPCMode.BroadcastOthers, null, sceneSynchronizingClient);
            }
        }

        [XdeRPC]
        private void RPCSynchronizationEnded(string clientId)
        {
            // Ignore synchronization at end message for other clients.
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId)
                return;

            // Clients clear the waiting flag they set themselves in ClientSynchronizationEnded.
            isWaitingForClients = false;
            if (SynchronizationEnded != null) SynchronizationEnded();
        }

        /// <summary>
        /// Abort synchronizations for all peers.
        /// </summary>
        public void AbortSynchronization()
        {
            xdeIdentity.CallRPC("RPCAbortSynchronization", XdeRPCMode.Broadcast, null);
        }

        [XdeRPC]
        private void RPCAbortSynchronization()
        {
            // Only required on master.
            if (!xdeClientConfig.desc.isPrimary)
                return;

            // Ensure all idles.
            isWaitingForClients = false;
            isWaitingForMaster = false;
            StopCurrentOperation();

            // Query all others to stop.
            xdeIdentity.CallRPC("RPCStopCurrentOperation", XdeRPCMode.BroadcastOthers, null);
        }

        [XdeRPC]
        private void RPCStopCurrentOperation()
        {
            isWaitingForClients = false;
            isWaitingForMaster = false;
            StopCurrentOperation();
        }

        /// <summary>
        /// Check if the current actor scene is synchronized.
        /// </summary>
        public void CheckSceneSynchronizationWithClients()
        {
            // Get number of connected clients.
            numClientsToSynchronize = xdePeersMonitor.peerList.Length;
            // With no clients, the check reports success at once and never enters the checking
            // state.
            if (numClientsToSynchronize == 0)
            {
                // Not using clients, no need to check.
                if (CheckSceneSynchronizationEnded != null) CheckSceneSynchronizationEnded(true);
                return;
            }

            // Reset context.
            numSynchronizedClients = 0;

            // While this flag is set, IsWaitingOrOperating blocks any synchronization, so the
            // scene cannot change before every reply is compared.
            isCheckingSceneSynchronization = true;

            // Call RPC of all clients, and wait for numClientsToCheckSynchronization RPC results.
            sceneData = GetSceneData();
            // One mismatching client is enough to make the whole result false, because the replies
            // are combined with AND.
            isSceneSynchronizedWithClients = true;
            xdeIdentity.CallRPC("RPCRequestSceneData", XdeRPCMode.BroadcastOthers, null);
        }

        /// <summary>
        /// Scene data sent to master.
        /// </summary>
        private List<string> sceneData = new List<string>();

        /// <summary>
        /// Scene data sync check is ok.
        /// </summary>
        private bool isSceneSynchronizedWithClients = true;

        /// <summary>
        /// Request the scene data to the clients.
        /// </summary>
        [XdeRPC]
        private void RPCRequestSceneData()
        {
            // Serialize scene data.
            byte[] serializedScene = SerializeSceneData();

            //  We don't know the primary node master id, but we know its us (since master does nto respond to this).
            xdeIdentity.CallRPC("RPCSendSceneData", XdeRPCMode.Broadcast, null, serializedScene);
        }

        /// <summary>
        /// Check the scene data sent to master.
        /// </summary>
        [XdeRPC]
        private void RPCSendSceneData(byte[] data)
        {
            // Only needed on the master node.
            if (!xdeClientConfig.desc.isPrimary)
                return;

            // Deserialize.
            List<string> receivedData = DeserializeSceneData(data);

            // Check.
            isSceneSynchronizedWithClients = isSceneSynchronizedWithClients && CheckSceneData(receivedData);

            // Update.
            ++numSynchronizedClients;
            // This shares numSynchronizedClients with synchronization, so a check and a
            // synchronization must not overlap.
            if (numSynchronizedClients == numClientsToSynchronize)
            {
                isCheckingSceneSynchronization = false;
                if (CheckSceneSynchronizationEnded != null) CheckSceneSynchronizationEnded(isSceneSynchronizedWithClients);
            }
        }

        /// <summary>
        /// Scene data : behaviour type names.
        /// </summary>
        private List<string> GetSceneData()
        {
            List<string> retVal = new List<string>();
            // The order comes from GetComponentsInChildren, and the comparison is by position, so
            // the same types in a different hierarchy order count as a mismatch.
            XdeBehaviour[] behaviours = sceneObjects.GetComponentsInChildren<XdeBehaviour>();

            for (int i = 0; i < behaviours.Length; ++i)
            {
                retVal.Add(behaviours[i].GetType().ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Handle checks.
        /// </summary>
        private bool CheckSceneData(List<string> test)
        {
            // A different number of behaviours means the scenes cannot match, so the elements are
            // not compared.
            if (sceneData.Count != test.Count)
            {
                return false;
            }

            for (int i = 0; i < sceneData.Count; ++i)
            {
                if (!sceneData[i].Equals(test[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Size of serialized behaviour type names.
        /// </summary>
        private int SceneDataSize()
        {
            int retVal = 0;
            XdeBehaviour[] behaviours = sceneObjects.GetComponentsInChildren<XdeBehaviour>();
            int num = behaviours.Length;
            // The size is worked out in the same order as the serialized data: a count, then one
            // string per behaviour type name.
            retVal += xde_types.xde_int.size (ref num);
            for (int i = 0; i < num; ++i)
            {
                string behaviourType = behaviours[i].GetType().ToString();
                retVal += xde_types.xde_string.size (ref behaviourType);
            }

            return retVal;
        }

        /// <summary>
        /// Serialize behaviour type names.
        /// </summary>
        private byte[] SerializeSceneData()
        {
            // The buffer is sized in advance from SceneDataSize, so both methods must walk the
            // same behaviours in the same way.
            byte[] retVal = new byte[SceneDataSize()];
            int write = 0;
            XdeBehaviour[] behaviours = sceneObjects.GetComponentsInChildren<XdeBehaviour>();
            // Each serialize call returns the number of bytes it wrote, and that moves the write
            // offset forward.
            write += xde_types.xde_int.serialize(retVal, behaviours.Length, write);
            for (int i = 0; i < behaviours.Length; ++i)
            {
                string behaviourType = behaviours[i].GetType().ToString();
                write += xde_types.xde_string.serialize(retVal, behaviourType, write);
            }

            return retVal;
        }

        /// <summary>
        /// Deserialize scene data.
        /// </summary>
        private List<string> DeserializeSceneData(byte[] data)
        {
            List<string> retVal = new List<string>();
            int read = 0, n = 0;
            // The leading count sets how many strings are read next, matching the layout written
            // by SerializeSceneData.
            read += xde_types.xde_int.deserialize(data, ref n, read);
            for (int i = 0; i < n; ++i)
            {
                string behaviourType = "";
                read += xde_types.xde_string.deserialize(data, ref behaviourType, read);
                retVal.Add(behaviourType);
            }

            return retVal;
        }
    }
}
