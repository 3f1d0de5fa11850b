using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSToUnitJointController</c> is used to receive position and velocity data from a webservice to a PD controller through provided URLs. 
    /// Its contents are bound to subscriptions through respective pointers.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To UnitJointController")]
    public class XdeWSToUnitJointController : XdeWSComponent {

        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSToUnitJointController m_component;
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
        /// The position pointer.
        /// </summary>
        public string positionPointer = "";

        /// <summary>
        /// The velocity pointer.
        /// </summary>
        public string velocityPointer = "";

        /// <summary>
        /// The position scale.
        /// </summary>
        public double positionScale = 1.0;

        /// <summary>
        /// The velocity scale.
        /// </summary>
        public double velocityScale = 1.0;

        /// <summary>
        /// The position amplitude for normalization. When subscription value is passed through it is normalized in the range [-positionAmplitude, positionAmplitude].
        /// </summary>
        public double positionAmplitude = 2 * Mathf.PI;

        /// <summary>
        /// The position offset.
        /// </summary>
        public double positionOffset = 0.0;

        /// <summary>
        /// The velocity offset.
        /// </summary>
        public double velocityOffset = 0.0;

        /// <summary>
        /// The '<c>XdeUnitJointPDController</c> bound to this behaviour.
        /// </summary>
        public XdeUnitJointPDController controller;

        /// <summary>
        /// True if nearest position is to be used for the joint.
        /// </summary>
        public bool useNearestPosition;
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
        internal UCWSToUnitJointController Component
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
            // Controller and getter are looked up on this game object only.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
            // Null when no PD controller sits on this object; assign one by hand in that case.
            controller = this.GetComponent<XdeUnitJointPDController>();
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
