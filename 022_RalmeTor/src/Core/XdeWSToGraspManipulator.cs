using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;
using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSToGraspManipulator</c> is a behaviour that allows a grasping action through a webservice.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To GraspManipulator")]
    public class XdeWSToGraspManipulator : XdeWSComponent {
        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSToGraspManipulator m_component;
        #endregion // MEMBERS

        #region METHODS
        /// <summary>
        /// This method is required to register the behaviour.
        /// </summary>
        [Inject]
        void Register()
        {
            // Registered only when enabled in the hierarchy at injection time.
            if (EnabledInHierarchy(this))
            {
                m_component.RegisterBehaviour(this);
            }
        }
        #endregion // METHODS

        #endregion // PRIVATE

        #region PUBLIC

        #region MEMBERS
        /// <summary>
        /// The parts of the gripper.
        /// </summary>
        public List<XdeRigidBody> gripperParts = new List<XdeRigidBody>();

        /// <summary>
        /// The tolerance of the grasping.
        /// </summary>
        public float gripperTolerance = 0.1f;

        /// <summary>
        /// The webservice getter.
        /// </summary>
        public XdeWebServiceGet webserviceGetter;

        /// <summary>
        /// The gripper part.
        /// </summary>
        public XdeRigidBody gripper;

        /// <summary>
        /// The gripper pointer used in the webservice.
        /// </summary>
        public string gripperPointer = "";

        /// <summary>
        /// The gripper scale.
        /// </summary>
        public double gripperScale = 1.0;

        /// <summary>
        /// The gripper offset.
        /// </summary>
        public double gripperOffset = 0.0;

        /// <summary>
        /// The notion of weldParts taken for gripping.
        /// </summary>
        public bool weldParts = true;
        #endregion // MEMBERS

        #region PROPERTIES
        /// <summary>
        /// This method returns the unity component.
        /// </summary>
        public override IUnityComponent UnityComponent
        {
            // Null until Zenject has injected the component.
            get { return m_component; }
        }

        /// <summary>
        /// Internal typed access to the concrete component.
        /// </summary>
        internal UCWSToGraspManipulator Component
        {
            get { return m_component; }
        }

        /// <summary>
        /// This method returns the client component.
        /// </summary>
        public override WsComponent WsComponent
        {
            // Reading this before injection throws, because m_component is null.
            get { return m_component.ClientComponent; }
        }
        #endregion // PROPERTIES

        #region METHODS
        /// <summary>
        /// This method resets the script to its initial state.
        /// </summary>
        public void Reset()
        {
            // Both references are looked up on the same game object and become null when absent.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
            gripper = this.GetComponent<XdeRigidBody>();
        }

        /// <summary>
        /// This method 'grasps'.
        /// </summary>
        public async void Grasp()
        {
            // Fire-and-forget wrapper: an exception from GraspAsync is raised on the
            // synchronization context instead of being returned to the caller.
            await GraspAsync();
        }

        /// <summary>
        /// Wait-friendly equivalent of <c>Grasp</c> method.
        /// </summary>
        public async Task<bool> GraspAsync()
        {
            // With no injected component this returns true without grasping, so true does not
            // prove that a grasp happened.
            return m_component == null || await m_component.Grasp();
        }

        /// <summary>
        /// This method 'ungrasps'.
        /// </summary>
        public async void Ungrasp()
        {
            // Fire-and-forget wrapper around UngraspAsync with the same exception behaviour as
            // Grasp.
            await UngraspAsync();
        }

        /// <summary>
        /// Wait-friendly equivalent of <c>Ungrasp</c> method.
        /// </summary>
        public async Task<bool> UngraspAsync()
        {
            // Returns true without acting when the component is not injected.
            return m_component == null || await m_component.Ungrasp();
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
