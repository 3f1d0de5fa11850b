using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSToRigidBodySlidingVelocity</c> is a behaviour that uses data from a webservice to get velocity.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To RigidBodySlidingVelocity")]
    public class XdeWSToRigidBodySlidingVelocity : XdeWSComponent {
        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSToRigidBodySlidingVelocity m_component;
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
        /// The webservice getter.
        /// </summary>
        public XdeWebServiceGet webserviceGetter;

        /// <summary>
        /// The velocity body.
        /// </summary>
        public XdeRigidBodySlidingVelocity rbSlidingVelocity;

        /// <summary>
        /// The velocity webservice pointer.
        /// </summary>
        public string velocityPointer = "";

        /// <summary>
        /// The velocity scale.
        /// </summary>
        public double velocityScale = 1.0;

        /// <summary>
        /// The velocity offset.
        /// </summary>
        public double velocityOffset = 0.0;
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
        internal UCWSToRigidBodySlidingVelocity Component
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
            // Both references come from the same game object; a missing component leaves the field
            // null.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
            rbSlidingVelocity = this.GetComponent<XdeRigidBodySlidingVelocity>();
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
