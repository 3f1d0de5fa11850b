using RalmeTor.Core.Attributes;
using RalmeTor.Core.Component;
using xde.client.core;
using Zenject;
using UnityEngine;

namespace RalmeTor.Core {
    /// <summary>
    /// Class <c>XdeWSToInt</c> is used to receive integer data from a webservice through provided URL. Its content is bound to the "int" subscription.
    /// </summary>
    [AddComponentMenu("XDE/Webservice/Xde WS To Int")]
    public class XdeWSToInt : XdeWSComponent {
        #region PRIVATE

        #region MEMBERS
        /// <summary>
        /// The unity component of this class.
        /// </summary>
        [Inject]
        private UCWSToInt m_component;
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
        /// The intereger pointer.
        /// </summary>
        public string intPointer = "";

        /// <summary>
        /// The integer scale.
        /// </summary>
        public double intScale = 1.0;

        /// <summary>
        /// The integer offset.
        /// </summary>
        public double intOffset = 0.0;

        /// <summary>
        /// The intereger state.
        /// </summary>
        [ReadOnly]public int intState;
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
        /// Internal typed access to the concrete component for the same assembly.
        /// </summary>
        internal UCWSToInt Component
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
            // Editor reset uses the getter on the same game object only, and leaves null if there
            // is none.
            webserviceGetter = this.GetComponent<XdeWebServiceGet>();
        }
        #endregion // METHODS

        #endregion // PUBLIC
    }
}
