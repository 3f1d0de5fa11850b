/*
 * Attaches and detaches a Leap hand skeleton tracker automatically, based on whether the
 * LeapMotionManager reports this tracker's device and hand side. Awake reads the device id and
 * hand side from the hand tracker's object. The scene's simulation-state event clears all state on
 * INACTIVE and calls EnableAsync on RUNNING_NO_VALIDATION. While enabled, Update times how long
 * the hand has been seen and attaches once that time reaches the threshold. With
 * detach-out-of-field on, it also times how long the hand has been missing, then detaches and
 * attaches the out-of-field tracker instead. AttachAsync and DetachAsync share the m_isAttaching
 * flag, so a call made while another runs returns at once.
 */
using System.Threading.Tasks;
using UnityEngine;
using RalmeTor.Core;
using RalmeTor.Hand;
using RalmeTor.Hand.Device;
using Zenject;

namespace XRTwin
{
    public class LeapMotionSmartAttach : MonoBehaviour
    {
        [Inject]
        private readonly LeapMotionManager m_leapManager;

        /// <summary>
        /// Copied in Awake and used in Update as the key into m_leapManager.HandIds.
        /// </summary>
        private int m_leapId;
        private xde_types.leap_hands m_handSide;
        private XdeScene m_xdeScene;
        private IXdePermissionFilter m_permissionFilter;

        private bool m_isEnabled;
        private bool m_isAttached;
        /// <summary>
        /// True while AttachAsync or DetachAsync runs, so a call from a later frame returns before
        /// the first one finishes.
        /// </summary>
        private bool m_isAttaching;

        private XdePositionBasedManipulator m_bodyTracker;

        [SerializeField]
        private XdeSkeletonTracker m_handTracker;
        
        [SerializeField]
        private bool m_enableAtStart;
        
        /// <summary>
        /// Seconds counted so far toward the next attach or detach, compared against m_attachTimer
        /// as the threshold.
        /// </summary>
        [SerializeField]
        private float m_attachTime;

        [SerializeField]
        private bool m_detachWhenOutOfField;

        [HideInInspector]
        [SerializeField]
        private XdeSkeletonTracker m_outfieldTracker;

        /// <summary>
        /// Threshold in seconds: at 60 fps with 0.5, about 30 frames in a row with the hand present
        /// trigger an attach.
        /// </summary>
        [HideInInspector]
        [SerializeField]
        private float m_attachTimer;

        public bool DetachWhenOutOfField { get { return m_detachWhenOutOfField; }}

        private void Reset()
        {
            m_handTracker = GetComponent<XdeHandTracker>();
            m_attachTimer = 0.5f;
            m_attachTime = 0f;
            m_detachWhenOutOfField = false;
            m_enableAtStart = true;
        }

        private void Awake()
        {
            m_xdeScene = FindObjectOfType<XdeScene>();
            // An XdeLeapSkeletonDevice must sit on the same object as m_handTracker, or these
            // reads throw in Awake.
            m_leapId = (m_handTracker.GetComponent<XdeLeapSkeletonDevice>()).deviceId;
            m_handSide = (m_handTracker.GetComponent<XdeLeapSkeletonDevice>()).handSide;
            m_permissionFilter = GetComponent<IXdePermissionFilter>();
            // The warning is logged only when detach-out-of-field is on, because that mode also
            // attaches and detaches the out-of-field tracker.
            if (m_detachWhenOutOfField && m_permissionFilter == null)
            {
                Debug.LogWarning("LeapSmartAttach has no XdeIdentity: this could lead to awkward behaviours in collaborative scenarios.");
            }
        }

        /// <summary>
        /// With no filter on the object, permission is always granted.
        /// </summary>
        private bool CheckPermission()
        {
            var canAttach = true;
            if (m_permissionFilter != null)
            {
                canAttach = m_permissionFilter.HasPermission();
            }

            return canAttach;
        }

        private void OnEnable()
        {
            // m_xdeScene comes from Awake, which runs before OnEnable.
            m_xdeScene.SimulationStateChangedEvent += SimulationStateChanged;
        }

