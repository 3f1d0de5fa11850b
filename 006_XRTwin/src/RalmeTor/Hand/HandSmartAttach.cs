/*
 * Attaches a hand-tracking skeleton to the simulation once the scene is active. It can also swap
 * between that tracker and a fallback tracker, depending on how far apart two transforms are. Each
 * frame, Update checks the permission filter on this GameObject and requires the scene to be
 * ACTIVE. It then runs a timer: an attach or detach fires only after its condition has held for
 * attachTimer seconds in a row. AttachAsync and DetachAsync share the isAttached and isAttaching
 * flags, and the scene's state-change event clears them when the simulation goes INACTIVE.
 */
using UnityEngine;
using Zenject;
using XdeNetwork;
using RalmeTor.Core;
using System.Threading.Tasks;

namespace RalmeTor.Hand
{
    public class HandSmartAttach : MonoBehaviour, IXdePermissionUser
    {
        [Inject]
        private ClientConfig xdeClient;

        public XdeSkeletonTracker handTracker;
        /// <summary>
        /// When false, the hand attaches once after attachTimer seconds and is never detached here.
        /// When true, the headNode-to-skeletonNode distance drives both attach and detach.
        /// </summary>
        public bool detachWhenOutOfField = false;

        [HideInInspector, System.Obsolete]
        public string clientId = "";
        [HideInInspector]
        public float distThreshold = 0.7f;
        /// <summary>
        /// Seconds a condition must hold without a break. At 60 fps, 0.5 is about 30 frames in a
        /// row.
        /// </summary>
        [HideInInspector]
        public float attachTimer = 0.5f;
        [HideInInspector]
        public XdeSkeletonTracker outfieldTracker;
        /// <summary>
        /// headNode and skeletonNode must be set when detachWhenOutOfField is true, because Update
        /// reads their positions on every active frame.
        /// </summary>
        [HideInInspector]
        public Transform headNode;
        [HideInInspector]
        public Transform skeletonNode;

        private IXdePermissionFilter permissionFilter;
        private XdeScene xdeScene;
        private bool isAttached;
        /// <summary>
        /// Update keeps running on later frames while an attach or detach is awaited, so this flag
        /// is what stops a second call from starting.
        /// </summary>
        private bool isAttaching;
        private float attachTime;

        private void Reset()
        {
            handTracker = GetComponent<XdeHandTracker>();
        }
        private void Awake()
        {
            xdeScene = XdeScene.Instance;
            UpdatePermission();
            if (detachWhenOutOfField && permissionFilter == null)
                Debug.LogWarning("HandSmartAttach has no permission filter (XdeIdentity): this could lead to awkward behaviours in collaborative scenarios.");
        }
        void OnEnable()
        {
            xdeScene.SimulationStateChangedEvent += SimulationStateChanged;
        }
        void OnDisable()
        {
            xdeScene.SimulationStateChangedEvent -= SimulationStateChanged;
        }
        #region Handler events
        void SimulationStateChanged(SIMULATION_STATE state)
        {
            switch (state)
            {
                case SIMULATION_STATE.INACTIVE:
                    // Leaving the simulation resets the state without calling any detach, so the next
                    // simulation starts from unattached.
                    isAttached = false;
                    isAttaching = false;
                    attachTime = 0f;
                    break;
            }
        }
        #endregion
        /// <summary>
        /// With no filter component, returns true and the hand acts on its own; otherwise the
        /// filter decides.
        /// </summary>
        public bool CheckPermission()
        {
            bool check = true;
            if (permissionFilter != null)
            {
                check = permissionFilter.HasPermission();
            }
            return check;
        }
        public void UpdatePermission()
        {
            permissionFilter = GetComponent<IXdePermissionFilter>();
        }
        async void Update()
        {
            if (!CheckPermission())
                return;
            if (xdeScene.SimulationState != SIMULATION_STATE.ACTIVE)
                return;
            if (!detachWhenOutOfField)
            {
                if (!isAttached)
                {
                    attachTime += Time.deltaTime;
                    // If AttachAsync reports failure, the timer restarts from zero, so the next
                    // try comes another attachTimer later.
                    if (attachTime >= attachTimer)
                    {
                        await AttachAsync();
                        attachTime = 0f;
                    }
                }
                return;
            }
            // With distThreshold 0.7, a distance of 0.5 counts toward attaching and 0.7 or more
            // counts toward detaching. Any frame on the other side clears the timer.
            float dist = Vector3.Distance(headNode.position, skeletonNode.position);
            if (!isAttached)
            {
                if (dist < distThreshold)
                {
                    attachTime += Time.deltaTime;
                    if (attachTime >= attachTimer)
                    {
                        await AttachAsync();
                        attachTime = 0f;
                    }
                }
                else
                    attachTime = 0f;
            }
            else
            {
                if (dist >= distThreshold)
                {
                    attachTime += Time.deltaTime;
                    if (attachTime >= attachTimer)
                    {
                        await DetachAsync();
                        attachTime = 0f;
                    }
                }
                else
                    attachTime = 0f;
            }
        }
        /// <summary>
        /// The fallback tracker is detached before the hand attaches. isAttached takes the hand
        /// tracker's reported result, so a failed attach leaves it false.
        /// </summary>
        private async Task AttachAsync()
        {
            if (isAttached || isAttaching)
                return;
            isAttaching = true;
            if (detachWhenOutOfField && (outfieldTracker != null))
                await outfieldTracker.DetachAsync();
            bool attached = await handTracker.AttachAsync();
            isAttached = attached;
            isAttaching = false;
        }
        /// <summary>
        /// Mirrors AttachAsync: the hand is detached first, then the fallback is reattached.
        /// isAttached is cleared without checking any result.
        /// </summary>
        private async Task DetachAsync()
        {
            if (!isAttached || isAttaching)
                return;
            isAttaching = true;
            await handTracker.DetachAsync();
            if (detachWhenOutOfField && (outfieldTracker != null))
                await outfieldTracker.AttachAsync();
            isAttached = false;
            isAttaching = false;
        }
    }
}
