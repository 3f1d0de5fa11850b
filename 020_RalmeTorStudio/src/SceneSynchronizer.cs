/*
 * Keeps the children of sceneObjects the same on every networked peer. The primary peer saves that
 * subtree into byte batches through the base serializer, announces the batch count with a
 * synchronized RPC and then sends each batch by RPC. Each targeted peer clears its own subtree and
 * loads the received batches. The base-class events drive the steps: SavingStarted and SavingEnded
 * move the primary from saving to sending, PostLoadingEnded makes each peer report back, and the
 * primary counts those replies until every targeted peer has answered. An empty client id
 * addresses every peer, and any other id limits the action to that one peer. A separate check
 * compares, in order, the behaviour type names under sceneObjects on the primary with those on
 * each peer, while sceneSynchronizingData holds the outgoing batches on the primary and the
 * incoming ones on peers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XdeCore;
using RalmeTor.Core;
using RalmeTor.Studio.Assets.Utils.Serialisation;
using XdeNetwork;
using Zenject;

namespace RalmeTor.Studio {
    /// <summary>
    /// Awake fetches both required components with GetComponent, and these attributes make Unity
    /// add them whenever this component is added.
    /// </summary>
    [RequireComponent(typeof(XdeIdentity))]
    [RequireComponent(typeof(XdeRPCApi))]
    public class SceneSynchronizer : SceneSerializer
    {
        public delegate void SynchronizationStartedHandler();
        public delegate void SynchronizationEndedHandler();
        /// <summary>
        /// Receives true when every peer reported the same behaviour type list as the primary, or
        /// at once when there are no peers.
        /// </summary>
        public delegate void CheckSceneSynchronizationEndedHandler(bool isSceneSynchronized);

        /// <summary>
        /// Raised on the primary when saving starts, and on each targeted peer when the primary's
        /// start notice arrives.
        /// </summary>
        public event SynchronizationStartedHandler SynchronizationStarted;
        /// <summary>
        /// Raised on the primary once all targeted peers have reported a finished load, then on
        /// those peers when the primary's end notice arrives.
        /// </summary>
        public event SynchronizationEndedHandler SynchronizationEnded;
        public event CheckSceneSynchronizationEndedHandler CheckSceneSynchronizationEnded;

        private XdeIdentity xdeIdentity;
        private XdePeersMonitor xdePeersMonitor;
        private XdeRPCApi rpcApi;

        /// <summary>
        /// Filled by Zenject; desc.isPrimary selects the peer that runs the primary-only RPCs, and
        /// desc.id is matched against incoming client ids.
        /// </summary>
        [Inject]
        private ClientConfig xdeClientConfig;

        /// <summary>
        /// Name of the synchronized RPC that is bound in Start and unbound in OnDestroy; the
        /// sending side and the receiving side must use the same string.
        /// </summary>
        private const string rpc_begin_sync_data = "sync.rpc_begin_sync_data";

        public GameObject sceneObjects;
        private List<byte[]> sceneSynchronizingData = new List<byte[]>();
        /// <summary>
        /// Target peer id of the current run, empty for all peers; it is forwarded in every later
        /// RPC so that non-target peers ignore them.
        /// </summary>
        private string sceneSynchronizingClient;
        /// <summary>
        /// Batch count announced by BeginSyncData; RPCAppendSyncData starts the load when its
        /// arrival counter reaches this value.
        /// </summary>
        private int sceneSynchronizingDataNumBatches;
        private int sceneSynchronizingDataCurrentBatches;
        /// <summary>
        /// Shared by synchronization and by the scene check: the number of replies the primary
        /// awaits and has received. Starting either one resets both values.
        /// </summary>
        private int numClientsToSynchronize;
        private int numSynchronizedClients;

        private bool isWaitingForMaster = false;
        private bool isWaitingForClients = false;

        /// <summary>
        /// Running result of the current check; each reply can only turn it to false.
        /// </summary>
        private bool isSceneSynchronizedWithClients = true;
        /// <summary>
        /// The primary's own behaviour type names, captured when a check starts and compared
        /// against each peer's reply.
        /// </summary>
        private List<string> sceneData = new List<string>();
        private bool isCheckingSceneSynchronization = false;

        public bool IsWaitingForMaster
        {
            get { return isWaitingForMaster; }
        }

        public bool IsWaitingForClients
        {
            get { return isWaitingForClients; }
        }

        public bool IsCheckingSceneSynchronization
        {
            get { return isCheckingSceneSynchronization; }
        }

        public bool IsWaitingOrOperating
        {
            // True while the base serializer is busy or any wait or check is under way;
            // CheckSceneSynchronizer refuses to start a run in that state.
            get { return IsOperating || isWaitingForClients || isWaitingForMaster || IsCheckingSceneSynchronization; }
        }

        private void Awake()
        {
            xdeIdentity = GetComponent<XdeIdentity>();
            // FindObjectOfType searches the whole scene, so the peers monitor does not have to be
            // on this object.
            xdePeersMonitor = FindObjectOfType<XdePeersMonitor>();
            rpcApi = GetComponent<XdeRPCApi>();
            if (rpcApi == null) { Debug.LogError("Missing rpcAPI", this); }

            // Primary side: the start of the save also sends the start notice to the peers.
            SavingStarted += MasterSynchronizationStarted;
            // The saved batches only exist once saving has ended, so sending starts here rather
            // than in RPCSynchronizeMaster. A failed save can end before its result is stored, and
            // sends nothing.
            SavingEnded += async (bool v) => { if (v) { await MasterSynchronizationEnded(); } };
            // Peer side: a finished load of the received batches triggers the report to the
            // primary.
            PostLoadingEnded += ClientSynchronizationEnded;
        }

        private async void Start()
        {
            // The handler runs BeginSyncData synchronously; the awaited Task.FromResult only gives
            // the async lambda a task to complete.
            await rpcApi.BindSynchronizedRPCAsync<int, string>(rpc_begin_sync_data, async (numBatches, clientId) => {
                BeginSyncData(numBatches, clientId);
                await Task.FromResult(0);
            });
        }

        private async void OnDestroy()
        {
            await rpcApi.UnbindSynchronizedRPCAsync(rpc_begin_sync_data);
        }

        private async Task<bool> CheckSceneSynchronizer()
        {
            if ((await CheckSceneSerializerAsync(false, false, true)) != SerializerState.READY) { return false; }
            // Rejects a second run while any wait, check or base operation is active.
            if (IsWaitingOrOperating) { return false; }
            if (sceneObjects == null) { Debug.Log("Scene Synchronizer scene is not specified."); return false; }
            return true;
        }

        //MASTER

        /// <summary>
        /// Called by the master
        /// </summary>
        public void SynchronizeAllClients()
        {
            // An empty client id targets every peer.
            RPCSynchronizeMaster("");
        }

        public void SynchronizeClient()
        {
            // Asks the primary, by RPC, to synchronize only this peer by passing this peer's own
            // id.
            xdeIdentity.CallRPC("RPCSynchronizeMaster", XdeRPCMode.MASTER, null, xdeClientConfig.desc.id);
        }

        /// <summary>
        /// Called by the client, is executed on the master
        /// </summary>
        [XdeRPC]
        private async void RPCSynchronizeMaster(string clientId)
        {
            // Only the primary saves and sends; on any other peer this call returns at once.
            if (!xdeClientConfig.desc.isPrimary) { return; }
            if (!(await CheckSceneSynchronizer())) { return; }

            numClientsToSynchronize = xdePeersMonitor.peerList.Length;
            // With no peers there is no one to report back, so nothing starts.
            if (numClientsToSynchronize == 0) { return; }

            // Only the named peer loads and replies, so a single reply completes the run. For
            // example, with 3 peers and an id given, the target count becomes 1.
            if (clientId.Length > 0) { numClientsToSynchronize = 1; }
            numSynchronizedClients = 0;

            sceneSynchronizingClient = clientId;
            // scenePart tells the base serializer which subtree to save.
            scenePart = sceneObjects;
            sceneSynchronizingData = await SaveSceneAsBytes();
        }

        private void MasterSynchronizationStarted()
        {
            if (SynchronizationStarted != null) { SynchronizationStarted(); }
            // OTHERS mode keeps the primary from marking itself as waiting for the master.
            xdeIdentity.CallRPC("RPCMasterSynchronizationStarted", XdeRPCMode.OTHERS, null, sceneSynchronizingClient);
        }

        [XdeRPC]
        private void RPCMasterSynchronizationStarted(string clientId)
        {
            // Non-target peers ignore the notice; an empty id matches every peer.
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId) { return; }

            isWaitingForMaster = true;
            if (SynchronizationStarted != null) { SynchronizationStarted(); }
        }

        /// <summary>
        /// Master
        /// </summary>
        private async Task MasterSynchronizationEnded()
        {
            // Stays set until every targeted peer has reported its load.
            isWaitingForClients = true;
            await SendSyncData(sceneSynchronizingClient);
        }

        private async Task SendSyncData(string clientId)
        {
            int numBatches = sceneSynchronizingData.Count;
            // Awaited before the loop, because RPCAppendSyncData rejects ids outside the list that
            // BeginSyncData allocates. A count of 4 then sends ids 0 to 3.
            await rpcApi.CallSynchronizedRPCAsync<int, string>(rpc_begin_sync_data, false, numBatches, clientId);
            for (int b = 0; b < numBatches; b++)
            {
                // Each batch carries its index, so a peer can place it by id; OTHERS mode means
                // the primary never receives its own batches.
                xdeIdentity.CallRPC("RPCAppendSyncData", XdeRPCMode.OTHERS, null, sceneSynchronizingData[b], b, clientId);
            }
        }

        private void BeginSyncData(int numBatches, string clientId)
        {
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId) { return; }
            if (numBatches < 0) { Debug.LogError("Invalid number of synchronization batches: " + numBatches); return; }

            sceneSynchronizingData = new List<byte[]>(numBatches);
            // Pre-fills numBatches empty slots so batches can be stored by index in any arrival
            // order. A count of zero leaves no slots, and then no batch can start the load.
            for (int a = 0; a < numBatches; a++) { sceneSynchronizingData.Add(new byte[0]); }
            sceneSynchronizingDataNumBatches = numBatches;
            sceneSynchronizingDataCurrentBatches = 0;
        }

        [XdeRPC]
        private void RPCAppendSyncData(byte[] data, int batchId, string clientId)
        {
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId) { return; }

            // The id is checked both against the list size and against the announced count.
            if (batchId < 0 || batchId >= sceneSynchronizingData.Count || batchId >= sceneSynchronizingDataNumBatches)
            {
                Debug.LogError("Invalid synchronization batch id: " + batchId);
                return;
            }

            sceneSynchronizingData[batchId] = data;
            // Counts arrivals, not distinct ids, so a repeated id also advances the counter. With
            // 4 announced batches, the fourth arrival triggers the load.
            sceneSynchronizingDataCurrentBatches++;
            if (sceneSynchronizingDataCurrentBatches == sceneSynchronizingDataNumBatches)
            {
                SynchronizeClient(clientId);
            }
        }

        private async void SynchronizeClient(string clientId)
        {
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId) { return; }

            // Cleared before the readiness check, because IsWaitingOrOperating would otherwise
            // reject the load.
            isWaitingForMaster = false;

            //Check the scene checker
            if (!(await CheckSceneSynchronizer())) { return; }

            //Clear the scene
            List<Transform> objectsToDestroy = new List<Transform>();
            // Children are gathered first and destroyed afterwards, because destroying them while
            // indexing with GetChild would shift the remaining indices.
            for (int a = 0; a < sceneObjects.transform.childCount; a++)
            {
                objectsToDestroy.Add(sceneObjects.transform.GetChild(a));
            }
            for (int a = 0; a < objectsToDestroy.Count; a++)
            {
                // DestroyImmediate removes each child at once, so the load below starts from an
                // empty subtree.
                DestroyImmediate(objectsToDestroy[a].gameObject);
            }

            scenePart = sceneObjects;
            // Loads the received batches into sceneObjects; PostLoadingEnded then reports back
            // through ClientSynchronizationEnded.
            LoadSceneFromBytes(sceneSynchronizingData);
        }

        /// <summary>
        /// Slaves
        /// </summary>
        private void ClientSynchronizationEnded()
        {
            // The peer now waits for the primary's end notice, and RPCSynchronizationEnded clears
            // this flag when it arrives.
            isWaitingForClients = true;
            xdeIdentity.CallRPC("RPCClientSynchronizationEnded", XdeRPCMode.MASTER);
        }

        /// <summary>
        /// Master
        /// </summary>
        [XdeRPC]
        private void RPCClientSynchronizationEnded()
        {
            if (!xdeClientConfig.desc.isPrimary) { return; }

            // Replies carry no id, so a reply from any peer counts, and the equality test ends the
            // run only on the reply that reaches the target. For example, with 3 targets, the
            // third reply raises SynchronizationEnded.
            numSynchronizedClients++;
            if (numSynchronizedClients == numClientsToSynchronize)
            {
                isWaitingForClients = false;
                if (SynchronizationEnded != null) { SynchronizationEnded(); }

                // Forwards the target id so that only the synchronized peers clear their waiting
                // state.
                xdeIdentity.CallRPC("RPCSynchronizationEnded", XdeRPCMode.OTHERS, null, sceneSynchronizingClient);
            }
        }

        [XdeRPC]
        private void RPCSynchronizationEnded(string clientId)
        {
            if (clientId.Length > 0 && xdeClientConfig.desc.id != clientId) { return; }

            isWaitingForClients = false;
            if (SynchronizationEnded != null) { SynchronizationEnded(); }
        }

        //ABORT SYNCHRONIZATION

        public void AbortSynchronization()
        {
            // An abort always goes through the primary, which then stops every other peer.
            xdeIdentity.CallRPC("RPCAbortSynchronization", XdeRPCMode.MASTER);
        }

        [XdeRPC]
        private void RPCAbortSynchronization()
        {
            if (!xdeClientConfig.desc.isPrimary) { return; }
            isWaitingForClients = false;
            isWaitingForMaster = false;
            // StopCurrentOperation belongs to the base serializer; each peer clears its own flags
            // and then stops.
            StopCurrentOperation();
            xdeIdentity.CallRPC("RPCStopCurrentOperation", XdeRPCMode.OTHERS);
        }

        [XdeRPC]
        private void RPCStopCurrentOperation()
        {
            isWaitingForClients = false;
            isWaitingForMaster = false;
            StopCurrentOperation();
        }

        /// <summary>
        /// Starts a check; the method itself does not test for primary, but only the primary counts
        /// replies in RPCSendSceneData.
        /// </summary>
        public void CheckSceneSynchronizationWithClients()
        {
            numClientsToSynchronize = xdePeersMonitor.peerList.Length;
            if (numClientsToSynchronize == 0)
            {
                // With no peers, the result is reported as synchronized at once.
                if (CheckSceneSynchronizationEnded != null) { CheckSceneSynchronizationEnded(true); }
                return;
            }

            numSynchronizedClients = 0;
            isCheckingSceneSynchronization = true;

            // Captures the reference list before the requests go out.
            sceneData = GetSceneData();
            isSceneSynchronizedWithClients = true;
            xdeIdentity.CallRPC("RPCRequestSceneData", XdeRPCMode.OTHERS);
        }

        [XdeRPC]
        private void RPCRequestSceneData()
        {
            // Each peer answers with its own type list, serialized as a count followed by the
            // names.
            byte[] data = SerializeSceneData();
            xdeIdentity.CallRPC("RPCSendSceneData", XdeRPCMode.MASTER, null, data);
        }

        [XdeRPC]
        private void RPCSendSceneData(byte[] data)
        {
            if (!xdeClientConfig.desc.isPrimary) { return; }
            // This local list hides the field of the same name; CheckSceneData compares it with
            // the field captured when the check started.
            List<string> sceneData = DeserializeSceneData(data);
            // Once false, the result stays false; for example, replies that match, fail, then
            // match give false.
            isSceneSynchronizedWithClients = isSceneSynchronizedWithClients && CheckSceneData(sceneData);

            numSynchronizedClients++;
            if (numSynchronizedClients == numClientsToSynchronize)
            {
                isCheckingSceneSynchronization = false;
                if (CheckSceneSynchronizationEnded != null) { CheckSceneSynchronizationEnded(isSceneSynchronizedWithClients); }
            }
        }

        private List<string> GetSceneData()
        {
            List<string> data = new List<string>();
            XdeBehaviour[] behaviours = sceneObjects.GetComponentsInChildren<XdeBehaviour>();
            for (int a = 0; a < behaviours.Length; a++)
            {
                // Type.ToString gives the namespace-qualified type name, listed in
                // GetComponentsInChildren order.
                data.Add(behaviours[a].GetType().ToString());
            }
            return data;
        }

        private bool CheckSceneData(List<string> test)
        {
            // Order matters: [A, B] against [B, A] fails, and so does any difference in length.
            if (sceneData.Count != test.Count) { return false; }
            for (int a = 0; a < sceneData.Count; a++)
            {
                if (!sceneData[a].Equals(test[a])) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Computes the exact buffer length that SerializeSceneData fills, using the same xde_types
        /// sizes for the count and for each name.
        /// </summary>
        private int SceneDataSize()
        {
            int size = 0;
            XdeBehaviour[] behaviours = sceneObjects.GetComponentsInChildren<XdeBehaviour>();
            int process = behaviours.Length;
            size += xde_types.xde_int.size(ref process);
            for (int a = 0; a < process; a++)
            {
                string bName = behaviours[a].GetType().ToString();
                size += xde_types.xde_string.size(ref bName);
            }
            return size;
        }

        private byte[] SerializeSceneData()
        {
            byte[] data = new byte[SceneDataSize()];

            int index = 0;
            XdeBehaviour[] behaviours = sceneObjects.GetComponentsInChildren<XdeBehaviour>();
            // Each serialize call returns the number of bytes written, which moves index on to the
            // next field.
            index += xde_types.xde_int.serialize(data, behaviours.Length, index);

            for (int a = 0; a < behaviours.Length; a++)
            {
                index += xde_types.xde_string.serialize(data, behaviours[a].GetType().ToString(), index);
            }

            return data;
        }

        private List<string> DeserializeSceneData(byte[] data)
        {
            List<string> sd = new List<string>();
            int index = 0;
            int numBehaviours = 0;
            // Reads the count first and then that many strings, matching the layout that
            // SerializeSceneData writes.
            index += xde_types.xde_int.deserialize(data, ref numBehaviours, index);
            for (int a = 0; a < numBehaviours; a++)
            {
                string bName = "";
                index += xde_types.xde_string.deserialize(data, ref bName, index);
                sd.Add(bName);
            }
            return sd;
        }
    }

}
