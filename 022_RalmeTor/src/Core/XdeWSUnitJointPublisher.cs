using RalmeTor.Core.Attributes;
using RalmeTor.Core.Monitoring;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSUnitJointPublisher</c> posts the isAbove value to a WebService if the 'UnitJointMonitor' position value is above 'triggerValue'.
    /// The data format is JSON: { 'isAbove' } and can be wrapped into { 'data' : '{ 'isAbove' }' }.
    /// If the 'UnitJointMonitor' position value goes from below 'triggerValue' to above or the opposite, data is published.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS UnitJoint Publisher")]
    public class XdeWSUnitJointPublisher : XdeWSDataPoster
    {
        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The trigger value (in meters or radians)
        /// </summary>
        public double triggerValue;

        /// <summary>
        /// A reference to the 'UnitJointMonitor'
        /// </summary>
        public XdeUnitJointMonitor monitor;
        #endregion // MEMBERS

        #endregion // PUBLIC

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// A reference to the '<c>XdeScene</c>' behaviour.
        /// </summary>
        private XdeScene xdeScene;

        /// <summary>
        /// The current trigger state.
        /// </summary>
        private bool isAbove;

        /// <summary>
        /// The previous trigger state.
        /// </summary>
        private bool previousIsAbove;
        #endregion // MEMBERS
        #endregion // PRIVATE

        /// Inherited Unity Methods ///
        #region UNITY
        /// <summary>
        /// This method instanciates required variables for the script to work.
        /// </summary>
        private void Reset()
        {
            // Editor reset assigns the first poster found in the scene.
            webservicePoster = FindAnyObjectByType<XdeWebServicePost>();

            // Keeps a monitor already assigned and falls back to one on this object.
            if (monitor == null) monitor = this.GetComponent<XdeUnitJointMonitor>();
        }

        /// <summary>
        /// On 'Start' event initializes the script'.
        /// </summary>
        private void Start()
        {
            // Keeps an inspector-assigned poster and searches only when it is missing.
            if (webservicePoster == null) webservicePoster = FindAnyObjectByType<XdeWebServicePost>();
            if (monitor == null) monitor = this.GetComponent<XdeUnitJointMonitor>();

            xdeScene = XdeScene.Instance;
            // Subscribed in Start, so a state change before Start is not seen; OnDestroy assumes
            // Start ran.
            xdeScene.SimulationStateChangedEvent += SimulationStateChangedEvent;
        }

        /// <summary>
        /// On 'OnDestroy()' event frees allocated resources.
        /// </summary>
        void OnDestroy()
        {
            // Unsubscribing keeps the scene singleton from calling a destroyed object.
            xdeScene.SimulationStateChangedEvent -= SimulationStateChangedEvent;
        }
        #endregion // UNITY

        #region METHODS
        /// <summary>
        /// This method is required to react to simulation event.
        /// </summary>
        /// <param name="state">The simulation state</param>
        private void SimulationStateChangedEvent(SIMULATION_STATE state)
        {
            // Unlike the raycast publisher, this one posts on every state change, including stop.
            PostData(true);
        }

        /// <summary>
        /// This method is called at each frame. 'isAbove' is tested and, in case it has changed, JSON data is prepared and posted through WebService.
        /// </summary>
        void Update()
        {
            PostData();
        }

        /// <summary>
        /// This method posts data through the webservice if the corresponding filter allows it.
        /// </summary>
        /// <param name="forceRefresh">Does data have to be refreshed?</param>
        void PostData(bool forceRefresh = false)
        {
            if (!CheckPermission())
            {
                return;
            }

            // Skips while a hinge or prismatic target has no client component yet, since the
            // position would not be valid. Other joint types pass through.
            if (monitor?.targetJoint as XdeHingeJoint != null && (monitor.targetJoint as XdeHingeJoint).Component?.ClientComponent == null ||
                monitor?.targetJoint as XdePrismaticJoint != null && (monitor.targetJoint as XdePrismaticJoint).Component?.ClientComponent == null
               ) return;

            // Strictly greater: a position equal to triggerValue counts as below.
            isAbove = monitor.currentPosition > triggerValue;

            // Posts on crossing or when forced; previousIsAbove starts false, so starting above
            // posts on the first frame.
            if (forceRefresh || isAbove != previousIsAbove)
            {
                // Synchronous post that blocks the frame until the response arrives.
                webservicePoster.PostHttp(JsonContent(isAbove));
            }
            previousIsAbove = isAbove;
        }
        #endregion // METHODS
    }
}
