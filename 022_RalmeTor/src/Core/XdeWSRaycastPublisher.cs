using RalmeTor.Core.Attributes;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSRaycastPublisher</c> posts the 'raycastState' of an object to a WebService whenever it changes.
    /// The data format is JSON: { 'raycastState' } and can be wrapped into { 'data' : '{ 'raycastState' }' }.
    /// If the hit distance to the object went from close to far or the opposite, hit data is published in any case.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS Raycast Publisher")]
    [RequireComponent(typeof(LineRenderer))]
    public class XdeWSRaycastPublisher : XdeWSDataPoster
    {
        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The length of the raycast.
        /// </summary>
        public float raycastLength = 0.05f;

        /// <summary>
        /// The direction of the raycast
        /// </summary>
        public Vector3 raycastDirection = Vector3.forward;

        /// <summary>
        /// The normal color of the ray.
        /// </summary>
        public Color32 raycastColor = Color.green;

        /// <summary>
        /// The hit color of the ray.
        /// </summary>
        public Color32 raycastColorHit = Color.red;

        /// <summary>
        /// The current 'raycastState'.
        /// </summary>
        public bool currentState;
        #endregion // MEMBERS

        #endregion // PUBLIC

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// A reference to the '<c>XdeScene</c>' behaviour.
        /// </summary>
        private XdeScene xdeScene;

        /// <summary>
        /// The previous 'raycastState'.
        /// </summary>
        private bool previousState;
        #endregion // MEMBERS

        #region EVENTS
        /// <summary>
        /// This method instanciates required variables for the script to work. 
        /// </summary>
        private void Reset()
        {
            // Runs in the editor when the component is added or reset, so the ray shows before
            // play.
            InitLineRenderer();
        }

        /// <summary>
        /// On 'Awake()' event is called when the script is loaded. The heart of this script is wired in the 'Update()' method.
        /// </summary>
        protected override void Awake()
        {
            // Keeps the base class fetching the permission filter.
            base.Awake();

            // Any poster already assigned in the inspector is overwritten by the first one found
            // in the scene.
            webservicePoster = FindAnyObjectByType<XdeWebServicePost>();
            xdeScene = XdeScene.Instance;
            // Subscribed here and removed in OnDestroy; every state change forces one post.
            xdeScene.SimulationStateChangedEvent += SimulationStateChangedEvent;

            InitLineRenderer();
        }

        /// <summary>
        /// On 'OnDestroy()' event frees allocated resources.
        /// </summary>
        void OnDestroy()
        {
            // Unsubscribing keeps the scene singleton from calling back into a destroyed object.
            xdeScene.SimulationStateChangedEvent -= SimulationStateChangedEvent;
        }
        #endregion // EVENTS

        #region METHODS
        /// <summary>
        /// This method is required to react to simulation event.
        /// </summary>
        /// <param name="state">The simulation state</param>
        private void SimulationStateChangedEvent(SIMULATION_STATE state)
        {
            // Forces a post whatever the previous state, so the service gets the state even if it
            // did not change.
            PostData(true);
        }

        /// <summary>
        /// This method instanciates a standard '<c>LineRenderer</c>' so to show the raycast in the scene.
        /// </summary>
        public void InitLineRenderer()
        {
            LineRenderer lr = this.GetComponent<LineRenderer>();
            lr.startWidth = 0.002f;
            lr.endWidth = 0.002f;
            lr.useWorldSpace = false;
            // A material is created only when none is set, so a user-assigned material is kept.
            if (lr.sharedMaterial == null) lr.sharedMaterial = new Material(Shader.Find("Diffuse"));
            // Two points: the ray origin and its end.
            lr.positionCount = 2;

            UpdateLineRenderer();
        }

        /// <summary>
        /// This method updates '<c>LineRenderer</c>' parameters.
        /// </summary>
        public void UpdateLineRenderer()
        {
            Vector3 finalDirection = raycastDirection;
            finalDirection.Normalize();
            // Normalizing first makes the drawn length equal raycastLength whatever the direction
            // magnitude; a zero direction stays zero.
            finalDirection *= raycastLength;
            
            LineRenderer lr = this.GetComponent<LineRenderer>();
            lr.SetPosition(0, Vector3.zero);
            // Positions are local, so dividing by lossyScale undoes the object's scale. Example:
            // length 0.05 along z with scale z 2 gives a local z of 0.025, drawn as 0.05 in world.
            lr.SetPosition(1, new Vector3(finalDirection.x / transform.lossyScale.x,
                                        finalDirection.y / transform.lossyScale.y,
                                        finalDirection.z / transform.lossyScale.z));
            lr.sharedMaterial.color = currentState ? raycastColorHit : raycastColor;
        }

        /// <summary>
        /// This method is called at each frame. 'raycastState' is updated, JSON data is prepared and posted through WebService.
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
            // Without permission neither the state nor previousState is updated.
            if (!CheckPermission())
            {
                return;
            }

            // Outside an active simulation nothing is posted, which includes forced posts from
            // state events that are not ACTIVE.
            if (xdeScene.SimulationState != SIMULATION_STATE.ACTIVE)
            {
                return;
            }

            RaycastHit hit;
            // The direction is rotated but not scaled, so the physics ray length is in world
            // units, matching the drawn line.
            currentState = Physics.Raycast(transform.position, transform.rotation * raycastDirection, out hit, raycastLength);

            // Posts only on a change of hit state, or when forced.
            if (forceRefresh || currentState != previousState)
            {
                GetComponent<LineRenderer>().sharedMaterial.color = currentState ? raycastColorHit : raycastColor;
                // The post is synchronous and blocks the frame until the service answers.
                webservicePoster.PostHttp(JsonContent(currentState));
            }

            // Updated after every check, so a single change posts only once.
            previousState = currentState;
        }
        #endregion // METHODS

        #endregion // PRIVATE
    }
}