        private void OnDisable()
        {
            m_xdeScene.SimulationStateChangedEvent -= SimulationStateChanged;
        }

        /// <summary>
        /// Enabling and disabling both detach first, so after enabling, attaching happens only
        /// through Update's timer. Without permission, m_isEnabled keeps its value.
        /// </summary>
        public async Task EnableAsync(bool p_b)
        {
            if (!CheckPermission()) return;
            m_isEnabled = p_b;
            await DetachAsync();
        }

        private async void SimulationStateChanged(SIMULATION_STATE p_state)
        {
            // Only the flags and the counter are reset here; no tracker is detached.
            if (p_state == SIMULATION_STATE.INACTIVE)
            {
                m_isAttached = false;
                m_isAttaching = false;
                m_attachTime = 0f;
                m_isEnabled = false;
            }
            else if(p_state == SIMULATION_STATE.RUNNING_NO_VALIDATION)
            {
                await EnableAsync(m_enableAtStart);
            }
        }

        private async void Update()
        {
            if (!CheckPermission()) return;
            if (m_xdeScene.SimulationState != SIMULATION_STATE.RUNNING_NO_VALIDATION) return;
            if (!m_isEnabled) return;
            // True only when the device id is a key and its hand list holds this hand side.
            var hasHands=m_leapManager.HandIds.ContainsKey(m_leapId)
                && m_leapManager.HandIds[m_leapId].Contains(m_handSide);
            
            // Without detach-out-of-field, an attached hand stays attached until EnableAsync runs
            // or the simulation becomes INACTIVE.
            if (!m_detachWhenOutOfField)
            {
                if (!m_isAttached)
                {
                    if (hasHands)
                        m_attachTime += Time.deltaTime;
                    else
                        m_attachTime = 0;

                    if (m_attachTime >= m_attachTimer)
                    {
                        await AttachAsync();
                        m_attachTime = 0;
                    }
                }
            }
            else
            {
                if (!m_isAttached)
                {
                    if (hasHands)
                    {
                        m_attachTime += Time.deltaTime;
                        if (m_attachTime >= m_attachTimer)
                        {
                            await AttachAsync();
                            m_attachTime = 0;
                        }
                    }
                    else
                    {
                        m_attachTime = 0;
                    }
                }
                else
                {
                    // Once attached, the same counter measures absence, and any frame with the
                    // hand present resets it.
                    if (!hasHands)
                    {
                        m_attachTime += Time.deltaTime;
                        if (m_attachTime >= m_attachTimer)
                        {
                            await DetachAsync();
                            m_attachTime = 0;
                        }
                    }
                    else
                    {
                        m_attachTime = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the out-of-field tracker before attaching the hand tracker. m_isAttached takes
        /// the hand tracker's result, and the body tracker is attached only when that succeeds.
        /// </summary>
        private async Task AttachAsync()
        {
            if (m_isAttaching) return;
            m_isAttaching = true;
            if (m_detachWhenOutOfField && m_outfieldTracker != null)
            {
                await m_outfieldTracker.DetachAsync();
            }
            var attached = await m_handTracker.AttachAsync();
            m_isAttached = attached;
            if (m_isAttached && m_bodyTracker != null)
            {
                await m_bodyTracker.AttachAsync();
            }

            m_isAttaching = false;
        }

        /// <summary>
        /// Runs the attach steps in reverse order: hand, then body, then the out-of-field tracker
        /// attached. m_isAttached ends false whatever the trackers did.
        /// </summary>
        private async Task DetachAsync()
        {
            if (m_isAttaching) return;
            m_isAttaching = true;
            await m_handTracker.DetachAsync();
            if (m_bodyTracker != null)
            {
                await m_bodyTracker.DetachAsync();
            }
            
            if (m_detachWhenOutOfField && m_outfieldTracker != null)
            {
                await m_outfieldTracker.AttachAsync();
            }
            m_isAttached = false;
            m_isAttaching = false;
        }
    }
}
